/*
 * Abstract DrawingVisual for chart items that exposes a size, the bound item and the Prepare,
 * Rebind and Draw steps that each subclass implements.
 */
namespace Zallatra.Visio.Controls
{
    using System.Windows.Media;

    using Zallatra.Visio.Domain;
    using Zallatra.Visio.Domain.Interfaces;
    using Zallatra.Visio.Domain.Items;

    internal abstract class ChartItemVisual : DrawingVisual, IChartItemRenderer
    {
        public double Width { get; protected set; }

        public double Height { get; protected set; }

        public abstract ChartItem DataContext { get; }

        protected ChartItemVisual()
        {
        }

        public abstract void Prepare(ChartItemGeometry geometry);

        public abstract void Rebind(ChartItem item);

        public abstract void Draw();
    }
}
