using System;
using System.Collections.Generic;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// A chart command. Execute may run off the UI thread: it must not touch a visual or raise a
    /// chart event; Finish runs on the UI thread afterwards and shows the result.
    /// </summary>
    public abstract class Command
    {
        public event EventHandler<int> ProgressChanged;

        public virtual bool IsProgressReported => false;

        public bool HasError { get; protected set; }

        public abstract void Execute(Dictionary<string, object> parameters);

        public virtual void Finish()
        {
        }

        protected void OnProgressChanged(int percent)
        {
            ProgressChanged?.Invoke(this, percent);
        }
    }
}
