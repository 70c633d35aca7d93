using System.Windows;
using System.Windows.Media;

namespace Zallatra.Visio.Controls
{
    /// <summary>
    /// A drawing surface that hosts the chart's DrawingVisuals and finds them by hit test.
    /// </summary>
    public class ChartCanvas : FrameworkElement
    {
        private readonly VisualCollection visuals;

        public ChartCanvas()
        {
            visuals = new VisualCollection(this);
        }

        protected override int VisualChildrenCount => visuals.Count;

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }

        public void AddVisual(Visual visual)
        {
            visuals.Add(visual);
        }

        public void DeleteVisual(Visual visual)
        {
            visuals.Remove(visual);
        }

        /// <summary>
        /// Returns the topmost hosted visual under the point, or null when there is none.
        /// </summary>
        public DrawingVisual GetVisual(Point point)
        {
            var result = VisualTreeHelper.HitTest(this, point);
            return result?.VisualHit as DrawingVisual;
        }
    }
}
