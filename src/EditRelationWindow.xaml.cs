/*
 * Shows a dialog for changing a chart relation. The user picks one of the presenter's sub-types or
 * a custom type, sets the arrow and line colour, and fills in the attributes. The attribute grid
 * is rebuilt whenever the type choice changes, so the box map can lack a name; reading an unknown
 * name gives null and writing one is skipped. OK refuses an existing-type choice with nothing
 * selected, and turns a FormatException from UpdateRelation into a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно изменения связи: тип из источника данных или свой, вид линии и атрибуты.
    /// </summary>
    public partial class EditRelationWindow : Window, IEditRelationView
    {
        private readonly IApplicationContext applicationContext;
        private readonly EditRelationWindowPresenter presenter;
        private readonly Dictionary<string, TextBox> attributeBoxes = new Dictionary<string, TextBox>();

        public EditRelationWindow(IApplicationContext appContext, Relation relation)
        {
            InitializeComponent();
            applicationContext = appContext;
            // The colour list is the names of the public static properties of
            // System.Windows.Media.Colors, shared with the text window.
            cbLineColor.ItemsSource = EditTextWindow.GetColorNames();
            presenter = new EditRelationWindowPresenter(this, appContext, relation);
            // Without sub-types for these two items only a custom type can be chosen.
            rbExistingType.IsEnabled = presenter.RelationSubTypes.Count > 0;
            DataContext = presenter;
            presenter.InitView();
        }

        /// <summary>
        /// Rows, children and boxes are cleared together, so AddAttributeRow numbers the new rows
        /// from 0 again.
        /// </summary>
        public void UpdateAttributeGrid(List<BaseEntityAttribute> attributes)
        {
            grAttributes.Children.Clear();
            grAttributes.RowDefinitions.Clear();
            attributeBoxes.Clear();
            foreach (var attribute in attributes)
                attributeBoxes[attribute.Label] = EditEntityWindow.AddAttributeRow(grAttributes, attribute.Label);
        }

        public object GetAttributeValue(string name)
        {
            // A field not shown or left empty means no value.
            if (!attributeBoxes.TryGetValue(name, out var box) || string.IsNullOrEmpty(box.Text))
                return null;
            return box.Text;
        }

        public void SetAttributeValue(string name, object value)
        {
            // A name that is not shown is ignored silently.
            if (attributeBoxes.TryGetValue(name, out var box))
                box.Text = value?.ToString();
        }

        public void SetRelationStyle(string arrowPlacement)
        {
            // SetCurrentValue keeps the binding to the presenter's ArrowType.
            cbArrowType.SetCurrentValue(Selector.SelectedValueProperty, arrowPlacement);
        }

        public void SetIsCustomType()
        {
            rbCustomType.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            // If the button was already checked, no Checked event fires, so the grid is rebuilt
            // here directly.
            ShowAttributesOf(presenter.CustomRelationSubType);
        }

        /// <summary>
        /// Rebuilds the grid with the shown attributes of a type (the presenter's own choice).
        /// </summary>
        private void ShowAttributesOf(RelationSubType type)
        {
            // A null type gives an empty grid rather than an exception.
            UpdateAttributeGrid(type == null ? new List<BaseEntityAttribute>() : presenter.GetAttributes(type));
        }

        private void RbExistingType_OnChecked(object sender, RoutedEventArgs e)
        {
            // The handler can be raised before the constructor has assigned the presenter; it does
            // nothing until then.
            if (presenter == null) return;
            ShowAttributesOf(presenter.SelectedRelationSubType);
            // Choosing an existing type also sets the arrow from that sub-type; the custom choice
            // leaves the arrow as it was.
            if (presenter.SelectedRelationSubType != null)
                SetRelationStyle(presenter.SelectedRelationSubType.ArrowType);
        }

        private void RbCustomType_OnChecked(object sender, RoutedEventArgs e)
        {
            if (presenter == null) return;
            ShowAttributesOf(presenter.CustomRelationSubType);
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            // Only the existing-type choice needs a selection; the custom type goes straight to
            // UpdateRelation.
            if (presenter.IsExistingType && presenter.SelectedRelationSubType == null)
            {
                applicationContext.DialogFactory.ShowWarning("Выберите тип связи.");
                return;
            }
            try
            {
                presenter.UpdateRelation();
            }
            catch (FormatException)
            {
                applicationContext.DialogFactory.ShowWarning("Значение числового атрибута должно быть числом.");
                return;
            }
            DialogResult = true;
        }
    }
}
