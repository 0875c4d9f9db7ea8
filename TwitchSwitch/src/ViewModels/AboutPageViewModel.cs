/*
 * Supplies the about page with a commands model and a version text built from the entry assembly's
 * info.
 */
using System;
using System.Reflection;
using Twitch_Switch.Commands;

namespace Twitch_Switch.ViewModels
{
    public class AboutPageViewModel : BaseViewModel
    {
        public string Version
        {
            get;
            set;
        }

        public CommandsViewModel CommandModel { get; set; } = new CommandsViewModel();

        public RenmeLix.Reflection.AssemblyInfo
            AssemblyInfo { get; set; } = new RenmeLix.Reflection.AssemblyInfo(Assembly.GetEntryAssembly());

        public AboutPageViewModel()
        {
            // AssemblyInfo is already set here because property initializers run before the
            // constructor body; the text is built once.
            Version = "Twitch Switch v." + AssemblyInfo.Version;
        }
    }
}
