// Stand-in for the game's script host (not the real library): the host's side, which a host program or a test drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public static class ScriptHost
    {
        public static readonly List<Script> Scripts = new List<Script>();

        /// <summary>Creates every class in the assembly that derives from Script, as the host does.</summary>
        public static List<Script> Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => typeof(Script).IsAssignableFrom(t) && !t.IsAbstract))
                Scripts.Add((Script)Activator.CreateInstance(type));
            return Scripts;
        }

        /// <summary>Advances game time by ms and raises Tick on every script; input given for this frame then ends.</summary>
        public static void RunFrame(int ms = 16)
        {
            Game.GameTime += ms;
            foreach (var script in Scripts.ToList()) script.RaiseTick();
            Game.PressedKeys.Clear();
            Game.PressedControls.Clear();
            Game.JustPressedControls.Clear();
            Game.DisabledControls.Clear();
            Game.CheatString = null;
        }

        public static void RunFrames(int count, int ms = 16)
        {
            for (int i = 0; i < count; i++) RunFrame(ms);
        }

        public static void Abort()
        {
            foreach (var script in Scripts) script.RaiseAborted();
            Scripts.Clear();
        }

        public static void PressKey(Keys key) => Game.PressedKeys.Add(key);

        /// <summary>The control is held, and just pressed, for the next frame.</summary>
        public static void PressControl(Control control)
        {
            Game.PressedControls.Add(control);
            Game.JustPressedControls.Add(control);
        }

        /// <summary>The control is held for the next frame without counting as just pressed.</summary>
        public static void HoldControl(Control control) => Game.PressedControls.Add(control);

        public static void EnterCheat(string cheat) => Game.CheatString = cheat;

        public static Ped PlacePlayer(Vector3 position, float heading = 0f)
        {
            var player = Game.Player.Character;
            player.Position = position;
            player.Heading = heading;
            return player;
        }

        /// <summary>Gives a model its vehicle class (every other vehicle model is a compact).</summary>
        public static void SetVehicleClass(Model model, VehicleClass vehicleClass) => World.ModelClasses[model.Hash] = vehicleClass;

        public static void SetModelValue(Model model, int value) => World.ModelValues[model.Hash] = value;

        public static void SetStreetName(Vector3 position, string name) => World.StreetNames.Add(new KeyValuePair<Vector3, string>(position, name));

        public static void PlaceStreetPoints(params Vector3[] positions) => World.StreetPoints.AddRange(positions);

        public static void PlaceSidewalkPoints(params Vector3[] positions) => World.SidewalkPoints.AddRange(positions);

        /// <summary>Empties the world and the session: a fresh game for the next run.</summary>
        public static void Reset()
        {
            Scripts.Clear();
            World.Reset();
            World.ModelClasses.Clear();
            World.StreetNames.Clear();
            World.StreetPoints.Clear();
            World.SidewalkPoints.Clear();
            World.ModelValues.Clear();
            Game.Player = new Player();
            Game.GameTime = 0;
            Game.IsLoading = Game.IsPaused = Game.IsCutsceneActive = Game.IsMissionActive = false;
            Native.Function.CallLog.Clear();
            UI.Screen.Shown.Clear();
            Audio.Played.Clear();
            Audio.PlayingSounds.Clear();
        }
    }
}
