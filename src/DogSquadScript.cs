/*
 * Hooks a GTA V script into the game's tick and keyboard events and routes them to a squad of
 * companion dogs. The constructor builds one shared configuration, then audio, combat and target
 * components. It then builds a squad manager that takes all of them and a menu over that squad
 * manager. An exception there is only logged, so later fields stay null and no events are
 * subscribed. Each tick forgets released keys and updates the menu, then updates the squad and the
 * target tracking while the mod is enabled. Abort dismisses the squad and clears the target.
 */
using System;
using System.Collections.Generic;
using GTA;
using System.Windows.Forms;

namespace DogSquad
{
    // ─── GTA V SCRIPT PLUGIN ───────────────────────────────────────────────

    public class DogSquadScript : Script
    {
        private readonly DogConfiguration _config;
        private readonly DogAudioManager _audio;
        private readonly DogCombatController _combat;
        private readonly DogTargetManager _targetManager;
        private readonly DogSquadManager _squadManager;
        private readonly DogMenu _menu;

        /// <summary>
        /// A key is acted on only when it enters this set, so auto-repeated KeyDown events while it
        /// is held are ignored until KeyUp or a tick removes it.
        /// </summary>
        private readonly HashSet<Keys> _heldKeys = new HashSet<Keys>();

        public DogSquadScript()
        {
            try
            {
                _config = new DogConfiguration();
                CompatibilityChecks.Initialize(_config.DebugLogging);

                _audio = new DogAudioManager(_config);
                _combat = new DogCombatController(_config);
                _targetManager = new DogTargetManager(_config);
                _squadManager = new DogSquadManager(_config, _combat, _audio, _targetManager);
                _menu = new DogMenu(_squadManager, _config, null);

                Tick += OnTick;
                KeyDown += OnKeyDown;
                KeyUp += OnKeyUp;
                Aborted += OnAborted;

                DogFeedback.Notify(_config, "~b~Dog Squad loaded!~s~ Press ~y~F11~s~ for menu, ~g~Enter~s~ to toggle, ~r~E~s~ to attack, ~b~T~s~ to recall.");
                CompatibilityChecks.LogInfo("DogSquadScript successfully initialized.");
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Fatal exception during DogSquadScript constructor initialization.", ex);
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            try
            {
                // Drops keys the game no longer reports as pressed, so a missed KeyUp cannot leave
                // a key stuck and block later presses of it.
                _heldKeys.RemoveWhere(key => !Game.IsKeyPressed(key));
                // The menu updates before the ModEnabled check, so it keeps running while the mod
                // is disabled.
                _menu.OnTick();

                if (!_config.ModEnabled) return;

                _squadManager.OnTick();
                // Target tracking runs after the squad update in the same tick and receives the
                // squad manager's membership check as a delegate.
                _targetManager.OnTick(Game.Player.Character, _squadManager.IsSquadMember);
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Exception in DogSquadScript.OnTick.", ex);
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (!_heldKeys.Add(e.KeyCode)) return; // Prevent key-hold spam

                // The menu key is checked first, so it opens and closes the menu even when the mod
                // is disabled.
                if (e.KeyCode == _config.MenuKey)
                {
                    _menu.Toggle();
                    return;
                }

                // E and T skip the open menu so attack and recall still work; every other key,
                // including the toggle key, is consumed by the menu.
                if (_menu.IsOpen && e.KeyCode != Keys.E && e.KeyCode != Keys.T)
                {
                    _menu.HandleKeyDown(e.KeyCode);
                    return;
                }

                if (e.KeyCode == _config.ModToggleKey)
                {
                    HandleModToggle();
                    return;
                }

                if (!_config.ModEnabled) return;

                // E attacks besides the configured key, unless the menu or toggle key is also E,
                // since those checks come first.
                if (e.KeyCode == _config.QuickAttackKey || e.KeyCode == Keys.E)
                {
                    HandleQuickAttack();
                    return;
                }

                if (e.KeyCode == _config.QuickRecallKey || e.KeyCode == Keys.T)
                {
                    HandleQuickRecall();
                    return;
                }
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Exception in DogSquadScript.OnKeyDown.", ex);
            }
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            _heldKeys.Remove(e.KeyCode);
        }

        private void HandleModToggle()
        {
            // Flips the current flag through the squad manager instead of writing the
            // configuration directly.
            _squadManager.SetModeEnabled(!_config.ModEnabled);
        }

        private void HandleQuickAttack()
        {
            // The reason text is shown either way: red when the order succeeds, orange when it
            // fails.
            if (_squadManager.OrderAttackTarget(out string reason))
            {
                DogFeedback.Notify(_config, $"~r~{reason}~s~");
            }
            else
            {
                DogFeedback.Notify(_config, $"~o~{reason}~s~");
            }
        }

        private void HandleQuickRecall()
        {
            // With no active dogs, recall only posts a notice and issues no regroup order.
            if (_squadManager.ActiveCount == 0)
            {
                DogFeedback.Notify(_config, "Dog Squad: No dogs currently spawned.");
                return;
            }
            _squadManager.OrderRegroup();
        }

        private void OnAborted(object sender, EventArgs e)
        {
            try
            {
                CompatibilityChecks.LogInfo("DogSquadScript abort triggered. Cleaning up all entities and markers...");
                // Null-conditional calls cover a constructor that failed before these fields were
                // assigned.
                _squadManager?.DismissSquad();
                _targetManager?.ClearTarget();
                CompatibilityChecks.LogInfo("Cleanup completed cleanly.");
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Exception during DogSquadScript OnAborted cleanup.", ex);
            }
        }
    }
}
