using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace DogSquad.Tests
{
    /// <summary>One short test a job, played through DogSquadScript as the game host plays it.</summary>
    public class JobTests : ScriptTest
    {
        /// <summary>
        /// With no ini file, the script writes one holding its defaults: six dogs and F11 for the
        /// menu. A second start whose file asks for MenuKey=E and SpawnCount=12 still opens on F11
        /// and shows a count of 8, so neither value is kept as written.
        /// </summary>
        [Fact]
        public void StartWritesAMissingIniAndSanitisesAnExistingOne()
        {
            Start();
            string ini = ScriptsFile("DogSquad.ini");
            Assert.Contains("SpawnCount=6", ini);
            Assert.Contains("MenuKey=F11", ini);

            Host.Reset();
            Start("[General]\nMenuKey=E\n[Squad]\nSpawnCount=12\n");
            Press(Keys.F11);
            Assert.Equal("[ < 8 Pets > ]", Label("Spawn Pet Squad"));
        }

        [Fact]
        public void MenuOpensMovesWithWrapRunsGoesBackAndCloses()
        {
            // Up on the first item wraps to the last item, Squad Loadouts. Two Downs from there
            // wrap round through Spawn Pet Squad to Pet Mode.
            Start();
            Press(Keys.F11);
            Assert.Equal("Spawn Pet Squad", Selected);
            Press(Keys.Up);
            Assert.Equal("Squad Loadouts", Selected);
            Press(Keys.Down);
            Press(Keys.Down);
            Assert.Equal("Pet Mode", Selected);
            // The pad press gets one frame of its own, as the host's pad command gives it, and
            // PhoneDown moves the selection down one row, as the Down key does.
            Host.PressControl(GTA.Control.PhoneDown);
            Host.RunFrame();
            Assert.Equal("Stop Attacking", Selected);

            Choose("Settings");
            Assert.Contains(Host.Texts, t => t.Text == "SQUAD SETTINGS");
            // Back returns from the settings page to the main page, and pressing F11 again closes
            // the menu, so nothing is drawn.
            Press(Keys.Back);
            Assert.Contains(Host.Texts, t => t.Text == "MAIN COMMANDS");
            Press(Keys.F11);
            Assert.Empty(Host.Texts);
        }

        [Fact]
        public void SpawnCreatesTheChosenQuantityOfTheChosenAnimalFollowingThePlayer()
        {
            // Breed=Husky picks the model, and two presses of Right raise the count from the
            // default 6 to 8 before Enter spawns the squad.
            Start("[Squad]\nBreed=Husky\n");
            Press(Keys.F11);
            Press(Keys.Right);
            Press(Keys.Right);
            Press(Keys.Enter);

            Assert.Equal(8, Dogs.Count);
            Assert.All(Dogs, d =>
            {
                Assert.Equal("a_c_husky", d.Model.Name);
                Assert.True(Follows(d));
                Assert.InRange(d.Position.DistanceTo(Host.Player.Position), 0.5f, 5f);
            });

            // While the player is dead, changing the count and pressing Enter spawns nothing: the
            // list still holds the same peds in the same order.
            List<Ped> before = Dogs;
            Host.KillPed(Host.Player);
            Press(Keys.Left);
            Press(Keys.Enter);
            Assert.Equal(before, Dogs);
        }

        [Fact]
        public void PetModeItemAndEnterHotkeySuspendAndResumeTheDogs()
        {
            // Choosing Pet Mode turns it off and clears every task. Pressing Enter while the menu
            // is still open chooses the selected Pet Mode item again and turns it back on.
            Start();
            SpawnFromMenu();
            Choose("Pet Mode");
            Assert.Equal("[DISABLED]", Label("Pet Mode"));
            Assert.All(Dogs, d => Assert.Null(d.TaskName));
            Press(Keys.Enter);
            Assert.All(Dogs, d => Assert.True(Follows(d)));

            // Once F11 has closed the menu, Enter works as a hotkey that toggles pet mode.
            Press(Keys.F11);
            Press(Keys.Enter);
            Assert.All(Dogs, d => Assert.Null(d.TaskName));
            Press(Keys.Enter);
            Assert.All(Dogs, d => Assert.True(Follows(d)));

            // Dog 1 is told to stay, and then pet mode is toggled twice while the player is dead.
            // After the player is revived and a frame runs, that dog still keeps its stay order.
            Press(Keys.F11);
            Choose("Individual Pet Controls");
            Choose("Pet 1");
            Choose("Order Stay");
            Press(Keys.F11);
            Host.KillPed(Host.Player);
            Tick();
            Press(Keys.Enter);
            Press(Keys.Enter);
            Host.Player.Health = 200;
            Tick();
            Assert.Equal("StandStill", Dogs[0].TaskName);
        }

        [Fact]
        public void AttackSendsEveryDogAtTheNearestNpcWithinTheRadius()
        {
            // The NPC at (60, 0) is outside the attack radius, so E leaves the dogs following and
            // puts no blip on it.
            Start();
            SpawnFromMenu();
            Ped far = Npc(60, 0);
            Press(Keys.E);
            Assert.All(Dogs, d => Assert.True(Follows(d)));
            Assert.Null(far.AttachedBlip);

            // (20, 0) lies 20 away and (10, 5) about 11.2 away, so E sends every dog at the nearer
            // NPC and blips it. The farther NPC gets no task.
            Ped second = Npc(20, 0);
            Ped nearest = Npc(10, 5);
            Tick();
            Press(Keys.E);
            Assert.All(Dogs, d => Assert.True(Attacks(d, nearest)));
            Assert.Equal("Dog Squad Target", nearest.AttachedBlip.Name);
            Assert.Null(second.TaskName);
        }

        [Fact]
        public void RecallAndRegroupBringTheDogsBack()
        {
            Start(Notify + "[Squad]\nSpawnCount=8\n");
            Ped npc = SpawnAndAttack();
            // T recalls the dogs at once, and the target loses its blip. The regroup-complete
            // notice only appears after every dog is moved to (1, 1) and a frame runs.
            Press(Keys.T);
            Assert.All(Dogs, d => Assert.True(Follows(d)));
            Assert.Null(npc.AttachedBlip);
            Assert.DoesNotContain(Host.Notifications, n => n.Contains("Regroup complete"));
            foreach (Ped dog in Dogs) Host.MovePed(dog, 1, 1);
            Tick();
            Assert.Contains(Host.Notifications, n => n.Contains("Regroup complete"));

            // Regroup All Pets in the menu undoes a new attack in the same way.
            Press(Keys.E);
            Assert.All(Dogs, d => Assert.True(Attacks(d, npc)));
            Choose("Regroup All Pets");
            Assert.All(Dogs, d => Assert.True(Follows(d)));

            Choose("Dismiss All Pets");
            // Earlier notifications are cleared so that only T's answer is checked. With no dogs,
            // T gives the no-dogs message and no regroup message.
            Host.ClearRecords();
            Press(Keys.T);
            Assert.Contains("Dog Squad: No dogs currently spawned.", Host.Notifications);
            Assert.DoesNotContain(Host.Notifications, n => n.Contains("Regroup:"));
        }

        [Fact]
        public void StopAttackingReturnsAttackersToFollowAndLeavesAStayingDog()
        {
            // Dog 1 is ordered to stay during the attack, and two presses of Back climb back to
            // the main menu. Stop Attacking then returns only the attackers to following, and dog
            // 1 keeps standing still.
            Start();
            Ped npc = SpawnAndAttack();
            Choose("Individual Pet Controls");
            Choose("Pet 1");
            Choose("Order Stay");
            Press(Keys.Back);
            Press(Keys.Back);
            Choose("Stop Attacking");

            Assert.Equal("StandStill", Dogs[0].TaskName);
            Assert.All(Dogs.Skip(1), d => Assert.True(Follows(d)));
        }

        [Fact]
        public void TacticalRoarMakesNearbyNpcsFleeOnlyWithPetModeOn()
        {
            // The NPC at (10, 5), about 11.2 away, flees from the player, and the one at (25, 0)
            // is left alone. With pet mode off, the roar does nothing even to an NPC at (5, 0) and
            // asks for pet mode instead.
            Start(Notify);
            SpawnFromMenu();
            Ped near = Npc(10, 5);
            Ped far = Npc(25, 0);
            Choose("Tactical Roar / Intimidate");
            Assert.Equal("Flee", near.TaskName);
            Assert.Same(Host.Player, near.TaskTarget);
            Assert.Null(far.TaskName);
            Assert.Contains(Host.Notifications, n => n.Contains("INTIMIDATION ROAR"));

            Choose("Pet Mode");
            Ped other = Npc(5, 0);
            Choose("Tactical Roar / Intimidate");
            Assert.Null(other.TaskName);
            Assert.Contains("Enable Pet Mode first.", Host.Notifications);
        }

        [Fact]
        public void DismissAllAndAbortDeleteEveryDog()
        {
            // After the dismissal, spawning again gives the default six dogs, and aborting the
            // script deletes them all.
            Start();
            SpawnFromMenu();
            Choose("Dismiss All Pets");
            Assert.Empty(Dogs);

            Choose("Spawn Pet Squad");
            Assert.Equal(6, Dogs.Count);
            Host.Abort();
            Assert.Empty(Dogs);
        }

        [Fact]
        public void IndividualControlsActOnThatDogOnly()
        {
            Start("[Squad]\nSpawnCount=3\n");
            Ped npc = SpawnAndAttack();
            List<Ped> squad = Dogs;
            Choose("Individual Pet Controls");
            Choose("Pet 2");

            Choose("Stop Current Action");
            Assert.True(Follows(squad[1]));
            Choose("Order Stay");
            Assert.Equal("StandStill", squad[1].TaskName);
            Choose("Order Follow");
            Assert.True(Follows(squad[1]));
            Choose("Order Regroup");
            Assert.Equal("[HP: 100/100 | Regrouping]", Label("Pet 2 Status"));
            Assert.True(Attacks(squad[0], npc) && Attacks(squad[2], npc));

            // Respawn deletes the old ped and keeps the count at three. Dismiss then removes that
            // slot's new ped, which leaves the two original dogs in their order.
            Choose("Respawn This Pet");
            Assert.False(squad[1].Exists());
            Assert.Equal(3, Dogs.Count);
            Choose("Dismiss This Pet");
            Assert.Equal(new[] { squad[0], squad[2] }, Dogs);
            Assert.True(Attacks(squad[0], npc) && Attacks(squad[2], npc));
        }

        [Fact]
        public void IndividualPetTypeReplacesThatSlotAndSwitchesToTheRoster()
        {
            // Picking Coyote for slot 2 deletes that chop and adds a coyote, which lists after the
            // two remaining chops. The settings page then names the mixed squad Saved Mix.
            Start("[Squad]\nSpawnCount=3\n");
            SpawnFromMenu();
            List<Ped> squad = Dogs;
            Choose("Individual Pet Controls");
            Choose("Pet 2");
            Choose("Select Pet Type");
            Choose("Coyote");

            Assert.False(squad[1].Exists());
            Assert.Equal(new[] { "a_c_chop", "a_c_chop", "a_c_coyote" }, Dogs.Select(d => d.Model.Name));
            Assert.True(squad[0].Exists() && squad[2].Exists());
            Press(Keys.Back);
            Press(Keys.Back);
            Choose("Settings");
            Assert.Equal("[Saved Mix]", Label("Companion Animal"));
        }

        [Fact]
        public void SettingsChangeSaveAndReadBack()
        {
            // Choosing each setting once steps it: the spawn count goes from 6 to 7, aggression
            // becomes Normal and guard mode turns off. After Host.Reset, a fresh start reads those
            // saved values back into the labels.
            Start();
            Press(Keys.F11);
            Choose("Settings");
            Choose("Default Spawn Count");
            Choose("Combat Aggression");
            Choose("Guard Mode (Auto-Defend)");
            Choose("Save Settings to INI");
            string ini = ScriptsFile("DogSquad.ini");
            Assert.Contains("SpawnCount=7", ini);
            Assert.Contains("CombatAggression=Normal", ini);
            Assert.Contains("GuardMode=False", ini);

            Host.Reset();
            Start();
            Press(Keys.F11);
            Choose("Settings");
            Assert.Equal("[ < 7 > ]", Label("Default Spawn Count"));
            Assert.Equal("[Normal]", Label("Combat Aggression"));
            Assert.Equal("[OFF]", Label("Guard Mode (Auto-Defend)"));
        }

        [Fact]
        public void LoadoutsSaveDeployAndDelete()
        {
            // A squad of two coyotes is saved as Loadout1. Choosing Companion Animal once switches
            // the breed to panther, so a spawn gives two panthers, and deploying the loadout
            // brings the coyotes back. After the section is deleted, deploying shows the
            // empty-slot text.
            Start("[Squad]\nSpawnCount=2\nBreed=Coyote\n");
            Press(Keys.F11);
            Choose("Squad Loadouts");
            Choose("Save Current Composition");
            Assert.Contains("[Loadout1]", ScriptsFile("DogSquad.loadouts.ini"));
            Choose("Back to Menu");
            Choose("Settings");
            Choose("Companion Animal");
            Press(Keys.Back);
            Choose("Spawn Pet Squad");
            Assert.Equal(new[] { "a_c_panther", "a_c_panther" }, Dogs.Select(d => d.Model.Name));

            Choose("Squad Loadouts");
            Choose("Deploy Saved Loadout");
            Assert.Equal(new[] { "a_c_coyote", "a_c_coyote" }, Dogs.Select(d => d.Model.Name));
            Choose("Delete Saved Loadout");
            Assert.DoesNotContain("[Loadout1]", ScriptsFile("DogSquad.loadouts.ini"));
            Choose("Deploy Saved Loadout");
            Assert.StartsWith("Loadout 1 is empty. Save a squad first.", Description);
        }

        [Fact]
        public void GuardModeSharesTheDogsAmongNpcsThatHurtThePlayer()
        {
            // Two NPCs on opposite sides, at (10, 0) and (-10, 0), both hurt the player. One frame
            // in guard mode splits the four dogs two and two between them.
            Start("[Squad]\nSpawnCount=4\n");
            SpawnFromMenu();
            Ped a = Npc(10, 0);
            Ped b = Npc(-10, 0);
            Host.DamagePlayer(a);
            Host.DamagePlayer(b);
            Tick();
            Assert.Equal(2, Dogs.Count(d => Attacks(d, a)));
            Assert.Equal(2, Dogs.Count(d => Attacks(d, b)));

            // With GuardMode=False, the same kind of damage leaves every dog following.
            Host.Reset();
            Start("[Squad]\nSpawnCount=4\n[Combat]\nGuardMode=False\n");
            SpawnFromMenu();
            Host.DamagePlayer(Npc(10, 0));
            Tick();
            Assert.All(Dogs, d => Assert.True(Follows(d)));
        }

        [Fact]
        public void TheNearestEligibleNpcWithinTheRadiusIsMarked()
        {
            // (0, 10) is nearer than (30, 0), so the marker's Y is 10. Once that NPC moves to (0,
            // 50), the mark moves to X 30, and after the other NPC moves to (46, 0), nothing is
            // marked. The marking radius therefore lies between 30 and 46, and each check is made
            // to one decimal place.
            Start();
            Ped far = Npc(30, 0);
            Ped near = Npc(0, 10);
            Tick();
            Assert.Equal(10f, Host.Marker.Value.Y, 1);
            Host.MovePed(near, 0, 50);
            Tick();
            Assert.Equal(30f, Host.Marker.Value.X, 1);
            Host.MovePed(far, 46, 0);
            Tick();
            Assert.Null(Host.Marker);
        }
    }
}
