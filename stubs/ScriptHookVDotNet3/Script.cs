// Stand-in for the game's script host (not the real library): scripts, game state, settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GTA
{
    /// <summary>Base class of every script the host creates and ticks.</summary>
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);

        /// <summary>Game time moves on by ms, so the script's wait loops end.</summary>
        public static void Wait(int ms) => Game.GameTime += System.Math.Max(ms, 0);

        /// <summary>
        /// Wait(0) leaves game time where it is and returns at once, whereas the real host suspends
        /// the script and hands control back to the game until a later frame.
        /// </summary>
        public static void Yield() => Wait(0);
    }

    /// <summary>The game's clock, input and session state.</summary>
    public static class Game
    {
        internal static readonly Random Random = new Random();

        public static int GameTime { get; internal set; }
        public static Player Player { get; internal set; } = new Player();
        public static bool IsLoading { get; set; }
        public static bool IsPaused { get; set; }
        public static bool IsCutsceneActive { get; set; }
        public static bool IsMissionActive { get; set; }

        internal static readonly HashSet<Keys> PressedKeys = new HashSet<Keys>();
        internal static readonly HashSet<Control> PressedControls = new HashSet<Control>();
        internal static readonly HashSet<Control> JustPressedControls = new HashSet<Control>();
        internal static readonly HashSet<Control> DisabledControls = new HashSet<Control>();
        internal static string CheatString;

        public static bool IsKeyPressed(Keys key) => PressedKeys.Contains(key);
        /// <summary>Input reads as pressed even while disabled: disabling only stops the game's own response.</summary>
        public static bool IsControlPressed(Control control) => PressedControls.Contains(control);
        public static bool IsControlJustPressed(Control control) => JustPressedControls.Contains(control);
        public static void DisableControlThisFrame(Control control) => DisabledControls.Add(control);
        public static void EnableControlThisFrame(Control control) => DisabledControls.Remove(control);

        public static bool WasCheatStringJustEntered(string cheat) => CheatString != null && string.Equals(CheatString, cheat, StringComparison.Ordinal);

        /// <summary>The game's one-at-a-time hash of the lower-cased text.</summary>
        public static int GenerateHash(string input)
        {
            uint hash = 0;
            foreach (char c in (input ?? "").ToLowerInvariant())
            {
                hash += (byte)c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }
    }

    /// <summary>The gameplay camera: at the player's head, looking where the player faces.</summary>
    public static class GameplayCamera
    {
        public static Math.Vector3 Position => Game.Player.Character.Position + new Math.Vector3(0, 0, 0.7f);
        public static Math.Vector3 Direction => Game.Player.Character.ForwardVector;
        public static float FieldOfView { get; set; } = 50f;
    }

    /// <summary>Reads an ini file: [Section] headers and KEY=VALUE lines.</summary>
    public class ScriptSettings
    {
        private readonly Dictionary<string, Dictionary<string, string>> _values =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static ScriptSettings Load(string filename)
        {
            var settings = new ScriptSettings();
            if (!File.Exists(filename)) return settings;

            string section = "";
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("//")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                if (!settings._values.TryGetValue(section, out var keys))
                    settings._values[section] = keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            if (!_values.TryGetValue(section, out var keys) || !keys.TryGetValue(name, out var text))
                return defaultvalue;
            try
            {
                Type type = typeof(T);
                if (type.IsEnum) return (T)Enum.Parse(type, text, true);
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }
    }
}
