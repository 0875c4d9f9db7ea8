/*
 * Holds the app-wide list of saved games and the promotions built from it. The constructor starts
 * a background fetch of the Twitch games list when online and none is cached yet.
 * LoadUserGamesCollection reads the games JSON through the file service, or else reads and
 * deserializes the file directly. It refuses to replace the list when the result is null or empty,
 * refills the shared collection on the UI thread and then builds promotions. Two flags report
 * whether loading finished or failed, and assigning PromoCollection raises a static change event
 * for pages bound to it.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Twitch_Switch.Models;
using static Twitch_Switch.Helper.Logger;
using Twitch_Switch.Files;
using Twitch_Switch.Promotions;

#nullable enable

namespace Twitch_Switch.ViewModels;

public class MainPageViewModel : BaseViewModel
{
    //? Keybinds
    public static Commands.CommandsViewModel CommandModel { get; set; } = new();

    //? Main UserGames collection
    public static ObservableCollection<UserGames> UserGamesCollection { get; } = [];

    //? Main Promotions collection
    // Replaced by the promotion timer; StaticPropertyChanged lets the promotions page follow.
    private static ObservableCollection<PromotionModel> _promoCollection = [];
    public static ObservableCollection<PromotionModel> PromoCollection
    {
        get => _promoCollection;
        // A static property has no instance to raise PropertyChanged from, so a static event with
        // a null sender is raised instead.
        set { _promoCollection = value; StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(PromoCollection))); }
    }
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    public MainPageViewModel()
    {
        try
        {
            //? GetGamesCollection (Twitch API)
            if (MainWindowViewModel.InternetCheck.IsConnected && AddGameViewModel.GamesCollection == null) _ = Task.Run(async () =>
            {
                var GamesCollection = await MainWindowViewModel.GetGamesCollection("MainPageViewModel");
                AddGameViewModel.GamesCollection = GamesCollection;
                return GamesCollection;
            });
        }
        catch (System.Net.WebException)
        {
            MainWindowViewModel.InternetCheck.Start();
        }
    }

    public static bool UserGamesLoadFailed { get; private set; }
    public static bool UserGamesLoaded { get; private set; }

    //? Process collectios and check if process is running (true/false)
    // ! LoadUserGamesCollection(Load already saved app entries)
    public static async void LoadUserGamesCollection()
    {
        Log("Loading UserGames....");
        string filePath = MainWindowViewModel.JsonUserGamesCollection;
        // A missing file, such as on a first run with no saved games, counts as loaded rather than
        // failed.
        if (!File.Exists(filePath))
        {
            Log("UserGames file missing: " + filePath);
            UserGamesLoaded = true;
            return;
        }

        var fileService = App.Services?.GetService<IFileService>();
        var collection = fileService?.ReadJson<ObservableCollection<UserGames>>(filePath);
        // Falls back to a direct read when no file service is registered or the service returns
        // null.
        if (collection == null)
        {
            try
            {
                var json = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    UserGamesLoadFailed = true;
                    return;
                }

                collection = JsonConvert.DeserializeObject<ObservableCollection<UserGames>>(json);
            }
            catch (Exception ex)
            {
                UserGamesLoadFailed = true;
                Helper.Error.NewError(nameof(LoadUserGamesCollection), ex);
                return;
            }
        }

        // An empty or null result is treated as a failure and leaves the current collection
        // untouched instead of clearing it.
        if (collection == null || collection.Count == 0)
        {
            UserGamesLoadFailed = true;
            Log("UserGames JSON deserialized to null/empty, skip clear to avoid data loss");
            return;
        }

        // Clear and refill run on the UI thread, where WPF expects bound collection changes; the
        // same collection instance is kept, so existing bindings stay attached.
        Application.Current.Dispatcher.Invoke(() =>
        {
            UserGamesCollection.Clear();
            foreach (UserGames item in collection)
            {
                UserGamesCollection.Add(item);
            }
        });
        // Set before promotions are built, so this flag reflects the games list only.
        UserGamesLoaded = true;

        var promoService = App.Services?.GetService<IPromotionService>();
        // The property pattern matches only a non-null task, so a missing service or a null result
        // falls back to Promotion.AddPromotion.
        PromoCollection = promoService?.AddPromotionAsync(UserGamesCollection) is { } promoTask
            ? await promoTask
            : await Promotion.AddPromotion(UserGamesCollection);

        //? Finished loading Usergames
        Log("Finished loading UserGames! " + UserGamesCollection.Count);
    }

    /// <summary>
    /// Returns null for null or empty data. With OnLoad caching the whole stream is read during
    /// EndInit, so the stream can be disposed afterwards, and Freeze lets the image be used from
    /// other threads.
    /// </summary>
    private static BitmapImage? LoadImage(byte[] imageData)
    {
        if (imageData == null || imageData.Length == 0) return null;

        var image = new BitmapImage();
        using (var mem = new MemoryStream(imageData))
        {
            mem.Position = 0;
            image.BeginInit();
            image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = null;
            image.StreamSource = mem;
            image.EndInit();
        }
        image.Freeze();

        return image;
    }

    //? Create md5
    //? Replace - with nothing ""
    //? Convert md5 to lowercase
    private static string CalculateMD5(string filename)
    {
        // Produces the 32-character lowercase hex form of the file's MD5 hash by stripping the
        // dashes from BitConverter's output.
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(filename);
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}
