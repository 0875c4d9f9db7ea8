/*
 * Base for view models: Notify raises PropertyChanged for the calling member's name unless one is
 * given, and NotifyStatic raises a static event with a null sender for static properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Twitch_Switch.ViewModels
{

    public class BaseViewModel : ObservableObject
    {
        public void Notify([CallerMemberName] string p = null)
        {
            OnPropertyChanged(p);
        }

        public static event PropertyChangedEventHandler PropertyChangedStatic;

        public static void NotifyStatic(string p)
        {
            PropertyChangedStatic?.Invoke(null, new PropertyChangedEventArgs(p));
        }
    }
}
