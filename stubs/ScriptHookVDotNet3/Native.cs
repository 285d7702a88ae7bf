// Stand-in for ScriptHookVDotNet v3 (GTA.Native): native calls are recorded in Host.Calls, and the few
// whose answers the script reads are answered from the stand-in world.
using System;
using System.Collections.Generic;
using System.Globalization;
using GTA.Math;

namespace GTA.Native
{
    /// <summary>
    /// Only the natives that the script names. The values need only differ from each other and from
    /// the raw hashes that the script casts.
    /// </summary>
    public enum Hash : ulong
    {
        ADD_RELATIONSHIP_GROUP = 1,
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT,
        DRAW_MARKER,
        DRAW_RECT,
        END_TEXT_COMMAND_DISPLAY_TEXT,
        GET_PED_TARGET_FROM_COMBAT_PED,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY,
        HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
        IS_PED_FACING_PED,
        IS_PED_FATALLY_INJURED,
        IS_PED_IN_COMBAT,
        IS_PED_PERFORMING_MELEE_ACTION,
        PLAY_PED_AMBIENT_SPEECH_NATIVE,
        PLAY_SOUND_FRONTEND,
        SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
        SET_PED_CAN_PLAY_AMBIENT_ANIMS,
        SET_PED_CAN_PLAY_AMBIENT_BASE_ANIMS,
        SET_PED_CAN_PLAY_GESTURE_ANIMS,
        SET_PED_COMBAT_ABILITY,
        SET_PED_COMBAT_ATTRIBUTES,
        SET_PED_COMBAT_MOVEMENT,
        SET_PED_COMBAT_RANGE,
        SET_PED_FLEE_ATTRIBUTES,
        SET_PED_HEARING_RANGE,
        SET_PED_KEEP_TASK,
        SET_PED_RELATIONSHIP_GROUP_HASH,
        SET_PED_SEEING_RANGE,
        SET_RELATIONSHIP_BETWEEN_GROUPS,
        SET_TEXT_COLOUR,
        SET_TEXT_DROPSHADOW,
        SET_TEXT_EDGE,
        SET_TEXT_FONT,
        SET_TEXT_RIGHT_JUSTIFY,
        SET_TEXT_SCALE,
        SET_TEXT_WRAP,
        TASK_COMBAT_PED,
        TASK_GO_TO_ENTITY,
        TASK_PERFORM_SEQUENCE,
        TASK_PUT_PED_DIRECTLY_INTO_MELEE
    }

    public class InputArgument
    {
        public object Value { get; protected set; }

        public InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);

        internal int AsInt => Convert.ToInt32(Value, CultureInfo.InvariantCulture);
        internal float AsFloat => Convert.ToSingle(Value, CultureInfo.InvariantCulture);
    }

    public class OutputArgument : InputArgument
    {
        public OutputArgument() : base(null) { }

        internal void SetResult(object value)
        {
            Value = value;
        }

        public T GetResult<T>()
        {
            return (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One recorded native call: its hash and its argument values.</summary>
    public sealed class NativeCall
    {
        public Hash Hash { get; private set; }
        public object[] Args { get; private set; }

        internal NativeCall(Hash hash, object[] args)
        {
            Hash = hash;
            Args = args;
        }
    }

    public static class Function
    {
        private static string _pendingText;
        private static bool _pendingRightJustify;
        private static int[] _pendingColour = new int[4];

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Invoke(hash, arguments);
            return result == null ? default(T) : (T)Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);
        }

        private static object Invoke(Hash hash, InputArgument[] args)
        {
            args = args ?? new InputArgument[0];
            object[] values = new object[args.Length];
            for (int i = 0; i < args.Length; i++) values[i] = args[i]?.Value;
            Host.Calls.Add(new NativeCall(hash, values));

            switch (hash)
            {
                case Hash.ADD_RELATIONSHIP_GROUP:
                    ((OutputArgument)args[1]).SetResult(World.NewRelationshipGroup());
                    return null;
                case Hash.IS_PED_FATALLY_INJURED:
                    return World.PedAt(args[0].AsInt)?.IsDead ?? false;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY:
                    Entity victim = Entity.FromHandle(args[0].AsInt);
                    return victim != null && victim.DamagedBy.Contains(args[1].AsInt);
                case Hash.IS_PED_IN_COMBAT:
                    Ped fighter = World.PedAt(args[0].AsInt);
                    return fighter != null && fighter.CombatTarget != null && fighter.CombatTarget.Handle == args[1].AsInt;
                case Hash.GET_PED_TARGET_FROM_COMBAT_PED:
                    return World.PedAt(args[0].AsInt)?.CombatTarget?.Handle ?? 0;
                case Hash.SET_TEXT_COLOUR:
                    for (int i = 0; i < 4; i++) _pendingColour[i] = args[i].AsInt;
                    return null;
                case Hash.SET_TEXT_RIGHT_JUSTIFY:
                    _pendingRightJustify = (bool)args[0].Value;
                    return null;
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                    _pendingText = "";
                    return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                    _pendingText += (string)args[0].Value;
                    return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    Host.Texts.Add(new DrawnText(_pendingText, args[0].AsFloat, args[1].AsFloat, _pendingRightJustify, (int[])_pendingColour.Clone()));
                    _pendingText = null;
                    _pendingRightJustify = false;
                    return null;
                case Hash.DRAW_MARKER:
                    // Only the position is kept, and a later marker replaces the earlier one; the
                    // game draws each marker called in a frame.
                    Host.Marker = new Vector3(args[1].AsFloat, args[2].AsFloat, args[3].AsFloat);
                    return null;
                case Hash.TASK_GO_TO_ENTITY:
                    World.AssignTask(args[0].AsInt, "GoToEntity", args[1].AsInt);
                    return null;
                case Hash.TASK_COMBAT_PED:
                    World.AssignTask(args[0].AsInt, "Combat", args[1].AsInt);
                    return null;
                case Hash.TASK_PUT_PED_DIRECTLY_INTO_MELEE:
                    World.AssignTask(args[0].AsInt, "Melee", args[1].AsInt);
                    return null;
                case Hash.TASK_PERFORM_SEQUENCE:
                    World.PerformSequence(args[0].AsInt, args[1].AsInt);
                    return null;
                // Natives without a case here are only recorded. Call<T> then gives default(T),
                // for example false for HAS_ENTITY_CLEAR_LOS_TO_ENTITY, IS_PED_FACING_PED and
                // IS_PED_PERFORMING_MELEE_ACTION, whatever the world holds.
                default:
                    return null;
            }
        }
    }
}
