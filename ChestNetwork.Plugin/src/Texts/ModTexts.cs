// Texte des notifications et libellés du mod. Valheim ne traduit que les textes
// dont la clé commence par "$", on garde donc des clés publiées pour chaque
// langue supportée.
using System.Linq;

namespace ChestNetwork.Plugin.Texts
{
    // Clés de texte localisables du mod. Les traductions des langues proposées
    // figurent plus bas.
    internal static class ModTexts
    {
        // Remplissage depuis les coffres du réseau.
        public const string FillPreparing = "$chestnetwork_fill_preparing";
        /// <summary>
        /// The English text and each translation ask the player to try again, so this reports a
        /// refusal that can be retried, not a lasting state. Each of the eight tables in Texts sets
        /// this key through the constant, so changing the string value here renames the key in
        /// every table at once. A table written with a literal key instead would stop matching.
        /// </summary>
        public const string FillMachineBusy = "$chestnetwork_fill_machine_busy";
        /// <summary>
        /// The key stays within the $chestnetwork_ prefix shared by the other constants, which
        /// keeps it apart from any other key in the same lookup. Two constants must never share one
        /// value. The tables are filled through the indexer, so a second entry with an equal key
        /// would silently replace the first instead of throwing.
        /// </summary>
        public const string FillAlreadyFull = "$chestnetwork_fill_already_full";
        /// <summary>
        /// This key is separate from FillAlreadyFull. The English text says there is nothing to add
        /// rather than that the target is full, so a caller can report which of the two conditions
        /// ended a fill. Its value has no $ markers, so no arguments are needed when it is shown.
        /// </summary>
        public const string FillNothingToAdd = "$chestnetwork_fill_nothing_to_add";
        /// <summary>
        /// This is a short hover label with no markers. Each translation is a plain verb phrase
        /// about filling from chests, so it can sit next to other hover actions such as
        /// FillAllHoverAction without needing arguments.
        /// </summary>
        public const string FillHoverAction = "$chestnetwork_fill_hover";
        /// <summary>
        /// The text has no $1 or $2 marker, so it can be shown as it stands. Every translation
        /// keeps the "chest network:" lead-in followed by a trailing ellipsis, which marks an
        /// ongoing wait rather than a result.
        /// </summary>
        public const string WaitingForContainers = "$chestnetwork_waiting_for_containers";

        // Remplissage de toutes les machines du même type.
        public const string FillAllHoverAction = "$chestnetwork_fill_all_hover";
        /// <summary>
        /// This key has two markers: $1 is the machine count and $2 follows it. For example, with
        /// $1 = 3 and $2 = X, English gives "3 machine(s) filled: X" and Polish gives "Napełniono
        /// maszyny: 3 (X)". Russian also moves $2 into brackets. Because the position of each
        /// marker differs between tables but its number does not, callers must pass the arguments
        /// by meaning, count first, and never rely on word order.
        /// </summary>
        public const string FillAllDone = "$chestnetwork_fill_all_done";
        /// <summary>
        /// This key has one marker, the number of machines left unfilled. English reads "Not enough
        /// in the chests for $1 machine(s)". Polish and Russian move $1 to the end after a colon,
        /// so the argument must be a bare count with no unit attached.
        /// </summary>
        public const string FillAllShort = "$chestnetwork_fill_all_short";
        /// <summary>
        /// This key has one marker, a count of machines skipped because another player uses them.
        /// With $1 = 2, English reads "2 machine(s) used by another player, skipped". Polish and
        /// Russian turn it into a trailing "…: 2".
        /// </summary>
        public const string FillAllBusy = "$chestnetwork_fill_all_busy";

        // Réparation de tous les objets.
        public const string RepairAllDone = "$chestnetwork_repair_all_done";
        /// <summary>
        /// Every table starts this text with "$1 +" followed by the local word for click. Whatever
        /// is passed as $1 is therefore shown as the thing combined with a click, ahead of the
        /// action it triggers. The marker is never translated, so the same argument works in all
        /// eight languages.
        /// </summary>
        public const string RepairAllHint = "$chestnetwork_repair_all_hint";

