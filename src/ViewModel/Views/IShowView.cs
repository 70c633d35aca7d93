/*
 * Fills its card from a single EntityCardData value.
 */
using Zallatra.Visio.Controls;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.ViewModel.Views
{
  public interface IShowView
  {
     void FillCard( EntityCardData data );
  }
}
