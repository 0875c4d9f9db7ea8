using System.Runtime.InteropServices;

namespace Twitch_Switch;

/// <summary>
/// A point in screen pixels as native code lays it out (MINMAXINFO).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    public int x;
    public int y;
}
