/*
 * Backs the page that edits one saved game. The constructor copies the chosen item's fields into a
 * static UserGames buffer that the page binds to, and it keeps a reference to the original item in
 * a static field. SaveGameByItem writes the buffer back onto that item, turning empty strings into
 * null and fetching new box art only when the category changed, then saves the games and titles
 * collections to JSON. All of this state is static, so only the most recently built page's item is
 * live, and the constructor must run before SaveGameByItem or DisableGame without an argument.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.ComponentModel;
using Twitch_Switch.Models;
using static Twitch_Switch.Helper.Logger;
using static Twitch_Switch.Helper.SaveCollection;
using static Twitch_Switch.Helper.CurrentMethod;
using System.Collections.Generic;

#nullable enable

namespace Twitch_Switch.ViewModels;

public class EditPageViewModel : BaseViewModel
{
    private bool _isRemoveTitleEnabled;
    /// <summary>
    /// The item passed to the constructor; edits go to the UserGames copy until a save writes them
    /// back here, so the entry in the main list changes in place.
    /// </summary>
    static UserGames? _UserGamesItem;

    /// <summary>
    /// Referencing List Box Item
    /// </summary>
    public static UserGames UserGames { get; set; }

    public Commands.CommandsViewModel CommandModel { get; set; }
    public static ObservableCollection<string> UserTitleCollection { get; set; }
    public static EditPageViewModel Current { get; private set; }

    public bool IsRemoveTitleEnabled
    {
        get => _isRemoveTitleEnabled;
        set
        {
            _isRemoveTitleEnabled = value;
            Notify(nameof(IsRemoveTitleEnabled));
        }
    }

    //? Category not editable
    public bool IsCategoryEnabled { get; set; }
    public AddGame AddGame { get; set; }
    public static ObservableCollection<Tags> TagsCollection { get; set; }
    public static UserGames? Promogame { get; set; }

    public EditPageViewModel(UserGames UserGamesItem)
    {
        Current = this;
        CommandModel = new Commands.CommandsViewModel();
        UserGames = new UserGames();

        // The tags collection is created once and kept across page instances, unlike the title
        // collection, which is replaced on every construction.
        if (Helper.Null.IsNull(TagsCollection))
        {
            TagsCollection = [];
        }

        UserTitleCollection = [];
        //? Load Everything inside (AddPage)
        AddGame = new AddGame();
        //? Clear List: AddGame
        Models.AddGame.SelectCategoryCollection = [];
        LoadUserGamesItem(UserGamesItem);
        _UserGamesItem = UserGamesItem;
        // Shares the main window's title collection by reference, so titles inserted on save
        // appear there too; the empty collection set above is only in place while the item loads.
        UserTitleCollection = MainWindowViewModel.UserTitleCollection;
    }

    /* // Main Methods
    =================================== */

    public static int MyMethod(int x, int y) => x + y;

    /// <summary>
    /// Copies fields instead of keeping the reference, so the page can change the copy without
    /// touching the list entry. When category equals application (for example, both are the same
    /// string), the category field is locked.
    /// </summary>
    public void LoadUserGamesItem(UserGames item)
    {
        //? Disable item.category for first title
        if(Equals(item.application, item.category))
        {
            IsCategoryEnabled = false;
        }
        else
        {
            IsCategoryEnabled = true;
        }

        UserGames.category = item.category;
        UserGames.titleName = item.titleName;
        UserGames.application = item.application;
        UserGames.disable = item.disable;
        UserGames.active = item.active;
    }

    //? Save Edits by Grid Item
    public static async Task SaveGameByItem()
    {
        //? Save titleName
        if (UserGames.titleName == string.Empty)
        {
            // An empty title is stored as null; a whitespace-only title is stored as is but is not
            // added to the title list.
            _UserGamesItem.titleName = null;
        }
        else
        {
            _UserGamesItem.titleName = UserGames.titleName;

            //? Add titleName to UserTitleCollection if given
            if (!string.IsNullOrWhiteSpace(UserGames.titleName))
            {
                // The duplicate check is an exact, case-sensitive match, and new titles go to the
                // front, so the newest title is listed first.
                if (!UserTitleCollection.Any(x => x.Equals(UserGames.titleName)))
                {
                    UserTitleCollection.Insert(0, UserGames.titleName);
                }
            }
        }

        //? Save application
        if (UserGames.application == string.Empty)
        {
            _UserGamesItem.application = null;
        }
        else
        {
            _UserGamesItem.application = UserGames.application;
        }

        //! Category (API)
        //? GetBoxArtUrl
        if (UserGames.category != _UserGamesItem.category)
        {
            // The comparison uses the stored category before it is overwritten below, so the
            // lookup runs only on a change; clearing the category to an empty string still counts
            // as a change and triggers a lookup.
            _UserGamesItem.boxArtUrl = await MainWindowViewModel.TwitchHelixApi.GetBoxArtUrl(UserGames.category, "175", "247");
        }

        if (UserGames.category == string.Empty)
        {
            _UserGamesItem.category = null;
        }
        else
        {
            _UserGamesItem.category = UserGames.category;
        }

        // Only disable is copied back among the flags; active stays as it was on the stored item.
        _UserGamesItem.disable = UserGames.disable;

        //? Save Collection
        WriteAllText(MainWindowViewModel.JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, GetCurrentMethod());

        //? Save UserTitle Collection
        WriteAllText(MainWindowViewModel.JsonUserTitleCollection, UserTitleCollection, GetCurrentMethod());
    }

    //? Disable / Enable game
    public static void DisableGame(UserGames? _SelectedItem = null)
    {
        // Defaults to the item being edited, and an explicit selection overrides it; the whole
        // games collection is saved whichever item was toggled.
        UserGames game = _UserGamesItem;

        if(_SelectedItem != null)
        {
            game = _SelectedItem;
        }

        if(game.disable)
        {
            game.disable = false;
        }
        else
        {
            game.disable = true;
        }

        //? Save userGames file
        WriteAllText(MainWindowViewModel.JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, GetCurrentMethod());
    }

    //? Test for using xunit
    //? CanSaveGame is for a button anywhere on this page
    public static bool CanSaveGame(object input) => true;
}
