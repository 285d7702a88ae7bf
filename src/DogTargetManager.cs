/*
 * Picks and tracks the ped the squad will attack, and marks it on screen. OnTick runs each frame.
 * A lock set through SetTarget wins while it stays eligible. Otherwise the nearest eligible
 * on-foot ped within TargetDetectionRadius of the player is chosen, with a rescan at most every
 * 160 ms. ClearTarget drops the lock, the selection and the red blip together, and makes the next
 * tick rescan at once. TryGetSelectedTarget re-checks the selection before a caller uses it and
 * clears everything when the check fails.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace DogSquad
{
    public class DogTargetManager
    {
        private readonly DogConfiguration _config;
        private Ped _selectedTarget;
        /// <summary>
        /// Lock set by SetTarget. While non-null, it overrides scanning and skips the distance
        /// limit.
        /// </summary>
        private Ped _combatTarget;
        /// <summary>
        /// Whether the lock stays valid while its ped is in a vehicle; scanned candidates never
        /// count in vehicles.
        /// </summary>
        private bool _allowVehicleCombatTarget;
        private Blip _targetBlip;
        private int _lastScanTime;

        public DogTargetManager(DogConfiguration config)
        {
            _config = config;
            // Starting 160 below zero makes the first OnTick scan immediately.
            _lastScanTime = -160;
        }

        public Ped GetEffectiveTarget() => _selectedTarget;

        /// <summary>
        /// A ped fails when it is dead, injured or fatally injured, is the player or a squad
        /// member, or sits in a vehicle without allowVehicleOccupants. Every ped also fails while
        /// the player ped is missing or dead.
        /// </summary>
        public bool IsEligible(Ped target, Func<Ped, bool> isSquadMember, bool allowVehicleOccupants = false)
        {
            Ped player = Game.Player.Character;

            if (target == null || !target.Exists() || !target.IsAlive || target.Health <= 0 || target.IsDead || target.IsInjured) return false;
            if (target.IsPlayer || player == null || !player.Exists() || !player.IsAlive || target.Handle == player.Handle) return false;
            if (isSquadMember != null && isSquadMember(target)) return false;
            if (!allowVehicleOccupants && target.IsInVehicle()) return false;
            if (Function.Call<bool>(Hash.IS_PED_FATALLY_INJURED, target.Handle)) return false;

            return true;
        }

        public bool TryGetSelectedTarget(Func<Ped, bool> isSquadMember, out Ped target, out string reason)
        {
            target = _selectedTarget;
            // Vehicle occupants count only while a lock exists and allows them. Without a lock,
            // the target must also be within TargetDetectionRadius of the player. A null target
            // never reaches Position because IsEligible fails first.
            if (!_config.ModEnabled || !IsEligible(target, isSquadMember, _allowVehicleCombatTarget && _combatTarget != null) ||
                (_combatTarget == null && target.Position.DistanceTo(Game.Player.Character.Position) > _config.TargetDetectionRadius))
            {
                target = null;
                // Failure clears the lock and the blip as well as the returned value.
                ClearTarget();
                reason = "No valid NPC selected nearby.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        public void SetTarget(Ped target, bool allowVehicleOccupants = false)
        {
            // Any previous blip is deleted before a new one is made. The lock is stored even for a
            // null or vanished ped, and then no blip is added.
            ClearTarget();
            _combatTarget = target;
            _allowVehicleCombatTarget = allowVehicleOccupants;
            _selectedTarget = target;

            if (target == null || !target.Exists()) return;

            try
            {
                _targetBlip = target.AddBlip();
                if (_targetBlip != null)
                {
                    _targetBlip.Sprite = (BlipSprite)390;
                    _targetBlip.Color = BlipColor.Red;
                    _targetBlip.Scale = 0.85f;
                    _targetBlip.Name = "Dog Squad Target";
                }
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Failed to attach target blip.", ex);
            }
        }

        public void ClearTarget()
        {
            if (_targetBlip != null)
            {
                try { if (_targetBlip.Exists()) _targetBlip.Delete(); }
                catch (Exception ex) { CompatibilityChecks.LogError("Failed to remove target blip.", ex); }
            }

            _targetBlip = null;
            _combatTarget = null;
            _allowVehicleCombatTarget = false;
            _selectedTarget = null;
            // Backdates the scan clock so the next OnTick scans at once instead of waiting out the
            // interval.
            _lastScanTime = Game.GameTime - 160;
        }

        public void OnTick(Ped player, Func<Ped, bool> isSquadMember)
        {
            if (!_config.ModEnabled || player == null || !player.Exists() || !player.IsAlive)
            {
                ClearTarget();
                return;
            }

            if (_combatTarget != null)
            {
                if (IsEligible(_combatTarget, isSquadMember, _allowVehicleCombatTarget))
                {
                    _selectedTarget = _combatTarget;
                }
                else
                {
                    // Clearing nulls the lock, so the scan block below runs on this same tick.
                    ClearTarget();
                }
            }

            if (_combatTarget == null)
            {
                // Between scans, the automatic choice is dropped as soon as it becomes ineligible
                // or leaves the radius.
                if (!IsEligible(_selectedTarget, isSquadMember, false) || _selectedTarget.Position.DistanceTo(player.Position) > _config.TargetDetectionRadius)
                {
                    _selectedTarget = null;
                }

                if (Game.GameTime - _lastScanTime >= 160)
                {
                    _lastScanTime = Game.GameTime;
                    Ped bestTarget = null;
                    // Starting at the radius means only peds no farther than the radius can win.
                    // Equal distances go to the lower handle, so ties resolve the same way on each
                    // scan.
                    float bestDistance = _config.TargetDetectionRadius;

                    foreach (Ped ped in World.GetNearbyPeds(player.Position, bestDistance) ?? new Ped[0])
                    {
                        if (!IsEligible(ped, isSquadMember)) continue;
                        float dist = ped.Position.DistanceTo(player.Position);
                        if (dist < bestDistance || (dist == bestDistance && (bestTarget == null || ped.Handle < bestTarget.Handle)))
                        {
                            bestTarget = ped;
                            bestDistance = dist;
                        }
                    }

                    // Null when nothing qualifies, which also hides the marker.
                    _selectedTarget = bestTarget;
                }
            }

            if (_config.ShowTargetMarker && _selectedTarget != null)
            {
                DrawTargetArrowMarker(_selectedTarget);
            }
        }

        private static void DrawTargetArrowMarker(Ped target)
        {
            Vector3 markerPos;
            // The marker sits 0.45 above the head bone, or 1.8 above the ped's position when no
            // head bone is returned.
            if (target.Bones[Bone.SKEL_Head] != null)
            {
                markerPos = target.Bones[Bone.SKEL_Head].Position + new Vector3(0f, 0f, 0.45f);
            }
            else
            {
                markerPos = target.Position + new Vector3(0f, 0f, 1.8f);
            }

            // Draws a small translucent red marker. It lasts one frame, so OnTick redraws it on
            // every tick.
            Function.Call(Hash.DRAW_MARKER, 0, markerPos.X, markerPos.Y, markerPos.Z,
                0f, 0f, 0f, 0f, 0f, 0f, 0.28f, 0.28f, 0.28f, 255, 25, 25, 220, false, true, 2, false, null, null, false);
        }
    }
}
