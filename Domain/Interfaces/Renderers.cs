using System.Windows;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain.Interfaces
{
    /// <summary>
    /// Draws one chart item; Width and Height are the drawn size once Prepare has run.
    /// </summary>
    public interface IChartItemRenderer
    {
        double Width { get; }

        double Height { get; }

        void Prepare(ChartItemGeometry geometry);

        void Draw();
    }

    /// <summary>
    /// Draws one relation.
    /// </summary>
    public interface IRelationRenderer
    {
        void Draw(RelationGeometry geometry);
    }

    /// <summary>
    /// The surface a chart draws on.
    /// </summary>
    public interface IChartRenderer
    {
        Point GetCurrentCenter();

        IChartItemRenderer GetItem(ChartItem item);

        IRelationRenderer GetRelation(Relation relation);

        void DeleteItem(ChartItem item);

        void DeleteRelation(Relation relation);
    }
}
