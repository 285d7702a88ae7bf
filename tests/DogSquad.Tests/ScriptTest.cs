using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DogSquad.Tests
{
    /// <summary>
    /// Each test starts from a fresh stand-in world and an empty scripts folder, and drives the
    /// script as the game host does.
    /// </summary>
    public abstract class ScriptTest : IDisposable
    {
        protected const string Notify = "[General]\nShowCommandNotifications=True\n";
        protected static readonly string Scripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts");

        protected ScriptTest()
        {
            Host.Reset();
            if (Directory.Exists(Scripts)) Directory.Delete(Scripts, true);
            Directory.CreateDirectory(Scripts);
        }

        public void Dispose()
        {
            Host.Abort();
        }

        protected static void Ini(string text) => File.WriteAllText(Path.Combine(Scripts, "DogSquad.ini"), text);

        protected static string ScriptsFile(string name) => File.ReadAllText(Path.Combine(Scripts, name));

        protected static void Start(string ini = null)
        {
            if (ini != null) Ini(ini);
            Host.CreateScript(typeof(DogSquadScript));
            Host.RunFrame();
        }

        protected static void Press(Keys key)
        {
            Host.KeyDown(key);
            Host.RunFrame();
            Host.KeyUp(key);
        }

        protected static void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Host.RunFrame();
        }

        /// <summary>Opens the menu with F11 and deploys the squad from its first item.</summary>
        protected static void SpawnFromMenu()
        {
            Press(Keys.F11);
            Choose("Spawn Pet Squad");
        }

        /// <summary>Deploys the squad from the menu and sends it at a new NPC 11 m away with E.</summary>
        protected static Ped SpawnAndAttack()
        {
            SpawnFromMenu();
            Ped npc = Npc(10, 5);
            Tick();
            Press(Keys.E);
            return npc;
        }

        /// <summary>The selected row's title: the menu draws it dark on the highlighted bar.</summary>
        protected static string Selected =>
            Host.Texts.FirstOrDefault(t => !t.RightAligned && t.Colour[0] + t.Colour[1] + t.Colour[2] < 100)?.Text;

        protected static string Label(string title)
        {
            DrawnText row = Host.Texts.First(t => t.Text == title);
            return Host.Texts.FirstOrDefault(t => t.RightAligned && t.Y == row.Y)?.Text;
        }

        /// <summary>The text drawn last: the selected item's description.</summary>
        protected static string Description => Host.Texts.Last().Text;

        /// <summary>Moves down to the item, with wrap, and runs it with Enter.</summary>
        protected static void Choose(string title)
        {
            for (int i = 0; i < 25 && Selected != title; i++) Press(Keys.Down);
            Assert.Equal(title, Selected);
            Press(Keys.Enter);
        }

        protected static List<Ped> Dogs => Host.Peds.Where(p => p.Model.Name.StartsWith("a_c_")).ToList();

        protected static Ped Npc(float x, float y) => Host.AddPed("a_m_y_hipster_01", x, y);

        protected static bool Attacks(Ped dog, Ped target) => (dog.TaskName ?? "").Contains("Combat") && dog.TaskTarget == target;

        protected static bool Follows(Ped dog) => dog.TaskName == "Follow" && dog.TaskTarget == Host.Player;

        protected static bool Barked(Ped dog) =>
            Host.Calls.Any(c => c.Hash == Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE && (int)c.Args[0] == dog.Handle);
    }
}
