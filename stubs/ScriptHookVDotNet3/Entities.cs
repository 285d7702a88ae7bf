// Stand-in for ScriptHookVDotNet v3 (GTA): the peds, vehicles, blips and models of an in-memory world,
// holding only the members that the script calls plus the state that a reader needs. Nothing moves by
// itself: tasks are recorded, not played.
using System;
using System.Collections.Generic;
using GTA.Math;

namespace GTA
{
    public enum BlipSprite
    {
        Standard = 1
    }

    public enum BlipColor
    {
        White = 0,
        Red = 1
    }

    public enum Bone
    {
        SKEL_Head = 31086
    }

    public struct RelationshipGroup
    {
        public int Hash { get; private set; }

        public RelationshipGroup(int hash)
        {
            Hash = hash;
        }
    }

    /// <summary>A model name that the stand-in game knows when it is in Host.InstalledModels.</summary>
    public struct Model
    {
        public string Name { get; private set; }

        public Model(string name)
        {
            Name = name;
        }

        public bool IsValid => Name != null && Host.InstalledModels.Contains(Name);
        public bool IsInCdImage => IsValid;
        /// <summary>
        /// Any installed model counts as a ped in this stub, whereas the game's check is true only
        /// for ped models.
        /// </summary>
        public bool IsPed => IsValid;

        /// <summary>
        /// This answers at once with IsValid and neither loads the model nor waits.
        /// ScriptHookVDotNet waits up to the timeout for the model to load.
        /// </summary>
        public bool Request(int timeout)
        {
            return IsValid;
        }

        public void MarkAsNoLongerNeeded() { }

        public override string ToString() => Name;
    }

    public sealed class Blip
    {
        private readonly Entity _entity;
        private bool _deleted;

        internal Blip(Entity entity)
        {
            _entity = entity;
        }

        public BlipSprite Sprite { get; set; }
        public BlipColor Color { get; set; }
        public float Scale { get; set; }
        public string Name { get; set; }

        public bool Exists() => !_deleted;

        public void Delete()
        {
            _deleted = true;
            if (_entity.AttachedBlip == this) _entity.AttachedBlip = null;
        }
    }

    public abstract class Entity
    {
        private bool _deleted;
        private Vector3 _position;

        internal Entity(Model model, Vector3 position, float heading)
        {
            Handle = World.NextHandle();
            Model = model;
            _position = position;
            Heading = heading;
            MaxHealth = 100;
            Health = 100;
        }

        public int Handle { get; private set; }
        public Model Model { get; private set; }
        public float Heading { get; set; }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsDead => Health <= 0;
        public bool IsAlive => !IsDead;
        public Blip AttachedBlip { get; internal set; }
        /// <summary>Handles of the entities that have damaged this one.</summary>
        internal HashSet<int> DamagedBy { get; } = new HashSet<int>();

        public virtual Vector3 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public static Entity FromHandle(int handle) => World.EntityAt(handle);

        public bool Exists() => !_deleted;

        public void Delete()
        {
            if (_deleted) return;
            _deleted = true;
            AttachedBlip?.Delete();
            World.Remove(this);
        }

        public Blip AddBlip()
        {
            AttachedBlip?.Delete();
            AttachedBlip = new Blip(this);
            return AttachedBlip;
        }

        /// <summary>X is to the right and Y ahead, turned by the heading (degrees, anticlockwise from north).</summary>
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            double radians = Heading * System.Math.PI / 180.0;
            float cos = (float)System.Math.Cos(radians), sin = (float)System.Math.Sin(radians);
            return Position + new Vector3(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos, offset.Z);
        }
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(Ped driver) : base(new Model("stand_in_car"), driver.Position, driver.Heading)
        {
            Driver = driver;
        }

        public Ped Driver { get; private set; }
        public float Speed { get; set; }

        /// <summary>The vehicle is wherever its driver is.</summary>
        public override Vector3 Position
        {
            get { return Driver.Position; }
            set { Driver.Position = value; }
        }
    }

    public sealed class PedBone
    {
        private readonly Ped _ped;

        internal PedBone(Ped ped)
        {
            _ped = ped;
        }

        public Vector3 Position => _ped.Position + new Vector3(0f, 0f, 0.7f);
    }

    public sealed class PedBoneCollection
    {
        private readonly Ped _ped;

        internal PedBoneCollection(Ped ped)
        {
            _ped = ped;
        }

        /// <summary>
        /// The bone argument is ignored: every bone gives one point 0.7 above the ped. The game
        /// gives each bone's own position.
        /// </summary>
        public PedBone this[Bone bone] => new PedBone(_ped);
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            Task = new TaskInvoker(this);
            Bones = new PedBoneCollection(this);
            CanRagdoll = true;
        }

        public int Armor { get; set; }
        public bool CanRagdoll { get; set; }
        public TaskInvoker Task { get; private set; }
        public PedBoneCollection Bones { get; private set; }
        /// <summary>
        /// Peds other than the player always report group 0, because
        /// SET_PED_RELATIONSHIP_GROUP_HASH is only recorded here. In the game, the group that was
        /// set is read back.
        /// </summary>
        public RelationshipGroup RelationshipGroup => new RelationshipGroup(IsPlayer ? World.PlayerRelationshipGroup : 0);
        public bool IsInjured => IsDead;
        public bool IsPlayer => World.PlayerPed == this;
        public Vehicle CurrentVehicle { get; internal set; }
        public bool IsRagdoll => false;
        public bool IsInAir => false;
        public bool IsInMeleeCombat => false;
        public bool IsShooting => false;
        public Ped MeleeTarget => null;

        /// <summary>The current task, such as Follow, StandStill, Flee or Combat; null when idle.</summary>
        public string TaskName { get; internal set; }
        /// <summary>The entity that the current task is aimed at.</summary>
        public Entity TaskTarget { get; internal set; }
        /// <summary>The ped that this ped fights, set when it hurts the player.</summary>
        public Ped CombatTarget { get; internal set; }

        public bool IsInVehicle() => CurrentVehicle != null && CurrentVehicle.Exists();

        public bool IsInCombatAgainst(Ped target) => target != null && CombatTarget == target;

        internal void SetTask(string name, Entity target)
        {
            TaskName = name;
            TaskTarget = target;
        }
    }

    public sealed class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped)
        {
            _ped = ped;
        }

        public void ClearAll() => _ped.SetTask(null, null);

        public void ClearAllImmediately() => _ped.SetTask(null, null);

        /// <summary>
        /// The offset, speed, timeout and distance are ignored and the ped does not move; only the
        /// task name and target are stored.
        /// </summary>
        public void FollowToOffsetFromEntity(Entity target, Vector3 offset, float movementSpeed, int timeout = -1, float distanceToFollow = 10f, bool persistFollowing = true)
        {
            _ped.SetTask("Follow", target);
        }

        public void StandStill(int duration) => _ped.SetTask("StandStill", null);

        public void FleeFrom(Ped ped, int duration = -1) => _ped.SetTask("Flee", ped);
    }

    /// <summary>While a sequence is open, task natives given ped handle 0 are added to it.</summary>
    public sealed class TaskSequence : IDisposable
    {
        internal readonly List<KeyValuePair<string, int>> Tasks = new List<KeyValuePair<string, int>>();

        public TaskSequence()
        {
            Handle = World.OpenSequence(this);
        }

        public int Handle { get; private set; }

        public void Close()
        {
            World.CloseSequence(this);
        }

        public void Dispose()
        {
            Close();
        }
    }
}
