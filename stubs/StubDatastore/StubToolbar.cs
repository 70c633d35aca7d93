// Stand-in for the data-source plug-ins: the toolbar (plug-in view) of the stand-in data source.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Algorithms;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel;

namespace Zallatra.Visio.Stubs
{
    /// <summary>
    /// Stand-in for the data-source plug-ins' views: finds entities by text and puts them on the
    /// active chart, expands the selection with its links, shows a relation's attributes.
    /// </summary>
    public class StubToolbar : StackPanel, IPluginView
    {
        private readonly IPresentationService presentationService;
        private readonly string connectionId;
        private readonly TextBox tbSearch;

        public StubToolbar(IPresentationService presentationService, string connectionId)
        {
            this.presentationService = presentationService;
            this.connectionId = connectionId;
            Orientation = Orientation.Horizontal;
            tbSearch = new TextBox { Width = 150, Margin = new Thickness(2), VerticalContentAlignment = VerticalAlignment.Center };
            var btnSearch = new Button { Content = "Найти", Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0) };
            btnSearch.Click += (sender, e) => Search(tbSearch.Text);
            Children.Add(tbSearch);
            Children.Add(btnSearch);
        }

        public object GetToolbarControl()
        {
            return this;
        }

        public void InvokeCommand(DatastoreCommands command)
        {
            var datastore = GetDatastore();
            var chart = presentationService.DomainService.ActiveChart;
            if (datastore == null || chart == null)
                return;

            // The keys of the selected entities of this source, the links at them and their other ends.
            var selectedEntities = chart.GetSelection<DatastoreEntity>().Where(e => e.Backend.GetConnections().Contains(connectionId)).ToList();
            var selected = selectedEntities.Select(e => e.Backend.GetKey(connectionId)).Distinct().ToList();
            var links = selected.SelectMany(datastore.GetLinks).Distinct().ToList();
            var linkedKeys = links.SelectMany(l => new[] { l.From, l.To }).Distinct().Where(k => !selected.Contains(k)).ToList();

            if (command == DatastoreCommands.AddInformationPreview)
            {
                var newCount = linkedKeys.Count(k => !chart.ChartItemsGeometries.ContainsKey(datastore.CreateEntity(connectionId, k).ChartId));
                presentationService.DialogFactory.ShowMessage(
                    $"Будет добавлено объектов: {linkedKeys.Count} (новых: {newCount}), связей: {links.Count}.");
                return;
            }

            if (links.Count == 0)
            {
                presentationService.DialogFactory.ShowMessage("Связей у выделенных объектов не найдено.");
                return;
            }
            var entities = selected.Concat(linkedKeys).ToDictionary(k => k, k => datastore.CreateEntity(connectionId, k));
            var items = linkedKeys.Select(k => (ChartItem)entities[k]).ToList();
            items.AddRange(links.Select(l => datastore.CreateRelation(connectionId, l, entities[l.From], entities[l.To])));
            var geometry = chart.ChartItemsGeometries[selectedEntities[0].ChartId];
            AddItems(items, new Point(geometry.CenterX, geometry.CenterY + LinearAlgorithm.Step));
        }

        /// <summary>
        /// Shows the attributes of the double-clicked relation.
        /// </summary>
        [ExternalEventHandler(Type = EventType.RelationLabelDoubleClick)]
        public void ShowRelation(object sender)
        {
            var relation = (Relation)sender;
            var text = new StringBuilder();
            text.AppendLine($"{relation.Label}: {(relation.Source as IIconChartItem)?.Label} — {(relation.Target as IIconChartItem)?.Label}");
            var attributes = relation.Type.Attributes.Cast<Domain.DependencyScheme.BaseEntityAttribute>().Concat(relation.Type.Parent?.Attributes ?? Enumerable.Empty<Domain.DependencyScheme.BaseEntityAttribute>());
            foreach (var dbName in relation.AttributeNames)
            {
                text.AppendLine($"{attributes.FirstOrDefault(a => a.DbName == dbName)?.Label ?? dbName}: {relation[dbName]}");
            }
            presentationService.DialogFactory.ShowMessage(text.ToString());
        }

        private void Search(string text)
        {
            var datastore = GetDatastore();
            var chart = presentationService.DomainService.ActiveChart;
            if (datastore == null || chart == null || string.IsNullOrWhiteSpace(text))
                return;

            var found = datastore.FindEntities(text.Trim());
            if (found.Count == 0)
            {
                presentationService.DialogFactory.ShowMessage($"По запросу «{text.Trim()}» ничего не найдено.");
                return;
            }
            var center = new Point(200, 200);
            if (chart.ChartItemsGeometries.Count > 0)
            {
                var bounds = chart.GetChartBounds();
                center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            }
            AddItems(found.Select(e => (ChartItem)datastore.CreateEntity(connectionId, e.Key)).ToList(), center);
        }

        private void AddItems(List<ChartItem> items, Point start)
        {
            var algorithm = new LinearAlgorithm();
            algorithm.Init(start);
            presentationService.DomainService.ActiveChart.ExecuteCommand(ChartCommands.AddItems, new Dictionary<string, object>
            {
                { "Items", items },
                { "HighlightColor", "" },
                { "Algorithm", algorithm },
                { "IsSelected", true }
            });
        }

        private StubDatastore GetDatastore()
        {
            return presentationService.DomainService.DataConnector.DataStores[connectionId] as StubDatastore;
        }
    }
}
