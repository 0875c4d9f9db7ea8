/*
 * Raises property-change notifications for binding, per instance through PropertyChanged and for
 * all instances through a static event sent with a null sender.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValueObject
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Called without arguments, p becomes the caller's member name.
        /// </summary>
        public void Notify([CallerMemberName]string p = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
        public static event PropertyChangedEventHandler PropertyChangedStatic;
        public static void NotifyStatic(string p)
        {
            PropertyChangedStatic?.Invoke(null, new PropertyChangedEventArgs(p));
        }
    }
}
