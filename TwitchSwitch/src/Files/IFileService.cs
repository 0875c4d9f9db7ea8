/*
 * Declares file and JSON helpers: checking that a path exists, reading JSON from disk or
 * downloading it from a URL in sync and async forms, writing JSON to a path, and backing up a
 * corrupt file with a success flag.
 */
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using AutoUpdaterDotNET;
using Microsoft.Win32;
using Twitch_Switch.Games;
using Twitch_Switch.Interfaces;
using Twitch_Switch.Models;
using Twitch_Switch.Promotions;
using Twitch_Switch.Twitch;
using Process = System.Diagnostics.Process;

namespace Twitch_Switch.Files;

public interface IFileService
{
    bool FileExists(string path);
    T ReadJson<T>(string path) where T : class;
    Task<T> ReadJsonAsync<T>(string path) where T : class;
    void WriteJsonAtomic<T>(string path, T value);
    T DownloadJson<T>(string url) where T : class;
    Task<T> DownloadJsonAsync<T>(string url) where T : class;
    bool BackupCorrupt(string path);
}
