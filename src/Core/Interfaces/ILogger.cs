using System;

namespace TalveTro.Core.Interfaces
{
    /// <summary>
    /// The app's log: informational lines and errors with their exception.
    /// </summary>
    public interface ILogger
    {
        void Info(string message, params object[] args);

        void Error(Exception exception, string message);
    }
}
