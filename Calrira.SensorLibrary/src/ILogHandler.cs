/*
 * Sink for log output at debug, warning and error levels, plus exceptions.
 */
using System;

namespace Calrira.SensorLibrary
{
    public interface ILogHandler
    {
        void LogDebug(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogException(Exception ex);
    }
}
