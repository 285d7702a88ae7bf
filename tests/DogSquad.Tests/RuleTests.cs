/*
 * Checks the rules the jobs rest on, each through its public entry point: configuration parsing
 * and clamping, the loadout file store, the animal catalog, target choice, the squad's defensive
 * split and menu key timing. Each test sets up state through helpers inherited from ScriptTest and
 * the Host object, then asserts on results or on the native calls that Host records.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace DogSquad.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests : ScriptTest
    {
        [Fact]
        public void ConfigurationLoadRejectsMiscasedNamesMapsF10AndClampsTheRadius()
        {
            // A quick-attack key of F10 comes back as E, lower-case "high" yields Maximum rather
            // than High, "husky" yields Chop, and a radius of 500 is clamped down to 100.
            Ini("[General]\nQuickAttackKey=F10\n[Combat]\nCombatAggression=high\n[Squad]\nBreed=husky\nTargetDetectionRadius=500\n");
            var config = new DogConfiguration();
            Assert.Equal(Keys.E, config.QuickAttackKey);
            Assert.Equal(AggressionLevel.Maximum, config.CombatAggression);
            Assert.Equal(CanineBreed.Chop, config.Breed);
            Assert.Equal(100f, config.TargetDetectionRadius);

            // With the exact casing "High" the level is read as written, and a radius of 1 is
            // clamped up to 5, so the radius range is 5 to 100.
            Ini("[Combat]\nCombatAggression=High\n[Squad]\nTargetDetectionRadius=1\n");
            config = new DogConfiguration();
            Assert.Equal(AggressionLevel.High, config.CombatAggression);
            Assert.Equal(5f, config.TargetDetectionRadius);
        }

        [Fact]
        public void LoadoutStoreKeepsTheFileWhenAnotherSlotIsUnreadable()
        {
            string path = Path.Combine(Scripts, "store.ini");
            var store = new SquadLoadoutStore(path);
            // Slot 2 carries Version=9, which the store cannot read, so saving slot 1 must fail
            // and leave the file byte for byte as it was.
            File.WriteAllText(path, "[Loadout2]\nVersion=9\n");
            var loadout = new SquadLoadout(2, false, CanineBreed.Chop, new NativeAnimalKind[8]);
            Assert.False(store.Save(1, loadout, out string message));
            Assert.Equal("[Loadout2]\nVersion=9\n", File.ReadAllText(path));

            // Version and version differ only in case; the duplicate makes slot 3 unreadable, and
            // the message points to the log.
            File.WriteAllText(path, "[Loadout3]\nVersion=1\nversion=1\nCount=2\n");
            Assert.False(store.TryRead(3, out SquadLoadout read, out message));
            Assert.Equal("Loadout 3 could not be read. See DogSquad.log.", message);
        }

        [Fact]
        public void CatalogCyclesMixedModelsAndBreedsAndNamesTheFailingRosterSlot()
        {
            // Mixed with index 9 resolves to the husky model.
            Assert.Equal("a_c_husky", NativeAnimalCatalog.ModelForBreed(CanineBreed.Mixed, 9));
            // Cycling wraps at both ends: back from Chop gives Panther and forward from Panther
            // gives Chop.
            Assert.Equal(CanineBreed.Panther, NativeAnimalCatalog.CycleBreed(CanineBreed.Chop, -1));
            Assert.Equal(CanineBreed.Chop, NativeAnimalCatalog.CycleBreed(CanineBreed.Panther, 1));

            var config = new DogConfiguration { UseSavedComposition = true };
            // Index 2 is the third roster slot, so the reason is expected to name "Slot 3".
            config.SavedComposition[2] = NativeAnimalKind.Coyote;
            Host.InstalledModels.Remove("a_c_coyote");
            Assert.False(NativeAnimalCatalog.ValidateRoster(config, 3, out string reason));
            Assert.StartsWith("Slot 3: Coyote", reason);
        }

        [Fact]
        public void TargetManagerBreaksTiesByLowerHandleAndKeepsALockBeyondTheRadius()
        {
            var targets = new DogTargetManager(new DogConfiguration());
            // Both NPCs stand 10 units from the player, so only the handle decides, and the one
            // created first is expected to win.
            Ped lower = Npc(10, 0);
            Ped higher = Npc(-10, 0);
            targets.OnTick(Host.Player, null);
            Assert.Same(lower, targets.GetEffectiveTarget());

            // After an explicit lock, moving that target to 80 units must not drop it.
            targets.SetTarget(higher);
            Host.MovePed(higher, 80, 0);
            targets.OnTick(Host.Player, null);
            Assert.True(targets.TryGetSelectedTarget(null, out Ped target, out string reason));
            Assert.Same(higher, target);
        }

        [Fact]
        public void DefenseSplitsFiveDogsThreeAndTwoKeepingDogsOnTheirTarget()
        {
            Start("[Squad]\nSpawnCount=5\n");
            SpawnFromMenu();
            Ped first = Npc(10, 0);
            Host.DamagePlayer(first);
            Tick();
            Assert.All(Dogs, d => Assert.True(Attacks(d, first)));

            Ped second = Npc(-10, 0);
            Host.DamagePlayer(second);
            // Clearing the records counts only the calls made by the next tick.
            Host.ClearRecords();
            Tick();
            // Only two sequences are issued: the three dogs left on the first attacker keep their
            // task, and the other two turn to the second.
            Assert.Equal(2, Host.Calls.Count(c => c.Hash == GTA.Native.Hash.TASK_PERFORM_SEQUENCE));
            Assert.Equal(3, Dogs.Count(d => Attacks(d, first)));
            Assert.Equal(2, Dogs.Count(d => Attacks(d, second)));
        }

        [Fact]
        public void MenuNavigationWaits160MsButSelectKeepsItsOwnTimer()
        {
            Start();
            Press(Keys.F11);
            Host.KeyDown(Keys.Down);
            Host.KeyUp(Keys.Down);
            // The second Down comes 159 ms after the first, inside the 160 ms wait, so the
            // selection should move only once.
            Host.RunFrame(159);
            Host.KeyDown(Keys.Down);
            Host.KeyUp(Keys.Down);
            Host.RunFrame(1);
            Assert.Equal("Pet Mode", Selected);
            Host.ClearRecords();
            Host.KeyDown(Keys.Down);
            Host.KeyUp(Keys.Down);
            // Down and Enter in the same frame: Down moves the selection while Enter still plays
            // the SELECT sound, because its timer is separate.
            Host.KeyDown(Keys.Enter);
            Host.RunFrame(1);
            Assert.Equal("Stop Attacking", Selected);
            Assert.Contains(Host.Calls, c => c.Hash == GTA.Native.Hash.PLAY_SOUND_FRONTEND && (string)c.Args[1] == "SELECT");
        }
    }
}
