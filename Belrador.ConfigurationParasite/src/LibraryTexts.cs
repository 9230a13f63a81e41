/*
 * Supplies the library's own interface texts in eight languages, as a map from language name to a
 * map from token to text. Every language's inner map is built by Texts, so each one carries the
 * same four tokens declared as constants here.
 */
using System.Collections.Generic;

namespace Belrador.ConfigurationParasite
{
    public static class LibraryTexts
    {
        /// <summary>
        /// TextCatalog strips the leading "$" when it stores and checks keys, so
        /// "$belrador_cp_tab_mods" and "belrador_cp_tab_mods" count as the same key there.
        /// </summary>
        public const string TabMods = "$belrador_cp_tab_mods";
        public const string HostedNote = "$belrador_cp_hosted_note";
        public const string PressKey = "$belrador_cp_press_key";
        public const string KeyNone = "$belrador_cp_key_none";

        /// <summary>
        /// The language names match TextCatalog.Languages one for one, and no text is blank, so
        /// TextCatalog.Problems reports nothing for this map.
        /// </summary>
        public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ByLanguage { get; } =
            new Dictionary<string, IReadOnlyDictionary<string, string>>
            {
                ["English"] = Texts("Mods", "Chosen by the host, for every player in the game.", "Press a key (Esc: cancel, Backspace: none)", "None"),
                ["French"] = Texts("Mods", "Choisi par l'hôte, pour tous les joueurs de la partie.", "Appuyez sur une touche (Échap : annuler, Retour arrière : aucune)", "Aucune"),
                ["German"] = Texts("Mods", "Vom Host festgelegt, für alle Spieler der Partie.", "Taste drücken (Esc: abbrechen, Rücktaste: keine)", "Keine"),
                ["Spanish"] = Texts("Mods", "Lo elige el anfitrión, para todos los jugadores de la partida.", "Pulsa una tecla (Esc: cancelar, Retroceso: ninguna)", "Ninguna"),
                ["Portuguese_Brazilian"] = Texts("Mods", "Escolhido pelo anfitrião, para todos os jogadores da partida.", "Pressione uma tecla (Esc: cancelar, Backspace: nenhuma)", "Nenhuma"),
                ["Polish"] = Texts("Mody", "Wybiera gospodarz, dla wszystkich graczy w rozgrywce.", "Naciśnij klawisz (Esc: anuluj, Backspace: brak)", "Brak"),
                ["Russian"] = Texts("Моды", "Выбирает хост, для всех игроков в игре.", "Нажмите клавишу (Esc: отмена, Backspace: нет)", "Нет"),
                ["Chinese"] = Texts("模组", "由主机选择，适用于本局所有玩家。", "请按一个键（Esc：取消，退格：无）", "无"),
            };

        /// <summary>
        /// The arguments are positional, so callers must pass the tab label, the hosted note, the
        /// key prompt and the empty-key label in that order.
        /// </summary>
        private static IReadOnlyDictionary<string, string> Texts(
            string tabMods, string hostedNote, string pressKey, string keyNone) =>
            new Dictionary<string, string>
            {
                [TabMods] = tabMods,
                [HostedNote] = hostedNote,
                [PressKey] = pressKey,
                [KeyNone] = keyNone,
            };
    }
}
