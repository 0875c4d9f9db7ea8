/*
 * Bindable form state for adding a game. The source generator turns each [ObservableProperty]
 * field into a property that raises change notification, while SelectedIndex does not notify.
 * SelectCategoryCollection is static, so every instance shares one list.
 */
using System.Collections.ObjectModel;
using Twitch_Switch.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Twitch_Switch.Models;

public partial class AddGame : BaseViewModel
{
    public int SelectedIndex { get; set; }
    [ObservableProperty] private string? _process;
    [ObservableProperty] private string? _category;
    [ObservableProperty] private string? _exeName;
    [ObservableProperty] private string? _client;
    [ObservableProperty] private string? _application;
    [ObservableProperty] private bool _removeApplication;

    public AddGame()
    {

    }

    public static ObservableCollection<UserGames> SelectCategoryCollection { get; set; } = new();
}
