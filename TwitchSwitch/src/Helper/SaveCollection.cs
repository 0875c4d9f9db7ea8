using System.IO;
using Twitch_Switch.Files;

namespace Twitch_Switch.Helper;

public static class SaveCollection
{
    private static readonly object _saveLock = new();

    /// <summary>
    /// Writes the collection as indented JSON through FileService's atomic write, so the previous
    /// file stays as .bak. The lock keeps two threads off the same .tmp file; caller goes to the log.
    /// </summary>
    public static void WriteAllText<T>(string path, T collection, string caller)
    {
        lock (_saveLock)
            new FileService(Logger.Service).WriteJsonAtomic(path, collection);
        Logger.Log($"{caller}: saved {Path.GetFileName(path)}");
    }
}
