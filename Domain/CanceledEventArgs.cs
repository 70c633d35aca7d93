using System;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// Event data that a handler may cancel.
    /// </summary>
    public class CanceledEventArgs<T> : EventArgs
    {
        public CanceledEventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }

        public bool Cancel { get; set; }
    }
}
