/*
 * Stacks three chart canvases in one grid, relation lines at the bottom, relation labels above
 * them and chart items on top, and answers point queries by searching them from top to bottom.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zallatra.Visio.Controls {
    public class MultilayerCanvas : UserControl {
        private readonly Grid layout;

        private const int LayersCount = 3;
        private readonly Dictionary<Layer, ChartCanvas> layers;
        /// <summary>
        /// Only the three layers added in the constructor exist; any other Layer value throws
        /// KeyNotFoundException.
        /// </summary>
        public ChartCanvas this[Layer layer] {
            get { return layers[layer]; }
        }

        public MultilayerCanvas() {
            layout = new Grid();
            layers = new Dictionary<Layer, ChartCanvas>(LayersCount);

            // Grid children added later render above earlier ones, so this insertion order sets
            // the stacking.
            var chartCanvas = new ChartCanvas();
            layers.Add(Layer.Relations, chartCanvas);
            layout.Children.Add(chartCanvas);

            chartCanvas = new ChartCanvas();
            layers.Add(Layer.RelationLabels, chartCanvas);
            layout.Children.Add(chartCanvas);

            chartCanvas = new ChartCanvas();
            layers.Add(Layer.ChartItems, chartCanvas);
            layout.Children.Add(chartCanvas);

            Content = layout;
        }

        public DrawingVisual GetVisual(Point point) {
            // Searching from the top returns the visual drawn uppermost at the point, or null when
            // no layer has one.
            var visual = layers[Layer.ChartItems].GetVisual(point);
            if(visual != null) return visual;

            visual = layers[Layer.RelationLabels].GetVisual(point);
            if(visual != null) return visual;

            visual = layers[Layer.Relations].GetVisual(point);
            if(visual != null) return visual;

            return null;
        }
    }
}
