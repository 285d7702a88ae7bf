/*
 * Prepares dogs for combat and sends them at targets. The constructor creates a squad relationship
 * group and links it with the player's group. ApplyCanineCombatAttributes then puts a dog in that
 * group and fixes its flee, event, combat, perception and health settings. DispatchDogToAttack
 * chooses one of two paths for each attack. A dog farther than MeleeEngagementDistance, or facing
 * a target in a vehicle, gets a sequence that first closes in. A dog already in range starts melee
 * directly through EngageCloseTarget. Failures are logged and reported as a false return instead
 * of being thrown.
 */
using System;
using GTA;
using GTA.Native;

namespace DogSquad
{
    public class DogCombatController
    {
        /// <summary>
        /// Distance at or below which a dog goes straight into melee instead of approaching first;
        /// both dispatch paths compare against it.
        /// </summary>
        public const float MeleeEngagementDistance = 1.8f;
        private readonly DogConfiguration _config;
        /// <summary>
        /// Stays 0 if group creation throws, and dogs are then assigned that value.
        /// </summary>
        private int _squadRelationshipGroup;

        public int SquadRelationshipGroup => _squadRelationshipGroup;

        public DogCombatController(DogConfiguration config)
        {
            _config = config;
            InitializeRelationshipGroup();
        }

        private void InitializeRelationshipGroup()
        {
            try
            {
                OutputArgument relGroup = new OutputArgument();
                Function.Call(Hash.ADD_RELATIONSHIP_GROUP, "DOG_SQUAD_GROUP", relGroup);
                _squadRelationshipGroup = relGroup.GetResult<int>();

                // The player's group is read at construction, so the player character must exist
                // when the controller is built.
                int playerGroup = Game.Player.Character.RelationshipGroup.Hash;

                // Configure relationship behaviors:
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, _squadRelationshipGroup, playerGroup);
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, playerGroup, _squadRelationshipGroup);
                // The same level is set in both directions between squad and player, and from the
                // squad to itself.
                Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, 0, _squadRelationshipGroup, _squadRelationshipGroup);

