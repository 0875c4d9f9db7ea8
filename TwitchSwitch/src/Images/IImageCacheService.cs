/*
 * Turns raw image bytes into a bitmap and computes an MD5 hash for a file.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Twitch_Switch;
using Twitch_Switch.Twitch;

namespace Twitch_Switch.Images;

public interface IImageCacheService
{
    BitmapImage LoadImage(byte[] imageData);
    string ComputeMd5(string filename);
}
