/*
 * Declares the named values the squad code shares: breeds, native animal kinds, squad and per-dog
 * states, attack sources, formation spread, aggression levels and menu screens, plus an int
 * constant for canine mood.
 */
namespace DogSquad
{
    /// <summary>
    /// Includes Mixed, which NativeAnimalKind lacks, and places Shepherd later, so a numeric cast
    /// between the two maps Husky onto Shepherd.
    /// </summary>
    public enum CanineBreed
    {
        Chop,
        Rottweiler,
        Husky,
        Retriever,
        Shepherd,
        Poodle,
        Mixed,
        MountainLion,
        Coyote,
        Panther
    }

    public enum NativeAnimalKind
    {
        Chop,
        Rottweiler,
        Shepherd,
        Husky,
        Retriever,
        Poodle,
        MountainLion,
        Coyote,
        Panther
    }

    /// <summary>
    /// Canine mood values for DogAudioManager.SetCanineMood, which takes a plain int.
    /// </summary>
    public static class AlertState
    {
        /// <summary>
        /// Zero is the only mood value defined here.
        /// </summary>
        public const int None = 0;
    }

    public enum AggressionLevel
    {
        Normal,
        High,
        Maximum
    }

    public enum SquadState
    {
        Disabled,
        NotSpawned,
        Following,
        Staying,
        Regrouping,
        Attacking,
        PartiallyUnavailable,
        Dismissed
    }

    public enum CompanionState
    {
        Suspended,
        Unspawned,
        Following,
        Staying,
        Regrouping,
        MovingToTarget,
        Attacking,
        Returning,
        Recovering,
        Dead,
        Dismissed
    }

    public enum AttackSource
    {
        Manual,
        AutoDefense
    }

    public enum FormationSpread
    {
        Tight,
        Normal,
        Wide
    }

    public enum MenuScreen
    {
        MainMenu,
        IndividualDogSelect,
        IndividualDogAction,
        SettingsMenu,
        SquadLoadouts,
        IndividualDogType
    }
}
