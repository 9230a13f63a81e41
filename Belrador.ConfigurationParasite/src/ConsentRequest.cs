/*
 * Holds one yes/no consent question: the entry that takes the answer, the entry that records it
 * was asked, two text tokens, and a Shown flag that Consent sets before pushing the popup.
 */
using BepInEx.Configuration;

namespace Belrador.ConfigurationParasite
{
    internal sealed class ConsentRequest
    {
        public ConsentRequest(ConfigEntry<bool> setting, ConfigEntry<bool> asked, string titleToken, string textToken)
        {
            Setting = setting;
            Asked = asked;
            TitleToken = titleToken;
            TextToken = textToken;
        }

        public ConfigEntry<bool> Setting { get; }
        public ConfigEntry<bool> Asked { get; }
        public string TitleToken { get; }
        public string TextToken { get; }
        public bool Shown { get; set; }
    }
}
