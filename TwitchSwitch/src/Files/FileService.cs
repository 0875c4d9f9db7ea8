/*
 * Reads, writes and downloads JSON with Newtonsoft.Json. Failures are logged through the injected
 * logger, and the methods return null or false instead of throwing. A missing or blank file reads
 * as null. If reading or parsing throws, the file is first copied aside with BackupCorrupt, then
 * null is returned. Writes go to a temporary file, which is then swapped into place.
 */
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Twitch_Switch.Logging;

namespace Twitch_Switch.Files;

public class FileService : IFileService
{
    /// <summary>
    /// A single static HttpClient is shared by every instance, so connections are reused rather
    /// than opened for each download.
    /// </summary>
    private static readonly HttpClient _http = new();

    private readonly ILoggerService _log;

    public FileService(ILoggerService log)
    {
        _log = log;
    }

    public bool FileExists(string path) => File.Exists(path);

    public T? ReadJson<T>(string path) where T : class
    {
        // A missing file returns null straight away, with no log entry and no backup.
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception ex)
        {
            _log.LogError("FileService.ReadJson " + path, ex);

            // Only a copy is made, so the unreadable original stays at its path.
            BackupCorrupt(path);

            return null;
        }
    }
    
    public async Task<T?> ReadJsonAsync<T>(string path) where T : class
    {
        if (!File.Exists(path))
            return null;

        try
        {
            string json;

            using (var sr = new StreamReader(path))
            {
                json = await sr.ReadToEndAsync();
            }

            if (string.IsNullOrWhiteSpace(json))
                return null;

            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception ex)
        {
            _log.LogError("FileService.ReadJsonAsync " + path, ex);

            BackupCorrupt(path);

            return null;
        }
    }

    /// <summary>
    /// Errors are logged and swallowed, so the caller cannot tell whether the write succeeded.
    /// </summary>
    public void WriteJsonAtomic<T>(string path, T value)
    {
        try
        {
            var json = JsonConvert.SerializeObject(value, Formatting.Indented);

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var tmp = path + ".tmp";
            var bak = path + ".bak";

            File.WriteAllText(tmp, json);

            // For a target "x.json", the new JSON goes to "x.json.tmp". File.Replace then moves it
            // over "x.json" and keeps the previous contents as "x.json.bak". On the first write no
            // target exists, so a plain Move is used instead.
            if (File.Exists(path))
                File.Replace(tmp, path, bak);
            else
                File.Move(tmp, path);
        }
        catch (Exception ex)
        {
            _log.LogError("FileService.WriteJsonAtomic " + path, ex);
        }
    }
    
    
    /// <summary>
    /// This blocks the calling thread until the async download finishes.
    /// </summary>
    public T? DownloadJson<T>(string url) where T : class
        => DownloadJsonAsync<T>(url).GetAwaiter().GetResult();

    public async Task<T?> DownloadJsonAsync<T>(string url) where T : class
    {
        try
        {
            var json = await _http.GetStringAsync(url);
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception ex)
        {
            _log.LogError("FileService.DownloadJsonAsync " + url, ex);
            return null;
        }
    }

    public bool BackupCorrupt(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;

            // The timestamp has one-second resolution, and File.Copy is called with overwrite
            // true, so two backups made in the same second keep only the later one.
            var ts  = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = path + ".corrupt." + ts;

            File.Copy(path, backupPath, true);
            _log.Log("Corrupt JSON backed up: " + backupPath);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError("FileService.BackupCorrupt " + path, ex);
            return false;
        }
    }
}