        // Rangement de l'inventaire dans le réseau.
        public const string StoreHoverAction = "$chestnetwork_store_hover";
        /// <summary>
        /// The text names a crafting station network, and the French, Spanish, Portuguese, German,
        /// Polish, Russian and Chinese versions all use their word for workbench or crafting
        /// station. The message therefore refers to a chest that belongs to no such network, not to
        /// a chest that is merely full.
        /// </summary>
        public const string StoreNotInNetwork = "$chestnetwork_store_not_in_network";
        /// <summary>
        /// This has no markers. Like FillPreparing and ArmorPreparing it ends with an ellipsis in
        /// every table, marking a step that is still running.
        /// </summary>
        public const string StorePreparing = "$chestnetwork_store_preparing";
        /// <summary>
        /// This key has no markers. English "Nothing to store" sits beside StoreFull, so a caller
        /// can tell an empty supply apart from a lack of room when it reports a store attempt.
        /// </summary>
        public const string StoreNothing = "$chestnetwork_store_nothing";
        /// <summary>
        /// Here $1 qualifies the chest that is full. Passing "Stone" gives "Stone chest full" in
        /// English, "Coffre de Stone plein" in French and "Stone箱子已满" in Chinese. The argument is
        /// inserted as given with no grammatical change, so it should be a bare name.
        /// </summary>
        public const string StoreFull = "$chestnetwork_store_full";
        /// <summary>
        /// This key has two markers, and every table keeps $1 as the number of items and $2 as the
        /// number of chests. With $1 = 12 and $2 = 3, English reads "Stored 12 item(s) in 3
        /// chest(s)" and Russian reads "Сложено предметов: 12, сундуков: 3". Swapping the arguments
        /// would swap these meanings in all languages.
        /// </summary>
        public const string StoreDone = "$chestnetwork_store_done";

        // Support d'armure.
        public const string ArmorFillHover = "$chestnetwork_armor_fill_hover";
        /// <summary>
        /// This hover label is a second one for the armor stand, beside ArmorFillHover. The English
        /// texts "Dress the stand" and "Swap armor" describe two different actions, so a caller
        /// chooses one key or the other rather than combining them. Neither text has markers.
        /// </summary>
        public const string ArmorSwapHover = "$chestnetwork_armor_swap_hover";
        /// <summary>
        /// This has no markers. It is the armor stand's counterpart to StoreNothing and
        /// FillNothingToAdd: a plain notice that no armor was found.
        /// </summary>
        public const string ArmorNothing = "$chestnetwork_armor_nothing";
        /// <summary>
        /// This has no markers and ends with an ellipsis in each table, matching the other
        /// "preparing" texts for fills and stores.
        /// </summary>
        public const string ArmorPreparing = "$chestnetwork_armor_preparing";
        /// <summary>
        /// This mirrors FillMachineBusy for the armor stand. Each translation asks the player to
        /// try again and has no markers, so it can be shown without arguments.
        /// </summary>
        public const string ArmorBusy = "$chestnetwork_armor_busy";

        // Slots de l'armure montrés par le support d'armure.
        public const string SlotHelmet = "$chestnetwork_slot_helmet";
        /// <summary>
        /// The slot names from here to SlotBackLeft are plain labels with no markers. Each table
        /// gives all eight of them.
        /// </summary>
        public const string SlotCape = "$chestnetwork_slot_cape";
        /// <summary>
        /// In English the value "Chest" is the body slot, not a container. French uses "Torse" and
        /// German uses "Brust". Do not confuse it with PanelChests, whose text refers to storage
        /// chests.
        /// </summary>
        public const string SlotChest = "$chestnetwork_slot_chest";
        public const string SlotLegs = "$chestnetwork_slot_legs";
        /// <summary>
        /// The right and left hand slots, and the back right and back left slots below, come in
        /// pairs. Their values differ only in side, so swapping two constants would swap the labels
        /// shown to the player in every language.
        /// </summary>
        public const string SlotHandRight = "$chestnetwork_slot_hand_right";
        public const string SlotHandLeft = "$chestnetwork_slot_hand_left";
        public const string SlotBackRight = "$chestnetwork_slot_back_right";
        public const string SlotBackLeft = "$chestnetwork_slot_back_left";
        /// <summary>
        /// This is the panel's heading for the chests of the network. It has no marker, unlike
        /// PanelNoTarget below.
        /// </summary>
        public const string PanelChests = "$chestnetwork_panel_chests";
        /// <summary>
        /// This has no markers. Its text says the network holds no item, which separates the empty
        /// case from PanelNoTarget, where a specific thing is missing.
        /// </summary>
        public const string PanelEmpty = "$chestnetwork_panel_empty";
        /// <summary>
        /// This key and PanelNarrow form a pair of opposite labels, "Widen the panel" and "Narrow
        /// the panel". Neither has markers.
        /// </summary>
        public const string PanelWiden = "$chestnetwork_panel_widen";
        public const string PanelNarrow = "$chestnetwork_panel_narrow";
        /// <summary>
        /// This key has one marker, naming what no chest of the network holds. With $1 = "Resin",
        /// English reads "No chest of the network holds Resin". Chinese puts the marker at the end
        /// of the sentence, after the verb.
        /// </summary>
        public const string PanelNoTarget = "$chestnetwork_panel_no_target";
        /// <summary>
        /// This has no markers. Its text states that the hotbar and equipped items are never
        /// stored. It is a fixed notice, with nothing inserted at run time.
        /// </summary>
        public const string PanelProtected = "$chestnetwork_panel_protected";

