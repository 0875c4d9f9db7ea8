/*
 * Appends timestamped lines to a single log file per session in the logs folder and keeps that
 * folder to a limited number of log files. The constructor chooses the file name and prunes older
 * files. Log passes every write through a one-slot semaphore, so lines from calls that overlap
 * never interleave. LogError also reports through Error.NewError.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Twitch_Switch.Files;
using Twitch_Switch.Helper;

namespace Twitch_Switch.Logging;

public class LoggerService : ILoggerService
{
    private const int MaxFiles = 10;
    private const string FilePrefix = "Log_";
    private const string FileExtension = ".txt";
    private readonly string _logPath;
    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

    public LoggerService(IPathProvider paths)
    {
        paths.EnsureDirectoriesExist();

        // One unique file per session
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        _logPath = Path.Combine(paths.LogsFolder, $"{FilePrefix}{timestamp}{FileExtension}");

        RotateOldFiles(paths.LogsFolder);
    }

    /// <summary>
    /// Because this is async void, callers cannot await it, and the empty catch swallows write
    /// failures, so logging never throws to the caller.
    /// </summary>
    public async void Log(string message)
    {
        var line = $"{DateTime.Now}: {message}";
        await _writeLock.WaitAsync();
        try
        {
            using var sw = new StreamWriter(_logPath, append: true);
            await sw.WriteLineAsync(line);
        }
        catch
        {
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void LogError(string context, Exception ex)
    {
        Error.NewError(context, ex);
        Log($"{context}: {ex.Message}");    // plus write to our file logger
    }

    private static void RotateOldFiles(string folder)
    {
        try
        {
            var files = new DirectoryInfo(folder)
            .GetFiles($"{FilePrefix}*{FileExtension}")
            .OrderByDescending(f => f.CreationTimeUtc);

            // The new session file is not on disk yet because only Log creates it. Keeping the 9
            // newest old files therefore leaves 10 once the first line is written.
            foreach (var stale in files.Skip(MaxFiles - 1).ToList())
            {
                try { stale.Delete(); } catch { }
            }
        }
        catch { }
    }
}
