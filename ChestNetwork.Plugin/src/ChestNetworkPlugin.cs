/*
 * Entry point of a BepInEx plugin. Awake adds the localized text tables to a config helper, builds
 * the settings from it, applies the assembly's Harmony patches, registers alt-interaction handlers
 * and container panels, and starts telemetry. Update then ticks the coordinators once per frame in
 * a fixed order, and OnDestroy stops telemetry and removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using Belrador.ConfigurationParasite;
using HarmonyLib;
using ChestNetwork.Plugin.Armor;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Keeping;
using ChestNetwork.Plugin.Interaction;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Plugin.Patches;
using ChestNetwork.Plugin.Serving;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Plugin.Texts;

namespace ChestNetwork.Plugin;

[BepInPlugin(Guid, Name, Version)]
public sealed class ChestNetworkPlugin : BaseUnityPlugin
{
    public const string Guid = "teldavik.chestnetwork";
    public const string PluginGuid = Guid;
    public const string Name = "ChestNetwork";
    public const string Version = "1.0.2";

    /// <summary>
    /// Kept so OnDestroy can unpatch by this instance's Id.
    /// </summary>
    private Harmony? _harmony;

    /// <summary>
    /// Static so other classes can reach the logger and settings; both stay null until Awake
    /// assigns them.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; } = null!;
    internal static PluginSettings Settings { get; private set; } = null!;

    private void Awake()
    {
        Log = Logger;
        var parasite = Parasite.Register(this, Name, "chestnetwork_cfg");

        // Every shipped language, both registries.
        parasite.AddTexts(ModTexts.ByLanguage);
        parasite.AddTexts(SettingsTexts.ByLanguage);

        // Created after both text tables are added to the parasite it receives.
        Settings = new PluginSettings(Config, parasite);

        _harmony = new Harmony(Guid);
        // Applies every Harmony-annotated patch class found in this assembly.
        _harmony.PatchAll(typeof(ChestNetworkPlugin).Assembly);

        AltInteraction.Register(MachinePatches.TryFillHovered);
        AltInteraction.RegisterSwitch(MachinePatches.TryFillSwitch,
                                      MachinePatches.SwitchHover);

        AltInteraction.RegisterSwitch(ArmorStandPatches.TrySwitch,
                                     AltInteraction.AltHover(ArmorStandCoordinator.HoverAction));
        AltInteraction.Register(ArmorStandPatches.TryHovered);

        AltInteraction.RegisterSwitchUse(ArmorStandPanel.TryOpen,
                                        ArmorStandPanel.Hover);
        ContainerPanels.Register(ArmorStandPanel.Panel);
        ContainerPanels.Register(Panel.NetworkPanel.Panel);

        AltInteraction.Register(ContainerPatches.TryStoreHovered);

        ModTelemetry.Apply(Settings.TelemetryEnabled, Config);
        // Best-effort flush on process exit where Unity fires it.
        UnityEngine.Application.quitting += ModTelemetry.Shutdown;

        // The distribution label appears in parentheses only when it is non-empty.
        Log.LogInfo(BuildDistribution.Label.Length > 0
            ? $"{Name} {Version} ({BuildDistribution.Label}) loaded."
            : $"{Name} {Version} loaded.");

        if (BuildDistribution.IsNexus)
            Log.LogInfo("Nexus Mods build: the telemetry question is never asked.");
    }

    /// <summary>
    /// Ticks run in this order each frame, with the input ticks last.
    /// </summary>
    private void Update()
    {
        OwnershipCoordinator.Tick();

        NetworkTransaction.Tick();

        ChestKeeper.Tick();
        ChestNetwork.Plugin.Net.CreditRpc.Tick();
        ChestNetwork.Plugin.Serving.DebtJournal.Tick();
        ChestNetwork.Plugin.Serving.CreditServer.Tick();

        ServerRefuel.Tick();

        CreditSession.Tick();

        IdleChestReturn.Tick();

        AltInteraction.Tick();
        FillAllInput.Tick();
    }

    private void OnDestroy()
    {
        // Unsubscribing first stops a later quit event from calling Shutdown a second time.
        UnityEngine.Application.quitting -= ModTelemetry.Shutdown;
        ModTelemetry.Shutdown();
        // The null check covers the case where Awake stopped before the Harmony instance was
        // created.
        _harmony?.UnpatchAll(_harmony.Id);
    }
}
