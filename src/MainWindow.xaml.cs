/*
 * Hosts the chart editor's main window and forwards most user actions to a MainWindowPresenter,
 * which it creates with itself as the view and sets as the DataContext. Each open chart is a
 * ChromeTabItem whose Content is a ChartControl and whose Header is a ContentControl holding the
 * title; a trailing "*" on that title marks unsaved changes, and MarkTabAsModified and Save add
 * and remove it. Connections live in two places that must stay in step: the connections collection
 * bound to cbConnections, and the toolBars dictionary keyed by the same DatabaseConnectionId
 * objects. Init must run after construction and before use, because it fills the combo boxes and
 * opens the first chart tab, which most handlers read through tcCharts.SelectedItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zallatra.Visio.Controls;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.Domain.Metadata;
using Zallatra.Visio.ViewModel;
using Zallatra.Visio.ViewModel.Views;
using Microsoft.Win32;

namespace Zallatra.Visio {
    public partial class MainWindow : Window, IMainWindowView {

        #region Fields

        /// <summary>
        /// Created in the constructor with this window as its view, so its calls back into the
        /// IMainWindowView members can arrive any time after construction.
        /// </summary>
        private readonly MainWindowPresenter presenter;
        private readonly IPresentationService presentationService;
        /// <summary>
        /// Set only when the tab selection changes; most handlers declare a local of the same name
        /// and read the selected tab directly.
        /// </summary>
        private ChartControl selectedChart;
        /// <summary>
        /// One menu instance is shared by every tab header; its single item acts on whichever tab
        /// is selected.
        /// </summary>
        private readonly ContextMenu tabItemHeaderContextMenu;
        /// <summary>
        /// Only ever incremented, so titles stay unique after tabs close: if three charts were
        /// created and one closed, the next is still "Схема 4".
        /// </summary>
        private int lastChartIndex;
        /// <summary>
        /// Bound to cbConnections in Init; every entry has a matching key in toolBars, and the
        /// selection handler relies on that match.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<DatabaseConnectionId> connections;
        /// <summary>
        /// Holds each connection's toolbar so it can be shown while its connection is selected and
        /// removed from spCustomPanel when the connection closes.
        /// </summary>
        private readonly Dictionary<DatabaseConnectionId, System.Windows.FrameworkElement> toolBars;

        private readonly DialogFactory dlgFactory;
        public static RoutedCommand SetModeCommand = new RoutedCommand ();
        /// <summary>
        /// When set, MainWindow_OnClosing returns at once and skips the unsaved-changes prompts for
        /// every tab.
        /// </summary>
        private bool isUnexpectedShutdown = false;

        #endregion

        #region Constructors

        /// <summary>
        /// The presenter is created and made DataContext before InitializeComponent, so bindings in
        /// the markup find it when the controls are built.
        /// </summary>
        public MainWindow (IPresentationService viewService) {
            this.presentationService = viewService;
            toolBars = new Dictionary<DatabaseConnectionId, FrameworkElement> ();
            connections = new System.Collections.ObjectModel.ObservableCollection<DatabaseConnectionId> ();
            // Direct cast: construction throws InvalidCastException if the service's factory is
            // any other type.
            dlgFactory = (DialogFactory)presentationService.DialogFactory;

            presenter = new MainWindowPresenter (this, presentationService);
            this.DataContext = presenter;
            InitializeComponent ();

            this.tabItemHeaderContextMenu = GetTabItemHeaderContextMenu ();
            try {
                // A missing watermark resource is caught as FileNotFoundException and hides the
                // image; any other exception leaves the constructor.
                var uri = presentationService.DomainService.ResourcesManager.FindGlobalResource ("watermark");
                imgWatermark.Source = new System.Windows.Media.Imaging.BitmapImage (uri);
                imgWatermark.Visibility = Visibility.Visible;
            }
            catch (FileNotFoundException) {
                imgWatermark.Visibility = Visibility.Collapsed;
            }
            // Opacity is applied whether or not the image loaded.
            imgWatermark.Opacity = ApplicationConfiguration.Instance.WatermarkOpacity;
        }

        #endregion

        #region Properties

        public string ActiveConnectionId {
            get {
                var selected = cbConnections.SelectedItem;
                // Returns null when the combo box has no selection, for example before any
                // connection is added.
                return selected != null ? ((DatabaseConnectionId) cbConnections.SelectedItem).ContextId : null;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Runs the start-up order: connections, archetype list, frame colours, then the first
        /// chart, and only then the button and title refresh that need a selected tab.
        /// </summary>
        public void Init (FileInfo openFile) {
            presenter.LoadConnections ();
            var archetypes = presenter.GetArchetypes ().ToList ();
            cbArchetypes.ItemsSource = archetypes;
            // The first archetype is preselected because PanelItem_OnClick casts
            // cbArchetypes.SelectedItem and reads its Name.
            if (archetypes.Any ()) {
                cbArchetypes.SelectedIndex = 0;
            }
            cbConnections.ItemsSource = connections;
            // Selects the first connection only if the collection already holds entries when it is
            // bound.
            if (connections.Count > 0)
                cbConnections.SelectedIndex = 0;
            // Reflection over the static properties of System.Windows.Media.Colors yields the
            // names of WPF's predefined colours in declaration order.
            var frameColors = typeof (System.Windows.Media.Colors).GetProperties ().Select (c => c.Name).ToList ();
            cbEntityFrameColors.ItemsSource = frameColors;
            // If "Red" were absent IndexOf would give -1, which leaves the combo box with no
            // selection.
            cbEntityFrameColors.SelectedIndex = frameColors.IndexOf ("Red");
            // Without a file an empty chart is opened; with one, the file's full path is loaded
            // and its short name becomes the tab title.
            if (openFile == null) {
                presenter.AddNewChart ();
            } else {
                LoadChartFile (openFile.FullName, openFile.Name);
            }
            presenter.RefreshButtonEnables ();
            // Reads the selected tab, so it only works once one of the branches above has produced
            // a chart tab.
            MarkTabAsModified ();
        }

        /// <summary>
        /// Registers a new connection, shows its toolbar and flips its data-source menu from
        /// "connect" to "close"; a connection already in the collection is not added again, though
        /// the enable refresh still runs.
        /// </summary>
        public void AddConnection(string connectionId, string instanceName, FrameworkElement toolBar) {
            var c=new DatabaseConnectionId() { ContextId = connectionId, InstanceName = instanceName };
            // Membership is decided by DatabaseConnectionId's own equality, and the same object is
            // then used as the toolBars key.
            if (!connections.Contains(c)) {
                connections.Add(c);
                // The toolbar is stored before the next line selects the connection, because the
                // combo box selection handler looks the connection up in toolBars.
                toolBars.Add(c, toolBar);
                cbConnections.SelectedItem = c;
                spCustomPanel.Children.Add(toolBar);
                if (miDataSources.Items.Count > 0) {
                    // Finds the parent menu whose header equals the instance name; First throws if
                    // FillConnectionsMenu created none. Child 0 is the connect item and child 1
                    // the close item.
                    MenuItem mi = miDataSources.Items.Cast<MenuItem>().First(mi1 => mi1.Header.ToString() == instanceName);
                    ((MenuItem) mi.Items[0]).IsEnabled = false;
                    ((MenuItem)mi.Items[1]).IsEnabled = true;
                }
            }
            // On the first connection the data-sources menu is enabled and the only entry is
            // selected.
            if (connections.Count == 1) {
                cbConnections.SelectedIndex = 0;
                miDataSources.IsEnabled = true;
            }
            SetEnabledButtonsBySelection();
        }

        /// <summary>
        /// Undoes AddConnection for the given context id; an unknown id changes nothing apart from
        /// reselecting the first remaining entry and refreshing the buttons.
        /// </summary>
        public void CloseConnection(string connectionId) {
            DatabaseConnectionId connection = connections.FirstOrDefault(c => c.ContextId == connectionId);
            if (connection != null) {
                // The connection leaves the collection while its toolbar is still in toolBars, so
                // any selection change raised by the removal finds toolbars only for connections
                // still present.
                connections.Remove(connection);
                spCustomPanel.Children.Remove(toolBars[connection]);
                toolBars.Remove(connection);
                // Same header lookup as in AddConnection; re-enables connect and disables close
                // for this data source.
                MenuItem item = miDataSources.Items.Cast<MenuItem>().First(mi => mi.Header.ToString() == connection.InstanceName);
                ((MenuItem) item.Items[0]).IsEnabled = true;
                ((MenuItem) item.Items[1]).IsEnabled = false;
            }
            // Moves the selection to the first remaining connection; with none left the selection
            // is left as the removal set it.
            if (connections.Count > 0)
                cbConnections.SelectedIndex = 0;
            SetEnabledButtonsBySelection();
        }

        public void SetUndoEnabled (bool value) {
            btnUndo.IsEnabled = value;
            miUndo.IsEnabled = value;
        }

        public void SetRedoEnabled (bool value) {
            btnRedo.IsEnabled = value;
            miRedo.IsEnabled = value;
        }

        /// <summary>
        /// Builds one submenu per configuration key, each with exactly two children in fixed order:
        /// index 0 connects, index 1 closes. AddConnection and CloseConnection address them by
        /// those indexes.
        /// </summary>
        public void FillConnectionsMenu(IDictionary<string, Configuration> connectionsData) {
            foreach (string key in connectionsData.Keys) {
                MenuItem menuParent=new MenuItem(){Header = key};
                // Tag carries the Configuration that MiConnect_OnClick hands to the presenter.
                MenuItem menuItem = new MenuItem() { Header = "Соединиться", Tag = connectionsData[key], IsEnabled = false};
                menuItem.Click+=new RoutedEventHandler(MiConnect_OnClick);
                // Tag carries the key; MiDisconnect_OnClick compares it with InstanceName, so a
                // key must equal the instance name used when that connection was added.
                MenuItem menuItemClose = new MenuItem() { Header = "Закрыть соединение", Tag = key };
                menuItemClose.Click += new RoutedEventHandler(MiDisconnect_OnClick);
                menuParent.Items.Add(menuItem);
                menuParent.Items.Add(menuItemClose);
                miDataSources.Items.Add(menuParent);
            }
        }

        /// <summary>
        /// Routes to the toolbar of the presenter's active connection by passing its ContextId on.
        /// </summary>
        public void InvokeEventHandler(EventType type, object sender) {
            InvokeEventHandler(type, sender, presenter.ActiveConnectionId.ContextId);
        }

        /// <summary>
        /// Dispatches an event to a connection toolbar by reflection: scans the toolbar's public
        /// methods and invokes the first whose ExternalEventHandlerAttribute has a matching Type,
        /// passing sender as the only argument.
        /// </summary>
        public void InvokeEventHandler(EventType type, object sender, string connectionId) {
            // First throws if no toolbar is registered under the given context id.
            FrameworkElement element = toolBars.First(tb => tb.Key.ContextId == connectionId).Value;
            Type t = element.GetType();
            System.Reflection.MethodInfo[] methods = t.GetMethods(); 
            foreach (System.Reflection.MethodInfo method in methods) {
               var  attrs = method.GetCustomAttributes(typeof (ExternalEventHandlerAttribute), false);
               // Methods with no attribute, or with more than one, are skipped.
               if (attrs.Length != 1) {
                   continue;
               }
               var attr = method.GetCustomAttribute<ExternalEventHandlerAttribute>();
               var eventType = attr.Type;
               if (eventType == type) {
                   // The handler must take exactly one parameter that accepts sender; break stops
                   // at the first match, so later methods marked with the same type are never
                   // called.
                   method.Invoke(element, new object[] { sender });
                   break;
               }
            }
        }

        public ChartItemType? GetAddingItemType() {
            return presenter.AddedItemType;
        }

        public ChartItemCreationParameters GetAddingItemParameters() {
            return presenter.AddingItemParameters;
        }

        /// <summary>
        /// Ends the add-item mode started by BtnAddText_OnClick or PanelItem_OnClick: the text
        /// button is unchecked and the custom cursor is dropped by setting Cursor to null.
        /// </summary>
        public void EndAddingItem() {
            this.tcCharts.Focus();
            this.btnAddText.IsChecked = false;
            presenter.EndAddingItem();
            Cursor = null;
        }

        /// <summary>
        /// Wraps the presenter's chart in a new ChartControl and tab; adding the tab selects it, so
        /// TcCharts_OnSelectionChanged runs and the new chart becomes active.
        /// </summary>
        public void AddNewChart(ChartPresenter newChartPresenter) {
            // Pre-increment makes the first chart "Схема 1".
            var newTitle = string.Format("Схема {0}", ++lastChartIndex);
            var chartControl = new ChartControl(presentationService, newChartPresenter);
            chartControl.SelectionChanged += this.ChartControl_SelectionChanged;
            // Chart edits come back through this handler to update the "*" marker and the
            // presenter's button states.
            chartControl.ChartModified += this.chartControl_ChartModified;

            var newTab = new ChromeTabs.ChromeTabItem {
                FocusVisualStyle = null,
                Header = new ContentControl {
                    Content = newTitle,
                    ContextMenu = this.tabItemHeaderContextMenu,
                    ToolTip = newTitle
                },
                Content = chartControl
            };
            newTab.Closing += this.NewTab_Closing;
            newTab.Closed += this.NewTab_Closed;
            // Items.Add returns the new tab's index, which is selected straight away.
            tcCharts.SelectedIndex = tcCharts.Items.Add(newTab);
            miClose.IsEnabled = tcCharts.Items.Count > 0;
            miCloseAll.IsEnabled = tcCharts.Items.Count > 0;
            SetEnabledButtonsBySelection();
        }

        #endregion

        #region tabs control

        /// <summary>
        /// The selection count is not used; every change recalculates all buttons and rebuilds the
        /// side card.
        /// </summary>
        private void ChartControl_SelectionChanged (object sender, int count) {
            SetEnabledButtonsBySelection();
            SetSideEntityCard();
        }

        /// <summary>
        /// Lets the host close the window without the per-tab save prompts.
        /// </summary>
        internal void MarkUnexpectedShutdown () {
            isUnexpectedShutdown = true;
        }

        #endregion

        #region Private

        /// <summary>
        /// The ChromeTabItem Closing event delivers a CancelEventArgs; the close is cancelled when
        /// the user cancels or the save fails.
        /// </summary>
        private void NewTab_Closing (object sender, EventArgs e) {
            ((System.ComponentModel.CancelEventArgs) e).Cancel = !BeforeCloseTab((ChromeTabs.ChromeTabItem) sender);
        }

        private void NewTab_Closed (object sender, EventArgs e) {
            AfterCloseTab();
        }

        /// <summary>
        /// Raised after every button enable refresh, at the end of SetEnabledButtonsBySelection.
        /// </summary>
        public event EventHandler EnableStatusRefreshed;

        protected virtual void OnEnableStatusRefreshed () {
            var handler = this.EnableStatusRefreshed;
            if (handler != null) {
                handler(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keeps the title's trailing "*" in line with the selected chart's IsModified, and enables
        /// saving while the marker is present. Example: a modified chart titled "Схема 2" becomes
        /// "Схема 2*"; once unmodified it returns to "Схема 2".
        /// </summary>
        private void MarkTabAsModified () {
            var selectedTab = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
            var selectedChart = (ChartControl) selectedTab.Content;
            var contentControl = (ContentControl) selectedTab.Header;
            var title = contentControl.Content.ToString();
            if (selectedChart.IsModified && !title.EndsWith("*")) {
                contentControl.Content += "*";
                btnSaveChart.IsEnabled = true;
                muSaveChart.IsEnabled = true;
            }
            if ((!selectedChart.IsModified) && title.EndsWith("*")) {
                // TrimEnd removes every trailing asterisk, not just one.
                contentControl.Content = contentControl.Content.ToString().TrimEnd('*');
                btnSaveChart.IsEnabled = false;
                muSaveChart.IsEnabled = false;
            }
        }

        /// <summary>
        /// Built once in the constructor and shared by all tab headers.
        /// </summary>
        private ContextMenu GetTabItemHeaderContextMenu () {
            var cm = new ContextMenu();
            var close = new MenuItem() { Header = "Закрыть" };
            close.Click += this.closeMenuItem_Click;
            cm.Items.Add(close);
            return cm;
        }

        private void closeMenuItem_Click (object sender, RoutedEventArgs e) {
            var selectedTab = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
            CloseTab(selectedTab);
        }

        /// <summary>
        /// Selects the tab first because BeforeCloseTab may call Save, which works on the selected
        /// tab; the tab is removed only if BeforeCloseTab allows it.
        /// </summary>
        private void CloseTab (ChromeTabs.ChromeTabItem item) {
            tcCharts.SelectedItem = item;
            var closed = BeforeCloseTab(item);
            if (closed) {
                tcCharts.RemoveTab(tcCharts.SelectedItem);
                AfterCloseTab();
            }
        }

        /// <summary>
        /// Returns true when the tab may close: at once if the chart is unmodified; otherwise
        /// Cancel or a failed or cancelled save keeps it open, Yes saves and closes the chart, and
        /// No discards the changes.
        /// </summary>
        private bool BeforeCloseTab (ChromeTabs.ChromeTabItem item) {
            ChartControl chartControl = (ChartControl)item.Content;
            if (!chartControl.IsModified) {
                return true;
            }
            var result= MessageBox.Show("На схеме есть несохраненные изменения. Сохранить?", 
                string.Format("{0} - Сохранение", ((ContentControl)item.Header).Content), 
                MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Cancel) {
                return false;
            }
            if (result == MessageBoxResult.Yes) {
                var saved=Save();
                if (!saved) {
                    return false;
                }
                // ChartControl.Close is called only after a successful save; the No branch does
                // not call it.
                chartControl.Close();
            }
            return true;
        }

        /// <summary>
        /// Close menus stay enabled only while at least one tab remains.
        /// </summary>
        private void AfterCloseTab () {
            miClose.IsEnabled = tcCharts.Items.Count > 0;
            miCloseAll.IsEnabled = tcCharts.Items.Count > 0;
            SetEnabledButtonsBySelection();
        }

        #endregion

        #region Event handlers

        private void BtnCreateNewChart_OnClick (object sender, RoutedEventArgs e) {
            presenter.AddNewChart();
            MarkTabAsModified();
        }

        private void chartControl_ChartModified (object sender, EventArgs e) {
            MarkTabAsModified();
            presenter.RefreshButtonEnables();
        }

        private void BtnApplyEntityFrameSettings_OnClick (object sender, RoutedEventArgs e) {
            presenter.SetEntityFrame();
        }

        private void BtnEraseEntityFrame_OnClick (object sender, RoutedEventArgs e) {
            presenter.ClearEntityFrame();
        }

        private void BtnRelayout_OnClick (object sender, RoutedEventArgs e) {
            // The wait cursor is reset in finally so an exception from the presenter cannot leave
            // it showing.
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                presenter.RelayoutChart();
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnSettings_OnClick (object sender, RoutedEventArgs e) {
            presenter.ShowSettings();
        }

        private void DeleteEntityCommand_Executed (object sender, ExecutedRoutedEventArgs e) {
            presenter.Delete();
        }

        private void TcCharts_OnSelectionChanged (object sender, SelectionChangedEventArgs e) {
            // The selection is null while the last tab is being removed; there is then no chart to
            // activate.
            if (tcCharts.SelectedItem == null) {
                return;
            }
            selectedChart = (ChartControl)((ChromeTabs.ChromeTabItem)tcCharts.SelectedItem).Content;
            selectedChart.SetActive();
            // The fold and unfold buttons mirror each other, so exactly one of them is enabled for
            // the chart just selected.
            btnFolding.IsEnabled = !selectedChart.IsFolding;
            btnUnfolding.IsEnabled = !btnFolding.IsEnabled;
            SetEnabledButtonsBySelection();
            presenter.RefreshButtonEnables();
        }

        /// <summary>
        /// Asks the presenter, per control, whether the action applies to the current chart,
        /// selection and connection, then notifies EnableStatusRefreshed subscribers.
        /// </summary>
        private void SetEnabledButtonsBySelection () {
            btnShow.IsEnabled = presenter.CanShowCard();
            btnApplyEntityFrameSettings.IsEnabled = presenter.CanSetEntityFrame();
            btnEraseEntityFrame.IsEnabled = presenter.CanClearEntityFrame();
            btnIncreaseIcon.IsEnabled = presenter.CanIncreaseIcon();
            btnDecreaseIcon.IsEnabled = presenter.CanDecreaseIcon();
            btnChangeImage.IsEnabled = presenter.CanSetEntityImage();
            miDelete.IsEnabled = presenter.CanDelete();
            miMergeEntities.IsEnabled = presenter.CanMergeEntities();
            btnMergeEntities.IsEnabled = presenter.CanMergeEntities();
            btnSaveChart.IsEnabled = presenter.IsCanSaveActiveChart;
            btnAddRelation.IsEnabled = presenter.CanAddRelation();
            muSaveChart.IsEnabled = presenter.IsCanSaveActiveChart;
            btnIncreaseFont.IsEnabled = presenter.CanIncreaseChartFont();
            btnDecreaseFont.IsEnabled = presenter.CanDecreaseChartFont();
            OnEnableStatusRefreshed();
        }

        private void BtnSaveChart_OnClick (object sender, RoutedEventArgs e) {
            Save();
        }

        /// <summary>
        /// Saves the selected chart and returns whether it ended up saved. An unmodified chart
        /// counts as saved; a chart loaded from a file is saved in place; otherwise, or when the
        /// in-place save throws SaveFileException, a Save As dialog is shown.
        /// </summary>
        private bool Save() {
            var selectedTab = (ChromeTabs.ChromeTabItem)tcCharts.SelectedItem;
            var selectedChart = (ChartControl)selectedTab.Content;
            var contentControl = (ContentControl)selectedTab.Header;
            if (!selectedChart.IsModified) {
                return true;
            }
            if (selectedChart.IsFromFile) {
                try {
                    selectedChart.Save();
                    contentControl.Content = contentControl.Content.ToString().TrimEnd('*');
                    return true;
                }
                catch (Domain.Exceptions.SaveFileException ex) {
                    // After the warning, control falls through to the Save As dialog below.
                    dlgFactory.ShowWarning(ex.Message);
                }
            }
            var saveDialog = new SaveFileDialog();
            // The suggested name drops the "*" marker and everything from the first ".dvch~": a
            // title "plan.dvch~*" suggests "plan".
            var originName = contentControl.Content.ToString().TrimEnd('*');
            if (originName.EndsWith(".dvch~"))
                originName = originName.Remove(originName.IndexOf(".dvch~"));
            saveDialog.FileName = originName;
            saveDialog.DefaultExt = ".dvch";
            saveDialog.Filter = "Zallatra Visio Chart  (.dvch)|*.dvch";
            bool? dialogResult = saveDialog.ShowDialog();
            if (dialogResult ?? false) {
                var path = saveDialog.FileName;
                selectedChart.Save(path);
                // The new title is the bare file name without "*", which also clears the unsaved
                // marker.
                contentControl.Content = saveDialog.SafeFileName;
            }
            // False when the user cancelled the dialog, which makes BeforeCloseTab keep the tab
            // open.
            return dialogResult.Value;
        }

        private void BtnLoadChart_OnClick (object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                                                Multiselect = false,
                                                DefaultExt = ".dvch",
                                                Filter =
                                                    "Zallatra Visio Chart  (.dvch)|*.dvch;*.dvch~"
                                            };
            bool? result = dialog.ShowDialog();
            if (result ?? false) {
                LoadChartFile(dialog.FileName, dialog.SafeFileName);
            }
        }

        /// <summary>
        /// Opens a file in a new tab: the presenter adds a chart, which is assumed to become the
        /// selected tab, then its title and tooltip are set to baseName before the file is read.
        /// </summary>
        private void LoadChartFile(string fullPath, string baseName) {
            try {
                presenter.AddNewChart ();
                var selectedTab = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
                var selectedChart = (ChartControl) selectedTab.Content;
                var contentControl = (ContentControl) selectedTab.Header;
                contentControl.Content = baseName;
                contentControl.ToolTip = baseName;
                selectedChart.Load(fullPath);
            }
            catch (InvalidOperationException ex) {
                if (System.Diagnostics.Debugger.IsAttached) {
                    System.Diagnostics.Debugger.Break();
                }
                dlgFactory.ShowError("Во время загрузки произошла ошибка:\n" + ex.Message);
            }
        }

        private void MiCloseAll_OnClick (object sender, RoutedEventArgs e) {
            // The items are copied first because CloseTab removes tabs from the collection being
            // iterated; tabs whose close the user cancels stay open.
            var tabs = tcCharts.Items.Cast<ChromeTabs.ChromeTabItem>().ToList();
            foreach (var item in tabs) {
                CloseTab(item);
            }
        }

        private void MiExit_OnClick (object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Hands the selection to the presenter and shows only the selected connection's toolbar;
        /// with no selection the toolbars keep their current visibility.
        /// </summary>
        private void CbConnections_OnSelectionChanged (object sender, SelectionChangedEventArgs e) {
            DatabaseConnectionId newConnection = (DatabaseConnectionId) cbConnections.SelectedItem;
            presenter.ActiveConnectionId = newConnection;
            if (newConnection != null) {
                foreach (var value in toolBars.Values) {
                    value.Visibility = Visibility.Collapsed;
                }
                toolBars[newConnection].Visibility = Visibility.Visible;
            }
            SetEnabledButtonsBySelection();
            SetSideEntityCard();
        }

        private void BtnUndo_OnClick(object sender, RoutedEventArgs e) {
            presenter.Undo();
        }

        private void BtnRedo_OnClick(object sender, RoutedEventArgs e) {
            presenter.Redo();
        }

        private void MiConnect_OnClick(object sender, RoutedEventArgs e) {
            var menu = (MenuItem) sender;
            // The Configuration was stored in Tag by FillConnectionsMenu.
            var configuration = (Configuration) menu.Tag;
            presenter.AddConnection(configuration);
        }

        private void MiDisconnect_OnClick(object sender, RoutedEventArgs e) {
            var menu = (MenuItem)sender;
            string instanceName = menu.Tag.ToString();
            // Maps the menu's key to a live connection by instance name; if it is not connected
            // nothing happens.
            DatabaseConnectionId key=connections.FirstOrDefault(c=>c.InstanceName==instanceName);
            if (key!=null) presenter.CloseConnection(key.ContextId);
        }

        /// <summary>
        /// Exports the selected chart to a JPEG file. Selection display is switched off before the
        /// dialog and back on in every path, and the menu item's Tag gives the percentage passed to
        /// SaveAsImage; a Tag of "50" gives 50.
        /// </summary>
        private void MiSaveAsImage_OnClick (object sender, RoutedEventArgs e) {
            var selectedTab = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
            var selectedChart = (ChartControl) selectedTab.Content;
            var contentControl = (ContentControl) selectedTab.Header;
            string title = contentControl.Content.ToString();
            SaveFileDialog saveDialog = new SaveFileDialog();
            // The suggested name drops the "*" marker and any whitespace before it.
            saveDialog.FileName = title.TrimEnd('*').TrimEnd();
            saveDialog.DefaultExt = ".jpg";
            saveDialog.Filter = "Изображение (.jpg, .jpeg)|*.jpg; *.jpeg";
            selectedChart.ResetSelection(false);
            var dialogResult = saveDialog.ShowDialog();
            if (dialogResult ?? false) {
                Mouse.OverrideCursor = Cursors.Wait;
                try {
                    var source = (MenuItem)sender;
                    var percentage = Convert.ToInt32(source.Tag);
                    var path = saveDialog.FileName;
                    var result = selectedChart.SaveAsImage(path, percentage);
                    // The success message appears only when SaveAsImage reports true.
                    if (result)
                        dlgFactory.ShowMessage("Изображение было успешно сохранено.");
                }
                finally {
                    Mouse.OverrideCursor = null;
                    selectedChart.ResetSelection(true);
                }
            }
            else {
                selectedChart.ResetSelection(true);
            }
        }

        private void MiHelp_OnClick (object sender, RoutedEventArgs e) {
            dlgFactory.OpenHelp();
        }

        private void SelectAllCommand_OnExecuted (object sender, ExecutedRoutedEventArgs e) {
            presenter.SelectAllEntities();
        }

        private void ZoomInCommand_OnExecuted (object sender, ExecutedRoutedEventArgs e) {
            var selectedTab = (ChromeTabs.ChromeTabItem)tcCharts.SelectedItem;
            var selectedChart = (ChartControl)selectedTab.Content;
            selectedChart.ZoomInCenter();
        }

        private void ZoomOutCommand_OnExecuted (object sender, ExecutedRoutedEventArgs e) {
            var selectedTab = (ChromeTabs.ChromeTabItem)tcCharts.SelectedItem;
            var selectedChart = (ChartControl)selectedTab.Content;
            selectedChart.ZoomOutCenter();
        }

        /// <summary>
        /// During InitializeComponent, btnPointer gets IsChecked="True" and fires this handler
        /// before btnManipulator and tcCharts are created. The null checks cover that moment.
        /// </summary>
        private void BtnPointer_OnChecked (object sender, RoutedEventArgs e) {
            if (btnManipulator != null)
                btnManipulator.IsChecked = false;
            if (tcCharts != null) {
                var tabItem = (ChromeTabs.ChromeTabItem)tcCharts.SelectedItem;
                var chart = (ChartControl)tabItem.Content;
                btnAddNode.IsEnabled = true;
                chart.SetPointerMode();
            }
        }

        /// <summary>
        /// btnPointer and btnManipulator act as a pair: unchecking one checks the other. Their
        /// Checked/Unchecked handlers call each other through IsChecked, so the mode always ends up
        /// set on the selected chart.
        /// </summary>
        private void BtnPointer_OnUnchecked (object sender, RoutedEventArgs e) {
            btnManipulator.IsChecked = true;
            var tabItem = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
            var chart = (ChartControl) tabItem.Content;
            btnAddNode.IsEnabled = false;
            chart.SetManipulatorMode();
        }

        /// <summary>
        /// Unchecking btnPointer runs BtnPointer_OnUnchecked, which finds btnManipulator already
        /// checked and so raises no further event; manipulator mode is therefore set twice, and
        /// adding nodes is disabled in this mode.
        /// </summary>
        private void BtnManipulator_OnChecked (object sender, RoutedEventArgs e) {
            btnPointer.IsChecked = false;
            var tabItem = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
            var chart = (ChartControl) tabItem.Content;
            btnAddNode.IsEnabled = false;
            chart.SetManipulatorMode();
        }

        /// <summary>
        /// Checking btnPointer runs BtnPointer_OnChecked, whose own uncheck of btnManipulator is
        /// already in effect, so the recursion stops there.
        /// </summary>
        private void BtnManipulator_OnUnchecked (object sender, RoutedEventArgs e) {
            btnPointer.IsChecked = true;
            var tabItem = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
            var chart = (ChartControl) tabItem.Content;
            btnAddNode.IsEnabled = true;
            chart.SetPointerMode();
        }

        /// <summary>
        /// Toggles between pointer and manipulator mode through the buttons, so the same handlers
        /// keep the chart and btnAddNode in step.
        /// </summary>
        private void SetModeCommand_OnExecuted (object sender, ExecutedRoutedEventArgs e) {
            SwitchMode();
        }

        /// <summary>
        /// Folding and unfolding set each other's button state, matching what
        /// TcCharts_OnSelectionChanged derives from IsFolding on a tab switch.
        /// </summary>
        private void BtnFolding_OnClick (object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                var tabItem = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
                var chart = (ChartControl) tabItem.Content;
                chart.SetFolding(true);
                btnFolding.IsEnabled = false;
                btnUnfolding.IsEnabled = true;
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnUnfolding_OnClick (object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                var tabItem = (ChromeTabs.ChromeTabItem) tcCharts.SelectedItem;
                var chart = (ChartControl) tabItem.Content;
                chart.SetFolding(false);
                btnFolding.IsEnabled = true;
                btnUnfolding.IsEnabled = false;
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// The presenter is disposed only after the window has actually closed, not when the close
        /// was cancelled.
        /// </summary>
        private void MainWindow_OnClosed (object sender, EventArgs e) {
            presenter.Dispose();
        }

        private void MiRemoveNoFrame_OnClick (object sender, RoutedEventArgs e) {
            presenter.RemoveNoFrame();
        }

        private void MiMergeEntities_OnClick (object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                presenter.MergeEntities();
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void MiAbout_OnClick(object sender, RoutedEventArgs e) {
            var about = new About();
            about.Owner = this;
            about.ShowDialog();
        }

        #endregion

        private void BtnChangeImage_OnClick (object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                Multiselect = false,
                Filter = "Изображение  (.png, .jpg, .jpeg)|*.png; *.jpg; *.jpeg"
            };
            bool? result = dialog.ShowDialog();
            // Only a file the user confirmed is passed to the presenter.
            if (result ?? false) {
                presenter.SetEntityImage(dialog.FileName);
            }
        }

        private void BtnIncreaseIcon_OnClick (object sender, RoutedEventArgs e) {
            presenter.IncreaseIcon();
        }

        private void BtnDecreaseIcon_OnClick (object sender, RoutedEventArgs e) {
            presenter.DecreaseIcon();
        }

        private void BtnAddNode_OnClick (object sender, RoutedEventArgs e) {
            var selectedTab = (ChromeTabs.ChromeTabItem)tcCharts.SelectedItem;
            var selectedChart = (ChartControl)selectedTab.Content;
            // Add-node mode is entered on the selected chart only; btnAddNode is disabled while in
            // manipulator mode.
            selectedChart.EnableAddNodeMode();
        }

        private void BtnMergeEntities_OnClick (object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            // The wait cursor is reset in finally so an exception from the merge cannot leave it
            // showing.
            try {
                presenter.MergeEntities();
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Starts placing a text item: leaves manipulator mode first, shows a text cursor and tells
        /// the presenter which item type to add; EndAddingItem later clears both.
        /// </summary>
        private void BtnAddText_OnClick(object sender, RoutedEventArgs e) {
            if (IsManipulatorMode()) {
                SwitchMode();
            }
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The cursor image is an embedded resource; its hotspot is set at the top-left corner,
            // and the bitmap is disposed once the cursor has been created from it.
            using (var stream = executingAssembly.GetManifestResourceStream("Zallatra.Visio.Icons.editing-text-cur.png"))
            using (var bitmap = new System.Drawing.Bitmap(stream)) {
                Cursor = CursorHelper.CreateCursor(bitmap, 0, 0);
            }
            presenter.InitAddingItem(ChartItemType.Text);
        }

        /// <summary>
        /// Starts placing an entity: the button's Image source supplies the cursor, the selected
        /// archetype's name and the button's Tag go to the presenter.
        /// </summary>
        private void PanelItem_OnClick (object sender, RoutedEventArgs e) {
            if (IsManipulatorMode()) {
                SwitchMode();
            }
            var button = (Button) sender;
            var imgPath = ((Image) button.Content).Source.ToString();
            // The image source must resolve to a local file, since System.Drawing.Bitmap is built
            // from a file path.
            var path = new Uri(imgPath).LocalPath;
            using (var bitmap = new System.Drawing.Bitmap(path)) {
                Cursor = CursorHelper.CreateCursor(bitmap, 0, 0);
            }
            presenter.InitAddingItem(ChartItemType.Entity, ((EntityArchetype) cbArchetypes.SelectedItem).Name,
                button.Tag.ToString());
        }

        /// <summary>
        /// Unchecking the active button makes its Unchecked handler check the other, which flips
        /// the chart's mode; if neither is checked nothing happens.
        /// </summary>
        private void SwitchMode () {
            if (IsPointerMode()) {
                btnPointer.IsChecked = false;
            }
            else if (IsManipulatorMode()) {
                btnManipulator.IsChecked = false;
            }
        }

        private bool IsManipulatorMode () {
            // IsChecked is nullable, so an indeterminate state counts as not checked.
            return btnManipulator.IsChecked != null && ((bool) btnManipulator.IsChecked);
        }

        private bool IsPointerMode () {
            return btnPointer.IsChecked != null && ((bool) btnPointer.IsChecked);
        }

        private void BtnAddRelation_OnClick (object sender, RoutedEventArgs e) {
             presenter.AddRelation();
        }

        private void BtnShow_OnClick (object sender, RoutedEventArgs e) {
            presenter.ShowCard();
        }

        private void BtnIncreaseFont_OnClick (object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                presenter.IncreaseChartFont();
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnDecreaseFont_OnClick (object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                presenter.DecreaseChartFont();
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnMoveToNewChart_OnClick(object sender, RoutedEventArgs e) {
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                presenter.MoveSelectionToNewChart();
            }
            finally {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Unless the shutdown was marked unexpected, each tab is closed with its save prompt; if
        /// the user cancels any of them, tabs remain and the window stays open.
        /// </summary>
        private void MainWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (isUnexpectedShutdown) {
                return;
            }
            // Copied to a list because CloseTab removes tabs from tcCharts.Items during the loop.
            var tabs = new List <ChromeTabs.ChromeTabItem>(tcCharts.Items.Cast<ChromeTabs.ChromeTabItem>());
            foreach (var item in tabs) {
                CloseTab(item);
            }
            if (tcCharts.Items.Count > 0) {
                e.Cancel = true;
            }
        }

        #region Entity side panel

        /// <summary>
        /// The two side panels exclude each other: unchecking the card toggle runs its Unchecked
        /// handler and hides the card before this panel's width animates from 0 to 250 over 200 ms.
        /// </summary>
        private void tbAdditionalObjects_Checked(object sender, RoutedEventArgs e) {
            if (tbEntityCard.IsChecked.Value) {
                tbEntityCard.IsChecked = false;
            }
            var widthAnimation = new System.Windows.Media.Animation.DoubleAnimation {
                From = 0,
                To = 250,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            grAdditionalObjectsPanel.BeginAnimation(WidthProperty, widthAnimation);
        }

        /// <summary>
        /// Reverses the opening animation, 250 back to 0 over the same 200 ms.
        /// </summary>
        private void tbAdditionalObjects_Unchecked(object sender, RoutedEventArgs e) {
            var widthAnimation = new System.Windows.Media.Animation.DoubleAnimation {
                From = 250,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            grAdditionalObjectsPanel.BeginAnimation(WidthProperty, widthAnimation);
        }

        /// <summary>
        /// Unchecking the other toggle runs tbAdditionalObjects_Unchecked, which animates that
        /// panel closed.
        /// </summary>
        private void tbEntityCard_Checked(object sender, RoutedEventArgs e) {
            if (tbAdditionalObjects.IsChecked.Value) {
                tbAdditionalObjects.IsChecked = false;
            }
            grEntityCard.Visibility = Visibility.Visible;
        }

        private void tbEntityCard_Unchecked(object sender, RoutedEventArgs e) {
            grEntityCard.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces the card content with whatever control the presenter returns for the current
        /// selection; it runs on every chart selection or connection change.
        /// </summary>
        private void SetSideEntityCard() {
            grEntityCardContent.Child = (UIElement)presenter.GetSideCardControl();
        }

        #endregion
    }
}
