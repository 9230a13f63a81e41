using System;
using System.Linq;
using UnityEngine;

namespace Belrador.ConfigurationParasite
{
    /// <summary>
    /// Asks for consent questions when the player is back on the main menu, one popup per
    /// unanswered mod. A question holds back as long as any popup is open, so the base game
    /// popups are answered first; after a failure no further question is asked.
    /// </summary>
    internal static class Consent
    {
        /// <summary>
        /// The delay counts from when the menu last became ready. For example, ready at 10.0 s
        /// means the first question shows at 11.5 s at the earliest.
        /// </summary>
        private const float SettleDelay = 1.5f; // lets the main menu settle first

        /// <summary>
        /// -1 means "no settled menu yet". Any interruption resets it, so the settle delay starts
        /// over.
        /// </summary>
        private static float s_menuSince = -1f;
        private static bool s_failed;
        private static bool s_done;

        public static void Tick()
        {
            // Once nothing is pending, s_done stays set, so requests registered later in the
            // session are never asked.
            if (s_failed || s_done) return;

            try
            {
                var fejd = FejdStartup.instance;
                if (fejd == null || fejd.m_mainMenu == null || !fejd.m_mainMenu.activeInHierarchy
                    || !UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible() || Localization.instance == null)
                {
                    // Leaving the menu, an open popup or missing localization all restart the
                    // wait, so a question never overlaps another popup.
                    s_menuSince = -1f;
                    return;
                }

                if (s_menuSince < 0f) s_menuSince = Time.unscaledTime;
                if (Time.unscaledTime - s_menuSince < SettleDelay) return;

                // Requests are asked in registration order, mod by mod. Shown skips a request
                // already pushed this session even if it was never answered; Asked is the
                // persisted answer flag.
                var pending = Parasite.Mods.SelectMany(mod => mod.ConsentRequests)
                    .FirstOrDefault(request => !request.Asked.Value && !request.Shown);
                if (pending != null)
                    Show(pending);
                else
                    s_done = true;
            }
            catch (Exception e)
            {
                s_failed = true;
                Parasite.Log.LogWarning($"Consent question not shown: {e}");
            }
        }

        private static void Show(ConsentRequest request)
        {
            // Marked before pushing, so the next tick cannot pick the same request while its popup
            // is open.
            request.Shown = true;
            UnifiedPopup.Push(new YesNoPopup(
                request.TitleToken,
                request.TextToken,
                () => Answer(request, true),
                () => Answer(request, false)));
        }

        private static void Answer(ConsentRequest request, bool accepted)
        {
            // The popup is closed first. The answer is stored before Asked, so Asked is only true
            // once a value has been written.
            UnifiedPopup.Pop();
            request.Setting.Value = accepted;
            request.Asked.Value = true;
            Parasite.Log.LogInfo($"Consent for {request.Setting.Definition}: {(accepted ? "accepted" : "refused")}.");
        }
    }
}
