/*
 * Lets crafting stations draw on the contents of nearby containers, and adds related helpers for
 * filling machines, quick stacking and dressing armor stands. Awake registers texts and settings,
 * applies every Harmony patch in the assembly, and registers handlers with AltInteraction. Update
 * drives five static tickers once per frame in a fixed order, and OnDestroy stops telemetry and
 * removes the patches. PluginSettings binds the configuration entries and turns them into snapshot
 * records (ModConfig, FillSettings, DepositSettings, armor weights and set catalog), exposed
 * through the static Settings property. Those snapshots are rebuilt when a setting changes, and
 * each rebuild rebroadcasts the configuration and reapplies telemetry.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ChestNetwork.Core;
using ChestNetwork.Core.Deposit;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Machines;
using HarmonyLib;
using Belrador.ConfigurationParasite;

namespace ChestNetwork.Plugin
{
    /// <summary>
    /// BepInEx identifies the plugin by Guid, and the same string names the Harmony instance, so
    /// UnpatchSelf removes only the patches made under that id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class ChestNetworkPlugin : BaseUnityPlugin
    {
        public const string Guid = "teldavik.chestnetwork";
        public const string Name = "ChestNetwork";
        public const string Version = "0.7.3";

        /// <summary>
        /// Kept so OnDestroy can undo the patches. It stays null if Awake stops before the Harmony
        /// instance is created, which is why OnDestroy uses a null-conditional call.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Static so patches and static helpers can log without a plugin instance. It is assigned
        /// first in Awake so every later step, including PluginSettings, can log.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Assigned once in Awake and null before that, so any code reading it has to run after
        /// Awake.
        /// </summary>
        internal static PluginSettings Settings { get; private set; }

        void Awake()
        {
            Log = Logger;
            // The parasite must exist before PluginSettings, because the settings constructor
            // declares all its sections and entries on it. Both text tables are added before any
            // section is created.
            var parasite = Parasite.Register(this, Name, "chestnetwork_cfg");
            parasite.AddTexts(Texts.ModTexts.ByLanguage);
            parasite.AddTexts(Texts.SettingsTexts.ByLanguage);

            // Settings are built before PatchAll, so a patched method that runs right after
            // patching already finds Settings assigned.
            Settings = new PluginSettings(Config, parasite);
            _harmony = new Harmony(Guid);
            // PatchAll scans every type in this assembly for Harmony patch attributes and applies
            // them under the Guid id.
            _harmony.PatchAll(typeof(ChestNetworkPlugin).Assembly);

            // Plain handlers are registered for hovered machines, armor stands and containers.
            // Switch handlers are paired with a hover text provider, and the armor stand panel is
            // registered as a switch-use pair with its own hover.
            Interaction.AltInteraction.Register(Patches.MachinePatches.TryFillHovered);
            Interaction.AltInteraction.RegisterSwitch(
                Patches.MachinePatches.TryFillSwitch, Patches.MachinePatches.SwitchHover);
            Interaction.AltInteraction.RegisterSwitch(
                Patches.ArmorStandPatches.TrySwitch,
                Interaction.AltInteraction.AltHover(Armor.ArmorStandCoordinator.HoverAction));
            Interaction.AltInteraction.Register(Patches.ArmorStandPatches.TryHovered);
            Interaction.AltInteraction.RegisterSwitchUse(
                Armor.ArmorStandPanel.TryOpen, Armor.ArmorStandPanel.Hover);
            Interaction.AltInteraction.Register(Patches.ContainerPatches.TryStoreHovered);

            // Telemetry starts from the consent value read at load. Rebuild calls Apply again
            // whenever a setting changes, so toggling the entry takes effect without a restart.
            Telemetry.ModTelemetry.Apply(Settings.TelemetryEnabled, Config);
            // Shutdown is subscribed to the application quit event. OnDestroy unsubscribes it
            // before calling Shutdown itself, so the static event keeps no handler once the plugin
            // is gone.
            UnityEngine.Application.quitting += Telemetry.ModTelemetry.Shutdown;

            const string Flavor = "";
            // The Flavor text is inserted in parentheses only when it has characters; otherwise
            // the plain version line is logged.
            Log.LogInfo(Flavor.Length > 0
                ? $"ChestNetwork {Version} ({Flavor}) loaded."
                : $"ChestNetwork {Version} loaded.");
        }

        void Update()
        {
            // Ticked every frame in this order: ownership coordination and network transactions
            // first, then the automatic refuel, then the two input handlers for the alternate
            // interaction and fill-all.
            Ownership.OwnershipCoordinator.Tick();
            Ownership.NetworkTransaction.Tick();
            Machines.AutoRefuel.Tick();
            Interaction.AltInteraction.Tick();
            Interaction.FillAllInput.Tick();
        }

        void OnDestroy()
        {
            // The unsubscribe comes before the explicit Shutdown, so a later quit event cannot
            // call Shutdown again for a destroyed plugin.
            UnityEngine.Application.quitting -= Telemetry.ModTelemetry.Shutdown;
            Telemetry.ModTelemetry.Shutdown();
            // The null-conditional call covers an Awake that failed before the Harmony instance
            // was created.
            _harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Two kinds of members. Simple properties read their entry's Value on every access and always
    /// reflect the file. FillSettings, DepositSettings, LocalModConfig, ArmorFillSettings and
    /// ArmorSets are snapshots that change only when Rebuild runs.
    /// </summary>
    internal sealed class PluginSettings
    {
        /// <summary>
        /// One constant serves both for declaring the section and for binding the Enabled and
        /// ConsentAsked entries, so they cannot drift into different sections.
        /// </summary>
        public const string TelemetrySection = "Telemetry";

        /// <summary>
        /// Each entry is bound exactly once in the constructor and only read afterwards, except
        /// _armorTakeFromHotbar, which the migration may write.
        /// </summary>
        private readonly ConfigEntry<bool> _enabled;
        private readonly ConfigEntry<ConnectionRule> _connectionRule;
        private readonly ConfigEntry<bool> _inclusiveBoundaries;
        private readonly ConfigEntry<string> _allowedStationTypes;
        private readonly ConfigEntry<bool> _useCarts;
        private readonly ConfigEntry<bool> _useShips;
        private readonly ConfigEntry<bool> _allowEquippedItems;
        private readonly ConfigEntry<bool> _keepOnePerChest;
        private readonly ConfigEntry<float> _refreshInterval;
        private readonly ConfigEntry<bool> _showAvailableAmount;
        private readonly ConfigEntry<string> _availableAmountFormat;

        private readonly ConfigEntry<bool> _fillEnabled;
        private readonly ConfigEntry<bool> _useAltInteract;
        private readonly ConfigEntry<KeyboardShortcut> _altShortcut;
        private readonly ConfigEntry<bool> _fillAll;
        private readonly ConfigEntry<FillOrigin> _fillOrigin;
        private readonly ConfigEntry<InventoryUse> _fillInventoryUse;
        private readonly ConfigEntry<int> _fillMinimumReserve;
        private readonly ConfigEntry<ReserveScope> _fillReserveScope;
        private readonly ConfigEntry<int> _fillMaxPerAction;
        private readonly ConfigEntry<string> _fillForbiddenItems;
        private readonly ConfigEntry<OrePriority> _fillOrePriority;
        private readonly ConfigEntry<bool> _autoRefuelEnabled;
        private readonly ConfigEntry<int> _autoRefuelMinimumReserve;
        private readonly ConfigEntry<ReserveScope> _autoRefuelReserveScope;
        private readonly ConfigEntry<int> _autoRefuelMaxPerAction;
        private readonly ConfigEntry<string> _autoRefuelForbiddenItems;
        private readonly ConfigEntry<bool> _quickStackEnabled;
        private readonly ConfigEntry<string> _quickStackCategories;
        private readonly ConfigEntry<string> _quickStackForcedItems;
        private readonly ConfigEntry<string> _quickStackExcludedItems;
        private readonly ConfigEntry<bool> _armorEnabled;
        private readonly ConfigEntry<bool> _armorTakeFromHotbar;
        private readonly ConfigEntry<bool> _armorOpenOnUse;
        private readonly ConfigEntry<float> _armorSetWeight;
        private readonly ConfigEntry<float> _armorTierWeight;
        private readonly ConfigEntry<float> _armorQualityWeight;
        private readonly ConfigEntry<string> _armorSets;

        private readonly ConfigEntry<bool> _telemetryEnabled;
        /// <summary>
        /// Kept only so Rebuild can hand the file to telemetry.
        /// </summary>
        private readonly ConfigFile _config;

        /// <summary>
        /// Starts at the defaults, so the property is valid even before BuildArmorSettings first
        /// runs.
        /// </summary>
        public ChestNetwork.Core.Armor.ArmorFillSettings ArmorFillSettings { get; private set; } = ChestNetwork.Core.Armor.ArmorFillSettings.Default;
        /// <summary>
        /// Vanilla is both the starting value and the fallback when the configured Sets text fails
        /// to parse.
        /// </summary>
        public ChestNetwork.Core.Armor.ArmorSetCatalog ArmorSets { get; private set; } = ChestNetwork.Core.Armor.ArmorSetCatalog.Vanilla;

        public PluginSettings(ConfigFile config, ParasiteMod parasite)
        {
            _config = config;
            // Calls Section once for each listed name before any entry is bound. The Network,
            // Performance and Display sections are first reached later, when their entries are
            // bound.
            foreach (var section in new[]
            {
                "General", "Containers", "Interaction", "Filling", "AutoRefuel",
                "QuickStack", "ArmorStand", TelemetrySection,
            })
                parasite.Section(section);

            _enabled = parasite.Section("General").Bool("Enabled", true,
                "Use the resources of containers in the crafting station network.");
            // Besides the property, Build copies this value into ModConfig.KeepOnePerChest.
            _keepOnePerChest = parasite.Section("General").Bool("KeepOnePerChest", true,
                "Building, crafting and filling machines leave one unit of each item in every chest of the network "
                + "as long as the other chests can provide it, so that quick stack still finds that chest. "
                + "The last units are only taken when needed.");

            // ConnectionRule and InclusiveBoundaries are copied unchanged into ModConfig by Build.
            _connectionRule = parasite.Section("Network").FileOnly("ConnectionRule", ConnectionRule.OverlappingZones,
                "OverlappingZones: two stations are connected when their zones overlap. "
                + "StationInsideZone: when one stands inside the other's zone.");
            _inclusiveBoundaries = parasite.Section("Network").FileOnly("InclusiveBoundaries", true,
                "Whether a point exactly on a zone border is inside the zone.");
            // Build splits this text into names. When it yields none, AllowedStationTypes in
            // ModConfig is set to null.
            _allowedStationTypes = parasite.Section("Network").FileOnly("AllowedStationTypes", string.Empty,
                "Comma-separated station names (e.g. $piece_workbench,$piece_forge). Empty: every station type.");

            // The carts, ships and equipped-item entries are bound with SettingScope.Server. Build
            // turns a false UseCarts or UseShips into an excluded ContainerKind.
            _useCarts = parasite.Section("Containers").Bool("UseCarts", false, "Use the content of carts.",
                SettingScope.Server);
            _useShips = parasite.Section("Containers").Bool("UseShips", false, "Use the content of ships.",
                SettingScope.Server);
            _allowEquippedItems = parasite.Section("Containers").Bool("AllowEquippedItems", false,
                "Allow consuming items the player wears.", SettingScope.Server);

            // Read through RefreshInterval, which clamps negatives to zero: a configured -1 reads
            // as 0.
            _refreshInterval = parasite.Section("Performance").FileOnly("RefreshInterval", 0.5f,
                "Seconds between two scans of the network for the build and craft menus. Consumption always rescans.");

            _showAvailableAmount = parasite.Section("Display").FileOnly("ShowAvailableAmount", true,
                "Show the available amount (inventory + network containers) next to each required amount.");
            // Returned raw by AvailableAmountFormat. The description says {0} is the required
            // amount and {1} the available amount.
            _availableAmountFormat = parasite.Section("Display").FileOnly("AvailableAmountFormat", "{0}/{1}",
                "Requirement text. {0} = required amount, {1} = available amount.");

            // Several sections each bind an entry named Enabled. They stay separate because the
            // section is part of each entry's key.
            _fillEnabled = parasite.Section("Filling").Bool("Enabled", true,
                "Fill smelters and fires from the network containers.");
            _useAltInteract = parasite.Section("Interaction").Bool("UseAltInteract", true,
                "Act on the aimed object (fill a machine...) with the vanilla alternate use: AltPlace + Use"
                + " (Shift + E by default; gamepad: its alt keys + use). Rebind them in the game settings.");
            // The default is KeyboardShortcut.Empty, which the description treats as no extra key.
            _altShortcut = parasite.Section("Interaction").Shortcut("Shortcut",
                KeyboardShortcut.Empty, "Additional key doing the same on the object under the crosshair. Empty: none.");
            _fillAll = parasite.Section("Interaction").Bool("FillAll", true,
                "On a machine: AltPlace (Shift by default, rebound in the game settings) + the key typing A,"
                + " whatever the keyboard layout, fills every machine of the network using the same fuel"
                + " (smelters, fires, torches...), nearest first,"
                + " as the alternate use does on one. That key does nothing else meanwhile.");
            _fillOrigin = parasite.Section("Filling").FileOnly("NetworkOrigin", FillOrigin.Player,
                "Where the station network is resolved from: the player (as for building) or the machine.");
            _fillInventoryUse = parasite.Section("Filling").Enum("InventoryUse", InventoryUse.First,
                "Whether the player's inventory is used: Never, First (before containers) or Last (after containers).");
            // The entry is declared with a range of 0 to 100000, and BuildFillSettings still
            // clamps anything below zero to 0.
            _fillMinimumReserve = parasite.Section("Filling").Int("MinimumReserve", 0,
                minimum: 0, maximum: 100000, "Units of each item always left in the containers.");
            _fillReserveScope = parasite.Section("Filling").FileOnly("ReserveScope", ReserveScope.Network,
                "Network: the containers together keep the reserve. PerContainer: each container keeps it.");
            // BuildFillSettings maps 0 or less to null and passes positive values through: 0
            // becomes null, 25 stays 25.
            _fillMaxPerAction = parasite.Section("Filling").FileOnly("MaxPerAction", 0,
                "Most units inserted by one action. 0: no limit.",
                new AcceptableValueRange<int>(0, 100000));
            _fillForbiddenItems = parasite.Section("Filling").FileOnly("ForbiddenItems", string.Empty,
                "Comma-separated item names never used for filling (e.g. $item_finewood).");
            _fillOrePriority = parasite.Section("Filling").FileOnly("OrePriority", OrePriority.QueuedFirst,
                "When a machine (smelter, stone oven) accepts several items: QueuedFirst (what it is already processing)"
                + " or MachineOrder.");

            // AutoRefuel entries feed ModConfig.AutoRefuelSettings in Build, where InventoryUse is
            // forced to Never whatever the Filling section says.
            _autoRefuelEnabled = parasite.Section("AutoRefuel").Bool("Enabled", true,
                "Fires, torches, smelters and stone ovens refill their fuel by themselves from the chests"
                + " of their own network each time they burn a unit. Never from a player's inventory.",
                SettingScope.Server);
            _autoRefuelMinimumReserve = parasite.Section("AutoRefuel").Int("MinimumReserve", 0,
                minimum: 0, maximum: 100000, "Units of each fuel always left in the chests by the automatic refill.",
                SettingScope.Server);
            _autoRefuelReserveScope = parasite.Section("AutoRefuel").FileOnly("ReserveScope", ReserveScope.Network,
                "Network: the containers together keep the reserve. PerContainer: each container keeps it.");
            _autoRefuelMaxPerAction = parasite.Section("AutoRefuel").FileOnly("MaxPerAction", 0,
                "Most units added by one refill. 0: up to the machine's capacity.",
                new AcceptableValueRange<int>(0, 100000));
            _autoRefuelForbiddenItems = parasite.Section("AutoRefuel").FileOnly("ForbiddenItems", string.Empty,
                "Comma-separated item names never used by the automatic refill (e.g. $item_finewood).");

            _quickStackEnabled = parasite.Section("QuickStack").Bool("Enabled", true,
                "Alternate use on a chest of the network stores your items into the network chests"
                + " that already hold them, instead of opening it.");
            // Uses the category list from Texts.SettingsTexts as its choices. BuildDepositSettings
            // splits the stored text into IncludedCategories.
            _quickStackCategories = parasite.Section("QuickStack").Choices("IncludedCategories", "Material,Trophy",
                Texts.SettingsTexts.Categories,
                "Comma-separated item types stored (game names: Material, Trophy, Consumable, Ammo, Fish...)."
                + " The hotbar row and equipped items are never stored.");
            _quickStackForcedItems = parasite.Section("QuickStack").FileOnly("ForcedItems", string.Empty,
                "Comma-separated items always stored, whatever their type (e.g. $item_raspberries).");
            // Forced and excluded items are split into two separate lists on DepositSettings; any
            // precedence between them is applied by the code that reads those lists.
            _quickStackExcludedItems = parasite.Section("QuickStack").FileOnly("ExcludedItems", string.Empty,
                "Comma-separated items never stored, whatever their type (e.g. $item_finewood). Wins over ForcedItems.");

            _armorEnabled = parasite.Section("ArmorStand").Bool("Enabled", true,
                "Alternate use on an armor stand: dress it from your inventory and the network when it holds no armor,"
                + " else swap armor with it.");
            // Stored inverted: BuildArmorSettings sets ProtectHotbar to the opposite of this
            // value.
            _armorTakeFromHotbar = parasite.Section("ArmorStand").Bool("TakeFromHotbar", false,
                "Dressing a stand may take armor from the hotbar row.");
            _armorOpenOnUse = parasite.Section("ArmorStand").Bool("OpenOnUse", true,
                "Use (E) on an armor stand opens a panel with one cell per slot, like a chest, instead of dropping the piece"
                + " on the ground.");
            // The three weights pass through Weight, so a negative, NaN or infinite value falls
            // back to the matching ArmorFillSettings.Default weight.
            _armorSetWeight = parasite.Section("ArmorStand").FileOnly("SetWeight", 100f,
                "Dressing: cost of a piece outside the chosen set (dominant).");
            _armorTierWeight = parasite.Section("ArmorStand").FileOnly("TierWeight", 10f,
                "Dressing: cost per tier of difference with the chosen set.");
            _armorQualityWeight = parasite.Section("ArmorStand").FileOnly("QualityWeight", 1f,
                "Dressing: cost per quality level of difference with the chosen set.");
            // Entries are separated by semicolons, and each has the form set:tier:prefab,prefab.
            // BuildArmorSettings parses the text with ArmorSetCatalog.TryParse on every build. On
            // failure it logs the reason and uses the vanilla catalog.
            _armorSets = parasite.Section("ArmorStand").FileOnly("Sets",
                "rags:1:ArmorRagsChest,ArmorRagsLegs;"
                + "leather:1:ArmorLeatherChest,ArmorLeatherLegs,HelmetLeather,CapeDeerHide;"
                + "troll:2:ArmorTrollLeatherChest,ArmorTrollLeatherLegs,HelmetTrollLeather,CapeTrollHide;"
                + "bronze:2:ArmorBronzeChest,ArmorBronzeLegs,HelmetBronze;"
                + "root:3:ArmorRootChest,ArmorRootLegs,HelmetRoot;"
                + "iron:3:ArmorIronChest,ArmorIronLegs,HelmetIron;"
                + "wolf:4:ArmorWolfChest,ArmorWolfLegs,HelmetDrake,CapeWolf;"
                + "fenris:4:ArmorFenringChest,ArmorFenringLegs,HelmetFenring;"
                + "padded:5:ArmorPaddedCuirass,ArmorPaddedGreaves,HelmetPadded;"
                + "carapace:6:ArmorCarapaceChest,ArmorCarapaceLegs,HelmetCarapace,CapeFeather;"
                + "mage:6:ArmorMageChest,ArmorMageLegs,HelmetMage;"
                + "flametal:7:ArmorFlametalChest,ArmorFlametalLegs;"
                + "askvin:7:ArmorAshlandsMediumChest,ArmorAshlandsMediumlegs,HelmetAshlandsMediumHood,CapeAsksvin;"
                + "deepnorthheavy:8:ArmorDeepNorthHeavyChest,ArmorDeepNorthHeavylegs,HelmetDNHeavy;"
                + "deepnorthmedium:8:ArmorDeepNorthMediumChest,ArmorDeepNorthMediumlegs,HelmetDNMedium;"
                + "deepnorthmage:8:ArmorDeepNorthMageChest,ArmorDeepNorthMagelegs,HelmetDNMage",
                "Armor sets, used for items without a game set name: set:tier:prefab,prefab;... Tiers follow the biomes"
                + " (1 = Meadows). Add armors of other mods here.");

            // Off by default. AskConsent is handed this entry together with ConsentAsked.
            _telemetryEnabled = parasite.Section(TelemetrySection).Bool("Enabled", false,
                "Share anonymous usage statistics to help improve the mod (no personal data). "
                + "Asked once at the main menu; see the README.");
            // ConsentAsked is a local and is not read again after being passed to AskConsent.
            var consentAsked = parasite.Section(TelemetrySection).FileOnly("ConsentAsked", false,
                "Set by the mod once the telemetry question was answered at the main menu. Set it to false to be asked again.");
            parasite.AskConsent(_telemetryEnabled, consentAsked,
                "$chestnetwork_cfg_telemetry_consent_title", "$chestnetwork_cfg_telemetry_consent_text");
            // Must run after _armorTakeFromHotbar is bound, since it writes that entry, and before
            // the first BuildArmorSettings, so the first snapshot already sees the migrated value.
            MigrateProtectHotbar(config);

            // The first snapshots are built directly rather than through Rebuild, so construction
            // neither broadcasts the configuration nor reapplies telemetry.
            LocalModConfig = Build();
            FillSettings = BuildFillSettings();
            DepositSettings = BuildDepositSettings();
            BuildArmorSettings();

            // Fires once per changed entry. While the parasite is applying, rebuilds are skipped
            // and the Applied event triggers a single Rebuild afterwards, instead of one per
            // entry.
            config.SettingChanged += (_, _) =>
            {
                if (!parasite.IsApplying) Rebuild();
            };
            parasite.Applied += Rebuild;
        }

        /// <summary>
        /// Every snapshot is replaced before the broadcast, so the configuration sent out matches
        /// the current entries.
        /// </summary>
        void Rebuild()
        {
            LocalModConfig = Build();
            FillSettings = BuildFillSettings();
            DepositSettings = BuildDepositSettings();
            BuildArmorSettings();
            // Called on every rebuild, including edits to local-only entries such as the display
            // settings.
            Net.HandshakePatches.BroadcastConfig();
            Telemetry.ModTelemetry.Apply(TelemetryEnabled, _config);
        }

        public bool Enabled => _enabled.Value;
        public bool KeepOnePerChest => _keepOnePerChest.Value;
        public bool TelemetryEnabled => _telemetryEnabled.Value;
        /// <summary>
        /// Math.Max floors the interval at 0 seconds: -2 gives 0, and 0.5 stays 0.5.
        /// </summary>
        public float RefreshInterval => System.Math.Max(0f, _refreshInterval.Value);
        public bool ShowAvailableAmount => _showAvailableAmount.Value;
        public bool FillEnabled => _fillEnabled.Value;
        public bool UseAltInteract => _useAltInteract.Value;
        public KeyboardShortcut AltShortcut => _altShortcut.Value;
        public bool FillAll => _fillAll.Value;
        public FillOrigin FillOrigin => _fillOrigin.Value;
        public OrePriority FillOrePriority => _fillOrePriority.Value;
        public FillSettings FillSettings { get; private set; }
        public bool QuickStackEnabled => _quickStackEnabled.Value;
        public DepositSettings DepositSettings { get; private set; }
        public bool ArmorStandEnabled => _armorEnabled.Value;
        public bool ArmorStandOpenOnUse => _armorOpenOnUse.Value;
        public string AvailableAmountFormat => _availableAmountFormat.Value;
        public ModConfig LocalModConfig { get; private set; }

        /// <summary>
        /// Copies FillSettings.Default and overrides five fields. A MinimumReserve of -5 becomes 0,
        /// a MaxPerAction of 0 becomes null, and the forbidden text is split into a list.
        /// </summary>
        FillSettings BuildFillSettings() => FillSettings.Default with
        {
            InventoryUse = _fillInventoryUse.Value,
            MinimumReserve = System.Math.Max(0, _fillMinimumReserve.Value),
            ReserveScope = _fillReserveScope.Value,
            MaxPerAction = _fillMaxPerAction.Value <= 0 ? null : _fillMaxPerAction.Value,
            ForbiddenItems = ListValue.Split(_fillForbiddenItems.Value),
        };

        /// <summary>
        /// Copies DepositSettings.Default and fills the category, forced and excluded lists from
        /// their comma-separated entries.
        /// </summary>
        DepositSettings BuildDepositSettings() => DepositSettings.Default with
        {
            IncludedCategories = ListValue.Split(_quickStackCategories.Value),
            ForcedItems = ListValue.Split(_quickStackForcedItems.Value),
            ExcludedItems = ListValue.Split(_quickStackExcludedItems.Value),
        };

        /// <summary>
        /// Rebuilds both armor snapshots: the weighted fill settings and the set catalog.
        /// </summary>
        void BuildArmorSettings()
        {
            ArmorFillSettings = ChestNetwork.Core.Armor.ArmorFillSettings.Default with
            {
                SetWeight = Weight(_armorSetWeight.Value, ChestNetwork.Core.Armor.ArmorFillSettings.Default.SetWeight),
                TierWeight = Weight(_armorTierWeight.Value, ChestNetwork.Core.Armor.ArmorFillSettings.Default.TierWeight),
                QualityWeight = Weight(_armorQualityWeight.Value, ChestNetwork.Core.Armor.ArmorFillSettings.Default.QualityWeight),
                ProtectHotbar = !_armorTakeFromHotbar.Value,
            };

            // A failed parse does not keep the previous catalog. It always resets to Vanilla and
            // logs the parser's reason.
            if (ChestNetwork.Core.Armor.ArmorSetCatalog.TryParse(_armorSets.Value, out var catalog, out var reason))
                ArmorSets = catalog;
            else
            {
                ChestNetworkPlugin.Log.LogWarning($"[ArmorStand] Sets: {reason} Using the vanilla table.");
                ArmorSets = ChestNetwork.Core.Armor.ArmorSetCatalog.Vanilla;
            }
        }

        // An older configuration that turned the former ProtectHotbar setting off keeps that choice
        // through TakeFromHotbar; the former entry is then dropped from the file.
        void MigrateProtectHotbar(ConfigFile config)
        {
            // Names the former entry by its section and key so it can be looked up without a
            // field.
            var definition = new ConfigDefinition("ArmorStand", "ProtectHotbar");
            // Binding with a default of true means a missing entry reads true and changes nothing.
            // Only an explicit false sets TakeFromHotbar to true. The migration never sets it to
            // false, so an existing true is kept.
            if (!config.Bind(definition, true).Value)
                _armorTakeFromHotbar.Value = true;
            // Runs on every load. If the former entry was absent, the Bind just above created it,
            // so it is removed again before the file is saved.
            config.Remove(definition);
            config.Save();
        }

        /// <summary>
        /// Keeps finite, non-negative values and returns the fallback otherwise: -3 gives the
        /// fallback, and 2.5 stays 2.5.
        /// </summary>
        static double Weight(float value, double fallback) =>
            value >= 0f && !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;

        /// <summary>
        /// Builds the local ModConfig snapshot from ModConfig.Default, overriding only the fields
        /// listed below.
        /// </summary>
        ModConfig Build()
        {
            var stationTypes = ListValue.Split(_allowedStationTypes.Value);
            // Starts empty: with both carts and ships enabled, no container kind is excluded. With
            // both disabled, the list holds Cart then Ship.
            var excludedKinds = new System.Collections.Generic.List<ContainerKind>();
            if (!_useCarts.Value) excludedKinds.Add(ContainerKind.Cart);
            if (!_useShips.Value) excludedKinds.Add(ContainerKind.Ship);

            // QualityMatching is fixed to SameOrHigherQuality here and has no configuration entry.
            return ModConfig.Default with
            {
                ConnectionRule = _connectionRule.Value,
                InclusiveBoundaries = _inclusiveBoundaries.Value,
                AllowedStationTypes = stationTypes.Length == 0 ? null : stationTypes,
                ExcludedContainerKinds = excludedKinds,
                AllowEquippedItems = _allowEquippedItems.Value,
                AutoRefuel = _autoRefuelEnabled.Value,
                AutoRefuelSettings = FillSettings.Default with
                {
                    InventoryUse = InventoryUse.Never,
                    MinimumReserve = System.Math.Max(0, _autoRefuelMinimumReserve.Value),
                    ReserveScope = _autoRefuelReserveScope.Value,
                    MaxPerAction = _autoRefuelMaxPerAction.Value <= 0 ? null : _autoRefuelMaxPerAction.Value,
                    ForbiddenItems = ListValue.Split(_autoRefuelForbiddenItems.Value),
                },
                QualityMatching = QualityMatching.SameOrHigherQuality,
                KeepOnePerChest = _keepOnePerChest.Value,
            };
        }
    }
}
