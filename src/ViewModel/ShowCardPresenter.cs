/*
 * Fills the card view for the selected datastore entity, with one card per connection its backend
 * reports, keyed by datastore name. It then selects the card of the active connection. InitView
 * takes the first selected item and throws InvalidOperationException for any other item type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio.ViewModel
{
    internal class ShowCardPresenter
    {
        private readonly IShowCardView view;
        private readonly IApplicationContext applicationContext;


        public ShowCardPresenter(IShowCardView viewInstance, IApplicationContext appContext)
        {
            view = viewInstance;
            applicationContext = appContext;
        }

        public void InitView()
        {
            ChartItem item = applicationContext.ActiveChart.GetSelection<ChartItem>().First();

            if (item.ItemType != ChartItemType.DatastoreEntity)
                throw new InvalidOperationException("Для данного элемента невозможно отобразить карточку");
            
            var entity = (DatastoreEntity)item;
            var cards = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var codeConnectionPair in entity.Backend.GetConnections())
            {
                IDatastore datastore = applicationContext.DataConnector.DataStores[codeConnectionPair];
                object card = datastore.GetEntityCardControl(entity);
                // Two datastores with the same name make Add throw.
                cards.Add(datastore.Name, card);
            }
            view.FillCards(cards);

            // The name passed to SetActiveCard comes from the active connection's datastore. It
            // matches a card key only if that connection is among the entity's connections.
            string connectionId = applicationContext.ActiveConnectionId;
            IDatastore activeDatastore = applicationContext.DataConnector.DataStores[connectionId];
            view.SetActiveCard(activeDatastore.Name);
        }
    }
}
