using System;
using UnityEngine;

namespace Belrador.ConfigurationParasite
{
    /// <summary>
    /// One driver for all hosting mods: re-reads roles once a second, hides the settings that do
    /// not apply in the current game, and drives the consent questions. Stops itself on the first
    /// failure.
    /// </summary>
    internal sealed class ParasiteDriver : MonoBehaviour
    {
        private float _nextCheck;
        /// <summary>
        /// Null until the first check, so the first check always writes visibility.
        /// </summary>
        private bool? _wasClient;

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Parasite.Log.LogWarning($"Settings driver stopped (consent questions, F1 visibility): {e}");
                enabled = false;
            }
        }

        private void Tick()
        {
            // Consent runs every frame; only the role check is throttled.
            Consent.Tick();

            if (Time.unscaledTime < _nextCheck) return;
            // The role is checked at most once per second of unscaled time.
            _nextCheck = Time.unscaledTime + 1f;

            var isClient = Parasite.IsClient;
            // Browsable is rewritten only when the role changes, not on every check.
            if (_wasClient == isClient) return;

            _wasClient = isClient;
            foreach (var mod in Parasite.Mods)
                foreach (var setting in mod.Settings)
                    setting.Attributes.Browsable = setting.IsVisible(isClient);
        }
    }
}
