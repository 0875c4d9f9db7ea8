using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Twitch_Switch.Files;
using Twitch_Switch.Models;

namespace Twitch_Switch.Helper;

/// <summary>
/// Title history and downloaded lists. Titles match exactly (case-sensitive), as in EditPage.
/// </summary>
public static class LoadCollection
{
    /// <summary>
    /// A new title goes to the front of the list; the list is saved either way.
    /// </summary>
    public static void SaveItem(ObservableCollection<string> collection, string item, string path)
    {
        if (!collection.Contains(item))
            collection.Insert(0, item);
        SaveCollection.WriteAllText(path, collection, CurrentMethod.GetCurrentMethod());
    }

    public static void RemoveItem(ObservableCollection<string> collection, string item, string path)
    {
        collection.Remove(item);
        SaveCollection.WriteAllText(path, collection, CurrentMethod.GetCurrentMethod());
    }

    /// <summary>
    /// Fills collection with the saved titles, then with each game's title not listed yet. A
    /// missing or unreadable file leaves only the games' titles.
    /// </summary>
    public static ObservableCollection<string> LoadTitleCollection(ObservableCollection<string> collection, ObservableCollection<UserGames> userGames, string path)
    {
        var saved = new FileService(Logger.Service).ReadJson<ObservableCollection<string>>(path) ?? [];
        foreach (var title in saved.Concat(userGames.Select(game => game.titleName)))
            if (!string.IsNullOrWhiteSpace(title) && !collection.Contains(title))
                collection.Add(title);
        return collection;
    }

    /// <summary>
    /// Returns the list downloaded from url, or the given one when the download fails.
    /// </summary>
    public static async Task<ObservableCollection<T>> LoadExternalCollection<T>(ObservableCollection<T> collection, string url)
    {
        return await new FileService(Logger.Service).DownloadJsonAsync<ObservableCollection<T>>(url) ?? collection;
    }
}
