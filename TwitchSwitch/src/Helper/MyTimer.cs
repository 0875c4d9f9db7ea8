/*
 * Wraps a System.Timers.Timer that starts on construction.
 */
using System.Timers;

namespace Twitch_Switch.Helper;
public class MyTimer
{
    public System.Timers.Timer Timer;
    
    public MyTimer(double interval)
    {
        // The interval is divided by 360000 first; for example, 720000 gives 2 ms.
        Timer = new System.Timers.Timer(interval / 360000);
        Timer.Start();
    }
}
