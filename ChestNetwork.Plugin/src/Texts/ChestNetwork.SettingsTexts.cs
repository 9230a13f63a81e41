/*
 * Holds the fixed text for the settings screen in eight languages, plus the constants that fit its
 * keys together. Callers pick a language table by its name, then look up an entry in that table by
 * key. Each key is Prefix, an underscore and a dotted-style path such as section_general or
 * filling_minimumreserve, and most settings come as a label with a matching _desc entry. The
 * quick-stack category labels use one key per entry of Categories. All values are built once when
 * the type is first used and are never changed, so the tables can be read from any call site
 * without setup.
 */
using System.Collections.Generic;

namespace ChestNetwork.Plugin.Texts
{
	/// <summary>
	/// The static class needs no instance or initialisation call. The property and fields below are
	/// filled by their initialisers on first access to the type, before any member is read.
	/// </summary>
	internal static class SettingsTexts
	{
		/// <summary>
		/// This string begins every key in the language tables below, followed by an underscore,
		/// for example "chestnetwork_cfg_section_general". Renaming it does not change those
		/// literal keys, so it and the keys must be kept in step by hand.
		/// </summary>
		public const string Prefix = "chestnetwork_cfg";

		/// <summary>
		/// Six category names, in a fixed order. Each one, lowercased and appended to
		/// "chestnetwork_cfg_quickstack_includedcategories_", gives a label key present in every
		/// language table. For example, "Ammo" gives
		/// "chestnetwork_cfg_quickstack_includedcategories_ammo", which maps to "Ammunition" in
		/// English and "Munitions" in French. A new entry here needs a matching key in each table,
		/// or that label has no text in any language.
		/// </summary>
		public static readonly IReadOnlyList<string> Categories = new[] { "Material", "Trophy", "Consumable", "Fish", "Ammo", "Misc" };

