using Microsoft.Extensions.DependencyInjection;
using Twitch_Switch.Files;
using Twitch_Switch.Logging;

namespace Twitch_Switch.Helper;

/// <summary>
/// Static way into the session log. LoggerService does the writing, so Log and the services that
/// get an ILoggerService write to the same file.
/// </summary>
public class Logger
{
    private static ILoggerService? _service;

    /// <summary>
    /// Until the constructor has run, a LoggerService of its own is made on first use.
    /// </summary>
    internal static ILoggerService Service => _service ??= new LoggerService(new PathProvider());

    /// <summary>
    /// folder is the app folder; the log files go to its Logs subfolder, as PathProvider names it.
    /// The program's registered LoggerService is taken when there is one.
    /// </summary>
    public Logger(string folder)
    {
        _service = App.Services?.GetService<ILoggerService>() ?? Service;
    }

    public static void Log(string message) => Service.Log(message);
}
