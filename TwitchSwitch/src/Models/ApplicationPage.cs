/*
 * Names the pages the application's navigation can switch between.
 */
namespace Twitch_Switch.Models;

public enum ApplicationPage
{
    MainPage,
    AddGamePage,
    Login,
    EditPage
};