        // Catégories de l'inventaire trié.
        public const string CategoryMaterials = "$chestnetwork_category_materials";
        /// <summary>
        /// The category keys from here to CategoryMisc are fixed headings with no markers, and each
        /// table provides all eleven. The English text of this one, "To cook and ferment", covers
        /// items that still need processing rather than finished food.
        /// </summary>
        public const string CategoryToPrepare = "$chestnetwork_category_to_prepare";
        public const string CategoryFood = "$chestnetwork_category_food";
        /// <summary>
        /// This is the heading for meads and potions, kept apart from CategoryFood above in every
        /// table.
        /// </summary>
        public const string CategoryMeads = "$chestnetwork_category_meads";
        public const string CategoryAmmo = "$chestnetwork_category_ammo";
        /// <summary>
        /// In each table this heading covers weapons together with shields, so shields are grouped
        /// under this key and not under CategoryArmor.
        /// </summary>
        public const string CategoryWeapons = "$chestnetwork_category_weapons";
        public const string CategoryArmor = "$chestnetwork_category_armor";
        public const string CategoryTools = "$chestnetwork_category_tools";
        public const string CategoryTrophies = "$chestnetwork_category_trophies";
        public const string CategoryFish = "$chestnetwork_category_fish";
        /// <summary>
        /// This is the last category heading. Its English text is "Miscellaneous". Like the others
        /// it has no markers, so it can be shown without arguments.
        /// </summary>
        public const string CategoryMisc = "$chestnetwork_category_misc";
        /// <summary>
        /// This holds "English", which is exactly the key of the first table in Texts. Keys are
        /// compared case by case, so this value must keep the same spelling and case as that
        /// table's key for the two to match.
        /// </summary>
        private const string Fallback = "English";

