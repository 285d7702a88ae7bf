// Stand-in for the game process and ScriptHookVDotNet's loader: creates the player, loads every script in
// scripts/, then plays them from one typed command a line and prints what the player would see.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GameHost
{
    public static class Program
    {
        public static void Main()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts");
            foreach (Script script in Host.LoadScripts(folder)) Console.WriteLine("loaded " + script.GetType().FullName);
            Host.RunFrame();
            Print();

            string line;
            // Frames pass only when a command runs one, so the script is idle between typed lines,
            // unlike the running game, where scripts tick on every frame without being asked.
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    Run(words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
                Print();
            }
            Host.Abort();
            Print();
        }

        private static void Run(string[] words)
        {
            switch (words[0])
            {
                case "tick":
                    int frames = words.Length > 1 ? int.Parse(words[1]) : 1;
                    for (int i = 0; i < frames; i++) Host.RunFrame();
                    return;
                case "pad":
                    Host.PressControl((GTA.Control)Enum.Parse(typeof(GTA.Control), words[1], true));
                    break;
                case "ped":
                    Console.WriteLine("ped " + Host.AddPed(words[1], Number(words[2]), Number(words[3])).Handle);
                    break;
                case "move":
                    Host.MovePed(PedOf(words[1]), Number(words[2]), Number(words[3]));
                    break;
                case "hit":
                    Host.DamagePlayer(PedOf(words[1]));
                    break;
                case "kill":
                    Host.KillPed(PedOf(words[1]));
                    break;
                case "car":
                    Host.SetPlayerVehicle(Number(words[1]));
                    break;
                default:
                    Keys key = (Keys)Enum.Parse(typeof(Keys), words[0], true);
                    Host.KeyDown(key);
                    Host.RunFrame();
                    Host.KeyUp(key);
                    return;
            }
            // Every change to the world is followed by one frame, so the script sees it.
            Host.RunFrame();
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Ped PedOf(string handle)
        {
            if (handle == "player") return Host.Player;
            Ped ped = Host.Peds.FirstOrDefault(p => p.Handle == int.Parse(handle));
            if (ped == null) throw new ArgumentException("no ped " + handle);
            return ped;
        }

        /// <summary>
        /// Texts drawn at one height form a line; a dark text stands on the highlighted row, so that
        /// line is the selected one.
        /// </summary>
        private static void Print()
        {
            foreach (string message in Host.Notifications) Console.WriteLine("notify: " + message);
            foreach (var row in Host.Texts.GroupBy(t => Math.Round(t.Y, 3)).OrderBy(g => g.Key))
            {
                bool selected = row.Any(t => t.Colour[0] + t.Colour[1] + t.Colour[2] < 100);
                string left = string.Join(" ", row.Where(t => !t.RightAligned).Select(t => t.Text));
                string right = string.Join(" ", row.Where(t => t.RightAligned).Select(t => t.Text));
                Console.WriteLine("menu: " + (selected ? "> " : "  ") + left + (right.Length > 0 ? "    " + right : ""));
            }
            if (Host.Marker.HasValue) Console.WriteLine("marker: " + Host.Marker.Value);
            foreach (NativeCall call in Host.Calls)
            {
                if (call.Hash == Hash.PLAY_SOUND_FRONTEND) Console.WriteLine("sound: " + call.Args[1]);
                if (call.Hash == Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE) Console.WriteLine("speech: ped " + call.Args[0] + " " + call.Args[1]);
            }
            foreach (Ped ped in Host.Peds)
            {
                Blip blip = ped.AttachedBlip;
                Console.WriteLine(string.Format("ped {0} {1} {2} hp {3}/{4} task {5}{6}{7}", ped.Handle, ped.Model.Name, ped.Position,
                    ped.Health, ped.MaxHealth, ped.TaskName ?? "none", ped.TaskTarget == null ? "" : " -> " + ped.TaskTarget.Handle,
                    blip == null ? "" : " blip '" + blip.Name + "' " + blip.Color));
            }
            Host.ClearRecords();
        }
    }
}
