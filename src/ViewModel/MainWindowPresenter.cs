/*
 * Drives the main window. It takes the application context, dialog factory and plugin views from
 * the presentation service, turns toolbar actions into commands on the active chart, and pushes
 * the results back to the view. Many actions have a matching Can... query that returns false while
 * no chart is active. The action itself reads the active chart without a null check, so the view
 * should ask the query first. After chart commands, RefreshButtonEnables re-reads the undo and
 * redo lengths. Connector events close the matching connection tab, and connection tabs are added
 * through AddPluginToolbar.
 */
using System;
using System.Linq;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.Domain.Metadata;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio.ViewModel
{
    public class MainWindowPresenter
    {
        private readonly IMainWindowView view;
        private readonly ILogger logger;
        private readonly IDialogFactory dialogFactory;

        /// <summary>
        /// The shared domain state: active chart, connector, metamodel and active connection id.
        /// The property setters below write through to it, so other code reading the context sees
        /// the same values.
        /// </summary>
        private readonly IApplicationContext applicationContext;
        private readonly IPresentationService presentationService;


        /// <summary>
        /// Subscribes to both connector events. The view service must already expose a domain
        /// service that has a logger and a data connector, or the constructor fails before the
        /// handlers are attached.
        /// </summary>
        public MainWindowPresenter(IMainWindowView viewInstance, IPresentationService viewService)
        {
            presentationService = viewService;
            applicationContext = viewService.DomainService;
            view = viewInstance;
            dialogFactory = viewService.DialogFactory;
            
            logger = applicationContext.Logger;
            // Offers frame weights from 1 to 15. The selected weight starts at 1 and is passed to
            // SetEntityFrame.
            FrameWeights = new System.Collections.Generic.List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
            SelectedFrameWeight = 1;

            applicationContext.DataConnector.ConnectionClosingByError += DataConnectorOnConnectionClosingByError;
            applicationContext.DataConnector.ConnectionClosing += DataConnectorOnConnectionClosing;
        }

        /// <summary>
        /// Setting also stores the id's ContextId in the application context. A null value stores
        /// null there rather than throwing.
        /// </summary>
        public DatabaseConnectionId ActiveConnectionId
        {
            get => activeConnectionId;
            set
            {
                activeConnectionId = value;
                applicationContext.ActiveConnectionId = value?.ContextId;
            }
        }

        /// <summary>
        /// Handles a normal close by removing the connection from the view. Unlike the error
        /// handler, it shows no message.
        /// </summary>
        private void DataConnectorOnConnectionClosing(object sender, string connectionId)
        {
            view.CloseConnection(connectionId);
        }


        /// <summary>
        /// The setter also copies the value into the application context, so both hold the same
        /// color. The local field only serves the getter.
        /// </summary>
        public string FrameColor
        {
            get => frameColor;
            set
            {
                frameColor = value;
                applicationContext.FrameColor = value;
            }
        }

        public System.Collections.Generic.List<int> FrameWeights { get; private set; }

        public int SelectedFrameWeight { get; set; }


        /// <summary>
        /// The null check runs first, so with no chart this is false rather than an exception.
        /// </summary>
        public bool IsCanSaveActiveChart => applicationContext.ActiveChart != null && applicationContext.ActiveChart.IsModified;

        public void RemoveNoFrame()
        {
            applicationContext.ActiveChart.RemoveNoFrame();
        }

        public System.Collections.Generic.IEnumerable<EntityArchetype> GetArchetypes()
        {
            return applicationContext.Metamodel.EntityArchetypes;
        }

        /// <summary>
        /// Names the data source in the error message by looking its connection up by id. It then
        /// shows the error dialog and removes the connection from the view.
        /// </summary>
        private void DataConnectorOnConnectionClosingByError(object sender, string connectionId)
        {
            var message =
                $"При обращении к источнику данных '{applicationContext.DataConnector.Connections[connectionId]}' произошла ошибка. " +
                "Соединение было закрыто.";
            dialogFactory.ShowError(message);
            view.CloseConnection(connectionId);
        }

        /// <summary>
        /// Builds the connections menu from the connector's current connections. Inactive ones are
        /// skipped. Each active one gets its plugin toolbar, and its configuration is keyed by the
        /// connection's display name. If one connection fails, the code breaks into an attached
        /// debugger, marks that connection inactive, logs the error and moves on to the next. A
        /// second active connection with an already used name makes Add throw, and that case is
        /// handled the same way.
        /// </summary>
        public void LoadConnections()
        {
            var finalizedConfigurations = new System.Collections.Generic.Dictionary<string, Configuration>();
            foreach (var connection in applicationContext.DataConnector.Connections)
            {
                try
                {
                    if (!connection.Value.IsActive)
                        continue;

                    var configuration = applicationContext.DataConnector.Configurations[connection.Key];
                    AddPluginToolbar(configuration.PluginName, connection.Key, connection.Value.Name);
                    finalizedConfigurations.Add(connection.Value.Name, configuration);
                }
                catch (Exception exception)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    if (connection.Value != null)
                        connection.Value.IsActive = false;
                    logger.WriteError(exception);
                }
            }
            view.FillConnectionsMenu(finalizedConfigurations);
        }

        public void ShowSettings()
        {
            dialogFactory.ShowSettings();
        }

        public void AddNewChart()
        {
            ChartPresenter chartView = new ChartPresenter(presentationService);
            view.AddNewChart(chartView);
        }

        /// <summary>
        /// The old chart is read before the new view is added. The selection is then moved from the
        /// chart that was active when the call began, whatever AddNewChart leaves active.
        /// </summary>
        public void MoveSelectionToNewChart()
        {
            IChartReader oldChart = applicationContext.ActiveChart;
            ChartPresenter chartView = new ChartPresenter(presentationService);
            view.AddNewChart(chartView);

            applicationContext.MoveSelectionToNewChart(oldChart);
        }


        /// <summary>
        /// First throws on an empty selection, so this relies on CanShowCard having been checked.
        /// Entities open their edit window. Every other type goes to the generic card dialog by
        /// item type.
        /// </summary>
        public void ShowCard()
        {
            ChartItem item = applicationContext.ActiveChart.GetSelection<ChartItem>().First();

            if (item.ItemType == ChartItemType.Entity)
            {
                dialogFactory.ShowEditEntityWindow(item as Entity);
                return;
            }

            dialogFactory.ShowCard(item.ItemType);
        }

        /// <summary>
        /// True only with an active chart and exactly one selected item, and only when that item is
        /// an Entity or a DatastoreEntity.
        /// </summary>
        public bool CanShowCard()
        {
            var activeChart = applicationContext.ActiveChart;
            if (activeChart == null)
                return false;

            var selection = activeChart.GetSelection<ChartItem>();
            
            bool isSelectionSingle = selection.Count == 1;
            if (!isSelectionSingle)
                return false;

            var item = selection.First();
            bool isSelectionSupported = item.ItemType == ChartItemType.DatastoreEntity || item.ItemType == ChartItemType.Entity;
            return isSelectionSupported;
        }

        /// <summary>
        /// Sends SelectedFrameWeight under the key FrameWeight. It then refreshes undo and redo so
        /// the buttons reflect any history entry the command added.
        /// </summary>
        public void SetEntityFrame()
        {
            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.SetEntityFrame, new System.Collections.Generic.Dictionary<string, object>
            {
                { "FrameWeight", SelectedFrameWeight }
            });
            RefreshButtonEnables();
        }

        public bool CanSetEntityFrame()
        {
            // The null-conditional call yields null with no chart. Comparing it to true turns that
            // null into false.
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.SetEntityFrame) == true;
        }

        public void IncreaseIcon()
        {
            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.IncreaseIcon);
            RefreshButtonEnables();
        }

        public bool CanIncreaseIcon()
        {
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.IncreaseIcon) == true;
        }

        public void DecreaseIcon()
        {
            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.DecreaseIcon);
            RefreshButtonEnables();
        }

        public bool CanDecreaseIcon()
        {
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.DecreaseIcon) == true;
        }

        public void ClearEntityFrame()
        {
            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.ClearEntityFrame);
            RefreshButtonEnables();
        }

        public bool CanClearEntityFrame()
        {
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.ClearEntityFrame) == true;
        }

        /// <summary>
        /// Sends a tuple of the relayout command, true and a null parameter dictionary. In
        /// WaitingScreenPresenter, true in the second item runs the command through the active
        /// chart, and a null third item means no parameters.
        /// </summary>
        public void RelayoutChart()
        {
            dialogFactory.ShowWaitingScreen(Tuple.Create(ChartCommands.RelayoutChart, true, null as System.Collections.Generic.Dictionary<string, object>));

            RefreshButtonEnables();
        }
        
        public void Delete()
        {
            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.Delete);
            RefreshButtonEnables();
        }

        public bool CanDelete()
        {
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.Delete) == true;
        }

        public void MergeEntities()
        {
            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.MergeEntities);
            RefreshButtonEnables();
        }

        public bool CanMergeEntities()
        {
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.MergeEntities) == true;
        }


        /// <summary>
        /// Steps the active chart's history back, then recomputes both button states because both
        /// lengths can change.
        /// </summary>
        public void Undo()
        {
            var history = applicationContext.ActiveChart.History;
            history.Undo();
            RefreshButtonEnables();
        }

        public void Redo()
        {
            var history = applicationContext.ActiveChart.History;
            history.Redo();
            RefreshButtonEnables();
        }

        public bool CanIncreaseChartFont()
        {
            return applicationContext.ActiveChart != null;
        }

        public void IncreaseChartFont()
        {
            applicationContext.ActiveChart.IncreaseFont();
        }

        public bool CanDecreaseChartFont()
        {
            return applicationContext.ActiveChart != null;
        }

        public void DecreaseChartFont()
        {
            applicationContext.ActiveChart.DecreaseFont();
        }

        /// <summary>
        /// Each button is enabled only when its length is above zero. This needs an active chart,
        /// because History is read from it directly.
        /// </summary>
        public void RefreshButtonEnables()
        {
            var history = applicationContext.ActiveChart.History;
            view.SetRedoEnabled(history.RedoLength > 0);
            view.SetUndoEnabled(history.UndoLength > 0);
        }

        /// <summary>
        /// A null configuration is ignored. After CreateNewConnection, the id may be missing from
        /// Connections or the connection may be inactive. In either case no toolbar is added.
        /// </summary>
        public void AddConnection(Configuration configuration)
        {
            if (configuration == null)
                return;

            string connectionId = applicationContext.CreateNewConnection(configuration);

            if (!applicationContext.DataConnector.Connections.ContainsKey(connectionId))
                return;

            var connection = applicationContext.DataConnector.Connections[connectionId];
            if (!connection.IsActive)
                return;
            AddPluginToolbar(configuration.PluginName, connectionId, connection.Name);
        }

        /// <summary>
        /// Passes false as the connector's second argument. The view is updated by the closing
        /// handlers above if the connector raises those events.
        /// </summary>
        public void CloseConnection(string connectionId)
        {
            applicationContext.DataConnector.CloseConnection(connectionId, false);
        }

        public void SelectAllEntities()
        {
            applicationContext.ActiveChart.SelectAll();
        }

        /// <summary>
        /// Copies the chosen image into the chart's temp resources folder, which must already exist
        /// for GetFiles, and then assigns it by file name. A name already in the folder gets a dash
        /// and a random part before the extension. For example, logo.png with a random name
        /// k3f9x2qa.t1z becomes logo-k3f9x2qa.png.
        /// </summary>
        public void SetEntityImage(string imageFilePath)
        {
            var imageSourceFile = new System.IO.FileInfo(imageFilePath);
            var resourceDirectory = new System.IO.DirectoryInfo(
                System.IO.Path.Combine(applicationContext.ActiveChart.FilesManager.TempDirectory.FullName, "resources"));
            var imageFileName = imageSourceFile.Name;
            if (resourceDirectory.GetFiles().Any(f => f.Name == imageFileName))
            {
                imageFileName = $"{System.IO.Path.GetFileNameWithoutExtension(imageSourceFile.Name)}-{System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName())}{imageSourceFile.Extension}";
            }

            var imageFilePathInTempDirectory = System.IO.Path.Combine(resourceDirectory.FullName, imageFileName);
            // Overwrite is true, so if the randomized name still collides, the existing file is
            // replaced without error.
            System.IO.File.Copy(imageSourceFile.FullName, imageFilePathInTempDirectory, true);

            // Only the file name, not the full path, is sent under IconName.
            applicationContext.ActiveChart.ExecuteCommand(
                ChartCommands.SetEntityImage,
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "IconName", imageFileName }
                });
        }


        public bool CanSetEntityImage()
        {
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.SetEntityImage) == true;
        }


        public bool CanAddRelation()
        {
            return applicationContext.ActiveChart?.CanExecuteCommand(ChartCommands.AddRelation) == true;
        }

        public void AddRelation()
        {
            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.AddRelation, new System.Collections.Generic.Dictionary<string, object>());
        }

        /// <summary>
        /// Starts a pending add. The item type and creation parameters stay set until EndAddingItem
        /// clears them, and a non-null AddedItemType shows that an add is in progress.
        /// </summary>
        public void InitAddingItem(ChartItemType itemType, string entityTypeName = null, string iconName = null)
        {
            AddedItemType = itemType;
            AddingItemParameters = new ChartItemCreationParameters {
                ArchetypeName = entityTypeName,
                IconName = iconName
            };
        }

        public void EndAddingItem()
        {
            AddedItemType = null;
            AddingItemParameters = null;
        }
        public ChartItemType? AddedItemType { get; private set; }

        public ChartItemCreationParameters AddingItemParameters { get; private set; }

        private DatabaseConnectionId activeConnectionId;
        private string frameColor;

        /// <summary>
        /// Returns null when there is no chart, or when the selection is not exactly one item of a
        /// type with a side card. Entities and text blocks use the application's own side card;
        /// datastore entities ask the active connection's datastore, and get none while no
        /// connection is active.
        /// </summary>
        public object GetSideCardControl()
        {
            if (applicationContext.ActiveChart == null)
                return null;

            string connectionId = applicationContext.ActiveConnectionId;
            // The datastore is fetched before the selection is checked, so the lookup also happens
            // for entities and text blocks. For a datastore entity, a null datastore gives a null
            // result through the null-conditional call.
            IDatastore datastore = applicationContext.DataConnector.DataStores[connectionId];

            var selection = applicationContext.ActiveChart.GetSelection<ChartItem>();
            if (selection.Count == 1)
            {
                ChartItem item = selection.First();

                if (item.ItemType == ChartItemType.Entity || item.ItemType == ChartItemType.TextBlock)
                    return dialogFactory.GetItemSideCard(item);

                if (item.ItemType == ChartItemType.DatastoreEntity)
                    return datastore?.GetEntitySideCardControl(item);
            }

            return null;
        }

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs, then finalization is suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a call with true disposes the application context, which it reaches through a cast
        /// to IDisposable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (applicationContext != null)
                    ((IDisposable)applicationContext).Dispose();
            }
        }

        /// <summary>
        /// Uses the plugin view registered for this connection id. Its toolbar control must be a
        /// WPF FrameworkElement, or the cast throws.
        /// </summary>
        protected virtual void AddPluginToolbar(string pluginName, string connectionId, string connectionName)
        {
            var pluginView = presentationService.GetPluginView(connectionId);
            view.AddConnection(connectionId, connectionName, (System.Windows.FrameworkElement)pluginView.GetToolbarControl());
        }
    }
}
