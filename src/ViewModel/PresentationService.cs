/*
 * Holds the presentation-side services for one application context: the dialog factory taken from
 * the context, the main window, and one plugin view per active connection. ShowMainWindow must run
 * before MainView or GetPluginView are used. It creates the window, builds the plugin views, and
 * only then initializes and shows the window, so the views exist before Init runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio.ViewModel
{
    public class PresentationService : IPresentationService
    {
        private readonly DialogFactory dialogFactory;
        private MainWindow mainWindow;
        private readonly Dictionary<string, IPluginView> pluginViews;

        public PresentationService(IApplicationContext appContext)
        {
            pluginViews = new Dictionary<string, IPluginView>();
            // The concrete DialogFactory is kept because CreateMainWindow and CreateWaitingScreen
            // are called on that type.
            dialogFactory = (DialogFactory)appContext.DialogFactory;
            DomainService = appContext;
        }

        public IMainWindowView MainView => mainWindow;

        public IDialogFactory DialogFactory => dialogFactory;

        public IApplicationContext DomainService { get; private set; }


        public void ShowMainWindow(System.IO.FileInfo openFile)
        {
            mainWindow = dialogFactory.CreateMainWindow(this);
            LoadPluginViews();

            mainWindow.Init(openFile);
            mainWindow.Show();
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an id that got no view, such as
        /// an inactive connection or one whose plugin failed to load.
        /// </summary>
        public IPluginView GetPluginView(string connectionId)
        {
            return pluginViews[connectionId];
        }

        public void InvokePluginOperation(string connectionId, DatastoreCommands command)
        {
            var pluginView = GetPluginView(connectionId);
            pluginView.InvokeCommand(command);
        }

        public IWaitingScreen CreateWaitingScreen(IAsynchronousAction action)
        {
            return dialogFactory.CreateWaitingScreen(action);
        }

        /// <summary>
        /// For each active connection, gets the plugin's view type, checks that it implements
        /// IPluginView, and creates it with this service and the connection id as constructor
        /// arguments. Any failure breaks into an attached debugger, marks the connection inactive
        /// and logs the error, so the other plugins still load.
        /// </summary>
        private void LoadPluginViews()
        {
            foreach (var connection in DomainService.DataConnector.Connections)
            {
                try
                {
                    if (!connection.Value.IsActive)
                        continue;

                    var configuration = DomainService.DataConnector.Configurations[connection.Key];
                    Type viewClass = DomainService.GetPluginViewClass(configuration.PluginName);
                    if (!viewClass.GetInterfaces().Contains(typeof(IPluginView)))
                    {
                        throw new InvalidOperationException("Плагин возвращает некорректный тип представления: он не реализует IPluginView.");
                    }

                    var view = (IPluginView)Activator.CreateInstance(viewClass, this , connection.Key);
                    pluginViews.Add(connection.Key, view);
                }
                catch (Exception exception)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    if (connection.Value != null) connection.Value.IsActive = false;
                    DomainService.Logger.WriteError(exception);
                }
            }
        }
    }
}
