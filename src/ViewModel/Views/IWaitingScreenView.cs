/*
 * View side of the waiting screen, with a parameterless Completed event and object-typed progress.
 */
using System;

namespace Zallatra.Visio.ViewModel.Views
{
  public interface IWaitingScreenView
  {
    event EventHandler Completed;
    void ProgressChanged(object value);

    void Show();
    void Close();
  }
}