                CompatibilityChecks.LogInfo($"Squad relationship group initialized: {_squadRelationshipGroup}");
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Failed to initialize relationship groups.", ex);
            }
        }

        /// <summary>
        /// Locks down a ped dog instance with custom relationship groups, vision, and aggression values.
        /// </summary>
        public bool ApplyCanineCombatAttributes(Ped dogPed)
        {
            // Returns false for a missing ped or when any native throws. True means every setting
            // below was applied.
            if (dogPed == null || !dogPed.Exists()) return false;

            try
            {
                // 1. Assign to squad relationship group
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, dogPed.Handle, _squadRelationshipGroup);

                // 2. Flee, event blocking and ambient animation settings
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, dogPed.Handle, 0, false);
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, dogPed.Handle, true);
                Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_ANIMS, dogPed.Handle, false);
                Function.Call(Hash.SET_PED_CAN_PLAY_AMBIENT_BASE_ANIMS, dogPed.Handle, false);
                Function.Call(Hash.SET_PED_CAN_PLAY_GESTURE_ANIMS, dogPed.Handle, false);

                // 3. Configure Combat Attributes
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 0, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 1, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 2, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 5, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 13, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 17, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 21, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 31, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 42, false);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 46, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 50, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 58, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dogPed.Handle, 25, true);

                // 4. Set combat movement, range, ability and perception
                Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, dogPed.Handle, 2);
                Function.Call(Hash.SET_PED_COMBAT_RANGE, dogPed.Handle, 0);

                // Normal maps to 1 and every other level to 2. DispatchDogToAttack repeats
                // this mapping, so keep both in step.
                int aggression = 2;
                if (_config.CombatAggression == AggressionLevel.Normal)
                {
                    aggression = 1;
                }
                Function.Call(Hash.SET_PED_COMBAT_ABILITY, dogPed.Handle, aggression);

                // Seeing and hearing ranges are fixed at 150 whatever the configuration says.
                Function.Call(Hash.SET_PED_SEEING_RANGE, dogPed.Handle, 150f);
                Function.Call(Hash.SET_PED_HEARING_RANGE, dogPed.Handle, 150f);

                // 5. Invincibility Settings
                if (_config.DogProtection)
                {
                    // With protection on, the dog takes no damage and cannot ragdoll. Otherwise it
                    // can be hurt but starts with 500 maximum and current health plus 100 armour.
                    dogPed.IsInvincible = true;
                    dogPed.CanRagdoll = false;
                }
                else
                {
                    dogPed.IsInvincible = false;
                    dogPed.CanRagdoll = true;
                    dogPed.MaxHealth = 500;
                    dogPed.Health = 500;
                    dogPed.Armor = 100;
                }

                return true;
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Failed to apply canine combat attributes.", ex);
                return false;
            }
        }

        /// <summary>
        /// Dispatches the dog towards its target, performing specialized movement behavior if close.
        /// </summary>
        public bool DispatchDogToAttack(Ped dogPed, Ped targetPed, int slotId = 1, int totalDogs = 6)
        {
            // Both peds must exist and be alive; otherwise no task is submitted and false is
            // returned.
            if (dogPed == null || !dogPed.Exists() || !dogPed.IsAlive) return false;
            if (targetPed == null || !targetPed.Exists() || !targetPed.IsAlive) return false;

            try
            {
                Function.Call((Hash)0xB3B1CB349FF9C75D, dogPed.Handle, false, false);

                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, dogPed.Handle, true);
                // Re-applied on each dispatch, so a changed CombatAggression takes effect at the
                // next attack without re-running ApplyCanineCombatAttributes.
                Function.Call(Hash.SET_PED_COMBAT_ABILITY, dogPed.Handle, _config.CombatAggression == AggressionLevel.Normal ? 1 : 2);

                // Clear current task to prevent stuck locomotion (like walking in place without physically moving)
                dogPed.Task.ClearAllImmediately();

                Function.Call((Hash)0xB8BEC0CA6F0EDB0F, dogPed.Handle);

                // Update Target Entity lock with an attack directive
                float dist = dogPed.Position.DistanceTo(targetPed.Position);
                // A dog exactly 1.8 away counts as close. A target in a vehicle always takes the
                // approach path, even when close.
                bool closeEnough = dist <= MeleeEngagementDistance;

                if (!closeEnough || targetPed.IsInVehicle())
                {
                    // Tasks issued with ped handle 0 go into the open sequence. The finally closes
                    // it before TASK_PERFORM_SEQUENCE, even if a queued call throws, and the using
                    // block disposes it afterwards.
                    using (TaskSequence seq = new TaskSequence())
                    {
                        try
                        {
                            // First the dog moves to the target, then combat with that same target
                            // starts once the first task finishes.
                            Function.Call(Hash.TASK_GO_TO_ENTITY, 0, targetPed.Handle, -1, 1.0f, 3.0f, 0.0f, 1);
                            Function.Call(Hash.TASK_COMBAT_PED, 0, targetPed.Handle, 0, 16);
                        }
                        finally { seq.Close(); }
                        Function.Call(Hash.TASK_PERFORM_SEQUENCE, dogPed.Handle, seq.Handle);
                    }
                }
                else
                {
                    // EngageCloseTarget repeats the range and vehicle checks. If it declines or
                    // its native call fails, plain combat is assigned so the dog still gets a
                    // task.
                    if (!EngageCloseTarget(dogPed, targetPed))
                    {
                        Function.Call(Hash.TASK_COMBAT_PED, dogPed.Handle, targetPed.Handle, 0, 16);
                    }
                }

                // Keep-task is applied after the task is assigned, on whichever path ran.
                Function.Call(Hash.SET_PED_KEEP_TASK, dogPed.Handle, true);
                CompatibilityChecks.LogDebug($"Dog slot {slotId}: pursuit/combat submitted to NPC {targetPed.Handle}.");

                // True means a task was submitted, not that the attack reached the target.
                return true;

            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Error dispatching dog to attack.", ex);
            }

            return false;
        }
        /// <summary>
        /// Puts a dog that is close enough to an on-foot target straight into melee. Returns false
        /// without issuing anything when either ped is missing or dead, the target is in a vehicle,
        /// or the gap exceeds MeleeEngagementDistance.
        /// </summary>
        public bool EngageCloseTarget(Ped dog, Ped target)
        {
            if (dog == null || !dog.Exists() || !dog.IsAlive || target == null || !target.Exists() || !target.IsAlive || target.IsInVehicle() || dog.Position.DistanceTo(target.Position) > MeleeEngagementDistance) return false;
            try
            {
                Function.Call((Hash)0xB8BEC0CA6F0EDB0F, dog.Handle);
                Function.Call(Hash.TASK_PUT_PED_DIRECTLY_INTO_MELEE, dog.Handle, target.Handle, 0f, -1f, 0f, 0);
                Function.Call(Hash.SET_PED_KEEP_TASK, dog.Handle, true);
                return true;
            }
            catch (Exception ex) { CompatibilityChecks.LogError("Close canine melee submission failed.", ex); return false; }
        }
    }
}
