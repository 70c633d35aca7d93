/*
 * Shows a dialog for adding or editing a user-drawn chart entity, with one text box per attribute
 * of its archetype. Both public constructors go through the private one. It builds the presenter
 * and adds the attribute rows before it sets DataContext and calls InitView, so the boxes already
 * exist for any value calls the presenter makes. Values pass as text through a map of boxes keyed
 * by label. Show card and OK run the presenter through TryUpdate, so a FormatException from a
 * number attribute gives a warning and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно добавления и изменения объекта, нарисованного пользователем.
    /// </summary>
    public partial class EditEntityWindow : Window, IEditEntityView
    {
        private readonly IApplicationContext applicationContext;
        private readonly EditEntityWindowPresenter presenter;
        private readonly Entity entity;
        /// <summary>
        /// Chart point for a new entity. When editing it stays at (0,0), because the OK handler
        /// takes the entity's current geometry centre instead.
        /// </summary>
        private readonly Point positionEntity;
        /// <summary>
        /// Boxes keyed by attribute label. If a label repeats, both rows appear in the grid but
        /// only the later box is kept here.
        /// </summary>
        private readonly Dictionary<string, TextBox> attributeBoxes = new Dictionary<string, TextBox>();
        private Uri entityIconSource;

        /// <summary>
        /// Новый объект архетипа parameters: окно в точке positionWindow, объект в точке
        /// positionEntity схемы.
        /// </summary>
        public EditEntityWindow(IApplicationContext appContext, Point positionWindow, Point positionEntity,
            ChartItemCreationParameters parameters)
            : this(appContext, parameters, null)
        {
            this.positionEntity = positionEntity;
            Left = positionWindow.X;
            Top = positionWindow.Y;
        }

        /// <summary>
        /// Изменение объекта схемы; его архетип - имя его типа.
        /// </summary>
        public EditEntityWindow(IApplicationContext appContext, Entity data)
            : this(appContext, new ChartItemCreationParameters { ArchetypeName = data.TypeName, IconName = data.IconName }, data)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private EditEntityWindow(IApplicationContext appContext, ChartItemCreationParameters parameters, Entity data)
        {
            InitializeComponent();
            applicationContext = appContext;
            entity = data;
            presenter = new EditEntityWindowPresenter(this, appContext, parameters, data);
            // The setter loads the presenter's icon straight into the image control; a null URI
            // leaves the image empty.
            EntityIconSource = presenter.IconUri;
            foreach (var attribute in presenter.Attributes)
            {
                attributeBoxes[attribute.Label] = AddAttributeRow(grAttributes, attribute.Label);
            }
            DataContext = presenter;
            presenter.InitView();
        }

        public Uri EntityIconSource
        {
            get => entityIconSource;
            set
            {
                entityIconSource = value;
                if (value == null)
                {
                    imgIcon.Source = null;
                    return;
                }
                // Loaded at once so the file stays free for SetIconName to overwrite.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = value;
                image.EndInit();
                imgIcon.Source = image;
            }
        }

        /// <summary>
        /// A name with no row throws KeyNotFoundException here, while the relation window returns
        /// null for one.
        /// </summary>
        public object GetAttributeValue(string name)
        {
            // An empty field means no value.
            var text = attributeBoxes[name].Text;
            return string.IsNullOrEmpty(text) ? null : text;
        }

        public void SetAttributeValue(string name, object value)
        {
            // Null clears the box; any other value is shown through its ToString text.
            attributeBoxes[name].Text = value?.ToString();
        }

        public void FillCard(Entity data)
        {
            // The card gets a single category with a fixed caption, holding every attribute of the
            // entity.
            ucCard.FillCard(new EntityCardData
            {
                Header = data.Label,
                Attributes = new Dictionary<string, Dictionary<string, object>>
                {
                    { "Атрибуты", data.Attributes.ToDictionary(a => a.Key, a => a.Value) }
                }
            });
        }

        public void SetCardVisibility(bool value)
        {
            // Collapsed, not Hidden, so the hidden card also gives up its space in the layout.
            gbCard.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Adds a row of the attribute's caption and its box to the grid; returns the box.
        /// </summary>
        internal static TextBox AddAttributeRow(Grid grid, string label)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The new row's index is the row count minus one. For example, the third attribute
            // added goes into row 2, with the caption in column 0 and the box in column 1.
            var row = grid.RowDefinitions.Count - 1;
            var caption = new Label { Content = label + ":" };
            var box = new TextBox { Margin = new Thickness(2), VerticalContentAlignment = VerticalAlignment.Center };
            Grid.SetRow(caption, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(caption);
            grid.Children.Add(box);
            return box;
        }

        private void BtnChangeIcon_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = false,
                InitialDirectory = presenter.GetInitialIconsDirectory(),
                Filter = "Изображение  (.png, .jpg, .jpeg)|*.png; *.jpg; *.jpeg"
            };
            // ShowDialog returns a nullable bool, and only true means a file was chosen; a
            // cancelled dialog leaves the icon unchanged.
            if (dialog.ShowDialog(this) == true)
            {
                presenter.SetIconName(dialog.FileName);
            }
        }

        private void BtnShowCard_OnClick(object sender, RoutedEventArgs e)
        {
            // Showing the card reads the fields, so it goes through TryUpdate like OK does.
            TryUpdate(presenter.ShowCard);
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            Point position = positionEntity;
            if (entity != null)
            {
                // An existing entity stays where it is on the chart.
                var geometry = applicationContext.ActiveChart.ChartItemsGeometries[entity.ChartId];
                position = new Point(geometry.CenterX, geometry.CenterY);
            }
            // DialogResult is set only when the presenter succeeded. Setting it closes the modal
            // window; after a format error the window stays open for correction.
            if (TryUpdate(() => presenter.AddEntityToChart(position.X, position.Y)))
                DialogResult = true;
        }

        /// <summary>
        /// Runs an action that reads the fields; a number field holding no number gives a warning.
        /// </summary>
        private bool TryUpdate(Action action)
        {
            // Only FormatException is caught; any other exception reaches the caller.
            try
            {
                action();
                return true;
            }
            catch (FormatException)
            {
                applicationContext.DialogFactory.ShowWarning("Значение числового атрибута должно быть числом.");
                return false;
            }
        }
    }
}
