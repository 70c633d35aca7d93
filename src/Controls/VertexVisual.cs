/*
 * Renders a datastore entity as a chart vertex: an icon, an optional circular frame, a label and,
 * unless folded, a list of attribute rows. Prepare measures the texts, sizes the visual around the
 * geometry's center and builds one drawing delegate per part, with every coordinate already
 * captured. Draw only replays those delegates in a fixed order, so Prepare must run before Draw.
 * Rebind swaps the entity. SetSelected flips the selection flag and runs Prepare and Draw again.
 */
using System;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using System.Data;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Zallatra.Visio.Controls
{
    internal class VertexVisual : ChartItemVisual
    {
        private static readonly Typeface _labelFont = new Typeface("Arial");
        private static readonly Typeface _attributeFont = new Typeface("Arial");
        private DatastoreEntity dataContext;
        private DatastoreEntityView dataContextView;
        private readonly IChartReader chart;

        private EntityGeometry innerGeometry;
        /// <summary>
        /// Prepare assigns drawFrame, drawIcon and drawLabel only when their part is present; the
        /// others it always assigns, and drawAttributes only when not folded.
        /// </summary>
        private Action<DrawingContext> drawFrame;
        private Action<DrawingContext> drawSelectionBorder;
        private Action<DrawingContext> drawIcon;
        private Action<DrawingContext> drawBackground;
        private Action<DrawingContext> drawLabel;
        private Action<DrawingContext>[] drawAttributes;

        public override ChartItem DataContext
        {
            get => dataContext;
        }

        public VertexVisual(IChartReader chart, DatastoreEntity entity)
        {
            dataContext = entity;
            dataContextView = (DatastoreEntityView)dataContext.View;
            this.chart = chart;
        }

        public override void Prepare(ChartItemGeometry geometry)
        {
            var labelFontSize = chart.RenderConfiguration.VertexLabelFontSize;
            var attributeFontSize = chart.RenderConfiguration.VertexAttributeFontSize;
            // Example: an attribute font size of 10 gives a 24-unit column for each row's icon,
            // and the icon itself is drawn 11 units square.
            var attributeIconCellSize = attributeFontSize * 2 + 4;
            var attributeIconSize = attributeFontSize + 1;

            // Works on the object returned by geometry.Clone() instead of the one passed in, which
            // is the object SetSelected later writes IsSelected to.
            innerGeometry = (EntityGeometry)geometry.Clone();
            var frameIsNotTransparent = innerGeometry.FrameColor != "Transparent";

            // The radius is half the icon's diagonal, so the circle reaches the icon's corners.
            // Example: a 30x40 icon has a diagonal of 50, giving 25; a frame weight of 3 adds
            // ceil(1.5) = 2, giving 27.
            var frameRadius = (int)Math.Ceiling(0.5 * Math.Sqrt(Math.Pow(innerGeometry.IconWidth, 2) + Math.Pow(innerGeometry.IconHeight, 2)));
            if (frameIsNotTransparent) // Если цвет рамки не прозрачный
                frameRadius += (int)Math.Ceiling(innerGeometry.FrameWeight / 2.0);

            var labelText = new FormattedText(
               dataContextView.Label,
               CultureInfo.InstalledUICulture,
               FlowDirection.LeftToRight,
               _labelFont,
               labelFontSize,
               Brushes.Black);

            // Base size: the wider of label and icon, and a height stacking the icon, the label
            // and a 2-unit gap on each side of the label.
            Width = Math.Max(labelText.Width, innerGeometry.IconWidth);
            Height = innerGeometry.IconHeight + 2 + labelText.Height + 2;

            var formattedAttributes = new List<FormattedText>();
            var icons = new List<string>();

            // Each attribute row supplies id, label, value and icon fields. icons is filled in
            // step with formattedAttributes, so index i of both lists belongs to the same row.
            if (!innerGeometry.IsFolded)
            {
                foreach (var attr in dataContextView.ChartCardAttributes.AsEnumerable())
                {
                    string id = attr["id"].ToString();
                    string label = attr["label"].ToString();
                    string value = attr["value"].ToString();

                    var brush = Brushes.Black;
                    if (id == "DATA_SOURCE") brush = Brushes.Red;

                    formattedAttributes.Add(new FormattedText(
                                       string.IsNullOrEmpty(label) ? value : $"{label}: {value}",
                                       CultureInfo.InstalledUICulture,
                                       FlowDirection.LeftToRight,
                                       _attributeFont,
                                       attributeFontSize,
                                       brush));
                    icons.Add(attr["icon"].ToString());
                }
            }

            if (!innerGeometry.IsFolded && formattedAttributes.Any()) // Если не свернуто
            {
                // Rows widen the box to the widest text plus the icon column, and add their
                // heights plus a 2-unit gap between rows; three rows 14 high add 42 + 4 = 46.
                Width = Math.Max(Width, formattedAttributes.Max(fa => fa.Width + attributeIconCellSize));
                Height = Height + (formattedAttributes.Sum(fa => fa.Height) + 2 * (formattedAttributes.Count - 1));
            }

            var frameOffset = innerGeometry.IconHeight;
            // The frame takes the icon's place in the vertical stack with diameter d = 2 * (radius
            // + weight). Example: 2 * (27 + 3) = 60 for a 40-high icon adds 20. frameOffset
            // becomes d, so the label and rows start below the circle.
            if (innerGeometry.FrameColor != "Transparent") // Если цвет рамки не прозрачный
            {
                var weight = innerGeometry.FrameWeight;
                var d = 2 * (frameRadius + weight);
                Width = Math.Max(Width, d);
                Height = Height + (d - innerGeometry.IconHeight);
                frameOffset = d;
                var frameCenterX = innerGeometry.CenterX;
                // The circle's center sits half a diameter below the top of the box as sized so
                // far, which is before the 9-unit padding is added.
                var frameCenterY = innerGeometry.CenterY - (Height / 2.0) + (d / 2.0);

                var brushConverter = new BrushConverter();
                var frameColorBrush = brushConverter.ConvertFromString(innerGeometry.FrameColor) as SolidColorBrush;
                drawFrame = (DrawingContext dwc) =>
                    dwc.DrawEllipse(null,
                                   new Pen(frameColorBrush, weight),
                                   new Point(frameCenterX, frameCenterY),
                                   frameRadius,
                                   frameRadius);
            }

            // Width and height are captured before padding, so the rounded border lies 3 units
            // outside the unpadded content on every side. An unselected vertex still draws it,
            // with a transparent pen.
            var tempWidth = Width;
            var tempHeight = Height;
            drawSelectionBorder = (DrawingContext dwc) =>
                dwc.DrawRoundedRectangle(null,
                               new Pen(innerGeometry.IsSelected ? Brushes.CornflowerBlue : Brushes.Transparent, 1),
                               new Rect(innerGeometry.CenterX - (tempWidth / 2.0) - 3,
                                         innerGeometry.CenterY - (tempHeight / 2.0) - 3,
                                         (tempWidth + 6),
                                         (tempHeight + 6)),
                               5,
                               5);

            // Adds 9 units of padding to each dimension; left and top are then derived from the
            // center, so the box stays centered on CenterX and CenterY.
            Width += 9;
            Height += 9;

            var left = innerGeometry.CenterX - Width / 2.0;
            var top = innerGeometry.CenterY - Height / 2.0;


            // baseX is left + 4.5 and baseWidth is Width - 5. Example: Width 109 centered at 200
            // gives left 145.5, baseX 150 and baseWidth 104. A Transparent fill, unlike a null
            // brush, still counts for WPF hit testing over the whole box.
            var baseX = left + 1f / 2 + 1f + 3f;
            var baseY = top + 1f / 2 + 1f + 3f;
            var baseWidth = Width - 1 - 6f + 2;
            var baseHeight = Height - 1 - 6f + 2;
            drawBackground = (DrawingContext dwc) =>
                dwc.DrawRectangle(Brushes.Transparent,
                                 null,
                                 new Rect(baseX, baseY, baseWidth, baseHeight));

            // The icon is centered horizontally. With a frame it is also centered in the frame
            // band: d 60 and icon height 40 put it at baseY + 10.
            double iconLeft = innerGeometry.CenterX - innerGeometry.IconWidth / 2.0;
            double iconTop = baseY;
            if (frameIsNotTransparent)
                iconTop = baseY + frameOffset / 2.0 - innerGeometry.IconHeight / 2.0;

            if (!string.IsNullOrEmpty(dataContextView.IconName))
            {
                // The icon is resolved through chart.FindResource and decoded once here; the
                // delegate reuses that image on every Draw.
                var uri = chart.FindResource(dataContextView.IconName);
                var image = new BitmapImage(uri);
                drawIcon = (DrawingContext dwc) =>
                    dwc.DrawImage(image,
                                  new Rect(iconLeft,
                                           iconTop,
                                           innerGeometry.IconWidth,
                                           innerGeometry.IconHeight));
            }

            if (!string.IsNullOrEmpty(dataContextView.Label))
            {
                // The label is centered horizontally, 2 units below the icon or frame band.
                drawLabel = (DrawingContext dwc) =>
                    dwc.DrawText(labelText,
                             new Point(
                                 innerGeometry.CenterX - labelText.Width / 2.0,
                                 baseY + frameOffset + 2));
            }

            if (!innerGeometry.IsFolded) // Если блок не свернут
            {
                // The first row starts 2 units below the label. Each next row starts at the
                // previous top plus that row's height plus 2, matching the height added above.
                var attributesY = baseY + frameOffset + 2 + labelText.Height + 2;
                drawAttributes = new Action<DrawingContext>[formattedAttributes.Count];

                for (int i = 0; i < formattedAttributes.Count; i++)
                {
                    // The for-loop variable and attributesY are shared across iterations, so these
                    // per-iteration copies are what give each delegate its own row index and top;
                    // without them every delegate would read the final values.
                    int closureIndex = i;
                    var closureLastTop = attributesY;

                    drawAttributes[i] = (DrawingContext dwc) =>
                    {
                        // Attribute icons come from a pack URI under Icons and are loaded anew
                        // each time the delegate runs. An empty icon name leaves the icon column
                        // blank.
                        if (!string.IsNullOrEmpty(icons[closureIndex]))
                        {
                            var iconUri = new Uri($"pack://application:,,,/Icons/{icons[closureIndex]}");
                            dwc.DrawImage(new BitmapImage(iconUri),
                                          new Rect(baseX, closureLastTop + 1f, attributeIconSize, attributeIconSize));
                        }

                        // A white rectangle the size of the text sits behind it, just right of the
                        // icon column.
                        dwc.DrawRectangle(Brushes.White, null,
                                       new Rect(baseX + attributeIconCellSize,
                                                closureLastTop,
                                                formattedAttributes[closureIndex].Width,
                                                formattedAttributes[closureIndex].Height));
                        dwc.DrawText(formattedAttributes[closureIndex],
                                   new Point(baseX + attributeIconCellSize,
                                             closureLastTop));
                    };

                    attributesY = attributesY + formattedAttributes[i].Height + 2;
                }
            }
        }

        public override void Draw()
        {
            // Parts are drawn as frame, selection border, background, icon, label, rows; each
            // later call paints over the earlier ones.
            using (DrawingContext dc = RenderOpen())
            {
                // These checks repeat the conditions under which Prepare assigned each delegate.
                if (innerGeometry.FrameColor != "Transparent") // Если цвет рамки не прозрачный
                {
                    drawFrame(dc);
                }
                drawSelectionBorder(dc);
                drawBackground(dc);

                if (!string.IsNullOrEmpty(dataContextView.IconName))
                {
                    drawIcon(dc);
                }

                if (!string.IsNullOrEmpty(dataContextView.Label))
                {
                    drawLabel(dc);
                }

                if (!innerGeometry.IsFolded) // Если блок не свернут
                {
                    foreach (var f in drawAttributes)
                    {
                        f(dc);
                    }
                }
            }
        }

        /// <summary>
        /// Only the entity and its view are replaced; the prepared delegates keep the previous
        /// item's texts and icons until Prepare runs again.
        /// </summary>
        public override void Rebind(ChartItem item)
        {
            dataContext = (DatastoreEntity)item;
            dataContextView = (DatastoreEntityView)dataContext.View;
        }

        /// <summary>
        /// The flag is written to this visual's geometry object. Prepare then clones that object
        /// and rebuilds every delegate, switching the border pen between CornflowerBlue and
        /// transparent.
        /// </summary>
        internal void SetSelected(bool value)
        {
            innerGeometry.IsSelected = value;
            Prepare(innerGeometry);
            Draw();
        }
    }
}
