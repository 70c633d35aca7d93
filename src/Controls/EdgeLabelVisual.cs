/*
 * Draws the label box of one relation, centred on the position that the relation geometry
 * supplies. The box holds the relation's label line and, unless the geometry is folded, one line
 * for each displayed attribute that has a non-empty, non-zero value. The box size is measured
 * first from the formatted texts, and then each text is drawn on a white backing. The edge visual
 * calls Draw with the same geometry it drew its line from, so the label follows the line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Controls
{
    internal class EdgeLabelVisual : DrawingVisual
    {
        public Relation DataContext { get; private set; }

        #region Private fields

        private RelationGeometry innerGeometry;
        private readonly IChartReader chart;

        #endregion

        #region Public methods
        public EdgeLabelVisual(IChartReader chart, Relation edge)
        {
            DataContext = edge;
            this.chart = chart;
        }

        public void Draw(RelationGeometry geometry)
        {
            var labelFontSize = chart.RenderConfiguration.VertexLabelFontSize;
            var attributeFontSize = chart.RenderConfiguration.VertexAttributeFontSize;
            innerGeometry = geometry;
            var brushConverter = new BrushConverter();
            // Text colour comes from the relation's label colour string; the cast yields null for
            // any brush that is not a solid colour.
            var brush = brushConverter.ConvertFromString(DataContext.GetLabelColor()) as SolidColorBrush;
            using (var dc = RenderOpen())
            {
                #region labelRectCalculate
                var labelFormatted = new FormattedText(DataContext.Label, CultureInfo.InstalledUICulture, FlowDirection.LeftToRight, _labelFont, labelFontSize, brush);
                var labelBoxWidth = labelFormatted.Width;
                var labelBoxHeight = labelFormatted.Height;
                var list = new List<FormattedText>();
                if (!innerGeometry.IsFolded)
                {
                    #region attribute initialization
                    foreach (var attribute in DataContext.Type.Attributes.Where(at => at.IsDisplay))
                    {
                        if (!DataContext.IsContainAttribute(attribute.DbName))
                            continue;
                        var val = DataContext[attribute.DbName];
                        if (val == null)
                            continue;
                        if (string.IsNullOrEmpty(val.ToString())) continue;
                        // Values made only of dots, commas and zeros, such as "0.00" or "0,0",
                        // count as empty and are not shown.
                        if (string.IsNullOrEmpty(val.ToString().Replace(".", "").Replace(",", "").Replace("0", ""))) continue;
                        var res = val.ToString();
                        // Doubles are checked first, so a double shows in the current culture's
                        // currency format even on an attribute of type Date. Date attributes are
                        // parsed from their text and shown as day.month.year.
                        if (val is double)
                            res = ((double)val).ToString("C");
                        else if (attribute.Type == "Date")
                        {
                            res = System.DateTime.Parse(val.ToString()).ToString("dd.MM.yyyy");
                        }
                        else if (val is System.DateTime)
                            res = ((System.DateTime)val).ToString("dd.MM.yyyy");
                        // An attribute that has a label is written as "Label: value", otherwise
                        // the value appears alone.
                        list.Add(new FormattedText(string.IsNullOrEmpty(attribute.Label) ? res : string.Format("{0}: {1}", attribute.Label, res), CultureInfo.InstalledUICulture, FlowDirection.LeftToRight,
                                                   _attributeFont, attributeFontSize, brush));
                    }
                    #endregion
                    if (list.Any())
                    {
                        labelBoxWidth = Math.Max(labelBoxWidth, list.Max(fa => fa.Width));
                        // Width is the widest line. Height adds every attribute line plus a 2-unit
                        // gap between neighbours, so a 16-high label with two 14-high attributes
                        // gives 16 + 28 + 2 = 46.
                        labelBoxHeight += list.Sum(fa => fa.Height) + 2 * list.Count - 2;
                    }
                }
                var labelPosition = innerGeometry.LabelPosition;
                var left = labelPosition.X - labelBoxWidth/2;
                var top = labelPosition.Y - labelBoxHeight/2;
                #endregion
                // The transparent fill over the whole box gives the visual a hit area that also
                // covers the gaps between text lines.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(left, top, labelBoxWidth, labelBoxHeight));
                //отрисовать подпись к стрелке
                if (!string.IsNullOrEmpty(DataContext.Label))
                {
                    // The label line is centred horizontally in the box, 2 units below its top, on
                    // a white backing that hides the edge line beneath it.
                    dc.DrawRectangle(Brushes.White, null, new Rect(left + labelBoxWidth / 2 - labelFormatted.Width / 2, top + 2, labelFormatted.Width, labelFormatted.Height));
                    dc.DrawText(labelFormatted, new Point(left + labelBoxWidth / 2 - labelFormatted.Width / 2, top + 2));
                }
                if (!innerGeometry.IsFolded)
                {
                    // Attribute lines are left-aligned and stacked below the label, each starting
                    // 2 units after the end of the previous line.
                    var h = labelFormatted.Height + 2;
                    for (var i = 0; i < list.Count; i++)
                    {
                        dc.DrawRectangle(Brushes.White, null, new Rect(left, top + h, list[i].Width, list[i].Height));
                        dc.DrawText(list[i], new Point(left, top + h));
                        h += list[i].Height + 2;
                    }
                }
            }
        }

        #endregion
        #region Private fields
        #region Static
        private static readonly Typeface _labelFont = new Typeface("Arial");
        private static readonly Typeface _attributeFont = new Typeface("Arial");
        #endregion
        #endregion

    }
}
