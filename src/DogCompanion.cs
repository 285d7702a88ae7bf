/*
 * Manages one companion dog in a numbered slot as a small state machine covering Unspawned,
 * Following, Staying, Attacking, Regrouping, Suspended, Dismissed and Dead. The Order methods
 * switch the state and give the ped a new task, with combat dispatch handled by
 * DogCombatController and sounds by DogAudioManager. Update, given the player ped, advances that
 * state. It drops lost or invalid targets, manages the close-range melee hand-off, ends a regroup
 * near the player, and re-tasks dogs that lag or stop moving. The stuck-detection timer, position
 * and counter are shared by the attack and follow paths, so every new order resets them through
 * ResetMovementWatch.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace DogSquad
{
    public class DogCompanion
    {
        public int SlotId { get; private set; }
        public Ped Ped { get; private set; }
        public CompanionState State { get; private set; }
        /// <summary>
        /// Returns null unless the dog is Attacking, so a target left in the field after a state
        /// change is never exposed.
        /// </summary>
        public Ped AttackTarget { get { return State == CompanionState.Attacking ? _attackTarget : null; } }

        /// <summary>
        /// Compares targets by Handle rather than by object reference, so two Ped instances for the
        /// same game entity still match.
        /// </summary>
        public bool IsAttackingTarget(Ped target)
        {
            return IsActive && State == CompanionState.Attacking
                && _attackTarget != null && target != null
                && _attackTarget.Handle == target.Handle;
        }

        private int _lastAttackAttemptTime = -1000;
        /// <summary>
        /// After a failed OrderAttack, retries are blocked for 1000 ms of game time. For example, a
        /// failure at GameTime 5000 allows a retry from 6000. A successful attack clears the flag,
        /// so the time no longer matters.
        /// </summary>
        public bool CanRetryAttack { get { return !_lastAttackFailed || (Game.GameTime - _lastAttackAttemptTime >= 1000); } }

        public bool IsActive { get { return Ped != null && Ped.Exists() && Ped.IsAlive; } }
        public int Health { get { return IsActive ? Ped.Health : 0; } }
        /// <summary>
        /// An inactive dog reports Health 0 and MaxHealth 100, so a health ratio falls to zero
        /// instead of dividing by zero.
        /// </summary>
        public int MaxHealth { get { return IsActive ? Ped.MaxHealth : 100; } }

        private readonly DogConfiguration _config;
        private readonly DogCombatController _combat;
        private readonly DogAudioManager _audio;
        private Ped _attackTarget;

        private Vector3 _lastCheckedPosition;
        /// <summary>
        /// _lastStuckCheckTime, _lastCheckedPosition and _stuckCounter are shared by
        /// CheckAndRecoverStuck and CheckAndRecoverMovement; only one of them runs per Update,
        /// depending on the state.
        /// </summary>
        private int _lastStuckCheckTime;
        private int _stuckCounter;
        private int _lastFollowRefreshTime;
        private CompanionState _resumeState;
        private int _lastMeleeAttemptTime;
        private int _lastMeleeActivityTime;
        /// <summary>
        /// True once a close-range attack task is considered in effect; Update uses it to avoid
        /// re-tasking the dog mid-swing.
        /// </summary>
        private bool _meleeHandoffIssued;
        private bool _attackAllowsVehicles;
        private bool _lastAttackFailed;
        private int _lastCombatBarkTime;

        public DogCompanion(int slotId, DogConfiguration config, DogCombatController combat, DogAudioManager audio)
        {
            SlotId = slotId;
            _config = config;
            _combat = combat;
            _audio = audio;
            State = CompanionState.Unspawned;
            _attackTarget = null;
            _lastCheckedPosition = Vector3.Zero;
            _lastStuckCheckTime = 0;
            _stuckCounter = 0;
        }

        /// <summary>
        /// State becomes Following even when beginFollowing is false. The ped then keeps whatever
        /// task it already has until an order arrives.
        /// </summary>
        public void AttachPed(Ped ped, bool beginFollowing = true)
        {
            Ped = ped;
            _lastAttackFailed = false;
            _lastCheckedPosition = ped.Position;
            _lastStuckCheckTime = Game.GameTime;
            _stuckCounter = 0;
            _attackTarget = null;
            State = CompanionState.Following;

            if (!beginFollowing)
            {
                return;
            }

            Ped player = Game.Player.Character;
            // With the mod disabled the dog is suspended immediately, which records Following as
            // its resume state.
            if (!_config.ModEnabled)
            {
                Suspend();
                return;
            }

            if (player != null && player.Exists())
            {
                OrderFollow(player);
            }
        }

        public void OrderFollow(Ped playerPed)
        {
            if (!_config.ModEnabled || !IsActive || playerPed == null || !playerPed.Exists() || !playerPed.IsAlive) return;

            _attackTarget = null;
            State = CompanionState.Following;
            ResetMovementWatch();
            _audio.SetCanineMood(Ped, AlertState.None);
            Ped.Task.ClearAll();

            // War dogs mode uses a faster move speed when following.
            var followSpeed = _config.WarDogsMode ? 4.5f : 3.0f;
            var followOffset = GetFormationOffset();
            Ped.Task.FollowToOffsetFromEntity(playerPed, followOffset, followSpeed, -1, 1.5f, true);
        }

        public void OrderStay()
        {
            if (!_config.ModEnabled || !IsActive) return;
            _attackTarget = null;
            State = CompanionState.Staying;
            _audio.SetCanineMood(Ped, AlertState.None);
            Ped.Task.ClearAll();
            Ped.Task.StandStill(-1);
        }

        public bool OrderAttack(Ped targetPed, int totalDogs = 6, bool allowVehicleTarget = false)
        {
            // Only a live, existing target is accepted, and the attempt time is stamped before
            // dispatch so CanRetryAttack can measure from it.
            if (!_config.ModEnabled || !IsActive || targetPed == null || !targetPed.Exists() || !targetPed.IsAlive) return false;

            _lastAttackAttemptTime = Game.GameTime;
            if (!_combat.DispatchDogToAttack(Ped, targetPed, SlotId, totalDogs))
            {
                // On a failed dispatch, Suspend strips the dog's tasks and then OrderFollow sends
                // it back to the player, leaving it Following. The failure flag then holds off
                // retries for 1 s.
                _lastAttackFailed = true;
                Suspend();
                OrderFollow(Game.Player.Character);
                return false;
            }

            _attackTarget = targetPed;
            _lastAttackFailed = false;
            State = CompanionState.Attacking;
            _attackAllowsVehicles = allowVehicleTarget;
            // If the target is on foot and already within melee range, the dispatch task counts as
            // the hand-off, so Update does not re-task the dog on its next pass.
            _meleeHandoffIssued = !targetPed.IsInVehicle() && Ped.Position.DistanceTo(targetPed.Position) <= DogCombatController.MeleeEngagementDistance;
            _lastMeleeAttemptTime = Game.GameTime;
            _lastMeleeActivityTime = Game.GameTime;
            ResetMovementWatch();
            return true;
        }

        // Regroup command — dogs run back to player then resume following
        public void OrderRegroup(Ped playerPed)
        {
            if (!_config.ModEnabled || !IsActive || playerPed == null || !playerPed.Exists()) return;

            _attackTarget = null;
            State = CompanionState.Regrouping;
            ResetMovementWatch();
            _audio.PlayRegroupSound(Ped);
            Ped.Task.ClearAll();

            // Move quickly back toward formation position near player
            var regroupSpeed = _config.WarDogsMode ? 5.0f : 4.0f;
            var formationOffset = GetFormationOffset();
            Ped.Task.FollowToOffsetFromEntity(playerPed, formationOffset, regroupSpeed, -1, 1.2f, true);
        }

        // Stop command — halts the dog's current task then resumes formation following
        public void OrderStop(Ped playerPed)
        {
            if (!_config.ModEnabled || !IsActive) return;

            _attackTarget = null;
            Ped.Task.ClearAll();
            OrderFollow(playerPed);
        }

        public void Suspend()
        {
            // Unspawned and Suspended are never stored as the resume state, so a second Suspend
            // keeps the first one's. Resume only tells Staying apart from everything else.
            if (State != CompanionState.Unspawned && State != CompanionState.Suspended)
            {
                _resumeState = State;
            }

            _attackTarget = null;
            State = CompanionState.Suspended;

            if (!IsActive)
            {
                return;
            }

            // Keep-task is cleared before the immediate clear, so the ped stops holding its
            // previous task while suspended.
            Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, false);
            Ped.Task.ClearAllImmediately();
            _audio.SetCanineMood(Ped, AlertState.None);
        }

        /// <summary>
        /// Any recorded state other than Staying, including Attacking, resumes as following; the
        /// attack target was already dropped by Suspend.
        /// </summary>
        public void Resume(Ped player)
        {
            if (_resumeState == CompanionState.Staying)
            {
                OrderStay();
                return;
            }

            OrderFollow(player);
        }

        /// <summary>
        /// Restarts the stuck window from the current position and time, so a fresh order is not
        /// judged against where the dog stood under the previous one.
        /// </summary>
        private void ResetMovementWatch()
        {
            _lastCheckedPosition = Ped.Position;
            _lastStuckCheckTime = Game.GameTime;
            _lastFollowRefreshTime = Game.GameTime;
            _stuckCounter = 0;
        }

        /// <summary>
        /// Errors while deleting are logged and swallowed, so the references are always cleared and
        /// the state always ends as Dismissed.
        /// </summary>
        public void Dismiss()
        {
            if (Ped != null && Ped.Exists())
            {
                try
                {
                    Ped.Task.ClearAllImmediately();
                    Ped.IsPersistent = false;
                    Ped.Delete();
                }
                catch (Exception ex)
                {
                    CompatibilityChecks.LogError(String.Format("Error dismissing dog {0}.", SlotId), ex);
                }
            }
            Ped = null;
            _attackTarget = null;
            State = CompanionState.Dismissed;
        }

        public void Update(Ped playerPed)
        {
            if (!_config.ModEnabled) return;

            // The ped no longer exists, for example because the game removed it, so the slot falls
            // back to Unspawned rather than Dead.
            if (Ped != null && !Ped.Exists())
            {
                Ped = null;
                _attackTarget = null;
                State = CompanionState.Unspawned;
                return;
            }

            if (!IsActive)
            {
                // A dead ped is kept so it can still be read, and the state is marked Dead.
                if (Ped != null && !Ped.IsAlive)
                {
                    State = CompanionState.Dead;
                }
                return;
            }

            if (playerPed == null || !playerPed.Exists() || !playerPed.IsAlive)
            {
                return;
            }

            if (State == CompanionState.Attacking)
            {
                var t = _attackTarget;
                // Besides death and injury checks, a target that boards a vehicle is dropped
                // unless the attack was ordered with vehicle targets allowed.
                if (t == null || !t.Exists() || !t.IsAlive || t.Health <= 0 || t.IsInjured || (!_attackAllowsVehicles && t.IsInVehicle()) || Function.Call<bool>(Hash.IS_PED_FATALLY_INJURED, t.Handle))
                {
                    _attackTarget = null;
                    OnTargetLost(playerPed);
                    return;
                }

                // The bark timestamp is passed by reference so the audio manager can throttle
                // combat barks per dog.
                _audio.PlayCombatBark(Ped, ref _lastCombatBarkTime);

                var performingMelee = Function.Call<bool>(Hash.IS_PED_PERFORMING_MELEE_ACTION, Ped.Handle);
                float distToTarget = Ped.Position.DistanceTo(t.Position);

                if (performingMelee)
                {
                    _lastMeleeActivityTime = Game.GameTime;
                    _meleeHandoffIssued = true;
                }
                // Issue a close-range attack task when near a target on foot. It is only
                // re-issued after 2.5 s without any melee activity, so the engine's melee
                // AI is not interrupted mid-swing.
                else if (!Ped.IsRagdoll && !Ped.IsInAir && !t.IsInVehicle() && distToTarget <= DogCombatController.MeleeEngagementDistance)
                {
                    // Re-tasking needs both 2.5 s since the last hand-off and 2.5 s since melee
                    // was last seen. For example, with a hand-off at 10000 ms and melee seen at
                    // 11000 ms, the earliest re-issue is at 13500 ms.
                    bool needsHandoff = !_meleeHandoffIssued
                        || (Game.GameTime - _lastMeleeAttemptTime >= 2500 && Game.GameTime - _lastMeleeActivityTime >= 2500);
                    if (needsHandoff)
                    {
                        _meleeHandoffIssued = true;
                        _lastMeleeAttemptTime = Game.GameTime;
                        // If the close-range engagement is refused, the dog falls back to a normal
                        // dispatch, with 6 passed as the dog count.
                        if (!_combat.EngageCloseTarget(Ped, t)) _combat.DispatchDogToAttack(Ped, t, SlotId, 6);
                    }
                }
                // If the target has retreated beyond swing range, re-arm hand-off so the dog
                // re-engages with a fresh task once the target is back in range.
                else if (_meleeHandoffIssued && distToTarget > 5.0f && !Ped.IsRagdoll && !Ped.IsInAir)
                {
                    _meleeHandoffIssued = false;
                    _combat.DispatchDogToAttack(Ped, t, SlotId, 6);
                }

                // Runs after the melee logic on every attacking tick, but only acts every 6 s.
                CheckAndRecoverStuck(t.Position);
                return;
            }

            if (State == CompanionState.Regrouping)
            {
                // Resume normal following once close enough
                if (Ped.Position.DistanceTo(playerPed.Position) < 4.0f)
                {
                    OrderFollow(playerPed);
                    return;
                }
                CheckAndRecoverMovement(playerPed);
                return;
            }

            // Following: handle recovery
            if (State == CompanionState.Following)
            {
                float distToPlayer = Ped.Position.DistanceTo(playerPed.Position);

                // When the player is driving, dogs are only moved if really far behind (> 55 m)
                // and the vehicle is fast, and then placed behind/beside the vehicle.
                if (playerPed.IsInVehicle())
                {
                    var veh = playerPed.CurrentVehicle;
                    // Dogs are moved only when the vehicle exceeds 4 m/s and the dog is more than
                    // 55 m behind. Slower or closer cases are left alone.
                    if (veh != null && veh.Exists() && veh.Speed > 4.0f && distToPlayer > 55f)
                    {
                        // Place dog to the side-rear of the vehicle, not inside it
                        var rearOffset = veh.GetOffsetPosition(new Vector3(GetSlotSideOffset(), -6f, 0f));
                        Ped.Position = rearOffset;
                    }
                    // Follow is not re-tasked while the player is in a vehicle.
                }
                else if (distToPlayer > 45f && (Game.GameTime - _lastFollowRefreshTime >= 5000))
                {
                    // On foot, dogs that have fallen behind get a follow re-issue every 5 s
                    _lastFollowRefreshTime = Game.GameTime;
                    var followOffset = GetFormationOffset();
                    var followSpeed = _config.WarDogsMode ? 5.0f : 4.0f;
                    Ped.Task.FollowToOffsetFromEntity(playerPed, followOffset, followSpeed, -1, 1.5f, true);
                }

                // Still runs while the player drives. It can re-issue a follow task if the dog
                // stays more than 8 m away and does not move.
                CheckAndRecoverMovement(playerPed);
            }
        }

        private void OnTargetLost(Ped playerPed)
        {
            Ped.Task.ClearAll();
            OrderFollow(playerPed);
        }

        /// <summary>
        /// Checks at most every 6 s. A reading counts as stuck when the dog moved under 0.5 m, is
        /// over 5 m from the target, and is not in melee, ragdoll or mid-air. Two stuck readings in
        /// a row re-dispatch the attack. A dog idle from 0 to 12 s is re-dispatched at the 12 s
        /// check. Any non-stuck reading resets the counter.
        /// </summary>
        private void CheckAndRecoverStuck(Vector3 targetPos)
        {
            int now = Game.GameTime;
            // Check every 6 s
            if (now - _lastStuckCheckTime < 6000) return;

            _lastStuckCheckTime = now;
            float movedDist = Ped.Position.DistanceTo(_lastCheckedPosition);
            float distToTarget = Ped.Position.DistanceTo(targetPos);
            _lastCheckedPosition = Ped.Position;

            // Only trigger stuck recovery if the dog has NOT moved in 6s AND is still far from target
            if (distToTarget > 5f && movedDist < 0.5f && !Ped.IsInMeleeCombat && !Ped.IsRagdoll && !Ped.IsInAir)
            {
                _stuckCounter++;
                if (_stuckCounter >= 2) // two consecutive 6-second readings = 12 s stuck
                {
                    if (_attackTarget != null && _attackTarget.Exists() && _attackTarget.IsAlive)
                    {
                        _combat.DispatchDogToAttack(Ped, _attackTarget, SlotId, 6);
                    }
                    _stuckCounter = 0;
                }
            }
            else
            {
                _stuckCounter = 0;
            }
        }

        /// <summary>
        /// Uses the same 6 s cadence and 0.5 m movement test as the attack path. The distance limit
        /// is 8 m from the player instead of 5 m from a target.
        /// </summary>
        private void CheckAndRecoverMovement(Ped player)
        {
            int now = Game.GameTime;
            // Check every 6 s for Follow/Regroup
            if (now - _lastStuckCheckTime < 6000) return;

            _lastStuckCheckTime = now;
            float movedDist = Ped.Position.DistanceTo(_lastCheckedPosition);
            _lastCheckedPosition = Ped.Position;

            // Only intervene if genuinely far AND not moving AND not ragdolling or airborne.
            // The higher threshold (8 m) avoids re-tasking dogs that are waiting for the player.
            if (Ped.Position.DistanceTo(player.Position) > 8f && movedDist < 0.5f && !Ped.IsRagdoll && !Ped.IsInAir)
            {
                if (++_stuckCounter >= 2) // two consecutive stuck readings before re-issuing
                {
                    // Recovery uses speeds of 4 and 3 whatever WarDogsMode is set to. The follow
                    // refresh timer is also stamped, delaying the on-foot 5 s re-follow.
                    float runSpeed = (State == CompanionState.Regrouping) ? 4.0f : 3.0f;
                    Ped.Task.FollowToOffsetFromEntity(player, GetFormationOffset(), runSpeed, -1, 1.5f, true);
                    _lastFollowRefreshTime = Game.GameTime;
                    _stuckCounter = 0;
                }
            }
            else
            {
                _stuckCounter = 0;
            }
        }

        /// <summary>
        /// Returns an offset relative to the player, with X to the side and negative Y behind.
        /// Slots 1 and 2 sit slightly ahead at the sides, and 3 and 4 sit a full FollowDistance
        /// behind. Slots 5 to 8 fan wider at half or 0.9 of that distance, and any other slot is
        /// directly behind. For example, with FollowDistance 2 and Wide spread, slot 5 gives
        /// (-3.64, -1.0, 0).
        /// </summary>
        public Vector3 GetFormationOffset()
        {
            float dist = _config.FollowDistance;

            // Adjust horizontal spread based on FormationSpread setting
            float spread = 1.0f;
            // Only Tight and Wide change the side spread; any other setting keeps 1.0. Forward
            // distance is never scaled by spread.
            if (_config.FormationSpread == FormationSpread.Tight) spread = 0.7f;
            if (_config.FormationSpread == FormationSpread.Wide) spread = 1.4f;

            switch (SlotId)
            {
                case 1: return new Vector3(-1.8f * spread, 0.6f, 0f);
                case 2: return new Vector3(1.8f * spread, 0.6f, 0f);
                case 3: return new Vector3(-1.2f * spread, -dist, 0f);
                case 4: return new Vector3(1.2f * spread, -dist, 0f);
                case 5: return new Vector3(-2.6f * spread, -dist * 0.5f, 0f);
                case 6: return new Vector3(2.6f * spread, -dist * 0.5f, 0f);
                case 7: return new Vector3(-3.4f * spread, -dist * 0.9f, 0f);
                case 8: return new Vector3(3.4f * spread, -dist * 0.9f, 0f);
                default: return new Vector3(0f, -dist, 0f);
            }
        }

        private float GetSlotSideOffset()
        {
            // Odd slots = negative X, even slots = positive X, relative to the vehicle
            return (SlotId % 2 != 0) ? -2.5f : 2.5f;
        }
    }
}
