/*
 * Holds every fixed text of the mod as key constants plus one table per language mapping each key
 * to its text. Each table is keyed by the constants themselves, so the key string values and the
 * tables cannot drift apart. ByLanguage is built from Texts when the type is initialized. Static
 * initializers run in textual order, so Texts must stay declared above ByLanguage, or ToDictionary
 * would receive null. Placeholders such as $1 and $2 stay in the texts as literal markers; this
 * class never fills them in.
 */
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Plugin.Texts
{
    /// <summary>
    /// All the fixed text of the mod: every string the player sees comes from here.
    /// Each constant is the key of a text; the tables after give that text in every language.
    /// </summary>
    internal static class ModTexts
    {
        // ---- the filling machines ----
        public const string FillPreparing = "$chestnetwork_fill_preparing";
        /// <summary>
        /// Key for the refusal shown when another player is using the machine. Every translation
        /// ends by asking the player to try again, so it describes a temporary state rather than a
        /// final one. It has no placeholders, unlike the FillAll messages, which report busy
        /// machines with a count.
        /// </summary>
        public const string FillMachineBusy = "$chestnetwork_fill_machine_busy";
        /// <summary>
        /// Key for the message when the target machine has no room left. The English text "Already
        /// full" takes no arguments, so it cannot name the machine or the item. Any change in
        /// wording must be repeated by hand in each language table below, because no table falls
        /// back to another.
        /// </summary>
        public const string FillAlreadyFull = "$chestnetwork_fill_already_full";
        /// <summary>
        /// Key for the message when the fill finds nothing to put in. English gives "Nothing to
        /// add", which differs from FillAlreadyFull: there the machine is full, here the texts
        /// speak only of having nothing to add. The tables keep the two keys apart so the player
        /// sees which case happened.
        /// </summary>
        public const string FillNothingToAdd = "$chestnetwork_fill_nothing_to_add";
        /// <summary>
        /// Key for the hover prompt of the single-machine fill. It is a short action phrase ("Fill
        /// from chests"), not a status message, so every translation is kept to a verb phrase of
        /// similar length.
        /// </summary>
        public const string FillHoverAction = "$chestnetwork_fill_hover";
        /// <summary>
        /// Key for the status shown while containers held by other players are awaited. It sits
        /// with the fill keys, but its English text names the chest network rather than a machine.
        /// Nothing in it ties it to filling alone, so other actions in the mod could show it as
        /// well. Every translation opens with the network's name followed by a colon.
        /// </summary>
        public const string WaitingForContainers = "$chestnetwork_waiting_for_containers";

        // ---- Fill all of the same machines ----
        public const string FillAllHoverAction = "$chestnetwork_fill_all_hover";

        /// <summary>$1 = number of machines filled, $2 = items</summary>
        public const string FillAllDone = "$chestnetwork_fill_all_done";

        /// <summary>$1 = number of machines</summary>
        public const string FillAllShort = "$chestnetwork_fill_all_short";

        /// <summary>$1 = number of skipped machines</summary>
        public const string FillAllBusy = "$chestnetwork_fill_all_busy";

        // ---- a network chest: store the inventory items already present ----
        public const string StoreHoverAction = "$chestnetwork_store_hover";
        /// <summary>
        /// Key for the refusal when the chest being used does not belong to a crafting station
        /// network. The texts state a permanent condition of that chest, so unlike the Busy keys
        /// they do not ask the player to try again.
        /// </summary>
        public const string StoreNotInNetwork = "$chestnetwork_store_not_in_network";
        /// <summary>
        /// Key for the progress text of the store action. It parallels FillPreparing and
        /// ArmorPreparing, and each action has its own key so its translation can use the verb for
        /// that action, for example "remplissage", "rangement" and "porte-armure" in French.
        /// </summary>
        public const string StorePreparing = "$chestnetwork_store_preparing";
        /// <summary>
        /// Key for the message when the store action has nothing to move. English "Nothing to
        /// store" has no placeholder. Compare StoreFull, where $1 is the item whose chest is full,
        /// and StoreDone, where $1 is an item count and $2 a chest count.
        /// </summary>
        public const string StoreNothing = "$chestnetwork_store_nothing";

        /// <summary>$1 = item</summary>
        public const string StoreFull = "$chestnetwork_store_full";

        /// <summary>$1 = number of items, $2 = number of chests</summary>
        public const string StoreDone = "$chestnetwork_store_done";

        // ---- the armor stands ----
        public const string ArmorFillHover = "$chestnetwork_armor_fill_hover";
        /// <summary>
        /// Key for the hover prompt that swaps armor with the stand, shown beside ArmorFillHover.
        /// The English texts "Swap armor" and "Dress the stand" keep the two actions apart, and
        /// every translation keeps a distinct wording for each.
        /// </summary>
        public const string ArmorSwapHover = "$chestnetwork_armor_swap_hover";
        /// <summary>
        /// Key for the message when no armor is found. In every table it is a plain sentence
        /// without placeholders, so it cannot say which slot came up empty even though the Slot
        /// keys below exist.
        /// </summary>
        public const string ArmorNothing = "$chestnetwork_armor_nothing";
        /// <summary>
        /// Key for the progress text of the armor stand action. It belongs to the same family as
        /// FillPreparing and StorePreparing, and every translation ends with an ellipsis like those
        /// do.
        /// </summary>
        public const string ArmorPreparing = "$chestnetwork_armor_preparing";
        /// <summary>
        /// Key for the busy refusal of the armor stand. It mirrors FillMachineBusy, with the stand
        /// named instead of the machine, and every language keeps the same "used by another player,
        /// try again" structure.
        /// </summary>
        public const string ArmorBusy = "$chestnetwork_armor_busy";
        // item slots of the armor stand
        public const string SlotHelmet = "$chestnetwork_slot_helmet";
        /// <summary>
        /// Key for the cape slot name. French repeats the English word "Cape" and Spanish and
        /// Portuguese both use "Capa", yet every table still gives its own entry. A lookup only
        /// sees the chosen language's dictionary, so an identical text must still be listed.
        /// </summary>
        public const string SlotCape = "$chestnetwork_slot_cape";
        /// <summary>
        /// Key for the torso armor slot. The English word "Chest" here means a body part, not a
        /// storage container. The translations therefore use body words ("Torse", "Brust", "Torso",
        /// "Peitoral", "Tors") rather than the container words ("coffre", "Truhe", "cofre") found
        /// in the network messages.
        /// </summary>
        public const string SlotChest = "$chestnetwork_slot_chest";
        /// <summary>
        /// Key for the leg armor slot. French renders it as "Pantalon" (trousers) while the other
        /// languages use the word for legs, so the tables are not word-for-word copies of each
        /// other.
        /// </summary>
        public const string SlotLegs = "$chestnetwork_slot_legs";
        /// <summary>
        /// Key for the right hand slot. The hand and back slots come in right and left pairs, and
        /// each side has its own key so the two sides can be told apart in any language.
        /// </summary>
        public const string SlotHandRight = "$chestnetwork_slot_hand_right";
        /// <summary>
        /// Key for the left hand slot, paired with SlotHandRight. Swapping the two values would
        /// silently mislabel the sides, because nothing in these tables links a key to a physical
        /// side other than the text itself.
        /// </summary>
        public const string SlotHandLeft = "$chestnetwork_slot_hand_left";
        /// <summary>
        /// Key for the right back slot. English puts "Back" first ("Back right"), while German and
        /// Russian put the side last ("Rücken rechts", "Спина справа"). Word order is left to each
        /// language, as with the placeholders.
        /// </summary>
        public const string SlotBackRight = "$chestnetwork_slot_back_right";
        /// <summary>
        /// Key for the left back slot, the last key declared. Every language table below lists each
        /// key from FillPreparing through this one. A duplicated key inside one table would not
        /// throw: indexer initializers assign, so the later text would silently replace the earlier
        /// one.
        /// </summary>
        public const string SlotBackLeft = "$chestnetwork_slot_back_left";

        /// <summary>
        /// Name of the language meant as the fallback. It matches the dictionary key "English" used
        /// for the first table. The dictionaries are created without a comparer, so they use
        /// ordinal, case-sensitive string equality, and a spelling such as "english" would find no
        /// table.
        /// </summary>
        private const string Fallback = "English";

        /// <summary>Texts per language: for each language, the texts of every key.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>
        {
            ["English"] = new Dictionary<string, string>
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
            },
            ["French"] = new Dictionary<string, string>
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
            },
            ["German"] = new Dictionary<string, string>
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
            },
            ["Spanish"] = new Dictionary<string, string>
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
            },
            ["Portuguese_Brazilian"] = new Dictionary<string, string>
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
            },
            ["Polish"] = new Dictionary<string, string>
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
            },
            ["Russian"] = new Dictionary<string, string>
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
            },
            ["Chinese"] = new Dictionary<string, string>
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
            },
        };

        /// <summary>All languages, with their texts.</summary>
        public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ByLanguage { get; } =
            Texts.ToDictionary(language => language.Key, language => (IReadOnlyDictionary<string, string>)language.Value);
    }
}
