/*
 * Exposes a toolbar control typed as object, and accepts DatastoreCommands to invoke.
 */
using System.Windows;
using Zallatra.Visio.Domain;

namespace Zallatra.Visio.ViewModel
{
  public interface IPluginView
  {
    object GetToolbarControl();

    void InvokeCommand( DatastoreCommands command );
  }
}
