/*
 * Lays out and paints one entity node of a chart: an icon, optionally ringed by a circular frame,
 * a centred label below it and, unless folded, a stack of attribute rows with optional small
 * icons. Prepare measures the texts, sets Width and Height, and stores a drawing delegate per
 * element with every coordinate fixed at that moment. Draw replays those delegates, so Prepare
 * must run before Draw and again after any change of geometry or bound entity.
 */
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EntityView = Zallatra.Visio.Domain.Items.EntityView;

namespace Zallatra.Visio.Controls {
    internal class EntityVisual : ChartItemVisual {
        private static readonly Typeface _labelFont = new Typeface("Arial");
        private static readonly Typeface _attributeFont = new Typeface("Arial");

        private Entity dataContext;
        private EntityView dataContextView;

        private readonly IChartReader chart;
        private EntityGeometry innerGeometry;

        /// <summary>
        /// Drawing delegates built by Prepare; each captures its coordinates, brushes and formatted
        /// text when built, so Draw does no layout of its own.
        /// </summary>
        private Action<DrawingContext> drawFrame;
        private Action<DrawingContext> drawSelectionBorder;
        private Action<DrawingContext> drawIcon;
        private Action<DrawingContext> drawBackground;
        private Action<DrawingContext> drawLabel;
        private Action<DrawingContext>[] drawAttributes;

        public override ChartItem DataContext => dataContext;

        public EntityVisual(IChartReader chart, Entity entity) {
            this.dataContext = entity;
            // The view must be an EntityView; any other view type makes this cast throw.
            this.dataContextView = (EntityView)dataContext.View;
            this.chart = chart;
        }

