/*
 * Runs an in-game menu that controls a squad of companion animals, as a set of screens drawn every
 * frame while the menu is open. The menu keeps a current screen, a stack of earlier screens, the
 * selected row and the first visible row, and a list of items that RebuildCurrentItems regenerates
 * from the configuration and squad state. OnTick must run each frame: it blocks conflicting game
 * controls, polls the gamepad and draws. Keyboard input arrives separately through HandleKeyDown.
 * Each item action changes the squad, the config or the loadout store, then rebuilds so the labels
 * show the new values. Row moves and selection are debounced by 160 ms of game time.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using System.Windows.Forms;

namespace DogSquad
{
    public class DogMenu
    {
        /// <summary>
        /// Only Toggle and Close change this; while it is false, OnTick and HandleKeyDown return at
        /// once.
        /// </summary>
        public bool IsOpen { get; private set; }

        private readonly DogSquadManager _squad;
        private readonly DogConfiguration _config;
        private readonly SquadLoadoutStore _loadouts;
        /// <summary>
        /// Game time in ms of the last accepted navigation step. Up, down, left, right and
        /// debounced back share it, so one 160 ms window covers all of them.
        /// </summary>
        private int _lastNavActionTime;
        /// <summary>
        /// 1-based slot shown on the loadouts screen, wrapping between 1 and SlotCapacity.
        /// SwitchToScreen does not reset it, so the slot is kept when the screen is left and opened
        /// again.
        /// </summary>
        private int _loadoutSlot = 1;
        /// <summary>
        /// Result text of the last save, deploy or delete, put in front of the loadout item
        /// descriptions; it is cleared whenever the slot changes.
        /// </summary>
        private string _loadoutStatus = "";

        private MenuScreen _currentScreen;
        /// <summary>
        /// Screens to return to. GoBack pops from it, and an empty stack means the current screen
        /// is the root, so back closes the menu.
        /// </summary>
        private readonly Stack<MenuScreen> _screenHistory;
        /// <summary>
        /// 0-based squad slot picked on the pet list; the action and type screens and their titles
        /// read it.
        /// </summary>
        private int _selectedDogIndex;
        private int _selectedIndex;
        /// <summary>
        /// First item index drawn. Rows _visibleStartIndex through _visibleStartIndex +
        /// MaxVisibleItems - 1 are visible; for example, with start 4 and 14 items, rows 4 to 13
        /// are shown.
        /// </summary>
        private int _visibleStartIndex;
        private const int MaxVisibleItems = 10;
        private readonly List<MenuItem> _currentItems;

        /// <summary>
        /// Layout values are fractions of the screen. DRAW_RECT places a rectangle by its centre,
        /// so MenuX is the panel's centre, and with width 0.23 the panel runs from 0.045 to 0.275.
        /// </summary>
        private const float MenuX = 0.16f;
        private const float MenuWidth = 0.23f;
        private const float HeaderHeight = 0.080f;
        private const float SubheaderHeight = 0.032f;
        private const float ItemHeight = 0.034f;

        /// <summary>
        /// Enter has its own timer, separate from the navigation timer, so pressing Enter right
        /// after an arrow move is not swallowed.
        /// </summary>
        private int _lastSelectActionTime;

        /// <summary>
        /// A null store is replaced by a new SquadLoadoutStore. Both timers start at -160 so that
        /// an input at game time 0 passes: 0 - (-160) = 160, which is not below 160.
        /// </summary>
        public DogMenu(DogSquadManager squad, DogConfiguration config, SquadLoadoutStore loadouts = null)
        {
            _squad = squad;
            _config = config;
            _loadouts = loadouts ?? new SquadLoadoutStore();
            IsOpen = false;
            _currentScreen = MenuScreen.MainMenu;
            _screenHistory = new Stack<MenuScreen>();
            _selectedDogIndex = 0;
            _selectedIndex = 0;
            _visibleStartIndex = 0;
            _currentItems = new List<MenuItem>();
            _lastNavActionTime = -160;
            _lastSelectActionTime = -160;
        }

        /// <summary>
        /// Opening clears the history and shows the main menu without pushing a screen, so back
        /// from there closes the menu. Closing keeps the screen state, but the next open resets it
        /// anyway.
        /// </summary>
        public void Toggle()
        {
            IsOpen = !IsOpen;

            if (IsOpen)
            {
                _screenHistory.Clear();
                DogAudioManager.PlayMenuSelectSound();
                SwitchToScreen(MenuScreen.MainMenu, false);
            }
            else
            {
                DogAudioManager.PlayMenuBackSound();
            }
        }

        /// <summary>
        /// Does nothing when already closed, so the back sound is not played twice.
        /// </summary>
        public void Close()
        {
            if (IsOpen)
            {
                IsOpen = false;
                DogAudioManager.PlayMenuBackSound();
            }
        }

        /// <summary>
        /// Pushes the screen being left unless told not to. It resets the selection and scroll to
        /// the top before the new list is built.
        /// </summary>
        public void SwitchToScreen(MenuScreen screen, bool pushHistory = true)
        {
            if (pushHistory)
            {
                _screenHistory.Push(_currentScreen);
            }

            _currentScreen = screen;
            _selectedIndex = 0;
            _visibleStartIndex = 0;
            RebuildCurrentItems();
        }

        /// <summary>
        /// Input passes debounce true. The "Back" items pass false because ExecuteSelected has
        /// already debounced them with its own timer; with true, a Back item pressed within 160 ms
        /// of an arrow move would do nothing.
        /// </summary>
        public void GoBack(bool debounce = true)
        {
            if (debounce && !CanNavigate()) return;

            if (_screenHistory.Count > 0)
            {
                DogAudioManager.PlayMenuBackSound();
                _currentScreen = _screenHistory.Pop();
                _selectedIndex = 0;
                _visibleStartIndex = 0;
                RebuildCurrentItems();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Accepts an action only if at least 160 ms of game time have passed since the last
        /// accepted one, and records the time only on success. Example: last accepted at 1000, a
        /// press at 1100 is rejected (100 &lt; 160) and a press at 1160 is accepted.
        /// </summary>
        private bool CanNavigate()
        {
            int currentTime = Game.GameTime;
            if (currentTime - _lastNavActionTime < 160) return false;
            _lastNavActionTime = currentTime;
            return true;
        }

        /// <summary>
        /// Each recognised key maps to a single action. Back and Escape both go back with debounce.
        /// </summary>
        public void HandleKeyDown(Keys key)
        {
            if (!IsOpen) return;

            if (key == Keys.Up) NavigateUp();
            else if (key == Keys.Down) NavigateDown();
            else if (key == Keys.Left) NavigateLeft();
            else if (key == Keys.Right) NavigateRight();
            else if (key == Keys.Enter) ExecuteSelected();
            else if (key == Keys.Back || key == Keys.Escape) GoBack(true);
        }

        /// <summary>
        /// Moving up from the first row wraps to the last row and scrolls so it sits at the bottom.
        /// Example with 14 items: -1 becomes 13 and the start becomes max(0, 14 - 10) = 4. A list
        /// shorter than 10 keeps the start at 0.
        /// </summary>
        private void NavigateUp()
        {
            if (!CanNavigate()) return;
            if (_currentItems.Count == 0) return;

            DogAudioManager.PlayMenuNavSound();
            _selectedIndex--;
            if (_selectedIndex < 0)
            {
                _selectedIndex = _currentItems.Count - 1;
                _visibleStartIndex = Math.Max(0, _currentItems.Count - MaxVisibleItems);
            }
            else if (_selectedIndex < _visibleStartIndex)
            {
                _visibleStartIndex = _selectedIndex;
            }
        }

        /// <summary>
        /// Wrapping past the last row returns to the top and resets the scroll. Otherwise the
        /// window scrolls by one once the selection passes the bottom row. Example: start 0,
        /// selection 10, so 10 &gt;= 0 + 10 and the start becomes 10 - 10 + 1 = 1.
        /// </summary>
        private void NavigateDown()
        {
            if (!CanNavigate()) return;
            if (_currentItems.Count == 0) return;

            DogAudioManager.PlayMenuNavSound();
            _selectedIndex++;
            if (_selectedIndex >= _currentItems.Count)
            {
                _selectedIndex = 0;
                _visibleStartIndex = 0;
            }
            else if (_selectedIndex >= _visibleStartIndex + MaxVisibleItems)
            {
                _visibleStartIndex = _selectedIndex - MaxVisibleItems + 1;
            }
        }

        /// <summary>
        /// The debounce timer is used up before the item is checked, so left on an item with no
        /// OnLeft still blocks further input for 160 ms. The sound plays only when a handler
        /// exists.
        /// </summary>
        private void NavigateLeft()
        {
            if (!CanNavigate()) return;
            if (_selectedIndex >= 0 && _selectedIndex < _currentItems.Count)
            {
                MenuItem current = _currentItems[_selectedIndex];
                if (current.OnLeft != null)
                {
                    DogAudioManager.PlayMenuNavSound();
                    current.OnLeft();
                }
            }
        }

        private void NavigateRight()
        {
            if (!CanNavigate()) return;
            if (_selectedIndex >= 0 && _selectedIndex < _currentItems.Count)
            {
                MenuItem current = _currentItems[_selectedIndex];
                if (current.OnRight != null)
                {
                    DogAudioManager.PlayMenuNavSound();
                    current.OnRight();
                }
            }
        }

        /// <summary>
        /// When Pet Mode is off, items whose titles exactly match the listed order titles are
        /// refused with a notice. Renaming one of those items takes it out of this check. A null
        /// Action, such as on status rows, is skipped.
        /// </summary>
        private void ExecuteSelected()
        {
            int now = Game.GameTime;
            if (now - _lastSelectActionTime < 160) return;
            _lastSelectActionTime = now;

            if (_selectedIndex >= 0 && _selectedIndex < _currentItems.Count)
            {
                DogAudioManager.PlayMenuSelectSound();
                string title = _currentItems[_selectedIndex].Title;

                if (!_config.ModEnabled &&
                    (title == "Stop Attacking" || title == "Regroup All Pets" || title == "Tactical Roar / Intimidate" ||
                     title == "Order Follow" || title == "Order Stay" || title == "Order Regroup" || title == "Stop Current Action"))
                {
                    DogFeedback.Notify(_config, "Enable Pet Mode first.");
                    return;
                }

                _currentItems[_selectedIndex].Action?.Invoke();
            }
        }

        /// <summary>
        /// Regenerates every item from the current config and squad, which is why each action calls
        /// this after changing state. The selection and scroll are kept; the selection is only
        /// clamped when the list shrank, to the last item, or to 0 for an empty list.
        /// </summary>
        public void RebuildCurrentItems()
        {
            _currentItems.Clear();

            switch (_currentScreen)
            {
                case MenuScreen.MainMenu:
                    BuildMainMenu();
                    break;
                case MenuScreen.IndividualDogSelect:
                    BuildIndividualDogSelect();
                    break;
                case MenuScreen.IndividualDogAction:
                    BuildIndividualDogAction();
                    break;
                case MenuScreen.IndividualDogType:
                    BuildIndividualDogType();
                    break;
                case MenuScreen.SettingsMenu:
                    BuildSettingsMenu();
                    break;
                case MenuScreen.SquadLoadouts:
                    BuildSquadLoadouts();
                    break;
            }

            if (_selectedIndex >= _currentItems.Count)
            {
                _selectedIndex = Math.Max(0, _currentItems.Count - 1);
            }
        }

        private void BuildMainMenu()
        {
            // Left and right change the quantity, wrapping within 1..MaxSquadCapacity. For
            // example, with a capacity of 8, left from 1 gives 8 and right from 8 gives 1. Enter
            // spawns that many and shows the spawn summary.
            string spawnQtyLabel = "[ < " + _config.SpawnCount.ToString() + " Pets > ]";
            _currentItems.Add(new MenuItem(
                "Spawn Pet Squad", spawnQtyLabel,
                "Left/Right: quantity. Enter: deploy and replace the current squad.",
                () => {
                    string summary;
                    _squad.SpawnSquad(_config.SpawnCount, out summary);
                    DogFeedback.Notify(_config, summary);
                    RebuildCurrentItems();
                },
                () => {
                    _config.SpawnCount--;
                    if (_config.SpawnCount < 1) _config.SpawnCount = DogSquadManager.MaxSquadCapacity;
                    RebuildCurrentItems();
                },
                () => {
                    _config.SpawnCount++;
                    if (_config.SpawnCount > DogSquadManager.MaxSquadCapacity) _config.SpawnCount = 1;
                    RebuildCurrentItems();
                }
            ));

            string modeLabel = _config.ModEnabled ? "[ENABLED]" : "[DISABLED]";
            _currentItems.Add(new MenuItem(
                "Pet Mode", modeLabel,
                "Enable or disable pet behavior. Spawned pets remain registered.",
                () => {
                    // Passes the inverse of the config flag to the squad manager, then reads the
                    // flag back for the label on rebuild.
                    _squad.SetModeEnabled(!_config.ModEnabled);
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Stop Attacking", "",
                "Cancels combat tasks and returns all pets to following you.",
                () => {
                    _squad.OrderStopAttacking();
                    DogFeedback.Notify(_config, "Pet Squad: Attack cancelled. Resuming follow.");
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Regroup All Pets", "",
                "Cancel the attack and call every pet back to you.",
                () => {
                    _squad.OrderRegroup();
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Tactical Roar / Intimidate", "",
                "Every pet barks and nearby civilians flee from you.",
                () => {
                    _squad.PerformIntimidationBark();
                    RebuildCurrentItems();
                }
            ));

            // Shows active pets against the configured spawn count, for example "[3/5]".
            string activeCountLabel = "[" + _squad.ActiveCount.ToString() + "/" + _config.SpawnCount.ToString() + "]";
            _currentItems.Add(new MenuItem(
                "Individual Pet Controls", activeCountLabel,
                "Manage commands and status for each pet slot independently.",
                () => { SwitchToScreen(MenuScreen.IndividualDogSelect); }
            ));

            _currentItems.Add(new MenuItem(
                "Settings", ">",
                "Configure breeds, aggression, follow distance, and protection.",
                () => { SwitchToScreen(MenuScreen.SettingsMenu); }
            ));

            _currentItems.Add(new MenuItem(
                "Dismiss All Pets", "",
                "Safely removes all companions from the game world.",
                () => {
                    _squad.DismissSquad();
                    DogFeedback.Notify(_config, "Pet Squad: All companions dismissed.");
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Squad Loadouts", ">",
                "Save, deploy and delete ten saved squads.",
                () => { SwitchToScreen(MenuScreen.SquadLoadouts); }
            ));
        }

        /// <summary>
        /// Reads the slot on every rebuild to label it. A successful read means Saved. A failed
        /// read whose summary contains " is empty." means Empty. Any other failure means
        /// Unreadable, so this depends on the store's exact message text.
        /// </summary>
        private void BuildSquadLoadouts()
        {
            SquadLoadout ignored;
            string summary;
            bool populated = _loadouts.TryRead(_loadoutSlot, out ignored, out summary);
            string slotState = populated ? "Saved" : (summary.Contains(" is empty.") ? "Empty" : "Unreadable");
            // The trailing space separates the last result from the fixed description text after
            // it.
            string status = string.IsNullOrEmpty(_loadoutStatus) ? "" : (_loadoutStatus + " ");

            // The slot row has no Enter action. Left wraps 1 to SlotCapacity. Right uses a modulo,
            // so with a capacity of 10, slot 10 gives 10 % 10 + 1 = 1 and slot 3 gives 4.
            _currentItems.Add(new MenuItem(
                "Saved Loadout Slot", "[ < " + _loadoutSlot.ToString() + " / " + SquadLoadoutStore.SlotCapacity.ToString() + " > ]",
                "Slot " + _loadoutSlot.ToString() + ": " + slotState + ". Left/Right changes slot.",
                null,
                () => { _loadoutSlot = _loadoutSlot <= 1 ? SquadLoadoutStore.SlotCapacity : _loadoutSlot - 1; _loadoutStatus = ""; RebuildCurrentItems(); },
                () => { _loadoutSlot = (_loadoutSlot % SquadLoadoutStore.SlotCapacity) + 1; _loadoutStatus = ""; RebuildCurrentItems(); }
            ));
            // Captures the current composition from config and writes it to the slot. The store's
            // message is discarded and replaced with a short status.
            _currentItems.Add(new MenuItem(
                populated ? "Saved Current Composition" : "Save Current Composition",
                populated ? "[SAVED]" : "[SAVE]", status + "Save the selected animals and quantity in this slot.",
                () => { string message; _loadoutStatus = _loadouts.Save(_loadoutSlot, SquadLoadout.Capture(_config), out message) ? "Saved slot " + _loadoutSlot.ToString() + "." : "Save failed; see DogSquad.log."; RebuildCurrentItems(); }
            ));
            // TryRead writes its summary straight into _loadoutStatus, so a failed read shows its
            // reason. On success, the current config is captured before the saved loadout is
            // applied. If spawning then fails, that capture is applied back and the spawn's
            // message stays as the status.
            _currentItems.Add(new MenuItem(
                "Deploy Saved Loadout", "[ENTER]", status + "Deploy the squad saved in this slot.",
                () => {
                    SquadLoadout saved;
                    if (_loadouts.TryRead(_loadoutSlot, out saved, out _loadoutStatus))
                    {
                        SquadLoadout previous = SquadLoadout.Capture(_config); saved.Apply(_config);
                        if (!_squad.SpawnSquad(out _loadoutStatus)) previous.Apply(_config);
                        else _loadoutStatus = "Deployed slot " + _loadoutSlot.ToString() + ".";
                    }
                    RebuildCurrentItems();
                }
            ));
            // Only the stored slot is cleared; config and spawned pets are left as they are.
            _currentItems.Add(new MenuItem(
                "Delete Saved Loadout", "[DELETE]", status + "Clear this saved slot. Active companions stay unchanged.",
                () => { string message; _loadoutStatus = _loadouts.Delete(_loadoutSlot, out message) ? "Slot " + _loadoutSlot.ToString() + " cleared." : "Delete failed; see DogSquad.log."; RebuildCurrentItems(); }
            ));
            _currentItems.Add(new MenuItem("Back to Menu", "", "Return to the previous menu.", () => { GoBack(false); }));
        }

        /// <summary>
        /// Lists every slot up to MaxSquadCapacity, whatever the spawn count. The loop-local copy
        /// gives each lambda its own slot; capturing i itself would make every row use the value
        /// left after the loop.
        /// </summary>
        private void BuildIndividualDogSelect()
        {
            for (int i = 0; i < DogSquadManager.MaxSquadCapacity; i++)
            {
                int slotIndex = i;
                DogCompanion dog = _squad.GetDog(slotIndex);

                // The state is shown only for a pet that exists and is active; otherwise the row
                // reads UNSPAWNED.
                string statusLabel = (dog != null && dog.IsActive) ? "[" + dog.State.ToString() + "]" : "[UNSPAWNED]";
                _currentItems.Add(new MenuItem(
                    "Pet " + (slotIndex + 1).ToString(), statusLabel,
                    "Open controls and telemetry for Pet " + (slotIndex + 1).ToString() + ".",
                    () => { _selectedDogIndex = slotIndex; SwitchToScreen(MenuScreen.IndividualDogAction); }
                ));
            }

            _currentItems.Add(new MenuItem(
                "<< Back to Main Menu", "",
                "Return to main commands.",
                () => { GoBack(false); }
            ));
        }

        private void BuildIndividualDogAction()
        {
            // If there is no pet object for the slot, the list stays empty and the counter reads
            // "1 / 0"; only the back key leaves this screen.
            DogCompanion dog = _squad.GetDog(_selectedDogIndex);
            if (dog == null) return;

            string hpLabel = dog.IsActive
                ? "HP: " + dog.Health.ToString() + "/" + dog.MaxHealth.ToString() + " | " + dog.State.ToString()
                : "Not Spawned";

            _currentItems.Add(new MenuItem(
                "Pet " + (_selectedDogIndex + 1).ToString() + " Status", "[" + hpLabel + "]",
                "Current health and activity state.", null, null, null
            ));

            // Falls back to "Chop" when the slot's model name matches no catalog entry.
            string currentTypeName = "Chop";
            string currentModel = _squad.GetModelNameForSlot(_selectedDogIndex);
            foreach (var animal in NativeAnimalCatalog.All)
            {
                if (animal.ModelName == currentModel)
                {
                    currentTypeName = animal.Name;
                    break;
                }
            }
            // Opens the animal list for this slot; the change is made there by
            // SpawnSelectedDogType.
            _currentItems.Add(new MenuItem(
                "Select Pet Type", "[ " + currentTypeName + " ]",
                "Choose an animal, then Enter to spawn or replace only this pet slot.",
                () => { SwitchToScreen(MenuScreen.IndividualDogType); }
            ));

            string actionLabel = dog.IsActive ? "Respawn This Pet" : "Spawn This Pet";
            // The "~g~", "~o~" and "~s~" codes colour the notice green or orange and then reset
            // the colour, depending on whether the respawn succeeded.
            _currentItems.Add(new MenuItem(
                actionLabel, "",
                "Re-summons this specific pet companion at your side.",
                () => {
                    string respawnSummary;
                    if (_squad.RespawnDog(_selectedDogIndex, out respawnSummary))
                    {
                        DogFeedback.Notify(_config, "~g~" + respawnSummary + "~s~");
                    }
                    else
                    {
                        DogFeedback.Notify(_config, "~o~" + respawnSummary + "~s~");
                    }
                    RebuildCurrentItems();
                }
            ));

            // The order lambdas hold the pet object captured when the screen was built and pass
            // the player's character as it is at the moment of the press.
            _currentItems.Add(new MenuItem(
                "Order Follow", "",
                "Commands this pet to follow your lead.",
                () => {
                    dog.OrderFollow(Game.Player.Character);
                    DogFeedback.Notify(_config, "Pet " + dog.SlotId.ToString() + ": Following player.");
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Order Stay", "",
                "Commands this pet to hold its current position.",
                () => {
                    dog.OrderStay();
                    DogFeedback.Notify(_config, "Pet " + dog.SlotId.ToString() + ": Staying in place.");
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Order Regroup", "",
                "Orders this pet to sprint back to formation.",
                () => {
                    dog.OrderRegroup(Game.Player.Character);
                    DogFeedback.Notify(_config, "Pet " + dog.SlotId.ToString() + ": Regrouping.");
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Stop Current Action", "",
                "Stops current task and resumes following.",
                () => {
                    dog.OrderStop(Game.Player.Character);
                    DogFeedback.Notify(_config, "Pet " + dog.SlotId.ToString() + ": Action stopped. Resuming follow.");
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "Dismiss This Pet", "",
                "Safely dismisses only this individual companion.",
                () => {
                    dog.Dismiss();
                    DogFeedback.Notify(_config, "Pet " + dog.SlotId.ToString() + ": Dismissed.");
                    RebuildCurrentItems();
                }
            ));

            _currentItems.Add(new MenuItem(
                "<< Back to Pet List", "",
                "Return to pet selection.",
                () => { GoBack(false); }
            ));
        }

        /// <summary>
        /// Lists each catalog animal except Rottweiler. Unavailable ones still get an action, and
        /// SpawnSelectedDogType checks availability again and shows the reason. kind is copied to a
        /// local so each lambda keeps its own value.
        /// </summary>
        private void BuildIndividualDogType()
        {
            foreach (var animal in NativeAnimalCatalog.All)
            {
                if (animal.Kind == NativeAnimalKind.Rottweiler) continue;
                NativeAnimalKind kind = animal.Kind;
                string unavailableReason;
                bool available = NativeAnimalCatalog.IsAvailable(kind, _config, out unavailableReason);
                _currentItems.Add(new MenuItem(animal.Name,
                                available ? "[SPAWN]" : "[UNAVAILABLE]",
                                available ? "Enter: spawn " + animal.Name + " in Pet " + (_selectedDogIndex + 1).ToString() + " only." : unavailableReason,
                                () => SpawnSelectedDogType(kind)));
            }

            _currentItems.Add(new MenuItem(
                "<< Back to Pet Controls", "",
                "Return without spawning a pet.",
                () => { GoBack(false); }
            ));
        }

        /// <summary>
        /// Before any change, the config is captured as a rollback. If no saved composition is in
        /// use, SavedComposition is first filled from the models now in each slot, so the other
        /// slots keep their current animals. Slots with an unknown model keep their old entry.
        /// </summary>
        private void SpawnSelectedDogType(NativeAnimalKind kind)
        {
            string unavailableReason;
            if (!NativeAnimalCatalog.IsAvailable(kind, _config, out unavailableReason))
            {
                DogFeedback.Notify(_config, unavailableReason); RebuildCurrentItems(); return;
            }

            SquadLoadout replacementRollback = SquadLoadout.Capture(_config);
            if (!_config.UseSavedComposition)
            {
                for (int s = 0; s < DogSquadManager.MaxSquadCapacity; s++)
                {
                    string currentModel = _squad.GetModelNameForSlot(s);
                    foreach (var animal in NativeAnimalCatalog.All)
                    {
                        if (animal.ModelName == currentModel) { _config.SavedComposition[s] = animal.Kind; break; }
                    }
                }
            }

            _config.SavedComposition[_selectedDogIndex] = kind;
            _config.UseSavedComposition = true;
            // Raises the spawn count to cover this slot and never lowers it. For example, count 3
            // with slot index 5 gives 6.
            _config.SpawnCount = Math.Max(_config.SpawnCount, _selectedDogIndex + 1);

            string summary;
            // Success returns to the pet controls. Failure applies the rollback and stays on this
            // list. The summary is shown in both cases.
            if (_squad.RespawnDog(_selectedDogIndex, out summary)) GoBack(false);
            else { replacementRollback.Apply(_config); RebuildCurrentItems(); }
            DogFeedback.Notify(_config, summary);
        }

        private void BuildSettingsMenu()
        {
            // Enter and Right both increase with wrap, and Left decreases with wrap, within
            // 1..MaxSquadCapacity.
            _currentItems.Add(new MenuItem(
                "Default Spawn Count", "[ < " + _config.SpawnCount.ToString() + " > ]",
                "Set default number of pets spawned (1 to 8).",
                () => { _config.SpawnCount++; if (_config.SpawnCount > DogSquadManager.MaxSquadCapacity) _config.SpawnCount = 1; RebuildCurrentItems(); },
                () => { _config.SpawnCount--; if (_config.SpawnCount < 1) _config.SpawnCount = DogSquadManager.MaxSquadCapacity; RebuildCurrentItems(); },
                () => { _config.SpawnCount++; if (_config.SpawnCount > DogSquadManager.MaxSquadCapacity) _config.SpawnCount = 1; RebuildCurrentItems(); }
            ));

            // While a saved mix is in use the breed is not shown. Otherwise the catalog's breed
            // label is shown with "Dogs" replaced by "Pets".
            string breedLabel = _config.UseSavedComposition ? "[Saved Mix]" : "[ " + NativeAnimalCatalog.BreedLabel(_config.Breed).Replace("Dogs", "Pets") + " ]";
            _currentItems.Add(new MenuItem(
                "Companion Animal", breedLabel,
                "Choose an installed GTA animal. Enter/Right: next. Left: previous. Deploy from Main Commands.",
                () => { CycleBreed(); RebuildCurrentItems(); },
                () => { CycleBreedReverse(); RebuildCurrentItems(); },
                () => { CycleBreed(); RebuildCurrentItems(); }
            ));

            string aggLabel = "[" + _config.CombatAggression.ToString() + "]";
            _currentItems.Add(new MenuItem(
                "Combat Aggression", aggLabel,
                "Cycle combat intensity: Normal, High, Maximum.",
                () => {
                    // Normal goes to High, High to Maximum, and any other value to Normal.
                    if (_config.CombatAggression == AggressionLevel.Normal) _config.CombatAggression = AggressionLevel.High;
                    else if (_config.CombatAggression == AggressionLevel.High) _config.CombatAggression = AggressionLevel.Maximum;
                    else _config.CombatAggression = AggressionLevel.Normal;
                    RebuildCurrentItems();
                }
            ));

            string distLabel = "[" + _config.FollowDistance.ToString("0.0") + "m]";
            _currentItems.Add(new MenuItem(
                "Follow Distance", distLabel,
                "Cycle distance pets maintain behind you (2m - 5m).",
                () => {
                    // Steps by 1 m and wraps once above 5.5. From 2.0 this gives 3.0, 4.0, 5.0,
                    // then 6.0, which wraps to 2.0. A starting value of 2.5 goes through 5.5 and
                    // wraps only from 6.5.
                    _config.FollowDistance += 1.0f;
                    if (_config.FollowDistance > 5.5f) _config.FollowDistance = 2.0f;
                    RebuildCurrentItems();
                }
            ));

            string spreadLabel = "[" + _config.FormationSpread.ToString() + "]";
            _currentItems.Add(new MenuItem(
                "Formation Spread", spreadLabel,
                "Cycle formation width: Tight, Normal, Wide.",
                () => {
                    // Tight goes to Normal, Normal to Wide, and any other value to Tight.
                    if (_config.FormationSpread == FormationSpread.Tight) _config.FormationSpread = FormationSpread.Normal;
                    else if (_config.FormationSpread == FormationSpread.Normal) _config.FormationSpread = FormationSpread.Wide;
                    else _config.FormationSpread = FormationSpread.Tight;
                    RebuildCurrentItems();
                }
            ));

            string protectLabel = _config.DogProtection ? "[ON]" : "[OFF]";
            _currentItems.Add(new MenuItem(
                "Pet Protection", protectLabel,
                "Toggle godmode and ragdoll immunity for pets.",
                () => {
                    // Besides flipping the flag, applies invincibility and ragdoll blocking at
                    // once to every pet that is currently active.
                    _config.DogProtection = !_config.DogProtection;
                    for (int i = 0; i < DogSquadManager.MaxSquadCapacity; i++)
                    {
                        DogCompanion d = _squad.GetDog(i);
                        if (d != null && d.IsActive)
                        {
                            d.Ped.IsInvincible = _config.DogProtection;
                            d.Ped.CanRagdoll = !_config.DogProtection;
                        }
                    }
                    RebuildCurrentItems();
                }
            ));

            string guardLabel = _config.GuardMode ? "[ON]" : "[OFF]";
            _currentItems.Add(new MenuItem(
                "Guard Mode (Auto-Defend)", guardLabel,
                "Pets automatically attack anyone who shoots or attacks you.",
                () => { _config.GuardMode = !_config.GuardMode; RebuildCurrentItems(); }
            ));

            string warLabel = _config.WarDogsMode ? "[ON]" : "[OFF]";
            _currentItems.Add(new MenuItem(
                "War Pets Adrenaline", warLabel,
                "High speed sprint and increased pet agility.",
                () => { _config.WarDogsMode = !_config.WarDogsMode; RebuildCurrentItems(); }
            ));

            string autoRegroupLabel = _config.AutoRegroupAfterCombat ? "[ON]" : "[OFF]";
            _currentItems.Add(new MenuItem(
                "Auto Regroup After Combat", autoRegroupLabel,
                "Automatically recall pets when enemy is eliminated.",
                () => { _config.AutoRegroupAfterCombat = !_config.AutoRegroupAfterCombat; RebuildCurrentItems(); }
            ));

            string markerLabel = _config.ShowTargetMarker ? "[ON]" : "[OFF]";
            _currentItems.Add(new MenuItem(
                "Target Marker Visibility", markerLabel,
                "Toggle the red arrow over the selected NPC.",
                () => { _config.ShowTargetMarker = !_config.ShowTargetMarker; RebuildCurrentItems(); }
            ));

            string sfxLabel = _config.SoundEffects ? "[ON]" : "[OFF]";
            _currentItems.Add(new MenuItem(
                "Pet Sound Effects", sfxLabel,
                "Toggle canine barking and combat growling.",
                () => { _config.SoundEffects = !_config.SoundEffects; RebuildCurrentItems(); }
            ));

            _currentItems.Add(new MenuItem(
                "Save Settings to INI", "",
                "Persist current configuration to DogSquad.ini.",
                () => {
                    // Writes the config. There is no rebuild because no label changes.
                    _config.Save();
                    DogFeedback.Notify(_config, "Pet Squad settings saved to DogSquad.ini.");
                }
            ));

            _currentItems.Add(new MenuItem(
                "<< Back to Main Menu", "",
                "Return to main commands.",
                () => { GoBack(false); }
            ));
        }

        /// <summary>
        /// The first press while a saved mix is active only leaves the mix and keeps Breed. Later
        /// presses step through breeds via the catalog.
        /// </summary>
        private void CycleBreed()
        {
            if (_config.UseSavedComposition)
            {
                _config.UseSavedComposition = false;
                return;
            }
            _config.Breed = NativeAnimalCatalog.CycleBreed(_config.Breed, 1);
        }

        private void CycleBreedReverse()
        {
            if (_config.UseSavedComposition)
            {
                _config.UseSavedComposition = false;
                return;
            }
            _config.Breed = NativeAnimalCatalog.CycleBreed(_config.Breed, -1);
        }

        /// <summary>
        /// Must be called every frame while open, because both the control blocking and the drawing
        /// last a single frame. The gamepad is polled only when it was the last input method;
        /// keyboard input comes through HandleKeyDown.
        /// </summary>
        public void OnTick()
        {
            if (!IsOpen) return;

            DisableConflictingControls();

            var inputMethod = Game.LastInputMethod;
            if (inputMethod == InputMethod.GamePad)
            {
                HandleControllerInput();
            }

            DrawMenu();
        }

        /// <summary>
        /// Blocks attack, weapon selection, phone, cinematic camera and enter controls for this
        /// frame, so menu keys and buttons don't also trigger those game actions.
        /// </summary>
        private void DisableConflictingControls()
        {
            Game.DisableControlThisFrame(GTA.Control.Attack);
            Game.DisableControlThisFrame(GTA.Control.Attack2);
            Game.DisableControlThisFrame(GTA.Control.MeleeAttack1);
            Game.DisableControlThisFrame(GTA.Control.MeleeAttack2);
            Game.DisableControlThisFrame(GTA.Control.SelectWeapon);
            Game.DisableControlThisFrame(GTA.Control.WeaponWheelUpDown);
            Game.DisableControlThisFrame(GTA.Control.Phone);
            Game.DisableControlThisFrame(GTA.Control.VehicleCinCam);
            Game.DisableControlThisFrame(GTA.Control.Enter);
        }

        /// <summary>
        /// "Just pressed" means a held button does not repeat. The else-if chain handles at most
        /// one action per frame, in the order listed.
        /// </summary>
        private void HandleControllerInput()
        {
            if (Game.IsControlJustPressed(GTA.Control.PhoneUp))
            {
                NavigateUp();
            }
            else if (Game.IsControlJustPressed(GTA.Control.PhoneDown))
            {
                NavigateDown();
            }
            else if (Game.IsControlJustPressed(GTA.Control.PhoneLeft))
            {
                NavigateLeft();
            }
            else if (Game.IsControlJustPressed(GTA.Control.PhoneRight))
            {
                NavigateRight();
            }
            else if (Game.IsControlJustPressed(GTA.Control.FrontendAccept))
            {
                ExecuteSelected();
            }
            else if (Game.IsControlJustPressed(GTA.Control.FrontendCancel))
            {
                GoBack(true);
            }
        }

        /// <summary>
        /// Works down the screen from y 0.060, adding the header, the subheader and up to
        /// MaxVisibleItems rows, then the description row. Rectangle y values are centres, so the
        /// +0.017 offset centres a 0.034-high row; text is placed by its top at +0.005.
        /// </summary>
        private void DrawMenu()
        {
            float currentY = 0.060f;

            // Header centre 0.100 with height 0.080 covers 0.060 to 0.140; the thin accent bar is
            // drawn along its top edge.
            DrawRect(MenuX, currentY + 0.040f, MenuWidth, HeaderHeight, 20, 20, 20, 240);
            DrawRect(MenuX, currentY + 0.002f, MenuWidth, 0.004f, 240, 160, 20, 255);
            DrawText("PET SQUAD", 0.057f, currentY + 0.010f, 0.7f, 255, 255, 255, 255, 1, false);
            DrawText("EIGHT LOYAL COMPANIONS", 0.058f, currentY + 0.045f, 0.28f, 240, 160, 20, 255, 0, false);

            currentY += HeaderHeight;
            DrawRect(MenuX, currentY + 0.016f, MenuWidth, SubheaderHeight, 10, 10, 10, 240);

            string screenTitle = GetScreenTitle();
            // 1-based position over the item count; an empty list reads "1 / 0".
            string counterText = (_selectedIndex + 1).ToString() + " / " + _currentItems.Count.ToString();
            DrawText(screenTitle.ToUpper(), 0.057f, currentY + 0.006f, 0.30f, 200, 200, 200, 255, 0, false);
            // Right-aligned text ends at x 0.263, just inside the panel's right edge at 0.275.
            DrawText(counterText, 0.263f, currentY + 0.006f, 0.30f, 200, 200, 200, 255, 0, true);

            currentY += SubheaderHeight;

            // Draws from _visibleStartIndex. The break stops early if the window reaches past the
            // end of the list.
            int visibleCount = Math.Min(MaxVisibleItems, _currentItems.Count);
            for (int i = 0; i < visibleCount; i++)
            {
                int actualIndex = _visibleStartIndex + i;
                if (actualIndex >= _currentItems.Count) break;

                MenuItem item = _currentItems[actualIndex];
                bool isSelected = (actualIndex == _selectedIndex);

                float drawY = currentY + 0.017f;
                if (isSelected)
                {
                    // The selected row gets the accent colour with dark text; other rows get a
                    // translucent black background with light text.
                    DrawRect(MenuX, drawY, MenuWidth, ItemHeight, 240, 160, 20, 230);
                    DrawText(item.Title, 0.057f, currentY + 0.005f, 0.32f, 15, 15, 15, 255, 0, false);
                    if (!string.IsNullOrEmpty(item.RightLabel))
                    {
                        DrawText(item.RightLabel, 0.263f, currentY + 0.005f, 0.32f, 15, 15, 15, 255, 0, true);
                    }
                }
                else
                {
                    DrawRect(MenuX, drawY, MenuWidth, ItemHeight, 0, 0, 0, 185);
                    DrawText(item.Title, 0.057f, currentY + 0.005f, 0.32f, 235, 235, 235, 255, 0, false);
                    if (!string.IsNullOrEmpty(item.RightLabel))
                    {
                        DrawText(item.RightLabel, 0.263f, currentY + 0.005f, 0.32f, 180, 180, 180, 255, 0, true);
                    }
                }
                currentY += ItemHeight;
            }

            // The selected item's description, such as a loadout's status, sits in one more row below
            // the list.
            if (_selectedIndex < _currentItems.Count && !string.IsNullOrEmpty(_currentItems[_selectedIndex].Description))
            {
                DrawRect(MenuX, currentY + 0.017f, MenuWidth, ItemHeight, 20, 20, 20, 240);
                DrawText(_currentItems[_selectedIndex].Description, 0.057f, currentY + 0.005f, 0.28f, 200, 200, 200, 255, 0, false);
            }
        }

        /// <summary>
        /// The pet screen titles show the slot 1-based, for example "Pet 3 Commands" for index 2.
        /// </summary>
        private string GetScreenTitle()
        {
            switch (_currentScreen)
            {
                case MenuScreen.MainMenu: return "Main Commands";
                case MenuScreen.IndividualDogSelect: return "Select Companion";
                case MenuScreen.IndividualDogAction: return "Pet " + (_selectedDogIndex + 1).ToString() + " Commands";
                case MenuScreen.IndividualDogType: return "Pet " + (_selectedDogIndex + 1).ToString() + " Type";
                case MenuScreen.SettingsMenu: return "Squad Settings";
                case MenuScreen.SquadLoadouts: return "Squad Loadouts";
                default: return "Menu";
            }
        }

        /// <summary>
        /// Any exception from the native call is swallowed, so one failed shape is skipped instead
        /// of ending the tick.
        /// </summary>
        private static void DrawRect(float x, float y, float width, float height, int r, int g, int b, int a)
        {
            try
            {
                Function.Call(Hash.DRAW_RECT, x, y, width, height, r, g, b, a);
            }
            catch { }
        }

        /// <summary>
        /// Font, scale, colour, shadow and edge are set before every draw. For right alignment, the
        /// wrap end is set to x, so the text ends at x rather than starting there. The literal text
        /// is passed as a substring of the "STRING" text command.
        /// </summary>
        private static void DrawText(string text, float x, float y, float scale, int r, int g, int b, int a, int font, bool alignRight)
        {
            try
            {
                Function.Call(Hash.SET_TEXT_FONT, font);
                Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
                Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
                Function.Call(Hash.SET_TEXT_DROPSHADOW, 0, 0, 0, 0, 0);
                Function.Call(Hash.SET_TEXT_EDGE, 1, 0, 0, 0, 205);
                if (alignRight)
                {
                    Function.Call(Hash.SET_TEXT_RIGHT_JUSTIFY, true);
                    Function.Call(Hash.SET_TEXT_WRAP, 0f, x);
                }
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
            }
            catch { }
        }
    }
}
