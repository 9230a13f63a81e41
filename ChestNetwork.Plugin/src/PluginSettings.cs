/*
 * Exposes the plugin's configuration entries and the settings objects derived from them. The
 * constructor binds every entry through the ParasiteMod helper, carries over one legacy entry, and
 * then builds the snapshots: LocalModConfig, FillSettings, DepositSettings, ArmorFillSettings and
 * ArmorSets. Simple options are read live from their entry on each access. Composite ones come
 * only from those snapshots, which Rebuild replaces after any change: on SettingChanged while the
 * parasite is not applying, or once on its Applied event. After replacing them, Rebuild broadcasts
 * the handshake config and applies telemetry.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ChestNetwork.Core;
using ChestNetwork.Core.Armor;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Deposit;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Machines;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Plugin.Texts;
using Belrador.ConfigurationParasite;

namespace ChestNetwork.Plugin;

/// <summary>View over the BepInEx configuration files, managed by ConfigurationParasite.</summary>
internal sealed class PluginSettings
{
    /// <summary>
    /// This one constant names the section in the section loop and in both telemetry binds, so they
    /// all land in the same section. It is public, so code elsewhere in the assembly can use the
    /// same name.
    /// </summary>
    public const string TelemetrySection = "Telemetry";

    /// <summary>
    /// Every entry is assigned once in the constructor. Each is either read live by a getter below
    /// or read only while building a snapshot in Build, BuildFillSettings, BuildDepositSettings or
    /// BuildArmorSettings.
    /// </summary>
    private readonly ConfigEntry<bool> _enabled;
    /// <summary>
    /// Read only in Build, so a change reaches other code through LocalModConfig after the next
    /// Rebuild, not by a live getter.
    /// </summary>
    private readonly ConfigEntry<ConnectionRule> _connectionRule;
    private readonly ConfigEntry<bool> _inclusiveBoundaries;
    private readonly ConfigEntry<string> _allowedStationTypes;
    /// <summary>
    /// _useCarts and _useShips have no getter; they only decide which kinds Build puts in
    /// ExcludedContainerKinds.
    /// </summary>
    private readonly ConfigEntry<bool> _useCarts;
    private readonly ConfigEntry<bool> _useShips;
    private readonly ConfigEntry<bool> _allowEquippedItems;
    /// <summary>
    /// Passed as is into ModConfig.ChestReserve; the bind limits it to 0 through 100000.
    /// </summary>
    private readonly ConfigEntry<int> _chestReserve;
    private readonly ConfigEntry<int> _openingSafetyDelay;
    /// <summary>
    /// The minimum and the maximum are read together by the ActionCreditCap getter on every access
    /// and are not part of any snapshot.
    /// </summary>
    private readonly ConfigEntry<int> _actionCreditMinimum;
    private readonly ConfigEntry<int> _actionCreditMaximum;
    private readonly ConfigEntry<bool> _keepOnePerChest;
    /// <summary>
    /// Exposed through RefreshInterval, which clamps a negative value to 0 before returning it.
    /// </summary>
    private readonly ConfigEntry<float> _refreshInterval;
    private readonly ConfigEntry<bool> _showAvailableAmount;
    private readonly ConfigEntry<string> _availableAmountFormat;
    private readonly ConfigEntry<bool> _fillEnabled;
    private readonly ConfigEntry<bool> _useAltInteract;
    private readonly ConfigEntry<KeyboardShortcut> _altShortcut;
    private readonly ConfigEntry<bool> _fillAll;
    private readonly ConfigEntry<bool> _repairAll;
    /// <summary>
    /// Bound under the key NetworkOrigin in Filling, although the field and getter are called
    /// FillOrigin.
    /// </summary>
    private readonly ConfigEntry<FillOrigin> _fillOrigin;
    private readonly ConfigEntry<InventoryUse> _fillInventoryUse;
    private readonly ConfigEntry<int> _fillMinimumReserve;
    /// <summary>
    /// The fill reserve scope and the auto-refuel reserve scope (_autoRefuelReserveScope) are
    /// separate entries, each with Network as its default, so the two can differ.
    /// </summary>
    private readonly ConfigEntry<ReserveScope> _fillReserveScope;
    private readonly ConfigEntry<int> _fillMaxPerAction;
    private readonly ConfigEntry<string> _fillForbiddenItems;
    /// <summary>
    /// Read live through FillOrePriority rather than placed in FillSettings.
    /// </summary>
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
    private readonly ConfigEntry<bool> _networkPanelEnabled;
    private readonly ConfigEntry<bool> _networkPanelWide;
    /// <summary>
    /// These three weights are stored as float in the file but copied into double fields of
    /// ArmorFillSettings by Weight.
    /// </summary>
    private readonly ConfigEntry<float> _armorSetWeight;
    private readonly ConfigEntry<float> _armorTierWeight;
    private readonly ConfigEntry<float> _armorQualityWeight;
    /// <summary>
    /// Kept as one raw string and only parsed into ArmorSets when BuildArmorSettings runs.
    /// </summary>
    private readonly ConfigEntry<string> _armorSets;
    private readonly ConfigEntry<bool> _telemetryEnabled;
    /// <summary>
    /// Kept only so Rebuild can pass the file to ModTelemetry.Apply.
    /// </summary>
    private readonly ConfigFile _config;

    /// <summary>
    /// These initializers hold values until BuildArmorSettings runs near the end of the
    /// constructor; from then on every Rebuild replaces both properties.
    /// </summary>
    public ArmorFillSettings ArmorFillSettings { get; private set; } = ArmorFillSettings.Default;
    public ArmorSetCatalog ArmorSets { get; private set; } = ArmorSetCatalog.Vanilla;

    /// <summary>
    /// Order matters here. All entries are bound first, then the legacy entry is migrated, then
    /// every snapshot is built, and the change handlers are attached last. Each snapshot builder
    /// reads bound entries, so none of them may run before the binds.
    /// </summary>
    public PluginSettings(ConfigFile config, ParasiteMod parasite)
    {
        _config = config;
        // Touches each listed section name before any entry is bound. Network, Performance and
        // Display are not in this list; they are first reached by their own binds further down.
        foreach (var section in new[] { "General", "Containers", "Interaction", "Filling", "AutoRefuel", "QuickStack", "ArmorStand", "NetworkPanel", TelemetrySection })
            parasite.Section(section);

        // Bound in General with a default of true; read live by Enabled.
        _enabled = parasite.Section("General").Bool("Enabled", true, "Use the resources of containers in the crafting station network.");
        _keepOnePerChest = parasite.Section("General").Bool("KeepOnePerChest", true,
            "Building, crafting and filling machines leave one unit of each item in every chest of the network as long as the " +
            "other chests can provide it, so that quick stack still finds that chest. The last units are only taken when needed.");

        // The default rule is OverlappingZones. The value goes into ModConfig.ConnectionRule, next
        // to InclusiveBoundaries.
        _connectionRule = parasite.Section("Network").FileOnly("ConnectionRule", ConnectionRule.OverlappingZones,
            "OverlappingZones: two stations are connected when their zones overlap. StationInsideZone: when one stands inside the other's zone.");
        _inclusiveBoundaries = parasite.Section("Network").FileOnly("InclusiveBoundaries", true, "Whether a point exactly on a zone border is inside the zone.");
        // The empty default splits into no names, and Build turns that empty array into a null
        // AllowedStationTypes; a value such as "$piece_workbench,$piece_forge" gives a two-name
        // array instead.
        _allowedStationTypes = parasite.Section("Network").FileOnly("AllowedStationTypes", "", "Comma-separated station names (e.g. $piece_workbench,$piece_forge). Empty: every station type.");

        // Both container toggles default to false. In Build, false adds the matching ContainerKind
        // to the excluded list, so with the defaults both Cart and Ship are excluded.
        _useCarts = parasite.Section("Containers").Bool("UseCarts", false, "No effect since 1.0: only chests are part of the network.", SettingScope.Server);
        _useShips = parasite.Section("Containers").Bool("UseShips", false, "No effect since 1.0: only chests are part of the network.", SettingScope.Server);
        _allowEquippedItems = parasite.Section("Containers").Bool("AllowEquippedItems", false, "Allow consuming items the player wears.", SettingScope.Server);
        // Bound with a range of 0 through 100000 and SettingScope.Server, like the other
        // Containers entries.
        _chestReserve = parasite.Section("Containers").Int("ChestReserve", 1, 0, 100000,
            "Units of each item every chest always keeps, never used for building or crafting, so that quick stack still finds the chest. Machine fills also follow KeepOnePerChest.", SettingScope.Server);
        // Milliseconds, bound with a range of 0 through 60000 and a default of 5000; copied into
        // ModConfig.OpeningSafetyDelay.
        _openingSafetyDelay = parasite.Section("Containers").Int("OpeningSafetyDelay", 5000, 0, 60000,
            "Milliseconds a player's menu waits at most for the players whose credits stand on the chest to give them back (one round trip), against a player who stopped answering. Past it, the chest opens anyway.", SettingScope.Server);

        // Supplies only the two defaults, 50 and 1000; the values read later come from the
        // entries.
        var defaultCap = new ActionCreditCap(50, 1000);
        // Bound with an explicit AcceptableValueRange of 0 through 1000000. Its default comes from
        // defaultCap.Minimum, which is 50.
        _actionCreditMinimum = parasite.Section("Containers").FileOnly("ActionCreditMinimum", defaultCap.Minimum,
            "Read on the server: an action that takes from the chests (machine fill, Shift + A) may get half the network's stock of an item, but never less than this, nor less than what its nearest machine needs, nor more than the stock.",
            new AcceptableValueRange<int>(0, 1000000));
        // Same range as the minimum, with a default of defaultCap.Maximum, which is 1000. The two
        // ranges are set separately on two entries.
        _actionCreditMaximum = parasite.Section("Containers").FileOnly("ActionCreditMaximum", defaultCap.Maximum,
            "Read on the server: the most an action may get of an item at once, whatever half the network's stock is (never less than ActionCreditMinimum, nor than what its nearest machine needs).",
            new AcceptableValueRange<int>(0, 1000000));

        // Default 0.5 seconds; the getter clamps a negative value to 0 but leaves any positive
        // value as it is.
        _refreshInterval = parasite.Section("Performance").FileOnly("RefreshInterval", 0.5f, "Seconds between two scans of the network for the build and craft menus. Consumption always rescans.");

        // The requirement display entries are read live by ShowAvailableAmount and
        // AvailableAmountFormat, outside any snapshot.
        _showAvailableAmount = parasite.Section("Display").FileOnly("ShowAvailableAmount", true, "Show the available amount (inventory + network containers) next to each required amount.");
        _availableAmountFormat = parasite.Section("Display").FileOnly("AvailableAmountFormat", "{0}/{1}", "Requirement text. {0} = required amount, {1} = available amount.");

        // This key is also named Enabled, but it lives in Filling, so it does not clash with the
        // General Enabled.
        _fillEnabled = parasite.Section("Filling").Bool("Enabled", true, "Fill smelters and fires from the network containers.");
        _useAltInteract = parasite.Section("Interaction").Bool("UseAltInteract", true,
            "Act on the aimed object (fill a machine...) with the vanilla alternate use: AltPlace + Use (Shift + E by default; gamepad: its alt keys + use). Rebind them in the game settings.");
        // Defaults to KeyboardShortcut.Empty and is read live by AltShortcut.
        _altShortcut = parasite.Section("Interaction").Shortcut("Shortcut", KeyboardShortcut.Empty, "Additional key doing the same on the object under the crosshair. Empty: none.");
        // FillAll and RepairAll are plain live booleans, both on by default.
        _fillAll = parasite.Section("Interaction").Bool("FillAll", true,
            "On a machine: AltPlace (Shift by default, rebound in the game settings) " +
            "+ the key typing A, whatever the keyboard layout, fills every machine of the network using the same fuel " +
            "(smelters, fires, torches...), nearest first, as the alternate use does on one. That key does nothing else meanwhile.");
        _repairAll = parasite.Section("Interaction").Bool("RepairAll", true,
            "At a crafting station: AltPlace (Shift by default, rebound in the game settings) " +
            "+ click on the repair button repairs every repairable item of your inventory at once. Mouse only.");
        _fillOrigin = parasite.Section("Filling").FileOnly("NetworkOrigin", FillOrigin.Player,
            "Where the station network is resolved from: the player (as for building) or the machine.");
        // The player-facing fill options from here on feed BuildFillSettings, except OrePriority,
        // which is read live.
        _fillInventoryUse = parasite.Section("Filling").Enum("InventoryUse", InventoryUse.First, "Whether the player's inventory is used: Never, First (before containers) or Last (after containers).");
        // The bind already limits this to 0 through 100000, and BuildFillSettings also raises any
        // value below 0 to 0.
        _fillMinimumReserve = parasite.Section("Filling").Int("MinimumReserve", 0, 0, 100000, "Units of each item always left in the containers.");
        _fillReserveScope = parasite.Section("Filling").FileOnly("ReserveScope", ReserveScope.Network, "Network: the containers together keep the reserve. PerContainer: each container keeps it.");
        // Bound with a range of 0 through 100000; BuildFillSettings maps 0 to a null MaxPerAction.
        _fillMaxPerAction = parasite.Section("Filling").FileOnly("MaxPerAction", 0, "Most units inserted by one action. 0: no limit.", new AcceptableValueRange<int>(0, 100000));
        _fillForbiddenItems = parasite.Section("Filling").FileOnly("ForbiddenItems", "", "Comma-separated item names never used for filling (e.g. $item_finewood).");
        _fillOrePriority = parasite.Section("Filling").FileOnly("OrePriority", OrePriority.QueuedFirst,
            "When a machine (smelter, stone oven) accepts several items: QueuedFirst (what it is already processing) or MachineOrder.");

        // The AutoRefuel entries feed ModConfig.AutoRefuel and ModConfig.AutoRefuelSettings in
        // Build, not FillSettings.
        _autoRefuelEnabled = parasite.Section("AutoRefuel").Bool("Enabled", true,
            "Fires, torches, smelters and stone ovens refill their fuel by themselves from the chests of their own network each time they burn a unit. Never from a player's inventory.", SettingScope.Server);
        _autoRefuelMinimumReserve = parasite.Section("AutoRefuel").Int("MinimumReserve", 0, 0, 100000,
            "Units of each fuel always left in the chests by the automatic refill.", SettingScope.Server);
        _autoRefuelReserveScope = parasite.Section("AutoRefuel").FileOnly("ReserveScope", ReserveScope.Network,
            "Network: the containers together keep the reserve. PerContainer: each container keeps it.");
        _autoRefuelMaxPerAction = parasite.Section("AutoRefuel").FileOnly("MaxPerAction", 0,
            "Most units added by one refill. 0: up to the machine's capacity.", new AcceptableValueRange<int>(0, 100000));
        // Split by ListValue.Split in Build; the empty default yields an empty forbidden list.
        _autoRefuelForbiddenItems = parasite.Section("AutoRefuel").FileOnly("ForbiddenItems", "",
            "Comma-separated item names never used by the automatic refill (e.g. $item_finewood).");

        // QuickStack.Enabled is read live; the three list entries below feed BuildDepositSettings.
        _quickStackEnabled = parasite.Section("QuickStack").Bool("Enabled", true, "Alternate use on a chest of the network stores your items into the network chests that already hold them, instead of opening it.");
        // Bound through Choices with SettingsTexts.Categories as the set to choose from; the
        // stored value stays a comma-separated string, "Material,Trophy" by default.
        _quickStackCategories = parasite.Section("QuickStack").Choices("IncludedCategories", "Material,Trophy",
            SettingsTexts.Categories,
            "Comma-separated item types stored (game names: Material, Trophy, Consumable, Ammo, Fish...). The hotbar row and equipped items are never stored.");
        _quickStackForcedItems = parasite.Section("QuickStack").FileOnly("ForcedItems", "", "Comma-separated items always stored, whatever their type (e.g. $item_raspberries).");
        // Both item lists default to empty and are split separately into DepositSettings.
        _quickStackExcludedItems = parasite.Section("QuickStack").FileOnly("ExcludedItems", "", "Comma-separated items never stored, whatever their type (e.g. $item_finewood). Wins over ForcedItems.");

        // Read live by ArmorStandEnabled. TakeFromHotbar is read only in BuildArmorSettings and
        // MigrateProtectHotbar, and OpenOnUse is read live.
        _armorEnabled = parasite.Section("ArmorStand").Bool("Enabled", true,
            "Alternate use on an armor stand: dress it from your inventory and the network when it holds no armor, else swap armor with it.");
        _armorTakeFromHotbar = parasite.Section("ArmorStand").Bool("TakeFromHotbar", false, "Dressing a stand may take armor from the hotbar row.");
        _armorOpenOnUse = parasite.Section("ArmorStand").Bool("OpenOnUse", true,
            "Use (E) on an armor stand opens a panel with one cell per slot, like a chest, instead of dropping the piece on the ground.");
        // The three entry defaults are 100, 10 and 1. A value that Weight rejects falls back to
        // the ArmorFillSettings.Default field, not to these entry defaults.
        _armorSetWeight = parasite.Section("ArmorStand").FileOnly("SetWeight", 100f, "Dressing: cost of a piece outside the chosen set (dominant).");
        _armorTierWeight = parasite.Section("ArmorStand").FileOnly("TierWeight", 10f, "Dressing: cost per tier of difference with the chosen set.");
        _armorQualityWeight = parasite.Section("ArmorStand").FileOnly("QualityWeight", 1f, "Dressing: cost per quality level of difference with the chosen set.");
        // Format: set name, a colon, the tier, a colon, then comma-separated prefab names, with
        // sets separated by semicolons. The first default set, rags, has tier 1 and two prefabs.
        _armorSets = parasite.Section("ArmorStand").FileOnly("Sets",
            "rags:1:ArmorRagsChest,ArmorRagsLegs;" +
            "leather:1:ArmorLeatherChest,ArmorLeatherLegs,HelmetLeather,CapeDeerHide;" +
            "troll:2:ArmorTrollLeatherChest,ArmorTrollLeatherLegs,HelmetTrollLeather,CapeTrollHide;" +
            "bronze:2:ArmorBronzeChest,ArmorBronzeLegs,HelmetBronze;" +
            "root:3:ArmorRootChest,ArmorRootLegs,HelmetRoot;" +
            "iron:3:ArmorIronChest,ArmorIronLegs,HelmetIron;" +
            "wolf:4:ArmorWolfChest,ArmorWolfLegs,HelmetDrake,CapeWolf;" +
            "fenris:4:ArmorFenringChest,ArmorFenringLegs,HelmetFenring;" +
            "padded:5:ArmorPaddedCuirass,ArmorPaddedGreaves,HelmetPadded;" +
            "carapace:6:ArmorCarapaceChest,ArmorCarapaceLegs,HelmetCarapace,CapeFeather;" +
            "mage:6:ArmorMageChest,ArmorMageLegs,HelmetMage;" +
            "flametal:7:ArmorFlametalChest,ArmorFlametalLegs;" +
            "askvin:7:ArmorAshlandsMediumChest,ArmorAshlandsMediumlegs,HelmetAshlandsMediumHood,CapeAsksvin;" +
            "deepnorthheavy:8:ArmorDeepNorthHeavyChest,ArmorDeepNorthHeavylegs,HelmetDNHeavy;" +
            "deepnorthmedium:8:ArmorDeepNorthMediumChest,ArmorDeepNorthMediumlegs,HelmetDNMedium;" +
            "deepnorthmage:8:ArmorDeepNorthMageChest,ArmorDeepNorthMagelegs,HelmetDNMage",
            "Armor sets, used for items without a game set name: set:tier:prefab,prefab;... Tiers follow the biomes (1 = Meadows). Add armors of other mods here.");

        // Both panel options are read live; Wide also has a setter that writes back to the entry.
        _networkPanelEnabled = parasite.Section("NetworkPanel").Bool("Enabled", true,
            "The inventory key, in the chest network, also opens a panel with everything the network's chests hold, to take or store items.");
        _networkPanelWide = parasite.Section("NetworkPanel").FileOnly("Wide", false,
            "The panel is widened up to the crafting menu. Set by the button in the panel's header, kept between sessions.");

        // Off by default on every build; only the description text depends on the distribution
        // flag.
        _telemetryEnabled = parasite.Section(TelemetrySection).Bool("Enabled", false,
            BuildDistribution.IsNexus ? "Share anonymous usage statistics to help improve the mod (no personal data). Off unless you turn it on; see the README." : "Share anonymous usage statistics to help improve the mod (no personal data). Asked once at the main menu; see the README.");
        // Only these builds ask at the main menu. The others leave telemetry at its default of off
        // until the player turns it on.
        if (!BuildDistribution.IsNexus)
        {
            // Bound only on builds that ask, so it never appears in the file of the others.
            var consentAsked = parasite.Section(TelemetrySection).FileOnly("ConsentAsked", false,
                "Set by the mod once the telemetry question was answered at the main menu. Set it to false to be asked again.");
            // Hands the parasite both entries and the two text keys; consentAsked is a local, so
            // this class never reads it again.
            parasite.AskConsent(_telemetryEnabled, consentAsked, "$chestnetwork_cfg_telemetry_consent_title", "$chestnetwork_cfg_telemetry_consent_text");
        }

        // Runs after TakeFromHotbar is bound, so the old value has an entry to land on, and before
        // BuildArmorSettings, so ProtectHotbar already reflects it. It also runs before the
        // SettingChanged handler is attached, so the write it may make triggers no Rebuild during
        // construction.
        MigrateProtectHotbar(config);
        // FillSettings, DepositSettings and LocalModConfig have no initializer, so they must be
        // built here before anything reads them. Rebuild is not called, so construction neither
        // broadcasts nor applies telemetry.
        LocalModConfig = Build();
        // FillSettings and DepositSettings have no initializer, so these assignments are their
        // first values.
        FillSettings = BuildFillSettings();
        DepositSettings = BuildDepositSettings();
        // On a Sets value that fails to parse, this already logs its warning during startup and
        // leaves ArmorSets on the vanilla table.
        BuildArmorSettings();
        // Changes made while the parasite is applying are skipped here; the Applied event below
        // then rebuilds once for the whole batch instead of once per entry.
        config.SettingChanged += (_, _) => { if (!parasite.IsApplying) Rebuild(); };
        // Applied calls Rebuild directly, with no IsApplying check, so one batch applied by the
        // parasite causes one rebuild.
        parasite.Applied += Rebuild;
    }

    /// <summary>
    /// Every derived value is replaced first; the broadcast and the telemetry update come last,
    /// after the new values are in place.
    /// </summary>
    private void Rebuild()
    {
        // Each builder returns a new record rather than changing the old one in place. Code that
        // captured a previous snapshot keeps seeing the old values.
        LocalModConfig = Build();
        FillSettings = BuildFillSettings();
        DepositSettings = BuildDepositSettings();
        BuildArmorSettings();
        // Runs on every rebuild, including one caused by a display-only entry such as Wide.
        HandshakePatches.BroadcastConfig();
        // Given both the current flag and the config file, so turning telemetry on or off applies
        // at the next rebuild.
        ModTelemetry.Apply(TelemetryEnabled, _config);
    }

    /// <summary>
    /// Read live, so a change is seen at once, even before the Rebuild it triggers has run.
    /// </summary>
    public bool Enabled => _enabled.Value;

    public bool KeepOnePerChest => _keepOnePerChest.Value;

    public bool TelemetryEnabled => _telemetryEnabled.Value;

    /// <summary>
    /// A negative interval is read as 0 rather than passed on.
    /// </summary>
    public float RefreshInterval => Math.Max(0f, _refreshInterval.Value);

    /// <summary>
    /// A new cap is built from the two entries on each read. With the defaults it has Minimum 50
    /// and Maximum 1000.
    /// </summary>
    public ActionCreditCap ActionCreditCap => new(_actionCreditMinimum.Value, _actionCreditMaximum.Value);

    public bool ShowAvailableAmount => _showAvailableAmount.Value;

    public bool FillEnabled => _fillEnabled.Value;

    public bool UseAltInteract => _useAltInteract.Value;

    public KeyboardShortcut AltShortcut => _altShortcut.Value;

    public bool FillAll => _fillAll.Value;

    public bool RepairAll => _repairAll.Value;

    public FillOrigin FillOrigin => _fillOrigin.Value;

    public OrePriority FillOrePriority => _fillOrePriority.Value;

    /// <summary>
    /// Assigned in the constructor and replaced wholesale by Rebuild; it is never null after
    /// construction.
    /// </summary>
    public FillSettings FillSettings { get; private set; }

    public bool QuickStackEnabled => _quickStackEnabled.Value;

    public bool ArmorStandEnabled => _armorEnabled.Value;

    public bool ArmorStandOpenOnUse => _armorOpenOnUse.Value;

    public bool NetworkPanelEnabled => _networkPanelEnabled.Value;

    /// <summary>
    /// The only settable property here; the value is stored in the config entry itself.
    /// </summary>
    public bool NetworkPanelWide
    {
        get => _networkPanelWide.Value;
        // Writing the entry raises SettingChanged, which runs a full Rebuild, broadcast included,
        // for a display-only option.
        set => _networkPanelWide.Value = value;
    }

    /// <summary>
    /// Built by BuildDepositSettings from the three QuickStack list entries; set in the constructor
    /// and on every Rebuild.
    /// </summary>
    public DepositSettings DepositSettings { get; private set; }

    /// <summary>
    /// Returned raw; this class does not check the placeholders.
    /// </summary>
    public string AvailableAmountFormat => _availableAmountFormat.Value;

    /// <summary>
    /// The snapshot that Build returns, replaced on each Rebuild.
    /// </summary>
    public ModConfig LocalModConfig { get; private set; }

    /// <summary>
    /// A MaxPerAction of 0 or below becomes null, the form the description calls no limit: 0 gives
    /// null, 12 gives 12. A negative reserve is raised to 0.
    /// </summary>
    private FillSettings BuildFillSettings() => FillSettings.Default with
    {
        InventoryUse = _fillInventoryUse.Value,
        MinimumReserve = Math.Max(0, _fillMinimumReserve.Value),
        ReserveScope = _fillReserveScope.Value,
        MaxPerAction = _fillMaxPerAction.Value <= 0 ? null : _fillMaxPerAction.Value,
        ForbiddenItems = ListValue.Split(_fillForbiddenItems.Value)
    };

    /// <summary>
    /// Each list is split from its comma-separated entry; an empty entry yields an empty list.
    /// </summary>
    private DepositSettings BuildDepositSettings() => DepositSettings.Default with
    {
        IncludedCategories = ListValue.Split(_quickStackCategories.Value),
        ForcedItems = ListValue.Split(_quickStackForcedItems.Value),
        ExcludedItems = ListValue.Split(_quickStackExcludedItems.Value)
    };

    /// <summary>
    /// A weight that is negative, NaN or infinite falls back to its default value; 0 is kept.
    /// ProtectHotbar is the inverse of TakeFromHotbar.
    /// </summary>
    private void BuildArmorSettings()
    {
        // The record is built from ArmorFillSettings.Default, so any field not listed takes
        // Default's value rather than the previous snapshot's.
        ArmorFillSettings = ArmorFillSettings.Default with
        {
            SetWeight = Weight(_armorSetWeight.Value, ArmorFillSettings.Default.SetWeight),
            TierWeight = Weight(_armorTierWeight.Value, ArmorFillSettings.Default.TierWeight),
            QualityWeight = Weight(_armorQualityWeight.Value, ArmorFillSettings.Default.QualityWeight),
            ProtectHotbar = !_armorTakeFromHotbar.Value
        };
        // On a parse failure the vanilla table replaces the current one, even when a valid custom
        // table was in use before this edit.
        if (ArmorSetCatalog.TryParse(_armorSets.Value, out var sets, out var error))
            ArmorSets = sets;
        else
        {
            // The message starts with the [ArmorStand] prefix, adds the parser's error text, and
            // ends by saying the vanilla table is used.
            ChestNetworkPlugin.Log.LogWarning($"[ArmorStand] Sets: {error} Using the vanilla table.");
            ArmorSets = ArmorSetCatalog.Vanilla;
        }
    }

    /// <summary>Carries over the old ProtectHotbar entry, then removes it from the file.</summary>
    private void MigrateProtectHotbar(ConfigFile config)
    {
        // Binding with a default of true means a file without the old entry reads as true and
        // changes nothing. Only an explicit false carries over, and only as TakeFromHotbar = true;
        // an existing true in TakeFromHotbar is never turned back to false.
        var old = new ConfigDefinition("ArmorStand", "ProtectHotbar");
        // Example: a file with ProtectHotbar = false sets TakeFromHotbar to true, so
        // BuildArmorSettings then gives ProtectHotbar false. A file without the entry, or with
        // true, leaves TakeFromHotbar as it is.
        if (!config.Bind(old, true).Value) _armorTakeFromHotbar.Value = true;
        // The entry is bound again on every start and removed at once, so after the first save it
        // only ever reads its default and has no effect.
        config.Remove(old);
        // The file is saved on every start, even when nothing was carried over, so the removed key
        // is dropped from disk right away.
        config.Save();
    }

    /// <summary>
    /// Examples: -5 gives the fallback, 2.5 gives 2.5, 0 gives 0.
    /// </summary>
    private static double Weight(float value, double fallback) =>
        value >= 0f && !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;

    /// <summary>
    /// Rebuilt from the entries on every change; ModConfig.Default supplies every field not listed.
    /// </summary>
    private ModConfig Build()
    {
        // With the empty default this is an empty array, which the record below turns into null.
        var allowed = ListValue.Split(_allowedStationTypes.Value);
        // A new list on each build, so the excluded kinds never carry over between snapshots.
        var excluded = new List<ContainerKind>();
        // A container kind is excluded whenever its option is off, which is the default for both.
        if (!_useCarts.Value) excluded.Add(ContainerKind.Cart);
        if (!_useShips.Value) excluded.Add(ContainerKind.Ship);

        // QualityMatching is always AtLeast here; no entry controls it. Auto-refuel gets its own
        // FillSettings with InventoryUse set to Never. Its MaxPerAction of 0 becomes null, and its
        // negative reserve is raised to 0, as in BuildFillSettings.
        return ModConfig.Default with
        {
            ConnectionRule = _connectionRule.Value,
            InclusiveBoundaries = _inclusiveBoundaries.Value,
            AllowedStationTypes = allowed.Length == 0 ? null : allowed,
            ExcludedContainerKinds = excluded,
            AllowEquippedItems = _allowEquippedItems.Value,
            ChestReserve = _chestReserve.Value,
            OpeningSafetyDelay = _openingSafetyDelay.Value,
            AutoRefuel = _autoRefuelEnabled.Value,
            AutoRefuelSettings = FillSettings.Default with
            {
                InventoryUse = InventoryUse.Never,
                MinimumReserve = Math.Max(0, _autoRefuelMinimumReserve.Value),
                ReserveScope = _autoRefuelReserveScope.Value,
                MaxPerAction = _autoRefuelMaxPerAction.Value <= 0 ? null : _autoRefuelMaxPerAction.Value,
                ForbiddenItems = ListValue.Split(_autoRefuelForbiddenItems.Value)
            },
            QualityMatching = QualityMatching.AtLeast
        };
    }
}
