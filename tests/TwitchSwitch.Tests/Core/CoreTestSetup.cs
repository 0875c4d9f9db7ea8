using System.Net;
using System.Runtime.CompilerServices;
using Xunit;

namespace TwitchSwitch.Tests.Core;

/// <summary>
/// The app keeps its files under LocalApplicationData (XDG_DATA_HOME here), read once into static
/// fields, so the folder is moved to a temp one before any test runs. Requests to other hosts go
/// to a closed 127.0.0.1 port (for the token check on id.twitch.tv); loopback is not proxied.
/// </summary>
internal static class CoreTestSetup
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "ts-core-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1", BypassOnLocal: true);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(DataHome, true); } catch { } };
    }
}

/// <summary>
/// Settings file, PATH and the fixed OAuth port are shared, so these tests run alone.
/// </summary>
[CollectionDefinition("Core", DisableParallelization = true)]
public class CoreCollection { }
