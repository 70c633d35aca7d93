/*
 * Chart view contract: renderer lookup for items and relations, the current center point, chart
 * size, a selection refresh given a count, and removal of items and edges.
 */
using System.Windows;
using Zallatra.Visio.Controls;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.Domain.Interfaces;

namespace Zallatra.Visio.ViewModel.Views
{
  public interface IChartView
  {
    void OnChartModified();

    IChartItemRenderer GetItem( ChartItem item );

    IRelationRenderer GetRelation( Relation item );

    Point GetCurrentCenter();

    void SetChartSize(double width, double height);

    void RefreshSelection(int count);

    void RemoveChartItem( ChartItem item );
    void RemoveEdge( Relation relation );
  }
}
