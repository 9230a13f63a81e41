// Real time: the game's frames as a running game plays them, for what counts wall-clock time
// rather than game time (the telemetry exporter posts on a real-time interval, on its own thread).
using System.Diagnostics;
using System.Threading;

namespace ChestNetwork.Host;

internal static partial class Commands
{
    [Command("idle", "SECONDS", "lets that much real time pass, a frame every 50 ms as a running game plays them", Menu = true)]
    private static void Idle(string[] args)
    {
        var seconds = Parse.Float(args[0]);
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds && !Host.Quitting)
        {
            Host.Frames(1);
            Thread.Sleep(50);
        }
        Host.Say($"{seconds:0.##} s of real time; frame {UnityEngine.Time.frameCount}");
    }
}
