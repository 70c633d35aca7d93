/*
 * Records an exception; its one member takes the whole Exception object.
 */
using System;

namespace Zallatra.Visio.Domain.Interfaces
{
    public interface ILogger
    {
        void WriteError(Exception exception);
    }
}
