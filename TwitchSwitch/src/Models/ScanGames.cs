/*
 * Holds a folder path and a count. Each setter stores the value and then calls Notify with the
 * property name written as a string, so that string must change with any rename of the property.
 */
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models
{
    public class ScanGames : BaseViewModel
    {
        private string folderPath;
        private int count;

        public string FolderPath
        {
            get { return folderPath; }
            set
            {
                folderPath = value;
                Notify("FolderPath");
            }
        }

        public int Count
        {
            get { return count; }
            set
            {
                count = value;
                Notify("Count");
            }
        }


    }
}
