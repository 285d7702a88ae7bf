// Stand-in for the game and ScriptHookVDotNet's script loader: the host-side calls that create scripts,
// raise their events, change the world and read back what the script did. Not part of the real API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    /// <summary>One text drawn in a frame, with its screen position, alignment and RGBA colour.</summary>
    public sealed class DrawnText
    {
        internal DrawnText(string text, float x, float y, bool rightAligned, int[] colour)
        {
            Text = text;
            X = x;
            Y = y;
            RightAligned = rightAligned;
            Colour = colour;
        }

        public string Text { get; private set; }
        public float X { get; private set; }
        public float Y { get; private set; }
        public bool RightAligned { get; private set; }
        public int[] Colour { get; private set; }
    }

    public static class Host
    {
        /// <summary>Milliseconds of game time that one frame moves on.</summary>
        public const int FrameStep = 250;
        public const string PlayerModel = "player_zero";
        private static readonly List<Script> RunningScripts = new List<Script>();

        /// <summary>Ped models that the game has installed: the nine animals and the player.</summary>
        public static readonly HashSet<string> InstalledModels = new HashSet<string>();
        /// <summary>Every native call since the last Reset or ClearRecords.</summary>
        public static readonly List<NativeCall> Calls = new List<NativeCall>();
        /// <summary>Notifications shown since the last Reset or ClearRecords.</summary>
        public static readonly List<string> Notifications = new List<string>();
        /// <summary>Texts drawn in the last frame.</summary>
        public static readonly List<DrawnText> Texts = new List<DrawnText>();
        /// <summary>The marker drawn in the last frame, if any.</summary>
        public static Vector3? Marker { get; internal set; }

        public static Ped Player => World.PlayerPed;
        public static IEnumerable<Ped> Peds => World.AllEntities.OfType<Ped>();

        static Host()
        {
            Reset();
        }

        /// <summary>A fresh world holding only the player, at the origin facing north.</summary>
        public static void Reset()
        {
            RunningScripts.Clear();
            World.Clear();
            InstalledModels.Clear();
            InstalledModels.UnionWith(new[] { "a_c_chop", "a_c_rottweiler", "a_c_shepherd", "a_c_husky", "a_c_retriever", "a_c_poodle", "a_c_mtlion", "a_c_coyote", "a_c_panther", PlayerModel });
            Game.PressedKeys.Clear();
            Game.JustPressedControls.Clear();
            Game.DisabledControls.Clear();
            Game.GameTime = 10000;
            Game.LastInputMethod = InputMethod.MouseAndKeyboard;
            ClearRecords();
            Texts.Clear();
            Marker = null;
            Ped player = World.CreatePed(new Model(PlayerModel), Vector3.Zero, 0f);
            player.MaxHealth = 200;
            player.Health = 200;
            World.PlayerPed = player;
        }

        public static void ClearRecords()
        {
            Calls.Clear();
            Notifications.Clear();
        }

        /// <summary>Creates the script as the loader does and starts raising its events.</summary>
        public static Script CreateScript(Type type)
        {
            Script script = (Script)Activator.CreateInstance(type);
            RunningScripts.Add(script);
            return script;
        }

        /// <summary>Loads every DLL in the folder and creates each non-abstract Script subclass in it.</summary>
        public static List<Script> LoadScripts(string folder)
        {
            List<Script> created = new List<Script>();
            if (!Directory.Exists(folder)) return created;
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    if (type.IsSubclassOf(typeof(Script)) && !type.IsAbstract) created.Add(CreateScript(type));
                }
            }
            return created;
        }

        public static void KeyDown(Keys key)
        {
            Game.PressedKeys.Add(key);
            Game.LastInputMethod = InputMethod.MouseAndKeyboard;
            foreach (Script script in RunningScripts.ToArray()) script.RaiseKeyDown(key);
        }

        public static void KeyUp(Keys key)
        {
            Game.PressedKeys.Remove(key);
            foreach (Script script in RunningScripts.ToArray()) script.RaiseKeyUp(key);
        }

        /// <summary>The control reads as just pressed in the next frame, from the gamepad.</summary>
        public static void PressControl(Control control)
        {
            Game.JustPressedControls.Add(control);
            Game.LastInputMethod = InputMethod.GamePad;
        }

        /// <summary>Moves game time on (by FrameStep unless told) and raises Tick on every script.</summary>
        public static void RunFrame(int milliseconds = FrameStep)
        {
            Game.GameTime += milliseconds;
            Texts.Clear();
            Marker = null;
            Game.DisabledControls.Clear();
            foreach (Script script in RunningScripts.ToArray()) script.RaiseTick();
            Game.JustPressedControls.Clear();
        }

        public static void Abort()
        {
            foreach (Script script in RunningScripts.ToArray()) script.RaiseAborted();
            RunningScripts.Clear();
        }

        /// <summary>An NPC of any model on the ground at (x, y).</summary>
        public static Ped AddPed(string model, float x, float y)
        {
            return World.Add(new Ped(new Model(model), new Vector3(x, y, 0f), 0f));
        }

        public static void MovePed(Ped ped, float x, float y)
        {
            ped.Position = new Vector3(x, y, ped.Position.Z);
        }

        /// <summary>The attacker hits the player for 20 health and is in combat against the player.</summary>
        public static void DamagePlayer(Ped attacker)
        {
            Ped player = World.PlayerPed;
            player.Health = System.Math.Max(0, player.Health - 20);
            player.DamagedBy.Add(attacker.Handle);
            attacker.CombatTarget = player;
        }

        public static void KillPed(Ped ped)
        {
            ped.Health = 0;
        }

        /// <summary>The player sits in a vehicle moving at the speed; 0 gets out and removes it.</summary>
        public static void SetPlayerVehicle(float speed)
        {
            Ped player = World.PlayerPed;
            if (speed <= 0f)
            {
                player.CurrentVehicle?.Delete();
                player.CurrentVehicle = null;
                return;
            }
            if (player.CurrentVehicle == null) player.CurrentVehicle = World.Add(new Vehicle(player));
            player.CurrentVehicle.Speed = speed;
        }
    }
}
