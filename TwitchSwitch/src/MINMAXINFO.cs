/*
 * Sequential layout mirrors the native Win32 MINMAXINFO struct so window size limits can be
 * marshalled.
 */
using System.Runtime.InteropServices;

namespace Twitch_Switch;

[StructLayout(LayoutKind.Sequential)]
public struct MINMAXINFO
{
    public POINT ptReserved;
    public POINT ptMaxSize;
    public POINT ptMaxPosition;
    public POINT ptMinTrackSize;
    public POINT ptMaxTrackSize;
}
