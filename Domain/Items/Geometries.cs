using System.Collections.Generic;
using System.Windows;

namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// Where an item stands on the chart.
    /// </summary>
    public class ChartItemGeometry
    {
        public double CenterX { get; set; }

        public double CenterY { get; set; }

        public bool IsSelected { get; set; }

        public ChartItemGeometry Clone()
        {
            return (ChartItemGeometry)MemberwiseClone();
        }
    }

    /// <summary>
    /// An item's place and frame ("Transparent" means none).
    /// </summary>
    public class FramedGeometry : ChartItemGeometry
    {
        public FramedGeometry()
        {
            FrameColor = "Transparent";
        }

        public string FrameColor { get; set; }

        public int FrameWeight { get; set; }
    }

    /// <summary>
    /// An entity's place, frame, icon size and folding.
    /// </summary>
    public class EntityGeometry : FramedGeometry
    {
        public EntityGeometry()
        {
            IconWidth = 32;
            IconHeight = 32;
        }

        public int IconWidth { get; set; }

        public int IconHeight { get; set; }

        public bool IsFolded { get; set; }
    }

    /// <summary>
    /// A text block's place and frame.
    /// </summary>
    public class TextBlockGeometry : FramedGeometry
    {
    }

    /// <summary>
    /// How a relation is drawn: the line from its first point through its nodes to its last
    /// point, the arrow (null for none) and the label's centre.
    /// </summary>
    public class RelationGeometry
    {
        public RelationGeometry(Relation data)
        {
            Data = data;
            LinePoints = new List<Point>();
            Nodes = new List<RelationNodeGeometry>();
        }

        public Relation Data { get; private set; }

        public string Color { get; set; }

        public double Weight { get; set; }

        public List<Point> LinePoints { get; set; }

        public List<RelationNodeGeometry> Nodes { get; private set; }

        public List<Point> ArrowPoints { get; set; }

        public Point LabelPosition { get; set; }

        public bool IsSelected { get; set; }

        public bool IsFolded { get; set; }
    }

    /// <summary>
    /// A bend point of a relation.
    /// </summary>
    public class RelationNodeGeometry
    {
        public RelationNodeGeometry(RelationGeometry parent, Point center)
        {
            Parent = parent;
            Center = center;
        }

        public Point Center { get; set; }

        public bool IsSelected { get; set; }

        public RelationGeometry Parent { get; private set; }
    }
}
