/*
 * Static Instance used for binding. ApplicationViewModel is read from IoContainer on every access,
 * so IoContainer.Setup must run first.
 */
using Twitch_Switch.IoC;

namespace Twitch_Switch.ViewModels;

public class ViewModelLocator
{
    public static ViewModelLocator Instance { get; private set; } = new ViewModelLocator();
    public ApplicationViewModel ApplicationViewModel => IoContainer.Get<ApplicationViewModel>();

    public ViewModelLocator()
    {
    }
}
