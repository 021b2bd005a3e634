// Plays the host's part: loads ImmersifyII.dll from beside this program, runs frames with timed input, then aborts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GTA;

/// <summary>
/// Reads a frame count and per-frame inputs from the command line, then loads the script assembly
/// through ScriptHost. Each frame, it first replays that frame's queued key, control or cheat
/// inputs, then runs the frame. After the last frame it aborts the scripts and prints the elapsed
/// game time. Malformed or unknown input exits with code 2, and a full run returns 0.
/// </summary>
public static class Program
{
    /// <summary>
    /// Usage: ImmersifyII.Example.exe [frames] [frame:key=F10|frame:control=Context|frame:cheat=amnesia ...]
    /// </summary>
    public static int Main(string[] args)
    {
        // A missing or non-numeric first argument gives 60 frames, and zero or a negative count
        // runs no frames.
        int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 60;
        var input = new Dictionary<int, List<string>>();
        for (int i = 1; i < args.Length; i++)
        {
            // Only the first colon splits, so "5:key=F10" queues "key=F10" for frame 5.
            string[] parts = args[i].Split(new[] { ':' }, 2);
            if (parts.Length != 2 || !int.TryParse(parts[0], out int frame))
            {
                Console.Error.WriteLine("Input must look like FRAME:key=NAME, FRAME:control=NAME or FRAME:cheat=TEXT: " + args[i]);
                return 2;
            }
            // Several inputs for one frame keep their argument order.
            if (!input.TryGetValue(frame, out var list)) input[frame] = list = new List<string>();
            list.Add(parts[1]);
        }

        var dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyII.dll"));
        Console.WriteLine($"Host: loaded {ScriptHost.Load(dll).Count} script(s) from {dll.GetName().Name}.dll");

        for (int frame = 1; frame <= frames; frame++)
        {
            if (input.TryGetValue(frame, out var given))
            {
                foreach (string item in given)
                {
                    string[] kv = item.Split(new[] { '=' }, 2);
                    // An item without '=' gets an empty value.
                    string value = kv.Length > 1 ? kv[1] : "";
                    Console.WriteLine($"Host: frame {frame}: {kv[0]} {value}");
                    switch (kv[0])
                    {
                        // Names match enum members ignoring case; an unknown or empty name makes
                        // Enum.Parse throw instead of returning 2.
                        case "key": ScriptHost.PressKey((Keys)Enum.Parse(typeof(Keys), value, true)); break;
                        case "control": ScriptHost.PressControl((GTA.Control)Enum.Parse(typeof(GTA.Control), value, true)); break;
                        case "cheat": ScriptHost.EnterCheat(value); break;
                        // Returning here skips the Abort call below.
                        default: Console.Error.WriteLine("Unknown input: " + item); return 2;
                    }
                }
            }
            // 100 ms frames: every frame reaches the script's 10 Hz part.
            ScriptHost.RunFrame(100);
            // The licence check answers on another thread; give it a moment as the game's frames would.
            System.Threading.Thread.Sleep(5);
        }

        ScriptHost.Abort();
        Console.WriteLine($"Host: ran {frames} frames ({Game.GameTime} ms of game time), script aborted.");
        return 0;
    }
}
