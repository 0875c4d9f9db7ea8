/*
 * Checks how GameDetectionService maps an executable name to a game. GetUserGames looks in the
 * static MainPageViewModel.UserGamesCollection, while GetBaseGames looks in
 * AddGameViewModel.GamesCollection and the new-games JSON file. Both collections are static and
 * shared, so the test fills them and then clears them in finally, together with the file.
 */
using Twitch_Switch.Files;
using Twitch_Switch.Games;
using Twitch_Switch.Logging;
using Twitch_Switch.Models;
using Twitch_Switch.ViewModels;
using Xunit;

namespace TwitchSwitch.Tests.Core;

[Collection("Core")]
public class GameDetectionTests
{
    [Fact]
    public void ExeNameFindsItsGameInUserGamesThenTheGamesListThenNewGames()
    {
        var paths = new PathProvider();
        paths.EnsureDirectoriesExist();
        var log = new LoggerService(paths);
        var detection = new GameDetectionService(paths, new FileService(log), log);
        var witcher = new UserGames { application = "Witcher", executables = new() { win32 = ["witcher3.exe  REDprelauncher.exe"] } };
        MainPageViewModel.UserGamesCollection.Add(witcher);
        // The null entry in win32 is passed over without breaking the lookup, as the Doom asserts
        // show.
        AddGameViewModel.GamesCollection = [new BaseGamesModel { application = "Doom", executables = new() { win32 = [null, "Doom Eternal.exe DOOMx64vk.exe"] } }];
        File.WriteAllText(paths.NewGamesJson, "[{\"application\":\"Indie\",\"executables\":{\"win32\":[\"indie.exe\"]}}]");
        try
        {
            // Several names in one entry; case and blanks around the asked name do not count.
            Assert.Same(witcher, detection.GetUserGames("REDprelauncher.exe"));
            Assert.Same(witcher, detection.GetUserGames(" WITCHER3.EXE "));
            Assert.Null(detection.GetUserGames("witcher3"));

            // A blank before ".exe" belongs to the name; only blanks after ".exe" separate names.
            Assert.Equal("Doom", detection.GetBaseGames("doomx64vk.exe").application);
            Assert.Equal("Doom", detection.GetBaseGames("Doom Eternal.exe").application);
            Assert.Equal("Indie", detection.GetBaseGames("indie.exe").application);
            // "Eternal.exe" is only the tail of "Doom Eternal.exe", so it matches no name.
            Assert.Null(detection.GetBaseGames("Eternal.exe"));

            AddGameViewModel.GamesCollection = null;
            // With the games list set to null, the new-games file is not searched either, so
            // indie.exe is no longer found.
            Assert.Null(detection.GetBaseGames("indie.exe"));
        }
        finally
        {
            MainPageViewModel.UserGamesCollection.Remove(witcher);
            AddGameViewModel.GamesCollection = AddGameViewModel.NewGamesCollection = null;
            File.Delete(paths.NewGamesJson);
        }
    }
}
