// Stand-in for ScriptHookVDotNet v3 (GTA): the world, the game clock, input and the player, kept in
// memory and driven by Host.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public enum InputMethod
    {
        MouseAndKeyboard,
        GamePad
    }

    public enum Control
    {
        Attack,
        Attack2,
        Enter,
        FrontendAccept,
        FrontendCancel,
        MeleeAttack1,
        MeleeAttack2,
        Phone,
        PhoneDown,
        PhoneLeft,
        PhoneRight,
        PhoneUp,
        SelectWeapon,
        VehicleCinCam,
        WeaponWheelUpDown
    }

    public sealed class Player
    {
        public Ped Character => World.PlayerPed;
    }

    public static class Game
    {
        internal static readonly HashSet<Keys> PressedKeys = new HashSet<Keys>();
        internal static readonly HashSet<Control> JustPressedControls = new HashSet<Control>();
        internal static readonly HashSet<Control> DisabledControls = new HashSet<Control>();

        public static Player Player { get; } = new Player();
        /// <summary>Milliseconds of game time, moved on by Host.RunFrame.</summary>
        public static int GameTime { get; internal set; }
        public static InputMethod LastInputMethod { get; internal set; }

        public static bool IsKeyPressed(Keys key) => PressedKeys.Contains(key);

        /// <summary>
        /// This check does not look at DisabledControls. In the game, IsControlJustPressed answers
        /// false for a control that has been disabled this frame.
        /// </summary>
        public static bool IsControlJustPressed(Control control) => JustPressedControls.Contains(control);

        public static void DisableControlThisFrame(Control control) => DisabledControls.Add(control);
    }

    public static class World
    {
        internal const int PlayerRelationshipGroup = 0x6F0783F5;
        private static readonly List<Entity> Entities = new List<Entity>();
        private static readonly Dictionary<int, TaskSequence> Sequences = new Dictionary<int, TaskSequence>();
        private static TaskSequence _openSequence;
        private static int _nextHandle;
        private static int _nextRelationshipGroup;

        internal static Ped PlayerPed { get; set; }

        /// <summary>Every ped and vehicle that exists, in order of creation.</summary>
        internal static IEnumerable<Entity> AllEntities => Entities.ToArray();

        internal static void Clear()
        {
            Entities.Clear();
            Sequences.Clear();
            _openSequence = null;
            _nextHandle = 0;
            _nextRelationshipGroup = 0x10000;
            PlayerPed = null;
        }

        internal static int NextHandle() => ++_nextHandle;

        internal static int NewRelationshipGroup() => ++_nextRelationshipGroup;

        internal static T Add<T>(T entity) where T : Entity
        {
            Entities.Add(entity);
            return entity;
        }

        internal static void Remove(Entity entity) => Entities.Remove(entity);

        internal static Entity EntityAt(int handle) => Entities.FirstOrDefault(e => e.Handle == handle);

        internal static Ped PedAt(int handle) => EntityAt(handle) as Ped;

        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            if (!model.IsPed) return null;
            return Add(new Ped(model, position, heading));
        }

        /// <summary>Callers get no order by handle: the newest peds come first.</summary>
        public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models)
        {
            // The models argument is ignored, so peds of every model are returned.
            // ScriptHookVDotNet keeps only peds of the given models when any are passed.
            return Entities.OfType<Ped>().Where(p => p.Position.DistanceTo(position) <= radius).Reverse().ToArray();
        }

        /// <summary>The stand-in world is flat ground at height 0.</summary>
        public static float GetGroundHeight(Vector3 position) => 0f;

        internal static int OpenSequence(TaskSequence sequence)
        {
            int handle = Sequences.Count + 1;
            Sequences[handle] = sequence;
            _openSequence = sequence;
            return handle;
        }

        internal static void CloseSequence(TaskSequence sequence)
        {
            if (_openSequence == sequence) _openSequence = null;
        }

        /// <summary>Ped handle 0 means the sequence that is being built.</summary>
        internal static void AssignTask(int pedHandle, string task, int targetHandle)
        {
            if (pedHandle == 0 && _openSequence != null) _openSequence.Tasks.Add(new KeyValuePair<string, int>(task, targetHandle));
            else PedAt(pedHandle)?.SetTask(task, EntityAt(targetHandle));
        }

        /// <summary>The ped's task reads as the sequence's steps, aimed at the last step's target.</summary>
        internal static void PerformSequence(int pedHandle, int sequenceHandle)
        {
            Ped ped = PedAt(pedHandle);
            TaskSequence sequence;
            if (ped == null || !Sequences.TryGetValue(sequenceHandle, out sequence) || sequence.Tasks.Count == 0) return;
            ped.SetTask(string.Join(">", sequence.Tasks.Select(t => t.Key)), EntityAt(sequence.Tasks[sequence.Tasks.Count - 1].Value));
        }
    }
}
