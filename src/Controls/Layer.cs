/*
 * Names three drawing layers as a plain enum: ChartItems is 0, Relations is 1 and RelationLabels
 * is 2.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.ViewModel;


namespace Zallatra.Visio.Controls
{
  public enum Layer { ChartItems, Relations, RelationLabels}
}
