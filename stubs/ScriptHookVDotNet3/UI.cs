// Stand-in for the game's script host (not the real library): what the player would see, printed as lines.
using System;
using System.Collections.Generic;

namespace GTA.UI
{
    public static class Notification
    {
        public static int Show(string message, bool blinking = false)
        {
            Screen.Record("Notification", message);
            return Screen.Shown.Count;
        }
    }

    public static class Screen
    {
        /// <summary>Everything shown, as "Kind: text".</summary>
        public static readonly List<string> Shown = new List<string>();

        internal static void Record(string kind, string text)
        {
            string line = kind + ": " + text;
            Shown.Add(line);
            Console.WriteLine(line);
        }

        public static void ShowHelpText(string helpText, int duration = -1, bool beep = true, bool looped = false) => Record("Help", helpText);
        public static void ShowSubtitle(string message, int duration = 2500) => Record("Subtitle", message);
    }
}

namespace GTA
{
    /// <summary>A screen movie: the functions called on it are recorded.</summary>
    public sealed class Scaleform
    {
        private static int _nextHandle = 1;

        public Scaleform(string scaleformID)
        {
            Name = scaleformID;
            Handle = _nextHandle++;
        }

        public string Name { get; }
        public int Handle { get; }
        public System.Collections.Generic.List<string> Calls { get; } = new System.Collections.Generic.List<string>();

        public void CallFunction(string function, params object[] arguments) =>
            Calls.Add(function + (arguments.Length > 0 ? " " + string.Join(", ", arguments) : ""));
    }
}
