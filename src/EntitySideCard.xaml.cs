/*
 * Renders entity card data as a header plus one group box per category. Each box holds a
 * two-column grid with bold captions on the left and wrapping values on the right. Each FillCard
 * call replaces everything shown before.
 */
using System.Windows;
using System.Windows.Controls;
using EntityCardData = Zallatra.Visio.Domain.Items.EntityCardData;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio
{
    /// <summary>
    /// Боковая карточка объекта: заголовок и по каждой категории группа строк «надпись: значение».
    /// </summary>
    public partial class EntitySideCard : UserControl, IShowView
    {
        public EntitySideCard()
        {
            InitializeComponent();
        }

        public void FillCard(EntityCardData data)
        {
            tbHeader.Text = data.Header;
            // Earlier categories are removed first, so refilling the card does not stack groups.
            spCategories.Children.Clear();
            foreach (var category in data.Attributes)
            {
                var grid = new Grid { Margin = new Thickness(2) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The star-sized second column takes the remaining width, which lets long values
                // wrap instead of widening the card.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                foreach (var attribute in category.Value)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var label = new TextBlock { Text = attribute.Key + ":", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 1, 5, 1) };
                    // A null value shows as empty text.
                    var value = new TextBlock { Text = attribute.Value?.ToString() ?? string.Empty, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
                    // Caption and value share the last row. For example, the second attribute of a
                    // category goes into row 1.
                    Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                    Grid.SetRow(value, grid.RowDefinitions.Count - 1);
                    Grid.SetColumn(value, 1);
                    grid.Children.Add(label);
                    grid.Children.Add(value);
                }
                spCategories.Children.Add(new GroupBox { Header = category.Key, Content = grid, Margin = new Thickness(0, 2, 0, 2) });
            }
        }
    }
}
