/*
 * Connects one chart model to a view: the constructor asks the application context for a new
 * chart, passing this presenter as its renderer, and subscribes to four chart events that are
 * forwarded to View. Rendering calls from the chart are handed on to View, while user actions are
 * passed to the chart or to the application context. A drag is bracketed by StartMove and EndMove
 * so that the move commands issued in between form one undoable command. View is used without null
 * checks, so it must be set before the chart renders anything or raises events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Algorithms;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio.ViewModel
{
    public class ChartPresenter : IChartRenderer
    {
        #region Private fields

        private readonly IApplicationContext appContext;
        private readonly IPresentationService presentationService;

        /// <summary>
        /// Created in the constructor; every member of this presenter reads or commands this one
        /// chart.
        /// </summary>
        private readonly IChartReader chart;

        private readonly IDialogFactory dialogFactory;

        #endregion

        #region Public Properites
        public double Width => chart.Width;

        public double Height => chart.Height;

        public bool IsModified => chart.IsModified;

        public bool IsFromFile => chart.File != null;

        public bool IsFolding => chart.IsFolding;

        public IChartReader Chart => chart;

        /// <summary>
        /// Assigned from outside after construction; the IChart methods and the event handlers
        /// below depend on it being set.
        /// </summary>
        public IChartView View { get; set; }

        #endregion

        public ChartPresenter(IPresentationService viewService)
        {
            this.presentationService = viewService;
            appContext = viewService.DomainService;
            dialogFactory = appContext.DialogFactory;
            // The chart gets this presenter as its IChartRenderer, so its calls to GetItem,
            // DeleteItem and the like come back here and go on to View.
            chart = appContext.CreateNewChart(this);
            chart.ChartModified += Chart_ChartModified;
            chart.SelectionChanged += Chart_SelectionChanged;
            chart.ChartSizeChanged += Chart_ChartSizeChanged;
            chart.ManyItemsCreating += Chart_ManyItemsCreating;
        }

        #region IChart methods

        public Point GetCurrentCenter()
        {
            return View.GetCurrentCenter();
        }

        public IChartItemRenderer GetItem(ChartItem item)
        {
            return View.GetItem(item);
        }

        public IRelationRenderer GetRelation(Relation relation)
        {
            return View.GetRelation(relation);
        }

        public void DeleteItem(ChartItem item)
        {
            View.RemoveChartItem(item);
        }

        public void DeleteRelation(Relation relation)
        {
            View.RemoveEdge(relation);
        }

        #endregion        

        public void SetActive()
        {
            // Making this the application's active chart is what lets dialogs such as the entity
            // editor reach it through ActiveChart.
            appContext.ActiveChart = chart;
        }

        public void ClearSelection()
        {
            chart.ClearSelection();
        }

        public bool IsSelectedNode()
        {
            // True when at least one relation node is selected, whatever chart items are also
            // selected.
            return chart.SelectedRelationNodes.Any();
        }

        public void AddChartItemToSelection(ChartItem entity, bool isGroupModifier)
        {
            chart.AddToSelection(entity, isGroupModifier);
        }

        public void SelectRelation(Relation relation, Point point, bool isGroupModifier)
        {
            chart.SelectRelation(relation, point, isGroupModifier);
        }

        public void Save()
        {
            appContext.SaveChart(chart);
        }

        public void Save(string fileName)
        {
            appContext.SaveChart(fileName, chart);
        }

        public void Load(string fileName)
        {
            appContext.LoadChart(fileName, chart);
        }

        public void Close()
        {
            appContext.RemoveChart(chart);
        }


        public void StartMove()
        {
            // Opens an undoable command that EndMove closes; MoveSelection and MoveRelationNode
            // run their commands without saving state, so a whole drag undoes as one step.
            chart.BeginUndoableCommand();
        }

        public void MoveSelection(Vector offset)
        {
            foreach (var item in chart.SelectedChartItems)
            {
                // Looked up by ChartId, so every selected item must have an entry in
                // ChartItemsGeometries.
                var geometry = chart.ChartItemsGeometries[item.ChartId];
                // The new center is the old center plus the offset: a center of (100, 50) moved by
                // (10, -5) becomes (110, 45).
                var x = geometry.CenterX + offset.X;
                var y = geometry.CenterY + offset.Y;
                chart.ExecuteCommandWithoutSaveState(ChartCommands.MoveEntity, new Dictionary<string, object>
                {
                    { "Item", item },                    
                    { "X", x },
                    { "Y", y }
                });
            }
            // Runs once, after all selected items have been moved, with the same offset.
            chart.ExecuteCommandWithoutSaveState(ChartCommands.FixMove, new Dictionary<string, object>
            {
                { "Offset", offset }
            });
        }

        public void MoveRelationNode(Vector offsetVector)
        {
            // A relation node moves with FixMove alone, without any per-item MoveEntity commands.
            chart.ExecuteCommandWithoutSaveState(ChartCommands.FixMove, new Dictionary<string, object>
            {
                { "Offset", offsetVector }
            });
        }

        public void EndMove()
        {
            chart.EndUndoableCommand();
        }

        public void SetFolding(bool value)
        {
            chart.SetFolding(value);
        }

        public void SelectByRectangle(Rect selectionRectangle)
        {
            chart.SelectByRectangle(selectionRectangle);
        }

        public void AddNode(Relation relation, Point point)
        {
            // Uses ExecuteCommand rather than the variant that skips saving state, and is not
            // wrapped in StartMove and EndMove.
            chart.ExecuteCommand(ChartCommands.SplitRelationAfterDrop, new Dictionary<string, object>
            {
                { "Relation", relation },
                { "Point", point }
            });
        }

        public Rect GetChartBounds()
        {
            return chart.GetChartBounds();
        }

        public void ShowEditRelationWindow(Relation relation)
        {
            if (relation.ConnectionId != null)
            {
            }
            else
            {
                // Представление отношения
                dialogFactory.ShowEditRelationWindow(relation);
            }
        }

        public void ExpandSelection(string connectionName)
        {
            // The connection name is resolved to an id, and the plugin for that connection runs
            // AddInformation; the preview method below differs only in the command it sends.
            var connectionId = appContext.DataConnector.GetConnectionIdByName(connectionName);
            presentationService.InvokePluginOperation(connectionId, DatastoreCommands.AddInformation);
        }

        public void ExpandSelectionPreview(string connectionName)
        {
            var connectionId = appContext.DataConnector.GetConnectionIdByName(connectionName);
            presentationService.InvokePluginOperation(connectionId, DatastoreCommands.AddInformationPreview);
        }

        private void Chart_ManyItemsCreating(object sender, CanceledEventArgs<int> canceledEventArgs)
        {
            // Up to 100 items load without a prompt; at 101 or more the user is asked to confirm
            // the count.
            if (canceledEventArgs.Data <= 100) return;
            var message = string.Format("Будет загружено {0} сущностей. Продолжить?", canceledEventArgs.Data);
            var ok = dialogFactory.ShowQueryMessage(message);
            // Only a refusal sets Cancel; accepting leaves the arguments unchanged.
            if (!ok)
                canceledEventArgs.Cancel = true;
        }

        private void Chart_ChartSizeChanged(object sender, EventArgs eventArgs)
        {
            // Reads Width and Height through the properties, which take them from the chart after
            // its size has changed.
            View.SetChartSize(Width, Height);
        }

        private void Chart_SelectionChanged(object sender, int count)
        {
            View.RefreshSelection(count);
        }

        private void Chart_ChartModified(object sender, EventArgs eventArgs)
        {
            View.OnChartModified();
        }
    }
}
