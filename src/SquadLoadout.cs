/*
 * Snapshots the squad composition (count, roster flag, breed and eight animal slots) from
 * DogConfiguration, and stores up to ten snapshots in a separate ini-style file,
 * DogSquad.loadouts.ini. SquadLoadout validates and copies its inputs, so every built loadout
 * holds a legal composition. Capture and Apply move a loadout to and from the configuration.
 * SquadLoadoutStore parses one [LoadoutN] section per read, and each save or delete rewrites the
 * whole file from every readable slot through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DogSquad
{
    /// <summary>
    /// Immutable once built: the animals array is cloned on the way in and again on the way out.
    /// </summary>
    public sealed class SquadLoadout
    {
        private readonly NativeAnimalKind[] _animals;

        public int Count { get; private set; }
        public bool UseRoster { get; private set; }
        public CanineBreed Breed { get; private set; }
        public NativeAnimalKind[] Animals { get { return (NativeAnimalKind[])_animals.Clone(); } }

        public SquadLoadout(int count, bool useRoster, CanineBreed breed, NativeAnimalKind[] animals)
        {
            // Exactly eight animal entries are required even when count is lower, matching
            // DogConfiguration.SavedComposition.
            if (count < 1 || count > 8 || !Enum.IsDefined(typeof(CanineBreed), breed) || animals == null || animals.Length != 8)
                throw new ArgumentException("Invalid squad composition.");
            for (int i = 0; i < animals.Length; i++)
            {
                if (!Enum.IsDefined(typeof(NativeAnimalKind), animals[i])) throw new ArgumentException("Unknown animal profile.");
            }
            Count = count; UseRoster = useRoster; Breed = breed; _animals = (NativeAnimalKind[])animals.Clone();
        }

        public static SquadLoadout Capture(DogConfiguration config)
        {
            return new SquadLoadout(config.SpawnCount, config.UseSavedComposition, config.Breed, config.SavedComposition);
        }

        public void Apply(DogConfiguration config)
        {
            config.SpawnCount = Count;
            config.Breed = Breed;
            config.UseSavedComposition = UseRoster;
            // Copies into the existing config array instead of replacing it, and that array is
            // eight long.
            Array.Copy(_animals, config.SavedComposition, 8);
        }

        public string Summary
        {
            get
            {
                // Without the roster, only the count and breed label are shown. With it, only the
                // first Count slot names are listed.
                if (!UseRoster) return Count + " companions / " + NativeAnimalCatalog.BreedLabel(Breed);
                List<string> names = new List<string>();
                for (int i = 0; i < Count; i++) names.Add(NativeAnimalCatalog.Get(_animals[i]).Name);
                return Count + " companions: " + string.Join(", ", names.ToArray());
            }
        }
    }

    public sealed class SquadLoadoutStore
    {
        public const int SlotCapacity = 10;
        private readonly string _path;

        public SquadLoadoutStore()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "DogSquad.loadouts.ini")) { }
        public SquadLoadoutStore(string path) { _path = path; }

        /// <summary>
        /// Returns false with a user-facing message for an out-of-range slot, a missing file or an
        /// empty section. Any parse problem, missing key or duplicate key in the section ends up in
        /// the catch and is logged.
        /// </summary>
        public bool TryRead(int slot, out SquadLoadout loadout, out string message)
        {
            loadout = null;
            if (slot < 1 || slot > SlotCapacity) { message = "Choose loadout 1 to " + SlotCapacity + "."; return false; }
            try
            {
                if (!File.Exists(_path)) { message = "Loadout " + slot + " is empty. Save a squad first."; return false; }
                // The current section name is tracked while the file is scanned. Only key=value
                // lines under the requested [LoadoutN] header are kept, and keys match
                // case-insensitively.
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); string section = "";
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim(); if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int equals = line.IndexOf('='); if (equals <= 0 || !section.Equals("Loadout" + slot, StringComparison.OrdinalIgnoreCase)) continue;
                    // Dictionary.Add throws on a repeated key, and the catch turns that into a
                    // read failure.
                    values.Add(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
                }
                if (values.Count == 0) { message = "Loadout " + slot + " is empty. Save a squad first."; return false; }
                // Indexing a key that is absent throws KeyNotFoundException, which is also caught
                // below. Version must be exactly "1".
                int count; bool useRoster; CanineBreed breed; if (values["Version"] != "1" || !int.TryParse(values["Count"], out count) || !bool.TryParse(values["UseRoster"], out useRoster) || !Enum.TryParse(values["Breed"], out breed)) throw new FormatException("Invalid loadout header.");
                NativeAnimalKind[] animals = new NativeAnimalKind[8];
                // Enum.TryParse accepts numeric text for undefined values. The SquadLoadout
                // constructor then rejects those with an ArgumentException.
                for (int i = 0; i < 8; i++) if (!Enum.TryParse(values["Slot" + (i + 1)], out animals[i])) throw new FormatException("Invalid animal profile.");
                loadout = new SquadLoadout(count, useRoster, breed, animals); message = loadout.Summary; return true;
            }
            catch (Exception ex) { message = "Loadout " + slot + " could not be read. See DogSquad.log."; CompatibilityChecks.LogError(message, ex); return false; }
        }

        public bool Save(int slot, SquadLoadout loadout, out string message)
        {
            if (slot < 1 || slot > SlotCapacity || loadout == null) { message = "Invalid loadout selection."; return false; }
            return WriteSlot(slot, loadout, out message);
        }

        public bool Delete(int slot, out string message)
        {
            if (slot < 1 || slot > SlotCapacity) { message = "Choose loadout 1 to " + SlotCapacity + "."; return false; }
            return WriteSlot(slot, null, out message);
        }

        /// <summary>
        /// A null replacement means delete. Every other slot is re-read first. An empty slot is
        /// fine, but any other read failure aborts before the file is written, so one unreadable
        /// slot blocks all saves and deletes.
        /// </summary>
        private bool WriteSlot(int slot, SquadLoadout replacement, out string message)
        {
            string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                if (replacement == null && !File.Exists(_path))
                {
                    Path.GetFullPath(_path);
                    message = "Loadout " + slot + " is already empty.";
                    return true;
                }
                SquadLoadout[] existing = new SquadLoadout[SlotCapacity];
                for (int i = 0; i < SlotCapacity; i++)
                {
                    string ignored;
                    // The " is empty." text is what separates an empty slot from a read error.
                    // Changing TryRead's empty-slot messages would break this check.
                    if (i + 1 != slot && !TryRead(i + 1, out existing[i], out ignored) &&
                        !ignored.Contains(" is empty.")) throw new IOException("Another saved loadout could not be preserved.");
                }
                existing[slot - 1] = replacement;
                StringBuilder text = new StringBuilder("; DogSquad squad compositions. Combat settings are never stored here.\r\n");
                for (int i = 0; i < SlotCapacity; i++)
                {
                    SquadLoadout stored = existing[i]; if (stored == null) continue;
                    text.AppendLine("[Loadout" + (i + 1) + "]"); text.AppendLine("Version=1"); text.AppendLine("Count="+stored.Count);
                    text.AppendLine("UseRoster="+stored.UseRoster); text.AppendLine("Breed="+stored.Breed);
                    NativeAnimalKind[] animals = stored.Animals;
                    for (int slotIndex = 0; slotIndex < 8; slotIndex++) text.AppendLine("Slot" + (slotIndex + 1) + "=" + animals[slotIndex]);
                    text.AppendLine();
                }
                // The new text goes to a uniquely named temporary file first. File.Replace or
                // File.Move then swaps it in, so the old file is never truncated before the new
                // one is complete.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))); File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
                message = replacement == null ? "Deleted loadout " + slot + ". Slot is ready to reuse." : "Saved loadout " + slot + ". " + replacement.Summary;
                return true;
            }
            catch (Exception ex) { message = "Could not " + (replacement == null ? "delete" : "save") + " loadout. Existing saves retained; see DogSquad.log."; CompatibilityChecks.LogError(message, ex); return false; }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception cleanup) { CompatibilityChecks.LogError("Could not remove temporary loadout file.", cleanup); } }
        }
    }
}
