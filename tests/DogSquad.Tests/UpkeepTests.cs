/*
 * Checks what the squad does each tick without input: returning to the player after a kill,
 * catching up with a fast vehicle and barking while attacking. Each test starts the script with
 * INI text, drives frames through Tick and Host, and asserts on dog positions, tasks,
 * notifications or recorded calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace DogSquad.Tests
{
    /// <summary>What the squad does on its own, frame by frame.</summary>
    public class UpkeepTests : ScriptTest
    {
        [Fact]
        public void AKilledTargetSendsTheDogsBackByRegroupOrByFollow()
        {
            Start(Notify);
            Ped npc = SpawnAndAttack();
            Host.KillPed(npc);
            Tick();
            // With auto-regroup on, the kill raises a Regroup notification and every dog follows.
            Assert.Contains(Host.Notifications, n => n.StartsWith("~b~Regroup:"));
            Assert.All(Dogs, d => Assert.True(Follows(d)));

            Host.Reset();
            // With auto-regroup off there is no notification, but the dogs still end up following.
            Start(Notify + "[Combat]\nAutoRegroupAfterCombat=False\n");
            npc = SpawnAndAttack();
            Host.KillPed(npc);
            Tick();
            Assert.DoesNotContain(Host.Notifications, n => n.StartsWith("~b~Regroup:"));
            Assert.All(Dogs, d => Assert.True(Follows(d)));
        }

        [Fact]
        public void ADogFarBehindAFastVehicleIsPlacedBehindIt()
        {
            Start();
            SpawnFromMenu();
            Host.SetPlayerVehicle(20);
            // The player jumps 200 units away; the dogs should then stand 6 to 7 units off, with a
            // lower Y than the player.
            Host.MovePed(Host.Player, 200, 0);
            Tick();
            Assert.All(Dogs, d => Assert.InRange(d.Position.DistanceTo(Host.Player.Position), 6f, 7f));
            Assert.All(Dogs, d => Assert.True(d.Position.Y < Host.Player.Position.Y));
        }

        [Fact]
        public void AttackingDogsBarkOnACooldownAndNotWithSoundOff()
        {
            Start();
            SpawnAndAttack();
            Ped dog = Dogs[0];
            var times = new List<int>();
            // Over 60 ticks the time of each bark is recorded; at least three are expected, each
            // at least 2000 ms after the one before.
            for (int i = 0; i < 60; i++)
            {
                Host.ClearRecords();
                Tick();
                if (Barked(dog)) times.Add(Game.GameTime);
            }
            Assert.True(times.Count >= 3);
            for (int i = 1; i < times.Count; i++) Assert.True(times[i] - times[i - 1] >= 2000);

            Host.Reset();
            // With SoundEffects off, no dog may bark during 20 ticks of attacking.
            Start("[Squad]\nSoundEffects=False\n");
            SpawnAndAttack();
            Tick(20);
            Assert.DoesNotContain(Dogs, Barked);
        }
    }
}
