/*
 * Shown and closed by callers; Completed passes the IAsynchronousAction to handlers.
 */
using System;

namespace Zallatra.Visio.ViewModel
{
  public interface IWaitingScreen
  {
    event EventHandler<IAsynchronousAction> Completed;

    void Show();

    void Close();
  }
}
