/*
 * Declares the RefreshImageConverter class, which has no members.
 */
namespace Twitch_Switch.ValueConverters
{
    public class RefreshImageConverter
    {
    }
}