		/// <summary>
		/// The outer key names a language ("English", "French", "German", "Spanish",
		/// "Portuguese_Brazilian", "Polish", "Russian", "Chinese"), and the inner dictionary maps
		/// setting keys to display text. Both levels use the default string comparer, which is
		/// ordinal and case-sensitive, so "english" or a key with a wrong letter case finds
		/// nothing. The indexer throws KeyNotFoundException for a missing language or key, and
		/// TryGetValue returns false instead. The entries are written as index initialisers, which
		/// call the setter, so a key repeated inside one table overwrites the earlier text without
		/// any error. Each table carries the same keys, so a key added to one must be added to all
		/// of them, or that language lacks the text.
		/// </summary>
		public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ByLanguage { get; } = new Dictionary<string, IReadOnlyDictionary<string, string>>
		{
			["English"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "General",
				["chestnetwork_cfg_section_containers"] = "Network chests",
				["chestnetwork_cfg_section_interaction"] = "Interaction",
				["chestnetwork_cfg_section_filling"] = "Filling machines",
				["chestnetwork_cfg_section_autorefuel"] = "Automatic refuel",
				["chestnetwork_cfg_section_quickstack"] = "Quick stack",
				["chestnetwork_cfg_section_armorstand"] = "Armor stand",

				["chestnetwork_cfg_general_enabled"] = "Use the chest network",
				["chestnetwork_cfg_general_enabled_desc"] = "Build and craft with the resources of the chests in the crafting station network.",
				["chestnetwork_cfg_general_keeponeperchest"] = "Keep one of each item per chest",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "Building, crafting and filling machines leave one unit of each item in every chest while other chests can provide it, so quick stack still finds that chest.",

				["chestnetwork_cfg_containers_usecarts"] = "Take from carts",
				["chestnetwork_cfg_containers_usecarts_desc"] = "Carts in the network count as chests: their content can be used.",
				["chestnetwork_cfg_containers_useships"] = "Take from ships",
				["chestnetwork_cfg_containers_useships_desc"] = "Ships in the network count as chests: their content can be used.",
				["chestnetwork_cfg_containers_allowequippeditems"] = "Consume equipped items",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "Items you wear can be spent when building or crafting.",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Shift + E actions",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "The alternate use (Shift + E, gamepad included) fills machines, stores items and dresses armor stands.",
				["chestnetwork_cfg_interaction_shortcut"] = "Extra shortcut",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "Additional key doing the same as Shift + E on the object under the crosshair.",
				["chestnetwork_cfg_interaction_fillall"] = "Fill all machines of a kind",
				["chestnetwork_cfg_interaction_fillall_desc"] = "On a machine, Shift + A (the key typing A, whatever the keyboard layout) fills every machine of the network using the same fuel (smelters, fires, torches...), nearest first. That key does nothing else meanwhile. Keyboard only.",

				["chestnetwork_cfg_filling_enabled"] = "Fill machines",
				["chestnetwork_cfg_filling_enabled_desc"] = "Fill smelters and fires from the chests of the network.",
				["chestnetwork_cfg_filling_inventoryuse"] = "Use my inventory",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "Whether your inventory is used when filling machines: never, before or after the chests.",
				["chestnetwork_cfg_filling_minimumreserve"] = "Minimum reserve",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "Units of each item always left in the chests when filling machines.",

				["chestnetwork_cfg_autorefuel_enabled"] = "Refuel machines by themselves",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "Fires, torches, smelters and stone ovens take fuel from the chests of their own network each time they burn a unit. Never from a player's inventory. Imposed by the server.",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "Minimum reserve (refuel)",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "Units of each fuel always left in the chests by the automatic refuel.",

				["chestnetwork_cfg_quickstack_enabled"] = "Quick stack",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "Shift + E on a chest stores your items into the network chests that already hold them.",
				["chestnetwork_cfg_quickstack_includedcategories"] = "Stored categories",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "Item types stored by quick stack. The hotbar row and equipped items are never stored.",

				["chestnetwork_cfg_armorstand_enabled"] = "Dress armor stands",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "Shift + E on an armor stand dresses it, or swaps your armor with it.",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "Take from the hotbar",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "Dressing an armor stand may take armor placed in the hotbar row.",
				["chestnetwork_cfg_armorstand_openonuse"] = "Open with E",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "E on an armor stand opens a panel with one cell per slot, instead of dropping the piece on the ground.",

				["chestnetwork_cfg_inventoryuse_never"] = "Never",
				["chestnetwork_cfg_inventoryuse_first"] = "Before the chests",
				["chestnetwork_cfg_inventoryuse_last"] = "After the chests",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "Materials",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "Trophies",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "Consumables",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "Fish",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "Ammunition",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "Miscellaneous",

				["chestnetwork_cfg_section_telemetry"] = "Telemetry",
				["chestnetwork_cfg_telemetry_enabled"] = "Share anonymous usage statistics",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "Help improve ChestNetwork by sending anonymous usage statistics: features used and errors met. No personal data.",
				["chestnetwork_cfg_telemetry_consent_title"] = "Help improve ChestNetwork?",
				["chestnetwork_cfg_telemetry_consent_text"] = "ChestNetwork would like to collect anonymous usage statistics to improve the mod: which features are used, how often, and the errors met. No personal data is collected (no Steam ID, player name, world or position). You can change your choice at any time in Settings > Mods. Details on the mod page (Privacy and telemetry). Do you agree?",
			},
			["French"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "Général",
				["chestnetwork_cfg_section_containers"] = "Coffres du réseau",
				["chestnetwork_cfg_section_interaction"] = "Interaction",
				["chestnetwork_cfg_section_filling"] = "Remplissage des machines",
				["chestnetwork_cfg_section_autorefuel"] = "Recharge automatique",
				["chestnetwork_cfg_section_quickstack"] = "Rangement rapide",
				["chestnetwork_cfg_section_armorstand"] = "Porte-armure",

				["chestnetwork_cfg_general_enabled"] = "Utiliser le réseau de coffres",
				["chestnetwork_cfg_general_enabled_desc"] = "Construire et fabriquer avec les ressources des coffres du réseau d'établis.",
				["chestnetwork_cfg_general_keeponeperchest"] = "Garder 1 exemplaire par coffre",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "Construire, fabriquer et remplir les machines laisse 1 exemplaire de chaque objet dans chaque coffre tant que les autres coffres suffisent : le rangement rapide retrouve ainsi ce coffre.",

				["chestnetwork_cfg_containers_usecarts"] = "Puiser dans les chariots",
				["chestnetwork_cfg_containers_usecarts_desc"] = "Les chariots du réseau comptent comme des coffres : leur contenu peut être utilisé.",
				["chestnetwork_cfg_containers_useships"] = "Puiser dans les bateaux",
				["chestnetwork_cfg_containers_useships_desc"] = "Les bateaux du réseau comptent comme des coffres : leur contenu peut être utilisé.",
				["chestnetwork_cfg_containers_allowequippeditems"] = "Consommer les objets équipés",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "Les objets que vous portez peuvent être dépensés pour construire ou fabriquer.",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Actions Maj + E",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "L'utilisation alternative (Maj + E, manette comprise) remplit les machines, range les objets et garnit les porte-armures.",
				["chestnetwork_cfg_interaction_shortcut"] = "Raccourci supplémentaire",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "Touche supplémentaire qui fait la même chose que Maj + E sur l'objet visé.",
				["chestnetwork_cfg_interaction_fillall"] = "Remplir toutes les machines d'un type",
				["chestnetwork_cfg_interaction_fillall_desc"] = "Sur une machine, Maj + A (la touche qui tape A, quelle que soit la disposition du clavier) remplit toutes les machines du réseau qui utilisent le même combustible (fours, feux, torches...), de la plus proche à la plus éloignée. Cette touche ne fait rien d'autre pendant ce temps. Clavier seulement.",

				["chestnetwork_cfg_filling_enabled"] = "Remplir les machines",
				["chestnetwork_cfg_filling_enabled_desc"] = "Remplit les fours et les feux depuis les coffres du réseau.",
				["chestnetwork_cfg_filling_inventoryuse"] = "Utiliser mon inventaire",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "Si votre inventaire sert à remplir les machines : jamais, avant ou après les coffres.",
				["chestnetwork_cfg_filling_minimumreserve"] = "Réserve minimale",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "Unités de chaque objet toujours laissées dans les coffres lors du remplissage.",

				["chestnetwork_cfg_autorefuel_enabled"] = "Recharge automatique des machines",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "Feux, torches, fours et fours en pierre puisent leur combustible dans les coffres de leur réseau à chaque unité brûlée. Jamais dans l'inventaire d'un joueur. Imposé par le serveur.",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "Réserve minimale (recharge)",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "Unités de chaque combustible toujours laissées dans les coffres par la recharge automatique.",

				["chestnetwork_cfg_quickstack_enabled"] = "Rangement rapide",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "Maj + E sur un coffre range vos objets dans les coffres du réseau qui en contiennent déjà.",
				["chestnetwork_cfg_quickstack_includedcategories"] = "Catégories rangées",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "Types d'objets rangés. La barre rapide et les objets équipés ne sont jamais rangés.",

				["chestnetwork_cfg_armorstand_enabled"] = "Garnir les porte-armures",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "Maj + E sur un porte-armure le garnit, ou échange votre armure avec lui.",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "Prendre depuis la barre d'équipement",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "Garnir un porte-armure peut prendre l'armure placée dans la barre d'équipement.",
				["chestnetwork_cfg_armorstand_openonuse"] = "Ouvrir avec E",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "E sur un porte-armure ouvre un panneau avec une case par emplacement, au lieu de faire tomber la pièce au sol.",

				["chestnetwork_cfg_inventoryuse_never"] = "Jamais",
				["chestnetwork_cfg_inventoryuse_first"] = "Avant les coffres",
				["chestnetwork_cfg_inventoryuse_last"] = "Après les coffres",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "Matériaux",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "Trophées",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "Consommables",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "Poissons",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "Munitions",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "Divers",

				["chestnetwork_cfg_section_telemetry"] = "Télémétrie",
				["chestnetwork_cfg_telemetry_enabled"] = "Partager des statistiques d'utilisation anonymes",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "Aide à améliorer ChestNetwork en envoyant des statistiques d'utilisation anonymes : fonctions utilisées et erreurs rencontrées. Aucune donnée personnelle.",
				["chestnetwork_cfg_telemetry_consent_title"] = "Aider à améliorer ChestNetwork ?",
				["chestnetwork_cfg_telemetry_consent_text"] = "ChestNetwork souhaite collecter des statistiques d'utilisation anonymes pour améliorer le mod : fonctions utilisées, fréquence d'utilisation et erreurs rencontrées. Aucune donnée personnelle n'est collectée (ni identifiant Steam, ni nom de joueur, ni monde, ni position). Vous pouvez changer d'avis à tout moment dans Paramètres > Mods. Détails sur la page du mod (Privacy and telemetry). Acceptez-vous ?",
			},
			["German"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "Allgemein",
				["chestnetwork_cfg_section_containers"] = "Truhen im Netz",
				["chestnetwork_cfg_section_interaction"] = "Interaktion",
				["chestnetwork_cfg_section_filling"] = "Maschinen befüllen",
				["chestnetwork_cfg_section_autorefuel"] = "Automatisches Nachfüllen",
				["chestnetwork_cfg_section_quickstack"] = "Schnell verstauen",
				["chestnetwork_cfg_section_armorstand"] = "Rüstungsständer",

				["chestnetwork_cfg_general_enabled"] = "Truhennetz verwenden",
				["chestnetwork_cfg_general_enabled_desc"] = "Mit den Ressourcen der Truhen im Werkbanknetz bauen und herstellen.",
				["chestnetwork_cfg_general_keeponeperchest"] = "Ein Exemplar pro Truhe behalten",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "Bauen, Herstellen und Befüllen lassen von jedem Gegenstand ein Exemplar in jeder Truhe, solange andere Truhen genug liefern, damit „Schnell verstauen“ diese Truhe weiterhin findet.",

				["chestnetwork_cfg_containers_usecarts"] = "Aus Karren nehmen",
				["chestnetwork_cfg_containers_usecarts_desc"] = "Karren im Netz zählen als Truhen: ihr Inhalt kann verwendet werden.",
				["chestnetwork_cfg_containers_useships"] = "Aus Schiffen nehmen",
				["chestnetwork_cfg_containers_useships_desc"] = "Schiffe im Netz zählen als Truhen: ihr Inhalt kann verwendet werden.",
				["chestnetwork_cfg_containers_allowequippeditems"] = "Ausgerüstete Gegenstände verbrauchen",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "Getragene Gegenstände können beim Bauen oder Herstellen verbraucht werden.",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Umschalt + E Aktionen",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "Die alternative Benutzung (Umschalt + E, auch Gamepad) befüllt Maschinen, verstaut Gegenstände und bestückt Rüstungsständer.",
				["chestnetwork_cfg_interaction_shortcut"] = "Zusätzliche Taste",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "Zusätzliche Taste, die auf das anvisierte Objekt dasselbe wie Umschalt + E bewirkt.",
				["chestnetwork_cfg_interaction_fillall"] = "Alle Maschinen einer Art befüllen",
				["chestnetwork_cfg_interaction_fillall_desc"] = "Befüllt auf einer Maschine mit Umschalt + A (die Taste, die A schreibt, unabhängig vom Tastaturlayout) alle Maschinen des Netzwerks mit demselben Brennstoff (Öfen, Feuer, Fackeln...), die nächste zuerst. Diese Taste bewirkt dabei nichts anderes. Nur Tastatur.",

				["chestnetwork_cfg_filling_enabled"] = "Maschinen befüllen",
				["chestnetwork_cfg_filling_enabled_desc"] = "Befüllt Öfen und Feuer aus den Truhen des Netzes.",
				["chestnetwork_cfg_filling_inventoryuse"] = "Mein Inventar verwenden",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "Ob dein Inventar beim Befüllen von Maschinen genutzt wird: nie, vor oder nach den Truhen.",
				["chestnetwork_cfg_filling_minimumreserve"] = "Mindestreserve",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "Einheiten jedes Gegenstands, die beim Befüllen immer in den Truhen bleiben.",

				["chestnetwork_cfg_autorefuel_enabled"] = "Maschinen selbst nachfüllen",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "Feuer, Fackeln, Öfen und Steinöfen nehmen bei jeder verbrannten Einheit Brennstoff aus den Truhen ihres Netzes. Nie aus dem Inventar eines Spielers. Vom Server vorgegeben.",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "Mindestreserve (Nachfüllen)",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "Einheiten jedes Brennstoffs, die das automatische Nachfüllen immer in den Truhen lässt.",

				["chestnetwork_cfg_quickstack_enabled"] = "Schnell verstauen",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "Umschalt + E auf eine Truhe verstaut deine Gegenstände in den Netztruhen, die sie bereits enthalten.",
				["chestnetwork_cfg_quickstack_includedcategories"] = "Verstaute Kategorien",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "Verstaute Gegenstandstypen. Schnellleiste und ausgerüstete Gegenstände werden nie verstaut.",

				["chestnetwork_cfg_armorstand_enabled"] = "Rüstungsständer bestücken",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "Umschalt + E auf einen Rüstungsständer bestückt ihn oder tauscht deine Rüstung mit ihm.",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "Aus der Schnellleiste nehmen",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "Beim Bestücken eines Rüstungsständers darf Rüstung aus der Schnellleiste genommen werden.",
				["chestnetwork_cfg_armorstand_openonuse"] = "Mit E öffnen",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "E auf einen Rüstungsständer öffnet ein Fenster mit einem Feld pro Platz, statt das Teil auf den Boden fallen zu lassen.",

				["chestnetwork_cfg_inventoryuse_never"] = "Nie",
				["chestnetwork_cfg_inventoryuse_first"] = "Vor den Truhen",
				["chestnetwork_cfg_inventoryuse_last"] = "Nach den Truhen",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "Materialien",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "Trophäen",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "Verbrauchsgüter",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "Fische",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "Munition",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "Sonstiges",

				["chestnetwork_cfg_section_telemetry"] = "Telemetrie",
				["chestnetwork_cfg_telemetry_enabled"] = "Anonyme Nutzungsstatistiken teilen",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "Hilf, ChestNetwork zu verbessern, indem anonyme Nutzungsstatistiken gesendet werden: genutzte Funktionen und aufgetretene Fehler. Keine persönlichen Daten.",
				["chestnetwork_cfg_telemetry_consent_title"] = "ChestNetwork verbessern helfen?",
				["chestnetwork_cfg_telemetry_consent_text"] = "ChestNetwork möchte anonyme Nutzungsstatistiken sammeln, um den Mod zu verbessern: genutzte Funktionen, wie oft, und aufgetretene Fehler. Es werden keine persönlichen Daten gesammelt (keine Steam-ID, kein Spielername, keine Welt, keine Position). Du kannst deine Wahl jederzeit unter Einstellungen > Mods ändern. Details auf der Seite des Mods (Privacy and telemetry). Bist du einverstanden?",
			},
			["Spanish"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "General",
				["chestnetwork_cfg_section_containers"] = "Cofres de la red",
				["chestnetwork_cfg_section_interaction"] = "Interacción",
				["chestnetwork_cfg_section_filling"] = "Rellenar máquinas",
				["chestnetwork_cfg_section_autorefuel"] = "Recarga automática",
				["chestnetwork_cfg_section_quickstack"] = "Guardado rápido",
				["chestnetwork_cfg_section_armorstand"] = "Soporte de armadura",

				["chestnetwork_cfg_general_enabled"] = "Usar la red de cofres",
				["chestnetwork_cfg_general_enabled_desc"] = "Construir y fabricar con los recursos de los cofres de la red de mesas de trabajo.",
				["chestnetwork_cfg_general_keeponeperchest"] = "Dejar 1 unidad por cofre",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "Construir, fabricar y rellenar máquinas deja 1 unidad de cada objeto en cada cofre mientras otros cofres basten, para que el guardado rápido siga encontrando ese cofre.",

				["chestnetwork_cfg_containers_usecarts"] = "Tomar de los carros",
				["chestnetwork_cfg_containers_usecarts_desc"] = "Los carros de la red cuentan como cofres: su contenido se puede usar.",
				["chestnetwork_cfg_containers_useships"] = "Tomar de los barcos",
				["chestnetwork_cfg_containers_useships_desc"] = "Los barcos de la red cuentan como cofres: su contenido se puede usar.",
				["chestnetwork_cfg_containers_allowequippeditems"] = "Consumir objetos equipados",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "Los objetos que llevas puestos se pueden gastar al construir o fabricar.",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Acciones Mayús + E",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "El uso alternativo (Mayús + E, mando incluido) rellena máquinas, guarda objetos y equipa soportes de armadura.",
				["chestnetwork_cfg_interaction_shortcut"] = "Atajo adicional",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "Tecla adicional que hace lo mismo que Mayús + E sobre el objeto apuntado.",
				["chestnetwork_cfg_interaction_fillall"] = "Llenar todas las máquinas de un tipo",
				["chestnetwork_cfg_interaction_fillall_desc"] = "Sobre una máquina, Mayús + A (la tecla que escribe A, sea cual sea la distribución del teclado) llena todas las máquinas de la red que usan el mismo combustible (hornos, fuegos, antorchas...), de la más cercana a la más lejana. Mientras tanto esa tecla no hace nada más. Solo teclado.",

				["chestnetwork_cfg_filling_enabled"] = "Rellenar máquinas",
				["chestnetwork_cfg_filling_enabled_desc"] = "Rellena hornos y fuegos desde los cofres de la red.",
				["chestnetwork_cfg_filling_inventoryuse"] = "Usar mi inventario",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "Si tu inventario se usa al rellenar máquinas: nunca, antes o después de los cofres.",
				["chestnetwork_cfg_filling_minimumreserve"] = "Reserva mínima",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "Unidades de cada objeto que siempre se dejan en los cofres al rellenar.",

				["chestnetwork_cfg_autorefuel_enabled"] = "Recargar las máquinas solas",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "Hogueras, antorchas, hornos y hornos de piedra toman combustible de los cofres de su red cada vez que queman una unidad. Nunca del inventario de un jugador. Impuesto por el servidor.",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "Reserva mínima (recarga)",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "Unidades de cada combustible que la recarga automática deja siempre en los cofres.",

				["chestnetwork_cfg_quickstack_enabled"] = "Guardado rápido",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "Mayús + E sobre un cofre guarda tus objetos en los cofres de la red que ya los contienen.",
				["chestnetwork_cfg_quickstack_includedcategories"] = "Categorías guardadas",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "Tipos de objetos guardados. La barra rápida y los objetos equipados nunca se guardan.",

				["chestnetwork_cfg_armorstand_enabled"] = "Equipar soportes de armadura",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "Mayús + E sobre un soporte de armadura lo equipa o intercambia tu armadura con él.",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "Tomar de la barra rápida",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "Equipar un soporte de armadura puede tomar armadura de la barra rápida.",
				["chestnetwork_cfg_armorstand_openonuse"] = "Abrir con E",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "E sobre un soporte de armadura abre un panel con una casilla por ranura, en lugar de dejar caer la pieza al suelo.",

				["chestnetwork_cfg_inventoryuse_never"] = "Nunca",
				["chestnetwork_cfg_inventoryuse_first"] = "Antes de los cofres",
				["chestnetwork_cfg_inventoryuse_last"] = "Después de los cofres",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "Materiales",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "Trofeos",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "Consumibles",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "Peces",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "Munición",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "Varios",

				["chestnetwork_cfg_section_telemetry"] = "Telemetría",
				["chestnetwork_cfg_telemetry_enabled"] = "Compartir estadísticas de uso anónimas",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "Ayuda a mejorar ChestNetwork enviando estadísticas de uso anónimas: funciones usadas y errores encontrados. Sin datos personales.",
				["chestnetwork_cfg_telemetry_consent_title"] = "¿Ayudar a mejorar ChestNetwork?",
				["chestnetwork_cfg_telemetry_consent_text"] = "ChestNetwork quiere recopilar estadísticas de uso anónimas para mejorar el mod: qué funciones se usan, con qué frecuencia y los errores encontrados. No se recopila ningún dato personal (ni ID de Steam, ni nombre de jugador, ni mundo, ni posición). Puedes cambiar tu elección en cualquier momento en Ajustes > Mods. Detalles en la página del mod (Privacy and telemetry). ¿Aceptas?",
			},
			["Portuguese_Brazilian"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "Geral",
				["chestnetwork_cfg_section_containers"] = "Baús da rede",
				["chestnetwork_cfg_section_interaction"] = "Interação",
				["chestnetwork_cfg_section_filling"] = "Abastecer máquinas",
				["chestnetwork_cfg_section_autorefuel"] = "Recarga automática",
				["chestnetwork_cfg_section_quickstack"] = "Guardar rápido",
				["chestnetwork_cfg_section_armorstand"] = "Suporte de armadura",

				["chestnetwork_cfg_general_enabled"] = "Usar a rede de baús",
				["chestnetwork_cfg_general_enabled_desc"] = "Construir e fabricar com os recursos dos baús da rede de bancadas.",
				["chestnetwork_cfg_general_keeponeperchest"] = "Manter 1 unidade por baú",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "Construir, fabricar e abastecer máquinas deixa 1 unidade de cada item em cada baú enquanto outros baús bastarem, para que o \"Guardar rápido\" continue encontrando esse baú.",

				["chestnetwork_cfg_containers_usecarts"] = "Pegar das carroças",
				["chestnetwork_cfg_containers_usecarts_desc"] = "As carroças da rede contam como baús: seu conteúdo pode ser usado.",
				["chestnetwork_cfg_containers_useships"] = "Pegar dos barcos",
				["chestnetwork_cfg_containers_useships_desc"] = "Os barcos da rede contam como baús: seu conteúdo pode ser usado.",
				["chestnetwork_cfg_containers_allowequippeditems"] = "Consumir itens equipados",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "Os itens que você veste podem ser gastos ao construir ou fabricar.",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Ações Shift + E",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "O uso alternativo (Shift + E, controle incluído) abastece máquinas, guarda itens e veste suportes de armadura.",
				["chestnetwork_cfg_interaction_shortcut"] = "Atalho adicional",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "Tecla adicional que faz o mesmo que Shift + E no objeto mirado.",
				["chestnetwork_cfg_interaction_fillall"] = "Abastecer todas as máquinas de um tipo",
				["chestnetwork_cfg_interaction_fillall_desc"] = "Em uma máquina, Shift + A (a tecla que digita A, seja qual for o layout do teclado) abastece todas as máquinas da rede que usam o mesmo combustível (fornos, fogueiras, tochas...), da mais próxima à mais distante. Enquanto isso, essa tecla não faz mais nada. Apenas teclado.",

				["chestnetwork_cfg_filling_enabled"] = "Abastecer máquinas",
				["chestnetwork_cfg_filling_enabled_desc"] = "Abastece fornos e fogueiras com os baús da rede.",
				["chestnetwork_cfg_filling_inventoryuse"] = "Usar meu inventário",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "Se o seu inventário é usado ao abastecer máquinas: nunca, antes ou depois dos baús.",
				["chestnetwork_cfg_filling_minimumreserve"] = "Reserva mínima",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "Unidades de cada item sempre deixadas nos baús ao abastecer.",

				["chestnetwork_cfg_autorefuel_enabled"] = "Recarregar as máquinas sozinhas",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "Fogueiras, tochas, fornalhas e fornos de pedra pegam combustível dos baús da própria rede a cada unidade queimada. Nunca do inventário de um jogador. Imposto pelo servidor.",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "Reserva mínima (recarga)",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "Unidades de cada combustível que a recarga automática sempre deixa nos baús.",

				["chestnetwork_cfg_quickstack_enabled"] = "Guardar rápido",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "Shift + E em um baú guarda seus itens nos baús da rede que já os contêm.",
				["chestnetwork_cfg_quickstack_includedcategories"] = "Categorias guardadas",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "Tipos de item guardados. A barra rápida e os itens equipados nunca são guardados.",

				["chestnetwork_cfg_armorstand_enabled"] = "Vestir suportes de armadura",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "Shift + E em um suporte de armadura o veste ou troca sua armadura com ele.",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "Pegar da barra rápida",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "Vestir um suporte de armadura pode pegar armadura da barra rápida.",
				["chestnetwork_cfg_armorstand_openonuse"] = "Abrir com E",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "E em um suporte de armadura abre um painel com um espaço por encaixe, em vez de derrubar a peça no chão.",

				["chestnetwork_cfg_inventoryuse_never"] = "Nunca",
				["chestnetwork_cfg_inventoryuse_first"] = "Antes dos baús",
				["chestnetwork_cfg_inventoryuse_last"] = "Depois dos baús",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "Materiais",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "Troféus",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "Consumíveis",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "Peixes",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "Munição",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "Diversos",

				["chestnetwork_cfg_section_telemetry"] = "Telemetria",
				["chestnetwork_cfg_telemetry_enabled"] = "Compartilhar estatísticas de uso anônimas",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "Ajude a melhorar o ChestNetwork enviando estatísticas de uso anônimas: recursos usados e erros encontrados. Nenhum dado pessoal.",
				["chestnetwork_cfg_telemetry_consent_title"] = "Ajudar a melhorar o ChestNetwork?",
				["chestnetwork_cfg_telemetry_consent_text"] = "O ChestNetwork gostaria de coletar estatísticas de uso anônimas para melhorar o mod: quais recursos são usados, com que frequência e os erros encontrados. Nenhum dado pessoal é coletado (nem ID Steam, nem nome do jogador, nem mundo, nem posição). Você pode mudar sua escolha a qualquer momento em Configurações > Mods. Detalhes na página do mod (Privacy and telemetry). Você concorda?",
			},
			["Polish"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "Ogólne",
				["chestnetwork_cfg_section_containers"] = "Skrzynie w sieci",
				["chestnetwork_cfg_section_interaction"] = "Interakcja",
				["chestnetwork_cfg_section_filling"] = "Napełnianie maszyn",
				["chestnetwork_cfg_section_autorefuel"] = "Automatyczne uzupełnianie",
				["chestnetwork_cfg_section_quickstack"] = "Szybkie odkładanie",
				["chestnetwork_cfg_section_armorstand"] = "Stojak na zbroję",

				["chestnetwork_cfg_general_enabled"] = "Używaj sieci skrzyń",
				["chestnetwork_cfg_general_enabled_desc"] = "Buduj i wytwarzaj z zasobów skrzyń w sieci stołów warsztatowych.",
				["chestnetwork_cfg_general_keeponeperchest"] = "Zostaw 1 sztukę w każdej skrzyni",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "Budowanie, wytwarzanie i napełnianie maszyn zostawia 1 sztukę każdego przedmiotu w każdej skrzyni, dopóki inne skrzynie wystarczają, aby szybkie odkładanie nadal znajdowało tę skrzynię.",

				["chestnetwork_cfg_containers_usecarts"] = "Bierz z wozów",
				["chestnetwork_cfg_containers_usecarts_desc"] = "Wozy w sieci liczą się jako skrzynie: ich zawartość może zostać użyta.",
				["chestnetwork_cfg_containers_useships"] = "Bierz ze statków",
				["chestnetwork_cfg_containers_useships_desc"] = "Statki w sieci liczą się jako skrzynie: ich zawartość może zostać użyta.",
				["chestnetwork_cfg_containers_allowequippeditems"] = "Zużywaj założone przedmioty",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "Noszone przedmioty mogą zostać zużyte przy budowaniu lub wytwarzaniu.",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Akcje Shift + E",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "Alternatywne użycie (Shift + E, także pad) napełnia maszyny, odkłada przedmioty i ubiera stojaki na zbroję.",
				["chestnetwork_cfg_interaction_shortcut"] = "Dodatkowy skrót",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "Dodatkowy klawisz działający jak Shift + E na wskazanym obiekcie.",
				["chestnetwork_cfg_interaction_fillall"] = "Napełnij wszystkie maszyny danego typu",
				["chestnetwork_cfg_interaction_fillall_desc"] = "Na maszynie Shift + A (klawisz wpisujący A, niezależnie od układu klawiatury) napełnia wszystkie maszyny sieci używające tego samego paliwa (piece, ogniska, pochodnie...), od najbliższej. Ten klawisz nie robi wtedy nic innego. Tylko klawiatura.",

				["chestnetwork_cfg_filling_enabled"] = "Napełniaj maszyny",
				["chestnetwork_cfg_filling_enabled_desc"] = "Napełnia piece i ogniska ze skrzyń w sieci.",
				["chestnetwork_cfg_filling_inventoryuse"] = "Używaj mojego ekwipunku",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "Czy twój ekwipunek jest używany przy napełnianiu maszyn: nigdy, przed lub po skrzyniach.",
				["chestnetwork_cfg_filling_minimumreserve"] = "Minimalna rezerwa",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "Liczba sztuk każdego przedmiotu zawsze pozostawiana w skrzyniach przy napełnianiu.",

				["chestnetwork_cfg_autorefuel_enabled"] = "Maszyny uzupełniają się same",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "Ogniska, pochodnie, piece i piece kamienne biorą paliwo ze skrzyń swojej sieci po każdej spalonej jednostce. Nigdy z ekwipunku gracza. Narzucone przez serwer.",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "Minimalna rezerwa (uzupełnianie)",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "Jednostki każdego paliwa, które automatyczne uzupełnianie zawsze zostawia w skrzyniach.",

				["chestnetwork_cfg_quickstack_enabled"] = "Szybkie odkładanie",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "Shift + E na skrzyni odkłada twoje przedmioty do skrzyń w sieci, które już je zawierają.",
				["chestnetwork_cfg_quickstack_includedcategories"] = "Odkładane kategorie",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "Odkładane typy przedmiotów. Pasek szybkiego dostępu i założone przedmioty nigdy nie są odkładane.",

				["chestnetwork_cfg_armorstand_enabled"] = "Ubieraj stojaki na zbroję",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "Shift + E na stojaku na zbroję ubiera go lub wymienia z nim twoją zbroję.",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "Bierz z paska szybkiego dostępu",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "Ubieranie stojaka na zbroję może brać zbroję z paska szybkiego dostępu.",
				["chestnetwork_cfg_armorstand_openonuse"] = "Otwieraj klawiszem E",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "E na stojaku na zbroję otwiera panel z jednym polem na każde miejsce, zamiast upuszczać przedmiot na ziemię.",

				["chestnetwork_cfg_inventoryuse_never"] = "Nigdy",
				["chestnetwork_cfg_inventoryuse_first"] = "Przed skrzyniami",
				["chestnetwork_cfg_inventoryuse_last"] = "Po skrzyniach",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "Materiały",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "Trofea",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "Przedmioty użytkowe",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "Ryby",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "Amunicja",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "Różne",

				["chestnetwork_cfg_section_telemetry"] = "Telemetria",
				["chestnetwork_cfg_telemetry_enabled"] = "Udostępniaj anonimowe statystyki użycia",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "Pomóż ulepszyć ChestNetwork, wysyłając anonimowe statystyki użycia: używane funkcje i napotkane błędy. Bez danych osobowych.",
				["chestnetwork_cfg_telemetry_consent_title"] = "Pomóc ulepszyć ChestNetwork?",
				["chestnetwork_cfg_telemetry_consent_text"] = "ChestNetwork chce zbierać anonimowe statystyki użycia, aby ulepszyć moda: które funkcje są używane, jak często i jakie błędy występują. Żadne dane osobowe nie są zbierane (ani Steam ID, ani nazwa gracza, ani świat, ani pozycja). Możesz zmienić wybór w dowolnym momencie w Ustawienia > Mody. Szczegóły na stronie moda (Privacy and telemetry). Czy się zgadzasz?",
			},
			["Russian"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "Общие",
				["chestnetwork_cfg_section_containers"] = "Сундуки сети",
				["chestnetwork_cfg_section_interaction"] = "Взаимодействие",
				["chestnetwork_cfg_section_filling"] = "Заправка машин",
				["chestnetwork_cfg_section_autorefuel"] = "Автозаправка",
				["chestnetwork_cfg_section_quickstack"] = "Быстрая раскладка",
				["chestnetwork_cfg_section_armorstand"] = "Стойка для брони",

				["chestnetwork_cfg_general_enabled"] = "Использовать сеть сундуков",
				["chestnetwork_cfg_general_enabled_desc"] = "Строить и создавать предметы из ресурсов сундуков в сети верстаков.",
				["chestnetwork_cfg_general_keeponeperchest"] = "Оставлять 1 штуку в сундуке",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "Строительство, создание предметов и заправка машин оставляют по 1 штуке каждого предмета в каждом сундуке, пока хватает других сундуков, чтобы быстрая раскладка находила этот сундук.",

				["chestnetwork_cfg_containers_usecarts"] = "Брать из повозок",
				["chestnetwork_cfg_containers_usecarts_desc"] = "Повозки в сети считаются сундуками: их содержимое можно использовать.",
				["chestnetwork_cfg_containers_useships"] = "Брать из кораблей",
				["chestnetwork_cfg_containers_useships_desc"] = "Корабли в сети считаются сундуками: их содержимое можно использовать.",
				["chestnetwork_cfg_containers_allowequippeditems"] = "Расходовать надетые предметы",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "Надетые предметы могут расходоваться при строительстве и создании предметов.",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Действия Shift + E",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "Альтернативное использование (Shift + E, включая геймпад) заправляет машины, раскладывает предметы и одевает стойки для брони.",
				["chestnetwork_cfg_interaction_shortcut"] = "Дополнительная клавиша",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "Дополнительная клавиша, действующая как Shift + E на объект под прицелом.",
				["chestnetwork_cfg_interaction_fillall"] = "Заполнить все машины одного типа",
				["chestnetwork_cfg_interaction_fillall_desc"] = "На машине Shift + A (клавиша, которая печатает A, при любой раскладке) заполняет все машины сети с тем же топливом (печи, костры, факелы...), начиная с ближайшей. Эта клавиша при этом больше ничего не делает. Только клавиатура.",

				["chestnetwork_cfg_filling_enabled"] = "Заправлять машины",
				["chestnetwork_cfg_filling_enabled_desc"] = "Заправляет печи и костры из сундуков сети.",
				["chestnetwork_cfg_filling_inventoryuse"] = "Использовать мой инвентарь",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "Используется ли ваш инвентарь при заправке машин: никогда, до или после сундуков.",
				["chestnetwork_cfg_filling_minimumreserve"] = "Минимальный запас",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "Количество каждого предмета, которое всегда остаётся в сундуках при заправке.",

				["chestnetwork_cfg_autorefuel_enabled"] = "Машины заправляются сами",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "Костры, факелы, печи и каменные печи берут топливо из сундуков своей сети после каждой сгоревшей единицы. Никогда из инвентаря игрока. Задаётся сервером.",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "Минимальный запас (автозаправка)",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "Единицы каждого топлива, которые автозаправка всегда оставляет в сундуках.",

				["chestnetwork_cfg_quickstack_enabled"] = "Быстрая раскладка",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "Shift + E на сундуке раскладывает ваши предметы по сундукам сети, где они уже есть.",
				["chestnetwork_cfg_quickstack_includedcategories"] = "Раскладываемые категории",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "Типы раскладываемых предметов. Панель быстрого доступа и надетые предметы никогда не раскладываются.",

				["chestnetwork_cfg_armorstand_enabled"] = "Одевать стойки для брони",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "Shift + E на стойке для брони одевает её или меняет вашу броню на её.",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "Брать с панели быстрого доступа",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "При одевании стойки для брони можно брать броню с панели быстрого доступа.",
				["chestnetwork_cfg_armorstand_openonuse"] = "Открывать клавишей E",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "E на стойке для брони открывает панель с ячейкой для каждого места, вместо того чтобы ронять предмет на землю.",

				["chestnetwork_cfg_inventoryuse_never"] = "Никогда",
				["chestnetwork_cfg_inventoryuse_first"] = "До сундуков",
				["chestnetwork_cfg_inventoryuse_last"] = "После сундуков",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "Материалы",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "Трофеи",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "Расходуемое",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "Рыба",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "Боеприпасы",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "Разное",

				["chestnetwork_cfg_section_telemetry"] = "Телеметрия",
				["chestnetwork_cfg_telemetry_enabled"] = "Отправлять анонимную статистику использования",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "Помогите улучшить ChestNetwork, отправляя анонимную статистику использования: используемые функции и возникшие ошибки. Без личных данных.",
				["chestnetwork_cfg_telemetry_consent_title"] = "Помочь улучшить ChestNetwork?",
				["chestnetwork_cfg_telemetry_consent_text"] = "ChestNetwork хотел бы собирать анонимную статистику использования, чтобы улучшить мод: какие функции используются, как часто и какие ошибки возникают. Личные данные не собираются (ни Steam ID, ни имя игрока, ни мир, ни позиция). Вы можете изменить выбор в любой момент в Настройки > Моды. Подробности на странице мода (Privacy and telemetry). Вы согласны?",
			},
			["Chinese"] = new Dictionary<string, string>
			{
				["chestnetwork_cfg_section_general"] = "常规",
				["chestnetwork_cfg_section_containers"] = "网络中的箱子",
				["chestnetwork_cfg_section_interaction"] = "交互",
				["chestnetwork_cfg_section_filling"] = "填充机器",
				["chestnetwork_cfg_section_autorefuel"] = "自动补充燃料",
				["chestnetwork_cfg_section_quickstack"] = "快速存放",
				["chestnetwork_cfg_section_armorstand"] = "盔甲架",

				["chestnetwork_cfg_general_enabled"] = "使用箱子网络",
				["chestnetwork_cfg_general_enabled_desc"] = "使用工作台网络中箱子里的资源进行建造和制作。",
				["chestnetwork_cfg_general_keeponeperchest"] = "每个箱子保留1个",
				["chestnetwork_cfg_general_keeponeperchest_desc"] = "建造、制作和填充机器时，只要其他箱子足够，每个箱子中每种物品都会保留1个，以便快速存放仍能找到该箱子。",

				["chestnetwork_cfg_containers_usecarts"] = "从推车拿取",
				["chestnetwork_cfg_containers_usecarts_desc"] = "网络中的推车视为箱子：可以使用其中的物品。",
				["chestnetwork_cfg_containers_useships"] = "从船只拿取",
				["chestnetwork_cfg_containers_useships_desc"] = "网络中的船只视为箱子：可以使用其中的物品。",
				["chestnetwork_cfg_containers_allowequippeditems"] = "消耗已装备的物品",
				["chestnetwork_cfg_containers_allowequippeditems_desc"] = "建造或制作时可以消耗你穿戴的物品。",

				["chestnetwork_cfg_interaction_usealtinteract"] = "Shift + E 操作",
				["chestnetwork_cfg_interaction_usealtinteract_desc"] = "备用操作（Shift + E，包括手柄）用于填充机器、存放物品和装扮盔甲架。",
				["chestnetwork_cfg_interaction_shortcut"] = "额外快捷键",
				["chestnetwork_cfg_interaction_shortcut_desc"] = "对准星下的物体执行与 Shift + E 相同操作的额外按键。",
				["chestnetwork_cfg_interaction_fillall"] = "填充同类所有机器",
				["chestnetwork_cfg_interaction_fillall_desc"] = "对准一台机器时，Shift + A（输入 A 的那个键，与键盘布局无关）填充网络中使用相同燃料的所有机器（熔炉、火堆、火把……），由近及远。此时该键不执行其他操作。仅限键盘。",

				["chestnetwork_cfg_filling_enabled"] = "填充机器",
				["chestnetwork_cfg_filling_enabled_desc"] = "从网络中的箱子为熔炉和火堆填充。",
				["chestnetwork_cfg_filling_inventoryuse"] = "使用我的背包",
				["chestnetwork_cfg_filling_inventoryuse_desc"] = "填充机器时是否使用你的背包：从不、在箱子之前或之后。",
				["chestnetwork_cfg_filling_minimumreserve"] = "最低保留量",
				["chestnetwork_cfg_filling_minimumreserve_desc"] = "填充时每种物品始终留在箱子中的数量。",

				["chestnetwork_cfg_autorefuel_enabled"] = "机器自动补充燃料",
				["chestnetwork_cfg_autorefuel_enabled_desc"] = "篝火、火把、熔炉和石炉每烧完一单位燃料，就从所在网络的箱子中取燃料。从不取用玩家的物品栏。由服务器设定。",
				["chestnetwork_cfg_autorefuel_minimumreserve"] = "最低保留量（自动补充）",
				["chestnetwork_cfg_autorefuel_minimumreserve_desc"] = "自动补充始终在箱子中保留的每种燃料数量。",

				["chestnetwork_cfg_quickstack_enabled"] = "快速存放",
				["chestnetwork_cfg_quickstack_enabled_desc"] = "对箱子按 Shift + E，将物品存入网络中已有同类物品的箱子。",
				["chestnetwork_cfg_quickstack_includedcategories"] = "存放类别",
				["chestnetwork_cfg_quickstack_includedcategories_desc"] = "快速存放的物品类型。快捷栏和已装备物品永远不会被存放。",

				["chestnetwork_cfg_armorstand_enabled"] = "装扮盔甲架",
				["chestnetwork_cfg_armorstand_enabled_desc"] = "对盔甲架按 Shift + E 进行装扮，或与它交换盔甲。",
				["chestnetwork_cfg_armorstand_takefromhotbar"] = "从快捷栏拿取",
				["chestnetwork_cfg_armorstand_takefromhotbar_desc"] = "装扮盔甲架时可以拿取快捷栏中的盔甲。",
				["chestnetwork_cfg_armorstand_openonuse"] = "按 E 打开",
				["chestnetwork_cfg_armorstand_openonuse_desc"] = "对盔甲架按 E 会打开一个面板，每个位置一个格子，而不是让物品掉落在地上。",

				["chestnetwork_cfg_inventoryuse_never"] = "从不",
				["chestnetwork_cfg_inventoryuse_first"] = "在箱子之前",
				["chestnetwork_cfg_inventoryuse_last"] = "在箱子之后",

				["chestnetwork_cfg_quickstack_includedcategories_material"] = "材料",
				["chestnetwork_cfg_quickstack_includedcategories_trophy"] = "战利品",
				["chestnetwork_cfg_quickstack_includedcategories_consumable"] = "消耗品",
				["chestnetwork_cfg_quickstack_includedcategories_fish"] = "鱼",
				["chestnetwork_cfg_quickstack_includedcategories_ammo"] = "弹药",
				["chestnetwork_cfg_quickstack_includedcategories_misc"] = "杂项",

				["chestnetwork_cfg_section_telemetry"] = "遥测",
				["chestnetwork_cfg_telemetry_enabled"] = "分享匿名使用统计",
				["chestnetwork_cfg_telemetry_enabled_desc"] = "发送匿名使用统计以帮助改进 ChestNetwork：使用的功能和遇到的错误。不含任何个人数据。",
				["chestnetwork_cfg_telemetry_consent_title"] = "帮助改进 ChestNetwork？",
				["chestnetwork_cfg_telemetry_consent_text"] = "ChestNetwork 希望收集匿名使用统计以改进本模组：使用了哪些功能、使用频率以及遇到的错误。不会收集任何个人数据（不含 Steam ID、玩家名称、世界或位置）。你可以随时在 设置 > 模组 中更改选择。详情见模组页面（Privacy and telemetry）。是否同意？",
			},

		};
	}
}
