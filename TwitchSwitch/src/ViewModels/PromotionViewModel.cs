/*
 * Exposes commands plus one static MainPageViewModel, created when the type is first initialised
 * and shared by all instances.
 */
using Twitch_Switch.Commands;
using Twitch_Switch.Files;
using Twitch_Switch.IoC;

namespace Twitch_Switch.ViewModels;

public class PromotionViewModel
{
    public CommandsViewModel CommandModel { get; set; } = new CommandsViewModel();

    public static MainPageViewModel MainPageViewModel { get; set; } = new MainPageViewModel();

    public PromotionViewModel()
    {
    }
}
