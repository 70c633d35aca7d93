/*
 * Lays out and paints a free text block on the chart: the text centred on the geometry's centre, a
 * white background, an optional rounded frame and a selection border. Prepare builds the formatted
 * text and one drawing delegate per element, then sets Width and Height; Draw replays the
 * delegates, so Prepare must run first and again after each change.
 */
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Items;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TextBlockView = Zallatra.Visio.Domain.Items.TextBlockView;

namespace Zallatra.Visio.Controls {
    internal class TextBlockVisual : ChartItemVisual {
        private static readonly Typeface _labelFont = new Typeface("Arial");

        private TextBlock dataContext;
        private TextBlockView dataContextView;

        private TextBlockGeometry innerGeometry;

        private Action<DrawingContext> drawText;
        private Action<DrawingContext> drawBackground;
        private Action<DrawingContext> drawSelectionBorder;
        private Action<DrawingContext> drawFrame;

        public override ChartItem DataContext => dataContext;

        public TextBlockVisual(TextBlock block) {
            dataContext = block;
            dataContextView = (Domain.Items.TextBlockView)dataContext.View;
        }

        public override void Prepare(ChartItemGeometry geometry) {
            // The geometry is kept as given, not cloned, so SetSelected sets IsSelected on the
            // caller's object.
            innerGeometry = (TextBlockGeometry)geometry;

            BrushConverter converter = new BrushConverter();
            // The font colour string goes through BrushConverter; a result that is not a
            // SolidColorBrush becomes null.
            var brush = converter.ConvertFromString(dataContextView.FontColor) as SolidColorBrush;

            FormattedText labelText = new FormattedText(dataContextView.Text, CultureInfo.InstalledUICulture,
                FlowDirection.LeftToRight, _labelFont, dataContextView.FontSize, brush);

            // Italic and bold apply to the whole text, since no character range is given.
            if(dataContextView.IsItalic) {
                labelText.SetFontStyle(FontStyles.Italic);
            }
            if(dataContextView.IsBold) {
                labelText.SetFontWeight(FontWeights.Bold);
            }

            int selectionFramePadding = 3;
            drawText = (dwc) => dwc.DrawText(labelText, new Point(innerGeometry.CenterX - labelText.Width / 2, innerGeometry.CenterY - labelText.Height / 2));

            var tempWidth = labelText.Width;
            var tempHeight = labelText.Height;
            // A frame adds 3 pixels plus its weight on each side of the text and pushes the
            // selection border out by that weight: text of 100 by 20 with weight 2 gives a 110 by
            // 30 box and padding 5.
            if(innerGeometry.FrameColor != "Transparent") {
                int frameWeight = innerGeometry.FrameWeight;
                selectionFramePadding += frameWeight;

                tempWidth += 6 + frameWeight * 2;
                tempHeight += 6 + frameWeight * 2;

                var frameColorBrush = converter.ConvertFromString(innerGeometry.FrameColor) as SolidColorBrush;

                drawFrame = (dwc) => dwc.DrawRoundedRectangle(null, new Pen(frameColorBrush, frameWeight), new Rect(innerGeometry.CenterX - tempWidth / 2,
                    innerGeometry.CenterY - tempHeight / 2, tempWidth, tempHeight), 5, 5);
            }

            // Without a frame the background is a plain rectangle, with one its corners take the
            // frame's 5-pixel radius; either way it reaches half a pixel beyond the box.
            if(innerGeometry.FrameColor == "Transparent") {
                drawBackground = (dwc) => dwc.DrawRectangle(Brushes.White, null, new Rect(innerGeometry.CenterX - tempWidth / 2 - .5, innerGeometry.CenterY - tempHeight / 2 - .5, tempWidth + 1, tempHeight + 1));
            } else {
                drawBackground = (dwc) => dwc.DrawRoundedRectangle(Brushes.White, null, new Rect(innerGeometry.CenterX - tempWidth / 2 - .5, innerGeometry.CenterY - tempHeight / 2 - .5, tempWidth + 1, tempHeight + 1), 5, 5);
            }

            drawSelectionBorder = (dwc) => dwc.DrawRoundedRectangle(null, new Pen(innerGeometry.IsSelected ? Brushes.CornflowerBlue : Brushes.Transparent, 1),
                new Rect(innerGeometry.CenterX - tempWidth / 2 - selectionFramePadding, innerGeometry.CenterY - tempHeight / 2 - selectionFramePadding,
                tempWidth + selectionFramePadding * 2, tempHeight + selectionFramePadding * 2), 5, 5);

            // The size adds the padding on both sides plus 2 pixels: the framed 110 by 30 box
            // gives 122 by 42, and unframed 100 by 20 text gives 108 by 28.
            Width = tempWidth + selectionFramePadding * 2 + 2;
            Height = tempHeight + selectionFramePadding * 2 + 2;
        }

        public override void Draw() {
            using(var drawingContext = RenderOpen()) {
                // The background goes first so the text, frame and selection border all paint over
                // it.
                drawBackground(drawingContext);
                drawText(drawingContext);

                if(innerGeometry.FrameColor != "Transparent") {
                    drawFrame(drawingContext);
                }
                drawSelectionBorder(drawingContext);
            }
        }

        public override void Rebind(ChartItem item) {
            dataContext = (TextBlock)item;
            dataContextView = (TextBlockView)dataContext.View;
        }

        internal void SetSelected(bool value) {
            innerGeometry.IsSelected = value;
            Prepare(innerGeometry);
            Draw();
        }
    }
}
