/*
 * Keeps a fixed set of eight dog companions and drives them from player commands and a per-frame
 * update. Each command (spawn, respawn, attack, follow, regroup, stop, enable/disable) sets a
 * squad-level State, the current attack target and the target manager's marker. It then passes the
 * order to each active companion through ForEachActiveDog, which logs and skips per-dog failures.
 * OnTick must run every frame: it handles the player vanishing and returning, runs automatic
 * defense, drops ineligible targets, updates each dog, and then derives State from what the dogs
 * are doing. Automatic defense detects damage by comparing the player's health and armor between
 * ticks, ranks nearby hostile peds, and spreads the active dogs across them by quota, keeping the
 * handle sets it uses between ticks.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace DogSquad
{
    public class DogSquadManager
    {
        /// <summary>
        /// Size of the slot array. It is also the upper bound for SpawnSquad's count and for the
        /// slot indices accepted by GetDog and RespawnDog.
        /// </summary>
        public const int MaxSquadCapacity = 8;

        /// <summary>
        /// One companion per slot, built once in the constructor and reused. Spawning attaches new
        /// peds to these objects instead of replacing them.
        /// </summary>
        private readonly DogCompanion[] _dogs;
        private readonly DogConfiguration _config;
        private readonly DogCombatController _combat;
        private readonly DogAudioManager _audio;
        private readonly DogTargetManager _targetManager;
        /// <summary>
        /// Peds currently treated as defense threats, keyed by handle. FindHostileThreats and
        /// auto-defense attack orders fill it. Follow, regroup, stop, disabling and dismissal empty
        /// it.
        /// </summary>
        private readonly Dictionary<int, Ped> _defenseTargets = new Dictionary<int, Ped>();
        /// <summary>
        /// Handles the squad was told to stop fighting. FindHostileThreats skips them unless they
        /// newly damage the player. A handle is dropped once its ped leaves the scan or stops
        /// showing any hostility.
        /// </summary>
        private readonly HashSet<int> _suppressedDefenseTargets = new HashSet<int>();
        /// <summary>
        /// Handles whose damage flag against the player was already set at the previous scan, so a
        /// flag that stays set counts as new damage only once.
        /// </summary>
        private readonly HashSet<int> _observedDamageSources = new HashSet<int>();
        private Ped _currentAttackTarget;
        private bool _currentAttackAllowsVehicles;
        /// <summary>
        /// True while dogs are spread over several defense targets. In that mode OnTick skips its
        /// single-target eligibility check and lets RefreshCombatIndicator choose the marked
        /// target.
        /// </summary>
        private bool _distributedDefense;
        /// <summary>
        /// Game time of the last threat scan. Scans run at most every 75 ms unless the player was
        /// just damaged.
        /// </summary>
        private int _lastDefenseScanTime;
        /// <summary>
        /// Shared by SpawnSquad and RespawnDog so neither can start while the other runs; each
        /// clears it in its finally block.
        /// </summary>
        private bool _spawnInProgress;
        /// <summary>
        /// Set when OnTick first finds the player missing or dead. This makes the suspend run once
        /// and the resume run once when a valid player returns.
        /// </summary>
        private bool _playerUnavailable;
        /// <summary>
        /// Player handle, health and armor seen at the last defense check. A different handle
        /// resets this baseline so a new player ped is not read as damaged.
        /// </summary>
        private int _observedPlayerHandle;
        private int _observedPlayerHealth;
        private int _observedPlayerArmor;

        public SquadState State { get; private set; }

        /// <summary>
        /// Recomputed by scanning all eight slots on every read.
        /// </summary>
        public int ActiveCount
        {
            get
            {
                int active = 0;
                for (int i = 0; i < MaxSquadCapacity; i++)
                {
                    if (_dogs[i].IsActive) active++;
                }
                return active;
            }
        }

        /// <summary>
        /// Starts as NotSpawned when the mod is enabled, otherwise Disabled. All eight companions
        /// are built up front with one-based slot ids, so slot 0 gets id 1.
        /// </summary>
        public DogSquadManager(DogConfiguration config, DogCombatController combat, DogAudioManager audio, DogTargetManager targetManager)
        {
            _config = config;
            _combat = combat;
            _audio = audio;
            _targetManager = targetManager;
            State = _config.ModEnabled ? SquadState.NotSpawned : SquadState.Disabled;
            _currentAttackTarget = null;
            _lastDefenseScanTime = 0;

            _dogs = new DogCompanion[MaxSquadCapacity];
            for (int i = 0; i < MaxSquadCapacity; i++)
            {
                _dogs[i] = new DogCompanion(i + 1, _config, _combat, _audio);
            }
        }

        /// <summary>
        /// Returns null for an index outside 0..7 instead of throwing.
        /// </summary>
        public DogCompanion GetDog(int slotIndex)
        {
            if (slotIndex >= 0 && slotIndex < MaxSquadCapacity)
            {
                return _dogs[slotIndex];
            }
            return null;
        }

        /// <summary>
        /// Returns early if the flag already matches. Otherwise it ends any current attack and
        /// suppresses its targets, so auto-defense leaves them alone unless they newly hurt the
        /// player. It then resumes or suspends each active dog. The count is taken first, so if
        /// only 3 of 4 transitions complete, the extra failure notice is shown.
        /// </summary>
        public void SetModeEnabled(bool enabled)
        {
            if (_config.ModEnabled == enabled) return;
            SuppressPreviousAttack();
            _config.ModEnabled = enabled;
            _currentAttackTarget = null;
            _targetManager.ClearTarget();
            int count = ActiveCount;
            int applied = ForEachActiveDog(enabled ? "resume" : "suspend", dog => {
                if (enabled)
                    dog.Resume(Game.Player.Character);
                else
                    dog.Suspend();
            });
            // Enabling with no active dogs leaves the squad NotSpawned instead of Following.
            State = enabled ? (ActiveCount > 0 ? SquadState.Following : SquadState.NotSpawned) : SquadState.Disabled;
            DogFeedback.Notify(_config, enabled ? "~g~Dog Mode: ENABLED~s~" : "~r~Dog Mode: DISABLED~s~");
            if (applied < count) DogFeedback.Notify(_config, "Some dog transitions failed. See DogSquad.log.");
        }

        /// <summary>
        /// Runs the action on each active slot and returns how many calls finished without
        /// throwing. Exceptions are caught and logged per dog, so the loop continues. The IsActive
        /// check is inside the try, so an exception from it is logged and skipped the same way.
        /// </summary>
        private int ForEachActiveDog(string command, Action<DogCompanion> action)
        {
            int applied = 0;
            foreach (DogCompanion dog in _dogs)
            {
                try
                {
                    if (!dog.IsActive) continue;
                    action(dog);
                    applied++;
                }
                catch (Exception ex)
                {
                    CompatibilityChecks.LogError(string.Format("Dog {0}: {1} failed.", dog.SlotId, command), ex);
                }
            }
            return applied;
        }

        /// <summary>
        /// Adds every handle the squad is fighting to the suppressed set: the current target, each
        /// dog's own target and all defense targets. It then clears the defense list and leaves
        /// distributed mode. The dogs' tasks are not touched here; callers issue the next order
        /// afterwards.
        /// </summary>
        private void SuppressPreviousAttack()
        {
            if (_currentAttackTarget != null && _currentAttackTarget.Exists()) _suppressedDefenseTargets.Add(_currentAttackTarget.Handle);
            foreach (DogCompanion dog in _dogs)
            {
                if (dog.AttackTarget != null && dog.AttackTarget.Exists()) _suppressedDefenseTargets.Add(dog.AttackTarget.Handle);
            }
            foreach (int handle in _defenseTargets.Keys) _suppressedDefenseTargets.Add(handle);
            _defenseTargets.Clear();
            _distributedDefense = false;
        }

        /// <summary>
        /// Matches by handle against each slot's ped. It is passed as the exclusion predicate to
        /// all of the target manager's eligibility checks in this class.
        /// </summary>
        public bool IsSquadMember(Ped ped)
        {
            if (ped == null || !ped.Exists()) return false;
            for (int i = 0; i < MaxSquadCapacity; i++)
            {
                if (_dogs[i].Ped != null && _dogs[i].Ped.Handle == ped.Handle)
                    return true;
            }
            return false;
        }

        public bool SpawnSquad(out string message)
        {
            // Uses the configured count, so the same 1..8 and roster checks apply.
            return SpawnSquad(_config.SpawnCount, out message);
        }

        public bool SpawnSquad(int count, out string message)
        {
            // This default message covers the out-of-range case, which is why the first return
            // needs no assignment.
            message = "Choose between 1 and 8 dogs.";
            if (count < 1 || count > MaxSquadCapacity) return false;
            if (_spawnInProgress)
            {
                message = "Squad deployment already in progress.";
                return false;
            }
            // On failure the catalog's message is returned as it is.
            if (!NativeAnimalCatalog.ValidateRoster(_config, count, out message)) return false;

            Ped playerPed = Game.Player.Character;
            if (playerPed == null || !playerPed.Exists() || !playerPed.IsAlive)
            {
                message = "Cannot spawn squad: Player entity is invalid or dead.";
                return false;
            }

            // Works in two phases. All new peds are created first, and only if every one succeeds
            // is the old squad dismissed and the new peds attached to slots 0..count-1. A failure
            // during creation therefore keeps the previous squad, and previousDeleted tells the
            // catch block which message applies.
            _spawnInProgress = true;
            bool previousDeleted = false;
            var pending = new Ped[count];
            try
            {
                // Example: with count 3, if the third CreateDog throws, pending[0] and pending[1]
                // exist but belong to no slot, so the catch block deletes them.
                for (int i = 0; i < count; i++) pending[i] = CreateDog(i, playerPed);
                previousDeleted = true;
                // DismissSquad also resets State, suppression and damage history before the new
                // dogs take over.
                DismissSquad();
                for (int i = 0; i < count; i++) _dogs[i].AttachPed(pending[i], false);
                int applied = ForEachActiveDog("deployment behavior", dog => {
                    if (_config.ModEnabled)
                        dog.OrderFollow(playerPed);
                    else
                        dog.Suspend();
                });
                // Slots at or beyond count keep whatever DismissSquad left them in, so ActiveCount
                // below reflects only the attached dogs that are active.
                State = _config.ModEnabled ? SquadState.Following : SquadState.Disabled;
                message = string.Format("Dog Squad deployed: {0} dogs. Dog Mode {1}.{2}",
                    ActiveCount, _config.ModEnabled ? "enabled" : "disabled",
                    applied < count ? " Some initial tasks failed; see DogSquad.log." : string.Empty);
                CompatibilityChecks.LogInfo(message);
                return true;
            }
            catch (Exception ex)
            {
                // Deletes only peds that never reached a slot. Peds already attached stay and are
                // counted in the message.
                for (int i = 0; i < pending.Length; i++)
                {
                    if (pending[i] == null || !pending[i].Exists() || IsSquadMember(pending[i])) continue;
                    try
                    {
                        pending[i].Delete();
                    }
                    catch (Exception cleanupEx)
                    {
                        CompatibilityChecks.LogError("Failed to clean up incomplete spawn.", cleanupEx);
                    }
                }
                message = previousDeleted
                    ? string.Format("Deployment interrupted; {0} dogs remain registered. See DogSquad.log.", ActiveCount)
                    : "Squad deployment failed; previous squad retained. See DogSquad.log.";
                CompatibilityChecks.LogError(message, ex);
                return false;
            }
            finally
            {
                _spawnInProgress = false;
            }
        }

        /// <summary>
        /// Loads the model for a slot and creates a persistent ped at that slot's formation offset
        /// beside the player. When an exact model is required (saved composition, or a breed that
        /// needs it), a load failure throws with no substitute. Otherwise the catalog's safe canine
        /// model is used, with one retry through the safe model for a fixed fallback name. Any
        /// failure after creation deletes the new ped and rethrows, and the model is released in
        /// every case.
        /// </summary>
        private Ped CreateDog(int slot, Ped player)
        {
            bool exact = _config.UseSavedComposition || NativeAnimalCatalog.NeedsExactModel(_config.Breed);
            // A saved slot whose animal is unavailable aborts with the catalog's reason before any
            // model is loaded.
            if (_config.UseSavedComposition && !NativeAnimalCatalog.IsAvailable(_config.SavedComposition[slot], _config, out string reason))
                throw new InvalidOperationException(reason);
            Model model = exact ? new Model(GetModelNameForSlot(slot)) : CompatibilityChecks.GetSafeCanineModel(GetModelNameForSlot(slot));
            Ped dog = null;
            try
            {
                // Request waits up to 1500 ms. An exact model must also be a ped model.
                if (!model.IsValid || !model.IsInCdImage || (exact && !model.IsPed) || !model.Request(1500))
                {
                    if (exact) throw new InvalidOperationException("Selected animal model failed to load; no substitution was made.");
                    model.MarkAsNoLongerNeeded();
                    model = CompatibilityChecks.GetSafeCanineModel("a_c_chop");
                    if (!model.IsValid || !model.IsInCdImage || !model.Request(1500))
                        throw new InvalidOperationException("Canine models failed to load.");
                }
                // Loading may have waited, so the player is checked again before placing the dog.
                if (!player.Exists() || !player.IsAlive) throw new InvalidOperationException("Player became unavailable during deployment.");

                Vector3 spawnPos = player.GetOffsetPosition(_dogs[slot].GetFormationOffset());
                float groundZ = World.GetGroundHeight(spawnPos);
                // A ground height of exactly 0 is treated as a failed probe, and the offset's own
                // height is kept.
                if (groundZ != 0f) spawnPos.Z = groundZ;

                dog = World.CreatePed(model, spawnPos, player.Heading);
                if (dog == null || !dog.Exists() || !dog.IsAlive)
                    throw new InvalidOperationException("Game could not create a canine ped.");
                dog.IsPersistent = true;
                // A dog whose combat setup fails is rejected; the catch below deletes it.
                if (!_combat.ApplyCanineCombatAttributes(dog)) throw new InvalidOperationException("Canine combat setup failed.");
                return dog;
            }
            catch
            {
                if (dog != null && dog.Exists()) dog.Delete();
                throw;
            }
            finally { model.MarkAsNoLongerNeeded(); }
        }

        /// <summary>
        /// Replaces one slot's ped while keeping the squad's current activity. The new ped is
        /// created before the old one is dismissed, so a creation failure leaves the slot
        /// untouched.
        /// </summary>
        public bool RespawnDog(int slotIndex, out string message)
        {
            if (slotIndex < 0 || slotIndex >= MaxSquadCapacity)
            {
                message = "Invalid dog slot index.";
                return false;
            }

            Ped playerPed = Game.Player.Character;
            if (playerPed == null || !playerPed.Exists() || !playerPed.IsAlive)
            {
                message = "Player is invalid.";
                return false;
            }

            if (_spawnInProgress)
            {
                message = "Squad deployment already in progress.";
                return false;
            }
            _spawnInProgress = true;
            try
            {
                Ped ped = CreateDog(slotIndex, playerPed);
                DogCompanion comp = _dogs[slotIndex];
                // Read before Dismiss so the new dog can return to the same fight.
                Ped formerTarget = comp.AttackTarget;
                comp.Dismiss();
                comp.AttachPed(ped, true);

                if (_config.ModEnabled)
                {
                    // Prefers the dog's own former target and falls back to the squad's current
                    // target. During distributed defense, a dog that was on a secondary threat
                    // goes back to that threat.
                    Ped retryTarget = _targetManager.IsEligible(formerTarget, IsSquadMember, _currentAttackAllowsVehicles)
                        ? formerTarget
                        : _currentAttackTarget;
                    if (State == SquadState.Attacking && _targetManager.IsEligible(retryTarget, IsSquadMember, _currentAttackAllowsVehicles))
                    {
                        comp.OrderAttack(retryTarget, ActiveCount, _currentAttackAllowsVehicles);
                    }
                    else if (State == SquadState.Regrouping)
                    {
                        comp.OrderRegroup(playerPed);
                    }
                    else
                    {
                        // Any other state, including Attacking with no eligible retry target,
                        // becomes Following. The new dog is not given a separate order here.
                        State = SquadState.Following;
                    }
                }

                message = string.Format("Dog {0} respawned successfully!", slotIndex + 1);
                return true;
            }
            catch (Exception ex)
            {
                message = string.Format("Failed to respawn Dog {0}. See DogSquad.log.", slotIndex + 1);
                CompatibilityChecks.LogError(message, ex);
                return false;
            }
            finally
            {
                _spawnInProgress = false;
            }
        }

        /// <summary>
        /// The saved composition takes precedence over the breed. The index must be valid for the
        /// saved array when that composition is in use.
        /// </summary>
        public string GetModelNameForSlot(int slotIndex)
        {
            if (_config.UseSavedComposition) return NativeAnimalCatalog.ModelName(_config.SavedComposition[slotIndex], _config);
            return NativeAnimalCatalog.ModelForBreed(_config.Breed, slotIndex);
        }

        /// <summary>
        /// Vehicle targets are allowed for auto-defense orders. They are also allowed when the same
        /// ped is targeted again and was already allowed them, so repeating the order keeps that
        /// permission.
        /// </summary>
        public bool OrderSquadAttack(Ped target, AttackSource source, out string message)
        {
            if (!_config.ModEnabled) { message = "Enable Dog Mode first."; return false; }
            bool allowVehicleTarget = source == AttackSource.AutoDefense || (_currentAttackTarget != null && target != null &&
                _currentAttackTarget.Handle == target.Handle && _currentAttackAllowsVehicles);
            if (!_targetManager.IsEligible(target, IsSquadMember, allowVehicleTarget))
            {
                message = "Cannot attack: NPC is no longer eligible."; return false;
            }
            if (ActiveCount == 0) { message = "No dogs available. Spawn Dog Squad from the menu."; return false; }
            _currentAttackTarget = target;
            _currentAttackAllowsVehicles = allowVehicleTarget;
            // A manual order turns distributed defense off. An auto-defense order records its
            // target so later scans keep tracking it.
            _distributedDefense = source == AttackSource.AutoDefense;
            if (_distributedDefense) _defenseTargets[target.Handle] = target;
            _targetManager.SetTarget(target, allowVehicleTarget);

            // Every dog is told the same total. assigned counts only dogs whose OrderAttack
            // returned true; a dog that threw is logged and not counted.
            int totalActive = ActiveCount;
            int assigned = 0;
            ForEachActiveDog("attack", dog => { if (dog.OrderAttack(target, totalActive, allowVehicleTarget)) assigned++; });
            // If no dog accepted the order, it is rolled back and the squad is left Following with
            // no marked target.
            if (assigned == 0)
            {
                _currentAttackTarget = null;
                _targetManager.ClearTarget();
                State = SquadState.Following;
                message = "No attack tasks could be assigned. See DogSquad.log.";
                return false;
            }
            State = SquadState.Attacking;
            // Example: with 5 active dogs and 4 accepted, the message reads "Attack: 4/5 dogs
            // assigned to NPC" plus the handle, with the failure note appended.
            message = string.Format("{0}: {1}/{2} dogs assigned to NPC {3}.{4}",
                source == AttackSource.Manual ? "Attack" : "Defending player", assigned, totalActive, target.Handle,
                assigned < totalActive ? " Some assignments failed; see DogSquad.log." : string.Empty);
            CompatibilityChecks.LogInfo(string.Format("Squad attack ordered against target {0} (Source: {1}).", target.Handle, source));
            return true;
        }

        public bool OrderAttackTarget(out string message)
        {
            if (!_targetManager.TryGetSelectedTarget(IsSquadMember, out Ped target, out string reason))
            {
                message = reason;
                return false;
            }
            // Counts as a manual order, so vehicle targets are allowed only if this same ped
            // already had that permission.
            return OrderSquadAttack(target, AttackSource.Manual, out message);
        }

        /// <summary>
        /// Unlike regroup and stop, this clears the defense targets without suppressing them, so
        /// the next scan can re-engage any that still look hostile.
        /// </summary>
        public void OrderFollowPlayer()
        {
            if (!_config.ModEnabled) return;
            _defenseTargets.Clear();
            _distributedDefense = false;
            Ped playerPed = Game.Player.Character;
            _currentAttackTarget = null;
            _targetManager.ClearTarget();
            ForEachActiveDog("follow", dog => dog.OrderFollow(playerPed));
            State = SquadState.Following;
        }

        /// <summary>
        /// Suppresses the current targets before calling the dogs back. State stays Regrouping
        /// until OnTick finds no dog in the companion Regrouping state.
        /// </summary>
        public void OrderRegroup()
        {
            if (!_config.ModEnabled) return;
            
            if (ActiveCount == 0)
            {
                DogFeedback.Notify(_config, "Dog Squad: No dogs currently spawned.");
                return;
            }
            
            Ped playerPed = Game.Player.Character;
            if (playerPed == null || !playerPed.Exists() || !playerPed.IsAlive) return;
            SuppressPreviousAttack();
            _currentAttackTarget = null;
            _targetManager.ClearTarget();

            int assigned = ForEachActiveDog("regroup", dog => dog.OrderRegroup(playerPed));
            State = SquadState.Regrouping;
            // ActiveCount is read again here, so the denominator is the count after the orders
            // were given.
            DogFeedback.Notify(_config, string.Format("~b~Regroup: {0}/{1} dogs called back.{2}~s~", assigned, ActiveCount,
                assigned < ActiveCount ? " Some assignments failed; see DogSquad.log." : string.Empty));
        }

        /// <summary>
        /// Dogs in the Staying state are left alone; every other active dog gets a stop order. The
        /// squad becomes Following either way.
        /// </summary>
        public void OrderStopAttacking()
        {
            if (!_config.ModEnabled) return;
            Ped playerPed = Game.Player.Character;
            SuppressPreviousAttack();
            _currentAttackTarget = null;
            _targetManager.ClearTarget();

            ForEachActiveDog("stop", dog => {
                if (dog.State != CompanionState.Staying) dog.OrderStop(playerPed);
            });
            State = SquadState.Following;
        }

        /// <summary>
        /// Plays the attack sound on each active dog. It then orders every living ped within 20
        /// units of the player that is neither a player nor a squad member to flee from the player.
        /// </summary>
        public void PerformIntimidationBark()
        {
            if (!_config.ModEnabled || ActiveCount == 0) return;
            Ped playerPed = Game.Player.Character;
            
            for (int i = 0; i < MaxSquadCapacity; i++)
            {
                if (_dogs[i].IsActive)
                {
                    _audio.PlayAttackCommandSound(_dogs[i].Ped);
                }
            }

            Ped[] nearbyPeds = World.GetNearbyPeds(playerPed.Position, 20.0f);
            if (nearbyPeds != null)
            {
                for (int i = 0; i < nearbyPeds.Length; i++)
                {
                    Ped ped = nearbyPeds[i];
                    if (ped == null || !ped.Exists() || !ped.IsAlive) continue;
                    if (ped.IsPlayer) continue;
                    if (IsSquadMember(ped)) continue;
                    
                    ped.Task.FleeFrom(playerPed, -1);
                }
            }

            DogFeedback.Notify(_config, "~y~Dog Squad: INTIMIDATION ROAR! Civilians fleeing in fear!~s~");
        }

        /// <summary>
        /// Dismisses all eight slots regardless of activity and clears every piece of target
        /// bookkeeping, including suppression and damage history. State becomes Dismissed.
        /// </summary>
        public void DismissSquad()
        {
            _currentAttackTarget = null;
            _defenseTargets.Clear();
            _distributedDefense = false;
            _suppressedDefenseTargets.Clear();
            _observedDamageSources.Clear();
            _targetManager.ClearTarget();
            for (int i = 0; i < MaxSquadCapacity; i++)
            {
                _dogs[i].Dismiss();
            }
            State = SquadState.Dismissed;
            CompatibilityChecks.LogInfo("Squad dismissed.");
        }

        /// <summary>
        /// Per-frame driver, which does nothing while the mod is disabled. The order of steps
        /// matters: player availability first, then defense (which may add targets and set
        /// Attacking), then the single-target eligibility check, then the per-dog updates, and
        /// finally a State derived from the dogs.
        /// </summary>
        public void OnTick()
        {
            if (!_config.ModEnabled) return;
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || !player.IsAlive)
            {
                // Runs once per loss of the player. Later ticks return here until the player is
                // valid again.
                if (!_playerUnavailable)
                {
                    SuppressPreviousAttack();
                    _currentAttackTarget = null;
                    _targetManager.ClearTarget();
                    ForEachActiveDog("player unavailable", dog => dog.Suspend());
                    _playerUnavailable = true;
                }
                return;
            }
            if (_playerUnavailable)
            {
                _playerUnavailable = false;
                ForEachActiveDog("player returned", dog => dog.Resume(player));
                // Resumed dogs report Following. The earlier attack was already suppressed when
                // the player was lost.
                State = ActiveCount > 0 ? SquadState.Following : SquadState.NotSpawned;
            }

            CheckAutomaticDefense(player);
            
            // Only a single-target attack is cancelled here. Distributed defense is maintained by
            // the rescans and RefreshCombatIndicator instead.
            if (!_distributedDefense && _currentAttackTarget != null && !_targetManager.IsEligible(_currentAttackTarget, IsSquadMember, _currentAttackAllowsVehicles))
            {
                _currentAttackTarget = null;
                _targetManager.ClearTarget();
                if (_config.AutoRegroupAfterCombat)
                {
                    OrderRegroup();
                }
                else
                {
                    OrderFollowPlayer();
                }
            }

            int activeCount = 0;
            bool isRegrouping = false;
            bool hadInvalidCombatTarget = false;
            
            for (int i = 0; i < MaxSquadCapacity; i++)
            {
                DogCompanion dog = _dogs[i];
                try
                {
                    // Checked before the dog's Update runs. The result decides below whether the
                    // end of combat triggers a regroup.
                    if (dog.AttackTarget != null && !_targetManager.IsEligible(dog.AttackTarget, IsSquadMember, _distributedDefense || _currentAttackAllowsVehicles))
                        hadInvalidCombatTarget = true;
                    // Each update runs in its own try, so one failing dog does not stop the
                    // others. A dog that throws is left out of activeCount for this tick.
                    dog.Update(player);
                    if (dog.IsActive)
                    {
                        activeCount++;
                        if (dog.State == CompanionState.Regrouping) isRegrouping = true;
                    }
                }
                catch (Exception ex)
                {
                    CompatibilityChecks.LogError(string.Format("Dog {0}: update failed.", dog.SlotId), ex);
                }
            }

            // With no active dogs, all target state is dropped and the squad reports NotSpawned.
            if (activeCount == 0)
            {
                if (_currentAttackTarget != null) _targetManager.ClearTarget();
                _currentAttackTarget = null;
                _defenseTargets.Clear();
                _distributedDefense = false;
                State = SquadState.NotSpawned;
                return;
            }

            // Stays Regrouping until no active dog is still regrouping, then reports completion
            // once.
            if (State == SquadState.Regrouping)
            {
                if (!isRegrouping)
                {
                    State = SquadState.Following;
                    DogFeedback.Notify(_config, "~g~Dog Squad: Regroup complete.~s~");
                }
                return;
            }

            if (State == SquadState.Attacking)
            {
                // The squad stays Attacking while any active dog is still attacking. The marker is
                // refreshed to track whichever target is being fought.
                bool anyAttacking = false;
                foreach (DogCompanion d in _dogs)
                {
                    if (d.IsActive && d.State == CompanionState.Attacking)
                    {
                        anyAttacking = true;
                        break;
                    }
                }
                if (anyAttacking)
                {
                    RefreshCombatIndicator();
                    return;
                }
                else
                {
                    // Combat is over, so its targets are suppressed. A regroup is ordered only if
                    // some target had become ineligible and auto-regroup is on; otherwise control
                    // falls through to the final state.
                    SuppressPreviousAttack();
                    _currentAttackTarget = null;
                    _targetManager.ClearTarget();
                    State = SquadState.Following;
                    if (hadInvalidCombatTarget && _config.AutoRegroupAfterCombat)
                    {
                        OrderRegroup();
                        return;
                    }
                }
            }

            // Example: with SpawnCount 4 and 3 active dogs the result is PartiallyUnavailable; 4
            // or more gives Following.
            State = activeCount >= _config.SpawnCount ? SquadState.Following : SquadState.PartiallyUnavailable;
        }

        /// <summary>
        /// Chooses one target to mark. It keeps the current attack target if any active dog still
        /// fights it; otherwise it takes the first eligible dog target in slot order. The target
        /// manager is updated only when that choice changed or the manager has no effective target.
        /// Nothing changes when no active dog has an eligible target.
        /// </summary>
        private void RefreshCombatIndicator()
        {
            Ped sharedTarget = null;
            foreach (DogCompanion dog in _dogs)
            {
                Ped target = dog.AttackTarget;
                if (!dog.IsActive || !_targetManager.IsEligible(target, IsSquadMember, _distributedDefense || _currentAttackAllowsVehicles)) continue;
                if (sharedTarget == null) sharedTarget = target;
                if (_currentAttackTarget != null && target.Handle == _currentAttackTarget.Handle) { sharedTarget = target; break; }
            }
            if (sharedTarget == null) return;
            if (_currentAttackTarget == null || sharedTarget.Handle != _currentAttackTarget.Handle || _targetManager.GetEffectiveTarget() == null)
                _targetManager.SetTarget(sharedTarget, _distributedDefense || _currentAttackAllowsVehicles);
            _currentAttackTarget = sharedTarget;
            // In distributed defense, the newly marked target keeps vehicle targets allowed.
            if (_distributedDefense) _currentAttackAllowsVehicles = true;
        }

        /// <summary>
        /// A candidate threat and its sort priority. 2 means the ped newly hurt the player, 1 means
        /// a dog already fights it or it is tracked outside the scan, and 0 covers everything else.
        /// </summary>
        private sealed class DefenseThreat
        {
            public Ped Target;
            public int Priority;
        }

        /// <summary>
        /// Detects damage by comparing health and armor with the previous values. When guard mode
        /// is off or no dogs are active, the baseline still advances, so that damage is not counted
        /// later. Scans run at most every 75 ms of game time, except right after damage.
        /// </summary>
        private void CheckAutomaticDefense(Ped player)
        {
            if (_observedPlayerHandle != player.Handle)
            {
                _observedPlayerHandle = player.Handle;
                _observedPlayerHealth = player.Health;
                _observedPlayerArmor = player.Armor;
                _observedDamageSources.Clear();
            }
            // Example: health 200 before and 180 now marks damage. Higher values from healing do
            // not.
            bool playerWasDamaged = player.Health < _observedPlayerHealth || player.Armor < _observedPlayerArmor;
            if (!_config.ModEnabled || !_config.GuardMode || ActiveCount == 0)
            {
                _observedPlayerHealth = player.Health;
                _observedPlayerArmor = player.Armor;
                return;
            }
            if (!playerWasDamaged && Game.GameTime - _lastDefenseScanTime < 75) return;
            _lastDefenseScanTime = Game.GameTime;
            List<DefenseThreat> threats = FindHostileThreats(player, playerWasDamaged);
            // The baseline is updated only after the scan, so FindHostileThreats sees this tick's
            // damage flag exactly once.
            _observedPlayerHealth = player.Health;
            _observedPlayerArmor = player.Armor;
            if (threats.Count == 0) return;
            DistributeDefense(threats);
        }

        /// <summary>
        /// Linear scan of the active dogs by target handle.
        /// </summary>
        private bool HasAssignedDog(int handle)
        {
            foreach (DogCompanion dog in _dogs)
            {
                if (dog.IsActive && dog.AttackTarget != null && dog.AttackTarget.Handle == handle) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects eligible peds within 75 units that show hostility toward the player and returns
        /// them sorted by priority, then distance, then handle. It also updates the defense,
        /// suppression and damage-source sets. Tracked defense targets that left the scan are
        /// re-added while a dog still fights them within 150 units.
        /// </summary>
        private List<DefenseThreat> FindHostileThreats(Ped player, bool newDamage)
        {
            var threats = new List<DefenseThreat>();
            var seen = new HashSet<int>();
            foreach (Ped candidate in World.GetNearbyPeds(player.Position, 75.0f) ?? new Ped[0])
            {
                if (!_targetManager.IsEligible(candidate, IsSquadMember, true)) continue;
                seen.Add(candidate.Handle);
                // Game flag for whether this ped has damaged the player. Comparing it with the
                // stored set turns it into new damage since the last scan.
                bool startedDamaging = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, player.Handle, candidate.Handle, true);
                bool recentPlayerDamage = startedDamaging && !_observedDamageSources.Contains(candidate.Handle);
                if (startedDamaging) _observedDamageSources.Add(candidate.Handle);
                else _observedDamageSources.Remove(candidate.Handle);
                // Any one of four signals counts: combat against the player, the native combat
                // check, the player being its combat target, or the player being its melee target.
                bool hostileToPlayer = candidate.IsInCombatAgainst(player)
                                    || Function.Call<bool>(Hash.IS_PED_IN_COMBAT, candidate.Handle, player.Handle)
                                    || Function.Call<int>(Hash.GET_PED_TARGET_FROM_COMBAT_PED, candidate.Handle) == player.Handle
                                    || (candidate.MeleeTarget != null && candidate.MeleeTarget.Handle == player.Handle);
                // Recent means either the damage flag is new, or the player lost health or armor
                // this tick while a hostile ped's damage flag is set.
                bool recentPlayerThreat = recentPlayerDamage
                    || (newDamage && startedDamaging && hostileToPlayer);
                // Shooting counts only when the ped faces the player within a 20 angle and has a
                // clear line of sight.
                bool shootingPlayer = candidate.IsShooting
                    && Function.Call<bool>(Hash.IS_PED_FACING_PED, candidate.Handle, player.Handle, 20.0f)
                    && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, candidate.Handle, player.Handle, 17);
                bool alreadyDefending = _defenseTargets.ContainsKey(candidate.Handle) && HasAssignedDog(candidate.Handle);
                // A ped that shows no threat is also released from suppression, so it can be
                // defended against later if it turns hostile.
                if (!hostileToPlayer && !recentPlayerThreat && !shootingPlayer && !alreadyDefending)
                {
                    _suppressedDefenseTargets.Remove(candidate.Handle);
                    continue;
                }
                // Suppressed peds are skipped unless they newly hurt the player, and that new
                // damage lifts the suppression.
                if (_suppressedDefenseTargets.Contains(candidate.Handle) && !recentPlayerThreat)
                    continue;
                if (recentPlayerThreat) _suppressedDefenseTargets.Remove(candidate.Handle);
                _defenseTargets[candidate.Handle] = candidate;
                threats.Add(new DefenseThreat {
                    Target = candidate,
                    Priority = recentPlayerThreat ? 2 : (HasAssignedDog(candidate.Handle) ? 1 : 0)
                });
            }

            // Prunes the tracked defense targets. A target stays if it is eligible, within 150
            // units, not suppressed, and either seen in this scan or still fought by a dog. An
            // unseen target that qualifies is added back as priority 1. A seen target that did not
            // make this scan's threat list is dropped.
            var expired = new List<int>();
            foreach (KeyValuePair<int, Ped> entry in _defenseTargets)
            {
                if (_targetManager.IsEligible(entry.Value, IsSquadMember, true) && entry.Value.Position.DistanceTo(player.Position) <= 150.0f && !_suppressedDefenseTargets.Contains(entry.Key) && (seen.Contains(entry.Key) || HasAssignedDog(entry.Key)))
                {
                    if (!seen.Contains(entry.Key)) threats.Add(new DefenseThreat { Target = entry.Value, Priority = 1 });
                    else if (!threats.Exists(t => t.Target.Handle == entry.Key)) expired.Add(entry.Key);
                }
                else expired.Add(entry.Key);
            }
            foreach (int handle in expired) _defenseTargets.Remove(handle);
            // Suppression is forgotten for any ped not seen in this scan, whether it went out of
            // range or became ineligible.
            _suppressedDefenseTargets.RemoveWhere(handle => !seen.Contains(handle));
            // Damage history is kept only for handles whose entity still exists.
            _observedDamageSources.RemoveWhere(handle => { Entity entity = Entity.FromHandle(handle); return entity == null || !entity.Exists(); });
            // Example: a priority-2 ped at 30 units sorts ahead of a priority-0 ped at 5 units.
            // Equal priority and distance fall back to the lower handle.
            threats.Sort(delegate(DefenseThreat a, DefenseThreat b) {
                int byPriority = b.Priority.CompareTo(a.Priority);
                if (byPriority != 0) return byPriority;
                int byDistance = a.Target.Position.DistanceTo(player.Position).CompareTo(b.Target.Position.DistanceTo(player.Position));
                return byDistance == 0 ? a.Target.Handle.CompareTo(b.Target.Handle) : byDistance;
            });
            return threats;
        }

        /// <summary>
        /// Spreads the active dogs over the top threats, taking no more threats than there are
        /// dogs. Dogs already on a threat are kept up to that threat's quota, and the others move
        /// to the least-filled threat still below quota.
        /// </summary>
        private void DistributeDefense(List<DefenseThreat> threats)
        {
            var available = new List<DogCompanion>();
            foreach (DogCompanion dog in _dogs) if (dog.IsActive) available.Add(dog);
            int threatCount = Math.Min(available.Count, threats.Count);
            if (threatCount == 0) return;
            var targets = new Dictionary<int, Ped>();
            var existing = new Dictionary<int, int>();
            var quota = new Dictionary<int, int>();
            var finalCount = new Dictionary<int, int>();
            for (int i = 0; i < threatCount; i++)
            {
                int handle = threats[i].Target.Handle;
                targets.Add(handle, threats[i].Target);
                existing.Add(handle, 0);
                finalCount.Add(handle, 0);
                // The base quota uses integer division. Because threatCount never exceeds the dog
                // count, every threat gets at least one dog.
                quota.Add(handle, available.Count / threatCount);
            }
            foreach (DogCompanion dog in available)
            {
                if (dog.AttackTarget != null && existing.ContainsKey(dog.AttackTarget.Handle)) existing[dog.AttackTarget.Handle]++;
            }
            var targetOrder = new List<int>(targets.Keys);
            targetOrder.Sort(delegate(int a, int b) {
                int byExisting = existing[b].CompareTo(existing[a]);
                return byExisting == 0 ? a.CompareTo(b) : byExisting;
            });
            // Example: 5 dogs and 2 threats give a base quota of 2 each. The one leftover dog (5 %
            // 2) goes to the threat with more current attackers, or to the lower handle on a tie,
            // giving 3 and 2.
            for (int i = 0; i < available.Count % threatCount; i++) quota[targetOrder[i]]++;

            var retained = new HashSet<int>();
            foreach (KeyValuePair<int, Ped> target in targets)
            {
                List<DogCompanion> attackers = available.FindAll(d => d.IsAttackingTarget(target.Value));
                // Ordered melee fighters first, then nearest to the target, then lowest slot id,
                // so the dogs kept are the ones in melee or closest.
                attackers.Sort(delegate(DogCompanion a, DogCompanion b) {
                    int byMelee = b.Ped.IsInMeleeCombat.CompareTo(a.Ped.IsInMeleeCombat);
                    if (byMelee != 0) return byMelee;
                    int byDistance = a.Ped.Position.DistanceTo(target.Value.Position).CompareTo(b.Ped.Position.DistanceTo(target.Value.Position));
                    return byDistance == 0 ? a.SlotId.CompareTo(b.SlotId) : byDistance;
                });
                int retain = Math.Min(quota[target.Key], attackers.Count);
                for (int i = 0; i < retain; i++)
                {
                    retained.Add(attackers[i].SlotId);
                    finalCount[target.Key]++;
                }
            }

            // Remaining dogs are handled idle ones first, then dogs on other targets, then dogs in
            // melee, in slot order within each group, so dogs in melee are moved last.
            List<DogCompanion> unassigned = available.FindAll(d => !retained.Contains(d.SlotId));
            unassigned.Sort(delegate(DogCompanion a, DogCompanion b) {
                int aPriority = a.AttackTarget == null ? 0 : (a.Ped.IsInMeleeCombat ? 2 : 1);
                int bPriority = b.AttackTarget == null ? 0 : (b.Ped.IsInMeleeCombat ? 2 : 1);
                int byPriority = aPriority.CompareTo(bPriority);
                return byPriority == 0 ? a.SlotId.CompareTo(b.SlotId) : byPriority;
            });
            foreach (DogCompanion dog in unassigned)
            {
                // An idle dog is sent only when CanRetryAttack allows it.
                if (dog.AttackTarget == null && !dog.CanRetryAttack)
                    continue;
                Ped bestTarget = null;
                foreach (KeyValuePair<int, Ped> target in targets)
                {
                    if (finalCount[target.Key] >= quota[target.Key]) continue;
                    // Picks the below-quota target with the fewest dogs, breaking ties by nearer
                    // distance. A target that is fuller, or equally full but not closer, is
                    // skipped.
                    if (bestTarget != null && finalCount[target.Key] >= finalCount[bestTarget.Handle])
                    {
                        if (finalCount[target.Key] != finalCount[bestTarget.Handle]
                            || dog.Ped.Position.DistanceTo(target.Value.Position) >= dog.Ped.Position.DistanceTo(bestTarget.Position))
                        {
                            continue;
                        }
                    }
                    bestTarget = target.Value;
                }
                // When every quota is already filled, the dog is given no new order.
                if (bestTarget == null) continue;
                try
                {
                    // Each dog is given the full available count with vehicles allowed. finalCount
                    // grows only if the dog accepts the order.
                    if (dog.OrderAttack(bestTarget, available.Count, true)) finalCount[bestTarget.Handle]++;
                }
                catch (Exception ex)
                {
                    CompatibilityChecks.LogError(string.Format("Dog {0}: distributed defense failed.", dog.SlotId), ex);
                }
            }
            // The squad switches to distributed Attacking only if at least one dog ended up on a
            // threat, counting the dogs that were kept.
            bool assigned = false;
            foreach (int count in finalCount.Values) if (count > 0) assigned = true;
            if (!assigned) return;
            _distributedDefense = true;
            _currentAttackAllowsVehicles = true;
            State = SquadState.Attacking;
            RefreshCombatIndicator();
        }
    }
}
