/*
 * Maps animal kinds and breed choices to GTA V ped model names through a fixed table of nine
 * profiles, and checks which of those models are installed peds. A breed is looked up through the
 * NativeAnimalKind member with the same name. Mixed is handled as a rotating list, and chop is the
 * default. ValidateRoster, used for saved compositions, builds on IsAvailable, which in turn
 * builds on Get.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace DogSquad
{
    public sealed class AnimalProfile
    {
        public NativeAnimalKind Kind { get; private set; }
        public string Name { get; private set; }
        public string Category { get; private set; }
        public string ModelName { get; private set; }

        public AnimalProfile(NativeAnimalKind kind, string name, string category, string modelName)
        {
            Kind = kind;
            Name = name;
            Category = category;
            ModelName = modelName;
        }
    }

    public static class NativeAnimalCatalog
    {
        /// <summary>
        /// The order here is the order All returns, and Get scans it linearly.
        /// </summary>
        private static readonly AnimalProfile[] Profiles = new[]
        {
            new AnimalProfile(NativeAnimalKind.Chop, "Chop", "Guard Dogs", "a_c_chop"),
            new AnimalProfile(NativeAnimalKind.Rottweiler, "Rottweiler", "Guard Dogs", "a_c_rottweiler"),
            new AnimalProfile(NativeAnimalKind.Shepherd, "Shepherd", "Guard Dogs", "a_c_shepherd"),
            new AnimalProfile(NativeAnimalKind.Husky, "Husky", "Companion Dogs", "a_c_husky"),
            new AnimalProfile(NativeAnimalKind.Retriever, "Retriever", "Companion Dogs", "a_c_retriever"),
            new AnimalProfile(NativeAnimalKind.Poodle, "Poodle", "Companion Dogs", "a_c_poodle"),
            new AnimalProfile(NativeAnimalKind.MountainLion, "Mountain Lion", "Wild Predators", "a_c_mtlion"),
            new AnimalProfile(NativeAnimalKind.Coyote, "Coyote", "Wild Predators", "a_c_coyote"),
            new AnimalProfile(NativeAnimalKind.Panther, "Panther", "Wild Predators", "a_c_panther")
        };

        /// <summary>
        /// Returns a copy of the array, so callers cannot reorder or replace entries. The profiles
        /// themselves have private setters.
        /// </summary>
        public static AnimalProfile[] All { get { return (AnimalProfile[])Profiles.Clone(); } }

        public static AnimalProfile Get(NativeAnimalKind kind)
        {
            foreach (AnimalProfile profile in Profiles)
            {
                if (profile.Kind == kind) return profile;
            }
            // Thrown for any kind that has no profile in the table, for example an undefined
            // numeric value.
            throw new ArgumentOutOfRangeException("kind");
        }

        public static string ModelName(NativeAnimalKind kind, DogConfiguration config)
        {
            return Get(kind).ModelName;
        }

        /// <summary>
        /// A non-Mixed breed is matched to a NativeAnimalKind by member name, and a breed with no
        /// matching kind yields "a_c_chop". For Mixed, the slot wraps modulo eight: slot 9 gives
        /// index 1, which is "a_c_husky".
        /// </summary>
        public static string ModelForBreed(CanineBreed breed, int slot)
        {
            if (breed == CanineBreed.Mixed)
            {
                string[] mixedModels = { "a_c_chop", "a_c_husky", "a_c_shepherd", "a_c_retriever", "a_c_rottweiler", "a_c_poodle", "a_c_husky", "a_c_shepherd" };
                return mixedModels[slot % mixedModels.Length];
            }

            NativeAnimalKind kind;
            if (!Enum.TryParse(breed.ToString(), out kind) || !Enum.IsDefined(typeof(NativeAnimalKind), kind))
                return "a_c_chop";
            return Get(kind).ModelName;
        }

        public static string BreedLabel(CanineBreed breed)
        {
            if (breed == CanineBreed.Mixed) return "Mixed Dogs";
            NativeAnimalKind kind;
            if (!Enum.TryParse(breed.ToString(), out kind) || !Enum.IsDefined(typeof(NativeAnimalKind), kind)) return "Chop";
            return Get(kind).Name;
        }

        /// <summary>
        /// Rottweiler is always skipped. Every other breed is kept only if its slot-0 model is
        /// valid, in the CD image and a ped, and these model checks run again on every call.
        /// </summary>
        public static CanineBreed[] AvailableBreeds()
        {
            List<CanineBreed> available = new List<CanineBreed>();
            foreach (CanineBreed breed in Enum.GetValues(typeof(CanineBreed)))
            {
                if (breed == CanineBreed.Rottweiler)
                    continue;
                Model model = new Model(ModelForBreed(breed, 0));
                if (model.IsValid && model.IsInCdImage && model.IsPed) available.Add(breed);
            }
            return available.ToArray();
        }

        /// <summary>
        /// Steps through AvailableBreeds with wraparound. With five breeds, index 0 and direction
        /// -1 give (0 + 5 - 1) % 5 = 4, the last breed. A selection not in the list jumps to the
        /// first or last breed, depending on the sign of direction.
        /// </summary>
        public static CanineBreed CycleBreed(CanineBreed selected, int direction)
        {
            CanineBreed[] breeds = AvailableBreeds();
            if (breeds.Length == 0) return CanineBreed.Chop;
            int index = Array.IndexOf(breeds, selected);
            if (index < 0) return direction > 0 ? breeds[0] : breeds[breeds.Length - 1];
            return breeds[(index + breeds.Length + direction) % breeds.Length];
        }

        public static bool NeedsExactModel(CanineBreed breed)
        {
            return breed == CanineBreed.MountainLion || breed == CanineBreed.Coyote || breed == CanineBreed.Panther;
        }

        /// <summary>
        /// To be available, the model must be valid, in the CD image and a ped. The reason text is
        /// filled in on both outcomes.
        /// </summary>
        public static bool IsAvailable(NativeAnimalKind kind, DogConfiguration config, out string reason)
        {
            AnimalProfile profile = Get(kind);
            string modelName = ModelName(kind, config);
            Model model = new Model(modelName);
            if (!model.IsValid || !model.IsInCdImage || !model.IsPed)
            {
                reason = profile.Name + ": model '" + modelName + "' is not an installed ped.";
                return false;
            }
            reason = profile.Name + " ready. Changes apply on the next deployment.";
            return true;
        }

        /// <summary>
        /// Returns true at once when the saved composition is off. Otherwise only the first count
        /// slots are checked, and the first failing slot stops the loop with its number added to
        /// the front of the reason.
        /// </summary>
        public static bool ValidateRoster(DogConfiguration config, int count, out string reason)
        {
            reason = "";
            if (!config.UseSavedComposition) return true;
            if (count < 1 || count > 8)
            {
                reason = "Choose between 1 and 8 companions.";
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (!IsAvailable(config.SavedComposition[i], config, out reason))
                {
                    reason = "Slot " + (i + 1) + ": " + reason;
                    return false;
                }
            }
            return true;
        }
    }
}
