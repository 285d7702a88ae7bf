/*
 * Holds the user's settings, starting from hard-coded defaults in the constructor and then
 * overlaying values from DogSquad.ini in the scripts folder. Load reads each key with its default
 * as the fallback, clamps or validates numbers and enum names, repairs conflicting key bindings
 * and pushes the debug flag into CompatibilityChecks. When the file is missing, Load calls Save to
 * write the defaults out. Save writes every property back through the same ScriptSettings
 * instance. Other classes read and change the public properties at runtime and call Save to
 * persist them.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GTA;

namespace DogSquad
{
    public class DogConfiguration
    {
        /// <summary>
        /// Fixed in the constructor as scripts\DogSquad.ini under the application base directory.
        /// </summary>
        private readonly string _iniPath;
        /// <summary>
        /// Null until Load finds the file or Save creates it. Later saves reuse it, so values are
        /// written into the same loaded instance.
        /// </summary>
        private ScriptSettings _settings;

        // Keys & General
        public Keys MenuKey { get; set; }
        public Keys QuickAttackKey { get; set; }
        public Keys QuickRecallKey { get; set; }
        public Keys ModToggleKey { get; set; }

        public bool ModEnabled { get; set; }

        // Squad Composition
        public int SpawnCount { get; set; }

        public CanineBreed Breed { get; set; }
        public bool UseSavedComposition { get; set; }
        /// <summary>
        /// Always eight slots. Load and Save walk the whole array, and SquadLoadout.Apply copies
        /// exactly eight entries into it.
        /// </summary>
        public NativeAnimalKind[] SavedComposition { get; private set; }

        public bool SoundEffects { get; set; }
        public float BarkIntervalSeconds { get; set; }

        // Combat
        public AggressionLevel CombatAggression { get; set; }

        public float FollowDistance { get; set; }
        public FormationSpread FormationSpread { get; set; }
        public bool DogProtection { get; set; }

        // Advanced Options
        public bool AutoRegroupAfterCombat { get; set; }
        public bool AutoRetargeting { get; set; }
        public bool ShowTargetMarker { get; set; }
        public float TargetDetectionRadius { get; set; }

        // War Dogs
        public bool GuardMode { get; set; }
        public bool WarDogsMode { get; set; }

        // Debug & Testing
        public bool DebugLogging { get; set; }
        public bool ShowCommandNotifications { get; set; }

        /// <summary>
        /// Defaults are assigned before _iniPath is set and Load is called. Any key missing from
        /// the file, or a load that fails, leaves these values in place.
        /// </summary>
        public DogConfiguration()
        {
            ModEnabled = true;
            MenuKey = Keys.F11;
            QuickAttackKey = Keys.E;
            QuickRecallKey = Keys.T;
            ModToggleKey = Keys.Enter;

            SpawnCount = 6;
            Breed = CanineBreed.Chop;
            SavedComposition = new NativeAnimalKind[8];
            UseSavedComposition = false;
            SoundEffects = true;
            BarkIntervalSeconds = 4f;

            CombatAggression = AggressionLevel.Maximum;

            FollowDistance = 3.0f;
            FormationSpread = FormationSpread.Normal;
            DogProtection = true;

            AutoRegroupAfterCombat = true;
            AutoRetargeting = false;
            ShowTargetMarker = true;
            TargetDetectionRadius = 45.0f;

            GuardMode = true;
            WarDogsMode = false;

            DebugLogging = false;
            ShowCommandNotifications = false;

            _iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "DogSquad.ini");
            Load();
        }

        /// <summary>
        /// Values assigned before an exception stay loaded, and the catch only logs. After a
        /// failure the object may therefore hold a mix of file values and defaults.
        /// </summary>
        public void Load()
        {
            try
            {
                if (File.Exists(_iniPath))
                {
                    _settings = ScriptSettings.Load(_iniPath);

                    ModEnabled = _settings.GetValue("General", "ModEnabled", true);
                    MenuKey = _settings.GetValue("General", "MenuKey", Keys.F11);
                    QuickAttackKey = _settings.GetValue("General", "QuickAttackKey", Keys.E);
                    // A saved F10 attack binding is reassigned to E.
                    if (QuickAttackKey == Keys.F10) { QuickAttackKey = Keys.E; }
                    QuickRecallKey = _settings.GetValue("General", "QuickRecallKey", Keys.T);
                    ModToggleKey = _settings.GetValue("General", "ModToggleKey", Keys.Enter);
                    DebugLogging = _settings.GetValue("General", "DebugLogging", false);
                    ShowCommandNotifications = _settings.GetValue("General", "ShowCommandNotifications", false);

                    string mode = _settings.GetValue("Combat", "CombatAggression", "Maximum");
                    // Enum.IsDefined with a string matches only an exact, case-sensitive member
                    // name. A name in other casing, or an unknown name, leaves the current value
                    // unchanged instead of throwing.
                    if (Enum.IsDefined(typeof(AggressionLevel), mode))
                        CombatAggression = (AggressionLevel)Enum.Parse(typeof(AggressionLevel), mode, true);
                    AutoRegroupAfterCombat = _settings.GetValue("Combat", "AutoRegroupAfterCombat", true);
                    AutoRetargeting = _settings.GetValue("Combat", "AutoRetargeting", false);
                    DogProtection = _settings.GetValue("Combat", "DogProtection", true);

                    GuardMode = _settings.GetValue("Combat", "GuardMode", true);
                    WarDogsMode = _settings.GetValue("Combat", "WarDogsMode", false);

                    // Clamped into 1..8 to match the eight composition slots: 0 becomes 1 and 12
                    // becomes 8.
                    SpawnCount = _settings.GetValue("Squad", "SpawnCount", 6);
                    if (SpawnCount < 1) SpawnCount = 1;
                    if (SpawnCount > 8) SpawnCount = 8;

                    string savedBreed = _settings.GetValue("Squad", "Breed", "Chop");
                    if (Enum.IsDefined(typeof(CanineBreed), savedBreed))
                        Breed = (CanineBreed)Enum.Parse(typeof(CanineBreed), savedBreed, true);

                    // FollowDistance, and BarkIntervalSeconds below, are taken as read with no
                    // range check.
                    FollowDistance = _settings.GetValue("Squad", "FollowDistance", 3.0f);

                    string spread = _settings.GetValue("Squad", "FormationSpread", "Normal");
                    if (Enum.IsDefined(typeof(FormationSpread), spread))
                        FormationSpread = (FormationSpread)Enum.Parse(typeof(FormationSpread), spread, true);

                    SoundEffects = _settings.GetValue("Squad", "SoundEffects", true);
                    BarkIntervalSeconds = _settings.GetValue("Squad", "BarkIntervalSeconds", 4f);
                    ShowTargetMarker = _settings.GetValue("Squad", "ShowTargetMarker", true);
                    TargetDetectionRadius = _settings.GetValue("Squad", "TargetDetectionRadius", 45.0f);
                    // Guard against hand-edited values: reset NaN/infinity, then clamp into [5, 100].
                    if (float.IsNaN(TargetDetectionRadius) || float.IsInfinity(TargetDetectionRadius))
                        TargetDetectionRadius = 45.0f;
                    // Example: 150 becomes 100, 2 becomes 5, and 45 stays 45.
                    TargetDetectionRadius = Math.Max(5f, Math.Min(100f, TargetDetectionRadius));
                    UseSavedComposition = _settings.GetValue("SavedComposition", "Enabled", false);
                    // A slot whose text does not parse falls back to Chop. The IsDefined check
                    // also rejects numeric text such as "99", which Enum.TryParse would otherwise
                    // accept as an undefined value.
                    for (int i = 0; i < SavedComposition.Length; i++)
                    {
                        string saved = _settings.GetValue("SavedComposition", "Slot" + (i + 1),
                            NativeAnimalKind.Chop.ToString());
                        NativeAnimalKind parsed;
                        SavedComposition[i] = Enum.TryParse(saved, true, out parsed) &&
                                              Enum.IsDefined(typeof(NativeAnimalKind), parsed)
                            ? parsed
                            : NativeAnimalKind.Chop;
                    }

                    // Sanitize keybind conflicts (repair broken legacy bindings)
                    if (MenuKey == Keys.E || MenuKey == Keys.T || MenuKey == Keys.Enter || MenuKey == Keys.None)
                        MenuKey = Keys.F11;
                    // The checks run in a fixed order, so each key is compared only with the keys
                    // already repaired before it: menu first, then attack, recall and toggle.
                    // Example: MenuKey E becomes F11, a QuickAttackKey equal to that F11 resets to
                    // E, and a ModToggleKey matching any of the other three resets to Enter. After
                    // all four checks the four keys are always distinct.
                    if (QuickAttackKey == Keys.T || QuickAttackKey == Keys.Enter || QuickAttackKey == MenuKey)
                        QuickAttackKey = Keys.E;
                    if (QuickRecallKey == Keys.E || QuickRecallKey == Keys.Enter || QuickRecallKey == MenuKey || QuickRecallKey == QuickAttackKey)
                        QuickRecallKey = Keys.T;
                    if (ModToggleKey == Keys.E || ModToggleKey == Keys.T || ModToggleKey == MenuKey || ModToggleKey == QuickAttackKey || ModToggleKey == QuickRecallKey)
                        ModToggleKey = Keys.Enter;

                    // Applied only after the file was read successfully. When there is no file,
                    // the logger keeps whatever flag was set before.
                    CompatibilityChecks.DebugLoggingEnabled = DebugLogging;
                    CompatibilityChecks.LogInfo(string.Format("Configuration loaded successfully from {0}", _iniPath));
                }
                else
                {
                    CompatibilityChecks.LogInfo(string.Format("Configuration file not found at {0}. Creating defaults.", _iniPath));
                    // Writes the constructor defaults out so the file exists for the next load.
                    Save();
                }
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Failed to load DogSquad.ini. Falling back to defaults.", ex);
            }
        }

        /// <summary>
        /// Failures are logged rather than thrown, and the in-memory values are left unchanged.
        /// </summary>
        public void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(_iniPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Reached when Load found no file, or failed before loading one.
                if (_settings == null)
                {
                    _settings = ScriptSettings.Load(_iniPath);
                }

                _settings.SetValue("General", "ModEnabled", ModEnabled);
                // Keys are stored by their enum names, which is the form Load reads back through
                // GetValue.
                _settings.SetValue("General", "MenuKey", MenuKey.ToString());
                _settings.SetValue("General", "QuickAttackKey", QuickAttackKey.ToString());
                _settings.SetValue("General", "QuickRecallKey", QuickRecallKey.ToString());
                _settings.SetValue("General", "ModToggleKey", ModToggleKey.ToString());
                _settings.SetValue("General", "DebugLogging", DebugLogging);
                _settings.SetValue("General", "ShowCommandNotifications", ShowCommandNotifications);

                _settings.SetValue("Combat", "CombatAggression", CombatAggression.ToString());
                _settings.SetValue("Combat", "AutoRegroupAfterCombat", AutoRegroupAfterCombat);
                _settings.SetValue("Combat", "AutoRetargeting", AutoRetargeting);
                _settings.SetValue("Combat", "DogProtection", DogProtection);
                _settings.SetValue("Combat", "GuardMode", GuardMode);
                _settings.SetValue("Combat", "WarDogsMode", WarDogsMode);

                _settings.SetValue("Squad", "SpawnCount", SpawnCount);
                _settings.SetValue("Squad", "Breed", Breed.ToString());
                _settings.SetValue("Squad", "FollowDistance", FollowDistance);
                _settings.SetValue("Squad", "FormationSpread", FormationSpread.ToString());
                _settings.SetValue("Squad", "SoundEffects", SoundEffects);
                _settings.SetValue("Squad", "BarkIntervalSeconds", BarkIntervalSeconds);
                _settings.SetValue("Squad", "ShowTargetMarker", ShowTargetMarker);
                _settings.SetValue("Squad", "TargetDetectionRadius", TargetDetectionRadius);
                _settings.SetValue("SavedComposition", "Enabled", UseSavedComposition);
                // All eight slots are written even when SpawnCount is lower, so unused slots keep
                // their choices.
                for (int i = 0; i < SavedComposition.Length; i++)
                {
                    _settings.SetValue("SavedComposition", "Slot" + (i + 1), SavedComposition[i].ToString());
                }

                _settings.Save();
                CompatibilityChecks.LogInfo(string.Format("Configuration saved successfully to {0}", _iniPath));
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Failed to save DogSquad.ini.", ex);
            }
        }
    }
}
