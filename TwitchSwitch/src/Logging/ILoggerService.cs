/*
 * Logs plain messages, and logs errors with a context string and an exception.
 */
using System;

namespace Twitch_Switch.Logging;

public interface ILoggerService
{
    void Log(string message);
    void LogError(string context, Exception ex);
}