        public override void Prepare(ChartItemGeometry geometry) {
            int labelFontSize = chart.RenderConfiguration.VertexLabelFontSize;
            int attributeFontSize = chart.RenderConfiguration.VertexAttributeFontSize;
            // An attribute row reserves a left cell for its icon, and the icon is one pixel larger
            // than the font: a font size of 10 gives a cell 24 wide and an icon 11 square.
            var attributeIconCellSize = attributeFontSize * 2 + 4;
            var attributeIconSize = attributeFontSize + 1;

            innerGeometry = (EntityGeometry)geometry.Clone();

            bool hasFrame = innerGeometry.FrameColor != "Transparent";
            // The frame circle encloses the icon's corners: its radius is half the icon's
            // diagonal, rounded up, plus half the pen weight; a 32 by 32 icon gives ceil(22.63) =
            // 23, and a weight of 2 makes it 24.
            int frameRadius = (int)Math.Ceiling(0.5 * Math.Sqrt(Math.Pow(innerGeometry.IconWidth, 2) + Math.Pow(innerGeometry.IconHeight, 2)));
            if(hasFrame) {
                frameRadius += (int)Math.Ceiling(innerGeometry.FrameWeight / 2.0);
            }

            FormattedText labelText = new FormattedText(dataContextView.Label, CultureInfo.InstalledUICulture,
                FlowDirection.LeftToRight, _labelFont, labelFontSize, Brushes.Black);

            // The base size stacks icon, a 2-pixel gap, the label and another 2-pixel gap; the
            // width is the wider of label and icon.
            Width = Math.Max(labelText.Width, innerGeometry.IconWidth);
            Height = innerGeometry.IconHeight + 2 + labelText.Height + 2;

            var formattedAttributes = new System.Collections.Generic.List<FormattedText>();
            var icons = new System.Collections.Generic.List<string>();
            if(!innerGeometry.IsFolded) {
                foreach(DataRow attribute in dataContextView.ChartCardAttributes.AsEnumerable()) {
                    string label = attribute["label"].ToString();
                    string value = attribute["value"].ToString();
                    var valueBrush = Brushes.Black;

                    // A row shows the label and value joined by a colon, or only the value when
                    // the label is empty.
                    formattedAttributes.Add(new FormattedText(
                        string.IsNullOrEmpty(label) ? value : string.Format("{0}: {1}", label, value), CultureInfo.InstalledUICulture,
                        FlowDirection.LeftToRight, _attributeFont, attributeFontSize, valueBrush));
                    icons.Add(attribute["icon"].ToString());
                }

                if(formattedAttributes.Any()) {
                    Width = Math.Max(Width, formattedAttributes.Max(fa => fa.Width + attributeIconCellSize));
                    // Rows are stacked with 2 pixels between them, so n rows add their heights
                    // plus 2*(n-1); the widest row counts its icon cell too.
                    Height += formattedAttributes.Sum(fa => fa.Height) + 2 * (formattedAttributes.Count - 1);
                }
            }

            int frameOffset = innerGeometry.IconHeight;
            if(innerGeometry.FrameColor != "Transparent") {
                int frameWeight = innerGeometry.FrameWeight;
                int frameDiameter = 2 * (frameRadius + frameWeight);
                Width = Math.Max(Width, frameDiameter);
                // With a frame, its diameter takes the icon height's place in the vertical stack,
                // e.g. 2*(24+2) = 52, and frameOffset records how far below the top the label
                // starts.
                Height += frameDiameter - innerGeometry.IconHeight;
                frameOffset = frameDiameter;

                double frameCenterX = innerGeometry.CenterX;
                // The frame centre is half a diameter below the top of the content box as measured
                // so far, before the 9-pixel padding is added.
                double frameCenterY = innerGeometry.CenterY - Height / 2 + frameDiameter / 2;

                BrushConverter converter = new BrushConverter();
                var frameColorBrush = converter.ConvertFromString(innerGeometry.FrameColor) as SolidColorBrush;
                drawFrame = (dwc) => dwc.DrawEllipse(null, new Pen(frameColorBrush, frameWeight),
                    new Point(frameCenterX, frameCenterY), frameRadius, frameRadius);
            }

            // The selection border is drawn from the size captured here, reaching 3 pixels beyond
            // it on each side, while Width and Height grow by 9 afterwards.
            double tempWidth = Width;
            double tempHeight = Height;
            drawSelectionBorder = (dwc) => dwc.DrawRoundedRectangle(null, new Pen(innerGeometry.IsSelected ? Brushes.CornflowerBlue : Brushes.Transparent, 1),
                    new Rect(innerGeometry.CenterX - tempWidth / 2 - 3, innerGeometry.CenterY - tempHeight / 2 - 3, tempWidth + 6, tempHeight + 6), 5, 5);
            Width += 9;
            Height += 9;

            var left = innerGeometry.CenterX - Width / 2;
            var top = innerGeometry.CenterY - Height / 2;

            // The content origin sits 4.5 pixels inside the padded box (half a pixel plus 1 plus
            // 3), and the background is 5 pixels narrower and shorter than that box.
            double baseX = left + 0.5 + 1 + 3;
            double baseY = top + 0.5 + 1 + 3;
            double baseWidth = Width - 1 - 6 + 2;
            double baseHeight = Height - 1 - 6 + 2;
            // A transparent fill paints nothing visible but still counts in WPF hit testing across
            // the node.
            drawBackground = (dwc) => dwc.DrawRectangle(Brushes.Transparent, null, new Rect(baseX, baseY, baseWidth, baseHeight));

            var iconLeft = innerGeometry.CenterX - innerGeometry.IconWidth / 2.0;
            var iconTop = baseY;
            // Inside a frame the icon is centred vertically in the frame's band; otherwise it
            // starts at the content top.
            if(hasFrame) {
                iconTop = baseY + frameOffset / 2.0 - innerGeometry.IconHeight / 2.0;
            }

            if(!string.IsNullOrEmpty(dataContextView.IconName)) {
                var iconUri = chart.FindResource(dataContextView.IconName);
                var image = new BitmapImage(iconUri);

                drawIcon = (dwc) => dwc.DrawImage(image, new Rect(iconLeft, iconTop, innerGeometry.IconWidth, innerGeometry.IconHeight));
            }

            if(!string.IsNullOrEmpty(dataContextView.Label)) {
                drawLabel = (dwc) => dwc.DrawText(labelText, new Point(innerGeometry.CenterX - labelText.Width / 2, baseY + frameOffset + 2));
            }

            if(!innerGeometry.IsFolded) {
                // The first attribute row starts below the icon or frame band, the label and their
                // two 2-pixel gaps.
                var attributesY = baseY + frameOffset + 2 + labelText.Height + 2;
                drawAttributes = new Action<DrawingContext>[formattedAttributes.Count];
                for(int i = 0; i < formattedAttributes.Count; i++) {
                    // Each delegate needs its own copies of the index and row top, since i and
                    // attributesY keep changing after the delegate is created.
                    int closureIndex = i;
                    double closureLastTop = attributesY;
                    drawAttributes[i] = (dwc) => {
                        if(!string.IsNullOrEmpty(icons[closureIndex])) {
                            // Attribute icons are loaded from pack URIs each time the row is
                            // drawn, unlike the main icon, which is loaded once in Prepare.
                            var iconUri = new Uri(string.Format("pack://application:,,,/Icons/{0}", icons[closureIndex]));
                            dwc.DrawImage(new BitmapImage(iconUri), new Rect(baseX, closureLastTop + 1, attributeIconSize, attributeIconSize));
                        }

                        dwc.DrawRectangle(Brushes.White, null, new Rect(baseX + attributeIconCellSize, closureLastTop, formattedAttributes[closureIndex].Width, formattedAttributes[closureIndex].Height));
                        dwc.DrawText(formattedAttributes[closureIndex], new Point(baseX + attributeIconCellSize, closureLastTop));
                    };
                    attributesY += formattedAttributes[i].Height + 2;
                }
            }
        }

        public override void Rebind(ChartItem item) {
            // Only the entity and its view change; sizes and drawing delegates stay those of the
            // last Prepare until Prepare runs again.
            dataContext = (Entity)item;
            dataContextView = (EntityView)dataContext.View;
        }

        public override void Draw() {
            using(var drawingContext = RenderOpen()) {
                if(innerGeometry.FrameColor != "Transparent") {
                    drawFrame(drawingContext);
                }
                // Elements are painted in this order, each over the earlier ones: frame, selection
                // border, background, icon, label, attribute rows.
                drawSelectionBorder(drawingContext);

                drawBackground(drawingContext);

                // drawIcon and drawLabel are set only for a non-empty icon name or label of the
                // view, so these checks read the view as Prepare does; after a Rebind without
                // Prepare they may still be unset.
                if(!string.IsNullOrEmpty(dataContextView.IconName)) {
                    drawIcon?.Invoke(drawingContext);
                }

                if(!string.IsNullOrEmpty(dataContextView.Label)) {
                    drawLabel?.Invoke(drawingContext);
                }

                // drawAttributes is not rebuilt while folded, so it is replayed only when the
                // geometry is unfolded.
                if(!innerGeometry.IsFolded) {
                    foreach(var attributeProc in drawAttributes) {
                        attributeProc(drawingContext);
                    }
                }

            }
        }

        /// <summary>
        /// Redraws the entity with the selection border on or off.
        /// </summary>
        internal void SetSelected(bool value) {
            innerGeometry.IsSelected = value;
            Prepare(innerGeometry);
            Draw();
        }
    }
}
