/*
 * An action receives named inputs through Init, runs in Execute, and exposes an object Result,
 * raising integer progress through ProgressChanged.
 */
using System;
using System.Collections.Generic;

namespace Zallatra.Visio.ViewModel
{
  public interface IAsynchronousAction
  {
    event EventHandler<int> ProgressChanged;
    bool IsProgressReported { get; }

    object Result { get; }
    void Init(IReadOnlyDictionary<string, object> data);

    void Execute();
  }
}
