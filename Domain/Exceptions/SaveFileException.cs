using System;

namespace Zallatra.Visio.Domain.Exceptions
{
    /// <summary>
    /// A chart could not be saved to its own file.
    /// </summary>
    public class SaveFileException : Exception
    {
        public SaveFileException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
