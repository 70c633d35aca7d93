/*
 * Creates and shows the application's windows, message boxes, file picker, help viewers, waiting
 * screens and side-card controls, with dialogs owned by one main window. SetApplicationContext
 * must run before CreateMainWindow, which asserts that the context is set and stores both the main
 * window and the presentation service. Later dialogs pass those stored objects as Owner and as
 * constructor arguments, so they rely on CreateMainWindow having run first. Modal dialogs block in
 * ShowDialog until closed, while help windows open modelessly and return at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Zallatra.Visio.Controls;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.Domain.Interfaces;
using System.Diagnostics;
using Zallatra.Visio.ViewModel;
using System.Linq;

namespace Zallatra.Visio
{
    public class DialogFactory : IDialogFactory
    {
        /// <summary>
        /// Caption shared by every message box shown here.
        /// </summary>
        private const String MessagesHeader = "ZALLATRA VISIO";
        /// <summary>
        /// Null until CreateMainWindow runs; before that, dialogs get no owner and ClearEffect
        /// throws a NullReferenceException.
        /// </summary>
        private MainWindow mainWindow;
        private IApplicationContext applicationContext;
        private IPresentationService presentationService;

        public MainWindow CreateMainWindow(IPresentationService viewService)
        {
            // Debug.Assert is compiled only into debug builds, so release builds do not check this
            // call order.
            Debug.Assert(applicationContext != null);
            presentationService = viewService;
            mainWindow = new MainWindow(viewService);
            return mainWindow;
        }

        public void SetApplicationContext(IApplicationContext appContext)
        {
            applicationContext = appContext;
        }

        public void ShowMessage(string message)
        {
            MessageBox.Show(message, MessagesHeader, 
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void ShowError(string message)
        {
            MessageBox.Show(message, MessagesHeader,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowWarning(string message)
        {
            MessageBox.Show(message, MessagesHeader, 
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public Boolean ShowQueryMessage(string message)
        {
            MessageBoxResult result = MessageBox.Show(message, MessagesHeader, 
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Yes gives true and No gives false.
            return (result == MessageBoxResult.Yes);
        }

        public void ShowSettings()
        {
            // ShowDialog blocks until the settings window closes, so ClearEffect runs only
            // afterwards.
            ApplyEffect();
            Settings settings = new Settings { Owner = mainWindow };
            settings.ShowDialog();
            ClearEffect();
        }

        public void ShowCard(ChartItemType itemType)
        {
            ApplyEffect();
            // Only DatastoreEntity opens a card. Any other type opens nothing, but the effect is
            // still applied and cleared.
            if (itemType == ChartItemType.DatastoreEntity)
            {
                ShowCard card = new ShowCard(applicationContext)
                {
                    Owner = mainWindow
                };
                card.ShowDialog();
            }
            ClearEffect();
        }

        public void ShowEditTextWindow(Point positionWindow, Point positionText)
        {
            // Manual startup location makes WPF honour the window position set from positionWindow
            // instead of centring it. The overload below centres the window on the owner when
            // editing an existing text block.
            EditTextWindow textWindow = new EditTextWindow(applicationContext, positionWindow, positionText) 
            { 
                Owner = mainWindow, 
                WindowStartupLocation = WindowStartupLocation.Manual 
            };
            textWindow.ShowDialog();
        }

        public void ShowEditTextWindow(TextBlock data)
        {
            EditTextWindow textWindow = new EditTextWindow(applicationContext, data) 
            { 
                Owner = mainWindow, 
                WindowStartupLocation = WindowStartupLocation.CenterOwner 
            };
            textWindow.ShowDialog();
        }

        public void ShowEditEntityWindow(Point positionWindow, Point positionEntity,
            ChartItemCreationParameters parameters)
        {   
            // Unlike the text editor, no startup location is set here, so placement is left to the
            // window itself.
            EditEntityWindow entityWindow = new EditEntityWindow(applicationContext, 
                positionWindow, positionEntity, parameters) { Owner = mainWindow };
            entityWindow.ShowDialog();
        }

        public void ShowEditEntityWindow(Entity data)
        {
            EditEntityWindow entityWindow = new EditEntityWindow(applicationContext, data) { Owner = mainWindow };
            entityWindow.ShowDialog();
        }

        public void ShowEditRelationWindow(Relation relation)
        {   
            EditRelationWindow relationWindow = new EditRelationWindow(applicationContext,
                relation) { Owner = mainWindow };
            relationWindow.ShowDialog();
        }

        public string OpenFileDialogShow(string filter, string defaultExtension)
        {
            ApplyEffect(); 
            OpenFileDialog dlg = new OpenFileDialog
            {
                Multiselect = false,
                DefaultExt = defaultExtension,
                Filter = filter
            };
            Nullable<bool> result = dlg.ShowDialog();
            // ShowDialog returns null or false when the user cancels. In that case the method
            // returns null instead of a file name.
            string filename = (result.HasValue && result.Value) ? dlg.FileName : null;
            ClearEffect();
            return filename;
        }

        public void OpenHelp()
        {
            HelpViewer helpWindow = new HelpViewer();
            // Show is modeless and returns immediately, so each call opens a separate help viewer.
            helpWindow.Show();
        }

        public void OpenHelpAndNavigate(string id)
        {
            HelpViewer helpWindow = new HelpViewer();
            // Navigation is requested before the window is shown, so it opens on the page for that
            // id.
            helpWindow.Navigate(id);
            helpWindow.Show();
        }

        public void ApplyEffect()
        {
        }

        public void ClearEffect()
        {
            // Removes whatever effect is set on the main window. This is the counterpart of
            // ApplyEffect around modal dialogs.
            mainWindow.Effect = null;
        }

        public void ShowWaitingScreen(Tuple<ChartCommands, bool, 
            Dictionary<string, object>> command)
        {
            // Identical to the overload below except that the tuple's first element is a
            // ChartCommands value rather than a Command.
            WaitingScreenPresenter presenter = new WaitingScreenPresenter(presentationService, command);
            WaitingScreen waitingScreen = new WaitingScreen(applicationContext, presenter)
            {
                Owner = mainWindow
            };
            waitingScreen.ShowDialog();
        }

        public void ShowWaitingScreen(Tuple<Command, bool, 
            Dictionary<string, object>> command)
        {
            WaitingScreenPresenter presenter = new WaitingScreenPresenter(presentationService, command);
            WaitingScreen waitingScreen = new WaitingScreen(applicationContext, presenter)
            {
                Owner = mainWindow
            };
            waitingScreen.ShowDialog();
        }

        public object GetItemSideCard(ChartItem item)
        {
            // For entities, builds a map from category to attribute label to value and fills an
            // EntitySideCard with it. Text blocks pass only their text to a TextBlockSideCard.
            if (item.ItemType == ChartItemType.Entity)
            {
                var entity = (Entity) item;
                var cardData = new EntityCardData
                {
                    Header = entity.Label,
                    Attributes = new Dictionary<string, Dictionary<string, object>>()
                };
                // Flattens the attributes of all the entity's types into one list so each card
                // entry can be matched by DbName.
                var attributes = entity.Types.SelectMany(t => t.Value.Attributes)
                    .ToList();
                // Card entries from all types are grouped by Category. For example, two types that
                // each list an entry under "Main" end up in one "Main" dictionary. If both entries
                // resolve to the same label, the later one overwrites the earlier.
                foreach (var cardAttributeGroup in 
                    entity.Types.SelectMany(t => t.Value.Card).GroupBy(ac => ac.Category))
                {
                    if (!cardData.Attributes.ContainsKey(cardAttributeGroup.Key))
                        cardData.Attributes[cardAttributeGroup.Key] = new Dictionary<string, object>();
                    foreach (var cardAttribute in cardAttributeGroup)
                    {
                        // First throws InvalidOperationException when no attribute of the entity's
                        // types has this DbName.
                        var entityAttribute = attributes.First(a => a.DbName == 
                            cardAttribute.DbName);
                        object value = null;
                        // An attribute without a stored value is kept with a null value, so its
                        // label still appears on the card.
                        if (entity.Attributes.ContainsKey(entityAttribute.Label))
                        {
                            value = entity[entityAttribute.Label];
                        }
                        cardData.Attributes[cardAttributeGroup.Key][entityAttribute.Label] = value;
                    }
                }
                var entityCardControl = new EntitySideCard();
                entityCardControl.FillCard(cardData);
                return entityCardControl;
            }
            if (item.ItemType == ChartItemType.TextBlock)
            {
                var textBlock = (TextBlock) item;
                var textBlockCardControl = new TextBlockSideCard();
                textBlockCardControl.FillCard(textBlock.Text);
                return textBlockCardControl;
            }
            // Any item type other than Entity or TextBlock yields no side card.
            return null;
        }

        public IWaitingScreen CreateWaitingScreen(IAsynchronousAction action)
        {
            // A WaitingScreen is built with this presenter and the main window as owner, but only
            // the presenter is returned, typed as IWaitingScreen.
            WaitingScreenPresenter presenter = new WaitingScreenPresenter(presentationService, action);
            WaitingScreen waitingScreen = new WaitingScreen(applicationContext, presenter)
            {
                Owner = mainWindow
            };
            return presenter;
        }
    }
}
