/*
 * Builds a popup listing each distinct data source name behind an entity's backend, one row per
 * name with two buttons. Each button closes the popup and raises its own event with that row's
 * name, so subscribers learn both the source and the chosen action. The popup closes on an outside
 * click, and its size is fixed from the row count at construction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Controls
{
    /// <summary>
    /// Всплывающая подсказка над объектом источника данных: по строке на каждый источник с
    /// кнопками "Развернуть" и "Предпросмотр". События несут имя источника данных.
    /// </summary>
    public class EntityManipulationTip : Popup
    {
        private const double RowHeight = 28;

        public event EventHandler<string> ExpandButtonClick;

        public event EventHandler<string> ExpandPreviewButtonClick;

        public EntityManipulationTip(DatastoreEntity entity)
        {
            StaysOpen = false;
            AllowsTransparency = true;

            // Several connections that map to the same data source name collapse into one row.
            var names = entity.Backend.GetConnections().Select(entity.Backend.GetDataSourceName).Distinct().ToList();
            var panel = new StackPanel { Margin = new Thickness(4) };
            foreach (var name in names)
            {
                var row = new DockPanel { Height = RowHeight };
                var expand = new Button { Content = "Развернуть", Margin = new Thickness(2) };
                expand.Click += (s, e) => OnButtonClick(ExpandButtonClick, name);
                var preview = new Button { Content = "Предпросмотр", Margin = new Thickness(2) };
                preview.Click += (s, e) => OnButtonClick(ExpandPreviewButtonClick, name);
                // Both buttons dock right in the order added, so preview sits at the far edge with
                // expand to its left, and the text block added last fills the remaining width.
                DockPanel.SetDock(preview, Dock.Right);
                DockPanel.SetDock(expand, Dock.Right);
                row.Children.Add(preview);
                row.Children.Add(expand);
                row.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = name,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(2)
                });
                panel.Children.Add(row);
            }

            Width = 300;
            // The extra 10 covers the panel margin and the border; three names give 28 * 3 + 10 =
            // 94, and with no names the popup still keeps one empty row's height, 38.
            Height = RowHeight * Math.Max(names.Count, 1) + 10;
            Child = new Border
            {
                Background = Brushes.WhiteSmoke,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Child = panel
            };
        }

        private void OnButtonClick(EventHandler<string> handler, string dataSourceName)
        {
            // The popup closes even when no handler is subscribed.
            IsOpen = false;
            handler?.Invoke(this, dataSourceName);
        }
    }
}
