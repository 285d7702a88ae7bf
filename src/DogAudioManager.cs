/*
 * Plays dog vocalizations and menu sounds through game natives, gated by the SoundEffects setting
 * and by cooldowns in Game.GameTime milliseconds. Attack and regroup orders share one squad-wide
 * timestamp, so a burst of orders across several dogs gives one bark per window. Combat barks use
 * a timestamp that the caller keeps for each dog. Failed native calls are logged or swallowed
 * rather than thrown.
 */
using System;
using GTA;
using GTA.Native;

namespace DogSquad
{
    public class DogAudioManager
    {
        private readonly DogConfiguration _config;
        private Random _rand;
        /// <summary>
        /// Shared by PlayAttackCommandSound and PlayRegroupSound. Starting at 0 means the first
        /// order barks once GameTime reaches that order's gate.
        /// </summary>
        private int _lastSquadBarkTime;

        public DogAudioManager(DogConfiguration config)
        {
            _config = config;
            _rand = new Random();
            _lastSquadBarkTime = 0;
        }

        public void PlayAttackCommandSound(Ped dogPed)
        {
            if (!_config.SoundEffects || dogPed == null || !dogPed.Exists() || !dogPed.IsAlive) return;

            int now = Game.GameTime;
            // An attack order within 1200 ms of the last squad bark from either order stays
            // silent.
            if (now - _lastSquadBarkTime < 1200) return;
            
            _lastSquadBarkTime = now;
            TriggerCanineVocalization(dogPed, "bark");

            SetCanineMood(dogPed, 1);
        }

        public void PlayCombatBark(Ped dogPed, ref int lastDogBarkTime)
        {
            if (!_config.SoundEffects || dogPed == null || !dogPed.Exists() || !dogPed.IsAlive) return;

            int now = Game.GameTime;
            // Cooldown is the configured interval plus jitter from -800 to 799 ms, with a floor of
            // 2000. With 3 s configured, a dog waits 2200 to 3799 ms; with 1 s, it always waits
            // 2000.
            int cooldown = (int)(_config.BarkIntervalSeconds * 1000f) + _rand.Next(-800, 800);
            if (cooldown < 2000) cooldown = 2000;

            if (now - lastDogBarkTime >= cooldown)
            {
                // Written back through ref so the caller's per-dog timestamp advances. About 65 of
                // 100 rolls give a bark and the rest a growl.
                lastDogBarkTime = now;
                string vocalType = _rand.Next(0, 100) < 65 ? "bark" : "growl";
                TriggerCanineVocalization(dogPed, vocalType);
            }
        }

        public void PlayRegroupSound(Ped dogPed)
        {
            if (!_config.SoundEffects || dogPed == null || !dogPed.Exists() || !dogPed.IsAlive) return;

            int now = Game.GameTime;
            // Uses a longer 2500 ms gate on the same timestamp, so a regroup shortly after an
            // attack bark stays silent.
            if (now - _lastSquadBarkTime < 2500) return;

            _lastSquadBarkTime = now;
            TriggerCanineVocalization(dogPed, "bark");

            SetCanineMood(dogPed, AlertState.None);
        }

        public void SetCanineMood(Ped dogPed, int mood)
        {
            try
            {
                if (dogPed != null && dogPed.Exists() && dogPed.IsAlive)
                {
                    Function.Call((Hash)0xCC97B29285B1DC3B, dogPed.Handle, mood);
                }
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Error setting animal mood.", ex);
            }
        }

        private void TriggerCanineVocalization(Ped dogPed, string vocalType)
        {
            try
            {
                Function.Call((Hash)0xEE066C7006C49C0A, dogPed.Handle, 3, vocalType);
                
                // Any value other than growl, compared case-insensitively, is voiced as BARK.
                string voiceLabel = vocalType.Equals("growl", StringComparison.OrdinalIgnoreCase) ? "GROWL" : "BARK";
                Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, dogPed.Handle, voiceLabel, "SPEECH_PARAMS_FORCE");
            }
            catch (Exception ex)
            {
                CompatibilityChecks.LogError("Error playing canine vocalization.", ex);
            }
        }

        /// <summary>
        /// Fire-and-forget frontend sound; exceptions are swallowed so menu input keeps working.
        /// </summary>
        public static void PlayMenuNavSound()
        {
            try { Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "NAV_UP_DOWN", "HUD_FRONTEND_DEFAULT_SOUNDSET", 1); } catch { }
        }

        public static void PlayMenuSelectSound()
        {
            try { Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", 1); } catch { }
        }

        public static void PlayMenuBackSound()
        {
            try { Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "BACK", "HUD_FRONTEND_DEFAULT_SOUNDSET", 1); } catch { }
        }
    }
}
