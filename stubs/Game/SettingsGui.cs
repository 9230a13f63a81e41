// Stand-in for the game's settings pages (Valheim.SettingsGui): the contract a tab page keeps with
// the settings screen, the gameplay page that holds the native toggle, slider and button, and the
// tooltip that shows a setting's name and description.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();

    /// <summary>A page of the settings screen, as the screen drives it.</summary>
    public interface ISettingsTab
    {
        event Action<string, int> SharedSettingChanged;

        void Initialize();

        void OnTabOpen(Button backButton, Button okButton);

        /// <summary>The page applies its values and calls back when done.</summary>
        void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback);

        void OnBack();

        void Terminate();
    }

    public class GameplaySettings : MonoBehaviour
    {
        public Toggle m_toggleRun;
        public Slider m_autoBackups;
        public Button m_resetTutorial;

        /// <summary>Called by the reset button (wired in the saved screen).</summary>
        public void ResetTutorial() => Console.WriteLine("Tutorials reset: they will show again.");
    }

    /// <summary>Shows the localized title and text of its tokens; the platform ids, when set, take
    /// the text's place on those platforms.</summary>
    public class SettingsTooltip : MonoBehaviour
    {
        public string m_titleId = string.Empty;
        public string m_textId = string.Empty;
        public string m_textIdSwitch = string.Empty;
        public string m_textIdPlayStation = string.Empty;
        public string m_textIdXbox = string.Empty;

        public void SetTexts(string titleToken, string textToken)
        {
            m_titleId = titleToken;
            m_textId = textToken;
        }
    }
}
