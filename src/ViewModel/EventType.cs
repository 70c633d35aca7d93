/*
 * Two event kinds passed with a sender to IMainWindowView.InvokeEventHandler.
 */
namespace Zallatra.Visio.ViewModel
{
  public enum EventType
  {
    EntityDoubleClick,
    RelationLabelDoubleClick
  }
}
