/*
 * Draws one relation as a polyline in the geometry's colour and weight, dashed when the relation
 * type's dash style is "Dash". It adds a marker at each relation node, a blue outline when the
 * edge is selected and a filled arrow head, then has its paired label visual draw from the same
 * geometry. The last geometry is kept so that the selection setters can change its flags and
 * redraw.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Controls
{
    internal class EdgeVisual : DrawingVisual, IRelationRenderer
    {
        public Relation DataContext { get; private set; }
        public EdgeLabelVisual Label { get; private set; }

        #region Private fields
        private RelationGeometry innerGeometry;
        #endregion

        #region Public methods
        public EdgeVisual(Relation edge, EdgeLabelVisual labelVisual)
        {
            Label = labelVisual;
            DataContext = edge;
        }

        public void Draw(RelationGeometry geometry)
        {
            innerGeometry = geometry;
            var brushConverter = new BrushConverter();
            var brush = brushConverter.ConvertFromString(innerGeometry.Color) as SolidColorBrush;


            var segments = innerGeometry.LinePoints.ToList();
            // With no line points nothing is drawn, not even the label, and the visual keeps
            // whatever it showed before.
            if (!segments.Any()) return;

            using (var dc = RenderOpen())
            {
                var lineGraph = new PathGeometry();
                var pathFigure = new PathFigure { StartPoint = segments.First() };
                foreach (var segment in segments.Skip(1))
                {
                    foreach (var relationNode in innerGeometry.Nodes)
                    {
                        pathFigure.Segments.Add(new LineSegment { Point = relationNode.Center });
                    }
                    pathFigure.Segments.Add(new LineSegment { Point = segment });
                }
                lineGraph.Figures.Add(pathFigure);
                var pen = new Pen(brush, innerGeometry.Weight);
                switch (DataContext.Type.DashStyle)
                {
                    case "Dash":
                        // Dash and gap lengths are multiples of the pen thickness, so with weight
                        // 2 the line has 24-unit dashes and 12-unit gaps.
                        pen.DashStyle = new DashStyle(new double[] { 12, 6 }, 0.5);
                        break;
                    default:
                        pen.DashStyle = null;
                        break;
                }
                dc.DrawGeometry(null, pen, lineGraph);
                // Each node gets a white disc of radius 6 with a coloured dot of radius 4 on top;
                // a selected node also gets a blue ring of radius 7 drawn beneath them.
                foreach (var node in innerGeometry.Nodes)
                {
                    if (node.IsSelected)
                    {
                        dc.DrawEllipse(Brushes.White, new Pen(Brushes.CornflowerBlue, 1.0), node.Center, 7, 7);
                    }
                    dc.DrawEllipse(Brushes.White, new Pen(Brushes.White, 0.5), node.Center, 6, 6);
                    dc.DrawEllipse(brush, new Pen(brush, 0.5), node.Center, 4, 4);
                }
                if (innerGeometry.IsSelected)
                {
                    // Drawn after the line and the node markers, so this highlight, 2 units wider
                    // than the line, lies over them wherever they meet the path.
                    dc.DrawGeometry(null, new Pen(Brushes.CornflowerBlue, innerGeometry.Weight + 2), lineGraph);
                }
                //отрисовка стрелок
                if (innerGeometry.ArrowPoints != null)
                {
                    //линия стрелки
                    var designatorSegments = innerGeometry.ArrowPoints.ToList();
                    // The arrow points form one figure that is filled and outlined in the line
                    // colour; when the edge is selected, the figure is painted again in blue on
                    // top.
                    var designatorGraph = new PathGeometry();
                    var designatorFigure = new PathFigure { StartPoint = designatorSegments.First() };
                    foreach (var segment in designatorSegments.Skip(1))
                    {
                        designatorFigure.Segments.Add(new LineSegment { Point = segment });
                    }
                    designatorGraph.Figures.Add(designatorFigure);
                    dc.DrawGeometry(brush, new Pen(brush, 0.5), designatorGraph);
                    if (innerGeometry.IsSelected)
                    {
                        dc.DrawGeometry(Brushes.CornflowerBlue, new Pen(Brushes.CornflowerBlue, 0.5), designatorGraph);
                    }
                }
            }
            // The label is redrawn on every edge redraw, so selection changes refresh it too.
            Label.Draw(geometry);
        }

        #endregion

        public void Rebind(ChartItem item)
        {
            // Swaps only the relation, and nothing is redrawn until Draw runs again.
            DataContext = (Relation) item;
        }


        #region Internal methods

        /// <summary>
        /// Needs an earlier Draw, because it changes the stored geometry. Selecting or clearing the
        /// edge also sets every node's flag, then redraws.
        /// </summary>
        internal void SetSelected(bool value)
        {
            innerGeometry.IsSelected = value;
            foreach (var node in innerGeometry.Nodes)
            {
                node.IsSelected = value;
            }
            Draw(innerGeometry);
        }

        /// <summary>
        /// Changes only the node markers' selection and leaves the edge's own highlight as it is.
        /// </summary>
        internal void SetNodesSelected(bool value)
        {
            foreach (var node in innerGeometry.Nodes)
            {
                node.IsSelected = value;
            }
            Draw(innerGeometry);
        }

        #endregion
    }
}
