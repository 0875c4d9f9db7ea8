/*
 * Checks FileService's JSON handling in a fresh temp folder per test. JSON that cannot be read
 * comes back as null and is copied to a ".corrupt.*" backup, while the original file stays in
 * place. Each atomic write keeps the previous contents in ".bak" and leaves no ".tmp" behind.
 */
using Newtonsoft.Json;
using Twitch_Switch.Files;
using Twitch_Switch.Logging;
using Xunit;

namespace TwitchSwitch.Tests.Core;

[Collection("Core")]
public class FileServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ts-files").FullName;
    private readonly FileService _files = new(new LoggerService(new PathProvider()));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CorruptFileIsBackedUpAndReadAsNull()
    {
        var path = Path.Combine(_dir, "UserGames.json");
        // Truncated JSON, so deserializing it fails.
        File.WriteAllText(path, "[{\"application\": ");

        Assert.Null(_files.ReadJson<List<string>>(path));

        var backup = Assert.Single(Directory.GetFiles(_dir, "UserGames.json.corrupt.*"));
        Assert.Equal("[{\"application\": ", File.ReadAllText(backup));
        Assert.Equal("[{\"application\": ", File.ReadAllText(path));
    }

    [Fact]
    public void AtomicWriteKeepsTheOldFileAsBak()
    {
        // The Database subfolder does not exist yet, so the first write has to create it.
        var path = Path.Combine(_dir, "Database", "UserTitle.json");

        _files.WriteJsonAtomic(path, new List<string> { "first" });
        // The second write replaces the first, and "first" moves into the .bak copy.
        _files.WriteJsonAtomic(path, new List<string> { "second" });

        Assert.Equal(["second"], _files.ReadJson<List<string>>(path));
        Assert.Equal(["first"], JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path + ".bak")));
        Assert.False(File.Exists(path + ".tmp"));
    }
}