        /// <summary>
        /// Texts maps a language name to a table from text key to translated text. It is built
        /// once, when the class is first used. Entries go in through the indexer initializer, so a
        /// repeated language or key silently overwrites the earlier one instead of throwing. Both
        /// levels use the default string comparer, which is case-sensitive, so "english" or
        /// "portuguese_brazilian" would not be found. The eight language keys must be spelled
        /// exactly as written here.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
            Texts = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
            {
                ["English"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "Preparing to fill...",
                    [FillMachineBusy] = "Machine used by another player, try again",
                    [FillAlreadyFull] = "Already full",
                    [FillNothingToAdd] = "Nothing to add",
                    [FillHoverAction] = "Fill from chests",
                    [WaitingForContainers] = "Chest network: waiting for containers held by other players...",
                    [FillAllHoverAction] = "Fill every machine like this one",
                    [FillAllDone] = "$1 machine(s) filled: $2",
                    [FillAllShort] = "Not enough in the chests for $1 machine(s)",
                    [FillAllBusy] = "$1 machine(s) used by another player, skipped",
                    [RepairAllDone] = "$1 item(s) repaired",
                    [RepairAllHint] = "$1 + click: repair every item",
                    [StoreHoverAction] = "Store in network (items already there)",
                    [StoreNotInNetwork] = "This chest is not in a crafting station network",
                    [StorePreparing] = "Preparing to store...",
                    [StoreNothing] = "Nothing to store",
                    [StoreFull] = "$1 chest full",
                    [StoreDone] = "Stored $1 item(s) in $2 chest(s)",
                    [ArmorFillHover] = "Dress the stand",
                    [ArmorSwapHover] = "Swap armor",
                    [ArmorNothing] = "No armor found",
                    [ArmorPreparing] = "Preparing the armor stand...",
                    [ArmorBusy] = "Armor stand used by another player, try again",
                    [SlotHelmet] = "Helmet",
                    [SlotCape] = "Cape",
                    [SlotChest] = "Chest",
                    [SlotLegs] = "Legs",
                    [SlotHandRight] = "Right hand",
                    [SlotHandLeft] = "Left hand",
                    [SlotBackRight] = "Back right",
                    [SlotBackLeft] = "Back left",
                    [PanelChests] = "Network chests",
                    [PanelEmpty] = "No item in the network",
                    [PanelWiden] = "Widen the panel",
                    [PanelNarrow] = "Narrow the panel",
                    [PanelNoTarget] = "No chest of the network holds $1",
                    [PanelProtected] = "Hotbar and equipped items are never stored",
                    [CategoryMaterials] = "Materials",
                    [CategoryToPrepare] = "To cook and ferment",
                    [CategoryFood] = "Food",
                    [CategoryMeads] = "Meads and potions",
                    [CategoryAmmo] = "Ammunition",
                    [CategoryWeapons] = "Weapons and shields",
                    [CategoryArmor] = "Armor and accessories",
                    [CategoryTools] = "Tools and torches",
                    [CategoryTrophies] = "Trophies",
                    [CategoryFish] = "Fish",
                    [CategoryMisc] = "Miscellaneous",
                },
                ["French"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "Préparation du remplissage...",
                    [FillMachineBusy] = "Machine utilisée par un autre joueur, réessayez",
                    [FillAlreadyFull] = "Déjà plein",
                    [FillNothingToAdd] = "Rien à ajouter",
                    [FillHoverAction] = "Remplir depuis les coffres",
                    [WaitingForContainers] = "Réseau de coffres : attente des coffres détenus par d'autres joueurs...",
                    [FillAllHoverAction] = "Remplir toutes les machines de ce type",
                    [FillAllDone] = "$1 machine(s) remplie(s) : $2",
                    [FillAllShort] = "Pas assez dans les coffres pour $1 machine(s)",
                    [FillAllBusy] = "$1 machine(s) utilisée(s) par un autre joueur, ignorée(s)",
                    [RepairAllDone] = "$1 objet(s) réparé(s)",
                    [RepairAllHint] = "$1 + clic : réparer tous les objets",
                    [StoreHoverAction] = "Ranger dans le réseau (items déjà présents)",
                    [StoreNotInNetwork] = "Ce coffre n'est pas dans un réseau d'établis",
                    [StorePreparing] = "Préparation du rangement...",
                    [StoreNothing] = "Rien à ranger",
                    [StoreFull] = "Coffre de $1 plein",
                    [StoreDone] = "$1 objet(s) rangé(s) dans $2 coffre(s)",
                    [ArmorFillHover] = "Garnir",
                    [ArmorSwapHover] = "Échanger l'armure",
                    [ArmorNothing] = "Aucune armure trouvée",
                    [ArmorPreparing] = "Préparation du porte-armure...",
                    [ArmorBusy] = "Porte-armure utilisé par un autre joueur, réessayez",
                    [SlotHelmet] = "Casque",
                    [SlotCape] = "Cape",
                    [SlotChest] = "Torse",
                    [SlotLegs] = "Pantalon",
                    [SlotHandRight] = "Main droite",
                    [SlotHandLeft] = "Main gauche",
                    [SlotBackRight] = "Dos droit",
                    [SlotBackLeft] = "Dos gauche",
                    [PanelChests] = "Coffres du réseau",
                    [PanelEmpty] = "Aucun objet dans le réseau",
                    [PanelWiden] = "Élargir le panneau",
                    [PanelNarrow] = "Réduire le panneau",
                    [PanelNoTarget] = "Aucun coffre du réseau ne contient $1",
                    [PanelProtected] = "La barre rapide et les objets équipés ne sont jamais rangés",
                    [CategoryMaterials] = "Matériaux",
                    [CategoryToPrepare] = "À cuisiner et à fermenter",
                    [CategoryFood] = "Nourriture",
                    [CategoryMeads] = "Hydromels et potions",
                    [CategoryAmmo] = "Munitions",
                    [CategoryWeapons] = "Armes et boucliers",
                    [CategoryArmor] = "Armures et accessoires",
                    [CategoryTools] = "Outils et torches",
                    [CategoryTrophies] = "Trophées",
                    [CategoryFish] = "Poissons",
                    [CategoryMisc] = "Divers",
                },
                ["German"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "Befüllung wird vorbereitet...",
                    [FillMachineBusy] = "Maschine wird von einem anderen Spieler benutzt, versuche es erneut",
                    [FillAlreadyFull] = "Bereits voll",
                    [FillNothingToAdd] = "Nichts hinzuzufügen",
                    [FillHoverAction] = "Aus Truhen befüllen",
                    [WaitingForContainers] = "Truhennetzwerk: warte auf Truhen anderer Spieler...",
                    [FillAllHoverAction] = "Alle Maschinen dieser Art befüllen",
                    [FillAllDone] = "$1 Maschine(n) befüllt: $2",
                    [FillAllShort] = "Nicht genug in den Truhen für $1 Maschine(n)",
                    [FillAllBusy] = "$1 Maschine(n) von einem anderen Spieler benutzt, übersprungen",
                    [RepairAllDone] = "$1 Gegenstand/Gegenstände repariert",
                    [RepairAllHint] = "$1 + Klick: alle Gegenstände reparieren",
                    [StoreHoverAction] = "Im Netzwerk einlagern (bereits vorhandene Gegenstände)",
                    [StoreNotInNetwork] = "Diese Truhe gehört zu keinem Werkbanknetzwerk",
                    [StorePreparing] = "Einlagerung wird vorbereitet...",
                    [StoreNothing] = "Nichts einzulagern",
                    [StoreFull] = "Truhe für $1 voll",
                    [StoreDone] = "$1 Gegenstände in $2 Truhe(n) eingelagert",
                    [ArmorFillHover] = "Ständer ausstatten",
                    [ArmorSwapHover] = "Rüstung tauschen",
                    [ArmorNothing] = "Keine Rüstung gefunden",
                    [ArmorPreparing] = "Rüstungsständer wird vorbereitet...",
                    [ArmorBusy] = "Rüstungsständer wird von einem anderen Spieler benutzt, versuche es erneut",
                    [SlotHelmet] = "Helm",
                    [SlotCape] = "Umhang",
                    [SlotChest] = "Brust",
                    [SlotLegs] = "Beine",
                    [SlotHandRight] = "Rechte Hand",
                    [SlotHandLeft] = "Linke Hand",
                    [SlotBackRight] = "Rücken rechts",
                    [SlotBackLeft] = "Rücken links",
                    [PanelChests] = "Truhen im Netzwerk",
                    [PanelEmpty] = "Keine Gegenstände im Netzwerk",
                    [PanelWiden] = "Panel verbreitern",
                    [PanelNarrow] = "Panel verschmälern",
                    [PanelNoTarget] = "Keine Truhe des Netzwerks enthält $1",
                    [PanelProtected] = "Schnellleiste und ausgerüstete Gegenstände werden nie eingelagert",
                    [CategoryMaterials] = "Materialien",
                    [CategoryToPrepare] = "Zum Kochen und Gären",
                    [CategoryFood] = "Nahrung",
                    [CategoryMeads] = "Met und Tränke",
                    [CategoryAmmo] = "Munition",
                    [CategoryWeapons] = "Waffen und Schilde",
                    [CategoryArmor] = "Rüstung und Zubehör",
                    [CategoryTools] = "Werkzeuge und Fackeln",
                    [CategoryTrophies] = "Trophäen",
                    [CategoryFish] = "Fische",
                    [CategoryMisc] = "Verschiedenes",
                },
                ["Spanish"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "Preparando el llenado...",
                    [FillMachineBusy] = "Máquina en uso por otro jugador, inténtalo de nuevo",
                    [FillAlreadyFull] = "Ya está lleno",
                    [FillNothingToAdd] = "Nada que añadir",
                    [FillHoverAction] = "Llenar desde los cofres",
                    [WaitingForContainers] = "Red de cofres: esperando cofres de otros jugadores...",
                    [FillAllHoverAction] = "Llenar todas las máquinas de este tipo",
                    [FillAllDone] = "$1 máquina(s) llenada(s): $2",
                    [FillAllShort] = "No hay suficiente en los cofres para $1 máquina(s)",
                    [FillAllBusy] = "$1 máquina(s) usada(s) por otro jugador, omitida(s)",
                    [RepairAllDone] = "$1 objeto(s) reparado(s)",
                    [RepairAllHint] = "$1 + clic: reparar todos los objetos",
                    [StoreHoverAction] = "Guardar en la red (objetos ya presentes)",
                    [StoreNotInNetwork] = "Este cofre no está en una red de mesas de trabajo",
                    [StorePreparing] = "Preparando el almacenamiento...",
                    [StoreNothing] = "Nada que guardar",
                    [StoreFull] = "Cofre de $1 lleno",
                    [StoreDone] = "$1 objeto(s) guardado(s) en $2 cofre(s)",
                    [ArmorFillHover] = "Equipar el soporte",
                    [ArmorSwapHover] = "Intercambiar armadura",
                    [ArmorNothing] = "No se encontró armadura",
                    [ArmorPreparing] = "Preparando el soporte de armadura...",
                    [ArmorBusy] = "Soporte de armadura en uso por otro jugador, inténtalo de nuevo",
                    [SlotHelmet] = "Casco",
                    [SlotCape] = "Capa",
                    [SlotChest] = "Torso",
                    [SlotLegs] = "Piernas",
                    [SlotHandRight] = "Mano derecha",
                    [SlotHandLeft] = "Mano izquierda",
                    [SlotBackRight] = "Espalda derecha",
                    [SlotBackLeft] = "Espalda izquierda",
                    [PanelChests] = "Cofres de la red",
                    [PanelEmpty] = "Ningún objeto en la red",
                    [PanelWiden] = "Ensanchar el panel",
                    [PanelNarrow] = "Estrechar el panel",
                    [PanelNoTarget] = "Ningún cofre de la red contiene $1",
                    [PanelProtected] = "La barra rápida y los objetos equipados nunca se guardan",
                    [CategoryMaterials] = "Materiales",
                    [CategoryToPrepare] = "Para cocinar y fermentar",
                    [CategoryFood] = "Comida",
                    [CategoryMeads] = "Hidromieles y pociones",
                    [CategoryAmmo] = "Munición",
                    [CategoryWeapons] = "Armas y escudos",
                    [CategoryArmor] = "Armaduras y accesorios",
                    [CategoryTools] = "Herramientas y antorchas",
                    [CategoryTrophies] = "Trofeos",
                    [CategoryFish] = "Peces",
                    [CategoryMisc] = "Varios",
                },
                ["Portuguese_Brazilian"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "Preparando o abastecimento...",
                    [FillMachineBusy] = "Máquina em uso por outro jogador, tente novamente",
                    [FillAlreadyFull] = "Já está cheio",
                    [FillNothingToAdd] = "Nada para adicionar",
                    [FillHoverAction] = "Abastecer a partir dos baús",
                    [WaitingForContainers] = "Rede de baús: aguardando baús de outros jogadores...",
                    [FillAllHoverAction] = "Abastecer todas as máquinas deste tipo",
                    [FillAllDone] = "$1 máquina(s) abastecida(s): $2",
                    [FillAllShort] = "Não há o suficiente nos baús para $1 máquina(s)",
                    [FillAllBusy] = "$1 máquina(s) usada(s) por outro jogador, ignorada(s)",
                    [RepairAllDone] = "$1 item(ns) reparado(s)",
                    [RepairAllHint] = "$1 + clique: reparar todos os itens",
                    [StoreHoverAction] = "Guardar na rede (itens já presentes)",
                    [StoreNotInNetwork] = "Este baú não está em uma rede de bancadas",
                    [StorePreparing] = "Preparando o armazenamento...",
                    [StoreNothing] = "Nada para guardar",
                    [StoreFull] = "Baú de $1 cheio",
                    [StoreDone] = "$1 item(ns) guardado(s) em $2 baú(s)",
                    [ArmorFillHover] = "Equipar o suporte",
                    [ArmorSwapHover] = "Trocar armadura",
                    [ArmorNothing] = "Nenhuma armadura encontrada",
                    [ArmorPreparing] = "Preparando o suporte de armadura...",
                    [ArmorBusy] = "Suporte de armadura em uso por outro jogador, tente novamente",
                    [SlotHelmet] = "Elmo",
                    [SlotCape] = "Capa",
                    [SlotChest] = "Peitoral",
                    [SlotLegs] = "Pernas",
                    [SlotHandRight] = "Mão direita",
                    [SlotHandLeft] = "Mão esquerda",
                    [SlotBackRight] = "Costas direita",
                    [SlotBackLeft] = "Costas esquerda",
                    [PanelChests] = "Baús da rede",
                    [PanelEmpty] = "Nenhum item na rede",
                    [PanelWiden] = "Alargar o painel",
                    [PanelNarrow] = "Estreitar o painel",
                    [PanelNoTarget] = "Nenhum baú da rede contém $1",
                    [PanelProtected] = "A barra rápida e os itens equipados nunca são guardados",
                    [CategoryMaterials] = "Materiais",
                    [CategoryToPrepare] = "Para cozinhar e fermentar",
                    [CategoryFood] = "Comida",
                    [CategoryMeads] = "Hidroméis e poções",
                    [CategoryAmmo] = "Munição",
                    [CategoryWeapons] = "Armas e escudos",
                    [CategoryArmor] = "Armaduras e acessórios",
                    [CategoryTools] = "Ferramentas e tochas",
                    [CategoryTrophies] = "Troféus",
                    [CategoryFish] = "Peixes",
                    [CategoryMisc] = "Diversos",
                },
                ["Polish"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "Przygotowywanie napełniania...",
                    [FillMachineBusy] = "Maszyna jest używana przez innego gracza, spróbuj ponownie",
                    [FillAlreadyFull] = "Już pełne",
                    [FillNothingToAdd] = "Nie ma czego dodać",
                    [FillHoverAction] = "Napełnij ze skrzyń",
                    [WaitingForContainers] = "Sieć skrzyń: oczekiwanie na skrzynie innych graczy...",
                    [FillAllHoverAction] = "Napełnij wszystkie maszyny tego typu",
                    [FillAllDone] = "Napełniono maszyny: $1 ($2)",
                    [FillAllShort] = "Za mało w skrzyniach dla maszyn: $1",
                    [FillAllBusy] = "Maszyny używane przez innego gracza, pominięte: $1",
                    [RepairAllDone] = "Naprawiono przedmiotów: $1",
                    [RepairAllHint] = "$1 + klik: napraw wszystkie przedmioty",
                    [StoreHoverAction] = "Odłóż do sieci (przedmioty już obecne)",
                    [StoreNotInNetwork] = "Ta skrzynia nie należy do sieci stołów warsztatowych",
                    [StorePreparing] = "Przygotowywanie odkładania...",
                    [StoreNothing] = "Nic do odłożenia",
                    [StoreFull] = "Skrzynia na $1 pełna",
                    [StoreDone] = "Odłożono przedmioty: $1, skrzynie: $2",
                    [ArmorFillHover] = "Ubierz stojak",
                    [ArmorSwapHover] = "Zamień zbroję",
                    [ArmorNothing] = "Nie znaleziono zbroi",
                    [ArmorPreparing] = "Przygotowywanie stojaka na zbroję...",
                    [ArmorBusy] = "Stojak na zbroję jest używany przez innego gracza, spróbuj ponownie",
                    [SlotHelmet] = "Hełm",
                    [SlotCape] = "Peleryna",
                    [SlotChest] = "Tors",
                    [SlotLegs] = "Nogi",
                    [SlotHandRight] = "Prawa ręka",
                    [SlotHandLeft] = "Lewa ręka",
                    [SlotBackRight] = "Plecy prawe",
                    [SlotBackLeft] = "Plecy lewe",
                    [PanelChests] = "Skrzynie w sieci",
                    [PanelEmpty] = "Brak przedmiotów w sieci",
                    [PanelWiden] = "Poszerz panel",
                    [PanelNarrow] = "Zwęź panel",
                    [PanelNoTarget] = "Żadna skrzynia sieci nie zawiera $1",
                    [PanelProtected] = "Pasek szybkiego dostępu i założone przedmioty nigdy nie są odkładane",
                    [CategoryMaterials] = "Materiały",
                    [CategoryToPrepare] = "Do gotowania i fermentacji",
                    [CategoryFood] = "Jedzenie",
                    [CategoryMeads] = "Miody pitne i mikstury",
                    [CategoryAmmo] = "Amunicja",
                    [CategoryWeapons] = "Broń i tarcze",
                    [CategoryArmor] = "Pancerze i akcesoria",
                    [CategoryTools] = "Narzędzia i pochodnie",
                    [CategoryTrophies] = "Trofea",
                    [CategoryFish] = "Ryby",
                    [CategoryMisc] = "Różne",
                },
                ["Russian"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "Подготовка к заполнению...",
                    [FillMachineBusy] = "Машина используется другим игроком, попробуйте ещё раз",
                    [FillAlreadyFull] = "Уже заполнено",
                    [FillNothingToAdd] = "Нечего добавить",
                    [FillHoverAction] = "Заполнить из сундуков",
                    [WaitingForContainers] = "Сеть сундуков: ожидание сундуков других игроков...",
                    [FillAllHoverAction] = "Заполнить все такие машины",
                    [FillAllDone] = "Заполнено машин: $1 ($2)",
                    [FillAllShort] = "В сундуках не хватает для машин: $1",
                    [FillAllBusy] = "Машин занято другим игроком, пропущено: $1",
                    [RepairAllDone] = "Починено предметов: $1",
                    [RepairAllHint] = "$1 + щелчок: починить все предметы",
                    [StoreHoverAction] = "Сложить в сеть (уже имеющиеся предметы)",
                    [StoreNotInNetwork] = "Этот сундук не входит в сеть верстаков",
                    [StorePreparing] = "Подготовка к размещению...",
                    [StoreNothing] = "Нечего сложить",
                    [StoreFull] = "Сундук для $1 заполнен",
                    [StoreDone] = "Сложено предметов: $1, сундуков: $2",
                    [ArmorFillHover] = "Одеть стойку",
                    [ArmorSwapHover] = "Обменяться бронёй",
                    [ArmorNothing] = "Броня не найдена",
                    [ArmorPreparing] = "Подготовка стойки для брони...",
                    [ArmorBusy] = "Стойка для брони используется другим игроком, попробуйте ещё раз",
                    [SlotHelmet] = "Шлем",
                    [SlotCape] = "Плащ",
                    [SlotChest] = "Торс",
                    [SlotLegs] = "Ноги",
                    [SlotHandRight] = "Правая рука",
                    [SlotHandLeft] = "Левая рука",
                    [SlotBackRight] = "Спина справа",
                    [SlotBackLeft] = "Спина слева",
                    [PanelChests] = "Сундуки сети",
                    [PanelEmpty] = "В сети нет предметов",
                    [PanelWiden] = "Расширить панель",
                    [PanelNarrow] = "Сузить панель",
                    [PanelNoTarget] = "Ни один сундук сети не содержит $1",
                    [PanelProtected] = "Панель быстрого доступа и надетые предметы никогда не убираются",
                    [CategoryMaterials] = "Материалы",
                    [CategoryToPrepare] = "Для готовки и брожения",
                    [CategoryFood] = "Еда",
                    [CategoryMeads] = "Медовуха и зелья",
                    [CategoryAmmo] = "Боеприпасы",
                    [CategoryWeapons] = "Оружие и щиты",
                    [CategoryArmor] = "Броня и аксессуары",
                    [CategoryTools] = "Инструменты и факелы",
                    [CategoryTrophies] = "Трофеи",
                    [CategoryFish] = "Рыба",
                    [CategoryMisc] = "Разное",
                },
                ["Chinese"] = new System.Collections.Generic.Dictionary<string, string>
                {
                    [FillPreparing] = "正在准备填充...",
                    [FillMachineBusy] = "机器正被其他玩家使用，请重试",
                    [FillAlreadyFull] = "已满",
                    [FillNothingToAdd] = "没有可添加的物品",
                    [FillHoverAction] = "从箱子中填充",
                    [WaitingForContainers] = "箱子网络：正在等待其他玩家持有的箱子...",
                    [FillAllHoverAction] = "填充所有同类机器",
                    [FillAllDone] = "已填充$1台机器：$2",
                    [FillAllShort] = "箱子中的物品不足以填充$1台机器",
                    [FillAllBusy] = "$1台机器正被其他玩家使用，已跳过",
                    [RepairAllDone] = "已修复$1件物品",
                    [RepairAllHint] = "$1 + 点击：修复所有物品",
                    [StoreHoverAction] = "存入网络（已有的物品）",
                    [StoreNotInNetwork] = "这个箱子不在工作台网络中",
                    [StorePreparing] = "正在准备存放...",
                    [StoreNothing] = "没有可存放的物品",
                    [StoreFull] = "$1箱子已满",
                    [StoreDone] = "已将$1件物品存入$2个箱子",
                    [ArmorFillHover] = "装备盔甲架",
                    [ArmorSwapHover] = "交换盔甲",
                    [ArmorNothing] = "未找到盔甲",
                    [ArmorPreparing] = "正在准备盔甲架...",
                    [ArmorBusy] = "盔甲架正被其他玩家使用，请重试",
                    [SlotHelmet] = "头盔",
                    [SlotCape] = "披风",
                    [SlotChest] = "胸甲",
                    [SlotLegs] = "腿甲",
                    [SlotHandRight] = "右手",
                    [SlotHandLeft] = "左手",
                    [SlotBackRight] = "背部右侧",
                    [SlotBackLeft] = "背部左侧",
                    [PanelChests] = "网络中的箱子",
                    [PanelEmpty] = "网络中没有物品",
                    [PanelWiden] = "加宽面板",
                    [PanelNarrow] = "缩窄面板",
                    [PanelNoTarget] = "网络中没有箱子存放$1",
                    [PanelProtected] = "快捷栏和已装备的物品永远不会被存放",
                    [CategoryMaterials] = "材料",
                    [CategoryToPrepare] = "待烹饪和发酵",
                    [CategoryFood] = "食物",
                    [CategoryMeads] = "蜂蜜酒和药水",
                    [CategoryAmmo] = "弹药",
                    [CategoryWeapons] = "武器和盾牌",
                    [CategoryArmor] = "盔甲和饰品",
                    [CategoryTools] = "工具和火把",
                    [CategoryTrophies] = "战利品",
                    [CategoryFish] = "鱼",
                    [CategoryMisc] = "杂项",
                },
            };

        /// <summary>
        /// ByLanguage is built from Texts by ToDictionary at type initialization. It must stay
        /// below Texts: static initializers run in textual order, and if it came first Texts would
        /// still be null and ToDictionary would throw. The outer dictionary is new, but each inner
        /// table is the same Dictionary object as in Texts, only cast to IReadOnlyDictionary. No
        /// duplicate language keys can reach ToDictionary, because its source is itself a
        /// dictionary.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, string>>
            ByLanguage { get; } = Texts.ToDictionary(
            language => language.Key,
            language => (System.Collections.Generic.IReadOnlyDictionary<string, string>)language.Value);
    }
}
