/*
 * Hosts the data sources' card controls as tabs, one per dictionary entry, with the key as the
 * header. A tab can be brought to the front by name. The presenter is created in the constructor
 * and fills the tabs through InitView.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.ViewModel;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно карточки объекта источника данных: по вкладке на источник с элементом управления модуля.
    /// </summary>
    public partial class ShowCard : Window, IShowCardView
    {
        public ShowCard(IApplicationContext appContext)
        {
            InitializeComponent();
            new ShowCardPresenter(this, appContext).InitView();
        }

        public void FillCards(Dictionary<string, object> tabs)
        {
            // Earlier tabs are removed, so each fill shows only the given sources.
            tcCards.Items.Clear();
            foreach (var tab in tabs)
            {
                tcCards.Items.Add(new TabItem { Header = tab.Key, Content = tab.Value });
            }
        }

        public void SetActiveCard(string name)
        {
            // Headers are compared as strings; a name with no tab leaves the current selection
            // unchanged.
            var tab = tcCards.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Header == name);
            if (tab != null)
                tcCards.SelectedItem = tab;
        }
    }
}
