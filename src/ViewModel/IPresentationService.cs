/*
 * Gives access to the main view, dialog factory, application context and plugin views by name. It
 * also invokes plugin commands per connection id and creates waiting screens around an
 * IAsynchronousAction.
 */
using Zallatra.Visio.ViewModel.Views;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;

namespace Zallatra.Visio.ViewModel
{
  public interface IPresentationService
  {
    IMainWindowView MainView { get; }

    IDialogFactory DialogFactory { get; }

    IApplicationContext DomainService { get; }

    IPluginView GetPluginView(string pluginName);

    void InvokePluginOperation(string connectionId, DatastoreCommands command);

    IWaitingScreen CreateWaitingScreen(IAsynchronousAction action);

  }
}
