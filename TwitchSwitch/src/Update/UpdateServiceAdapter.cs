/*
 * Exposes the static UpdateService operations through IUpdateService, passing each call straight
 * through.
 */
using Twitch_Switch.Helper;

namespace Twitch_Switch.Update
{
    public class UpdateServiceAdapter : IUpdateService
    {
        public void Configure() => UpdateService.Configure();
        public void CheckSilent() => UpdateService.CheckSilent();
        public void CheckInteractive() => UpdateService.CheckInteractive();
    }
}
