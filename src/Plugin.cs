/*
 * Wires every fix into the game when BepInEx loads the plugin. Awake binds the config and creates
 * the one Harmony instance that the fix classes share through HarmonyInstance. It then applies the
 * attribute-driven patch classes straight away, each in its own try, so a failing one only logs.
 * Fixes that need other mods' types loaded are deferred to LethalContent.Items.BeforeFreeze. The
 * merchant hooks and CodeRebirth's load order gate the rest: if either check fails, Awake returns
 * before registering the CodeRebirth-dependent handlers and the loaded message.
 */
namespace DraneNex;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using System;

/// <summary>
/// As a soft dependency, DawnLib's dusk module is loaded first when it is present, but this plugin
/// still loads without it.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.github.teamxiaolan.dawnlib.dusk", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The same string is the Harmony id, so every patch made through HarmonyInstance is owned
    /// under this GUID.
    /// </summary>
    public const string Guid = "AWelreBex.DraneNex";
    public const string Name = "CYVETIA's Modpack Integration";
    public const string Version = "1.5.1";

    /// <summary>
    /// This is the key looked up in Chainloader.PluginInfos to tell whether CodeRebirth has already
    /// been awakened.
    /// </summary>
    private const string CodeRebirthGuid = "CodeRebirth";

    /// <summary>
    /// Log, HarmonyInstance and Instance are set only in Awake, so any code that reads them must
    /// run after it.
    /// </summary>
    internal static ManualLogSource Log;
    internal static Harmony HarmonyInstance;
    internal static Plugin Instance;

    private void Awake()
    {
        // Log is assigned first so that Cfg.Bind and every later step can already write to it.
        Log = base.Logger;
        Instance = this;
        Cfg.Bind(base.Config);
        HarmonyInstance = new Harmony(Guid);

        // When TryApply reports false, it is tried once more at BeforeFreeze, and the result of
        // that retry is ignored.
        if (!ChameleonDoorGuard.TryApply())
            LethalContent.Items.BeforeFreeze += () => ChameleonDoorGuard.TryApply();

        // Each patch class is wrapped in its own try, so one that throws leaves the classes before
        // and after it patched.
        try { HarmonyInstance.PatchAll(typeof(FloorOffsets)); }
        catch (Exception e) { Log.LogWarning("Could not hook item drops, so an item with a bad floor offset will still rise through the ceiling when dropped: " + e.Message); }

        try { HarmonyInstance.PatchAll(typeof(StoreKeywords)); }
        catch (Exception e) { Log.LogWarning("Could not hook the terminal, so a store item whose first word is already taken by another keyword will not be typeable: " + e.Message); }

        try { HarmonyInstance.PatchAll(typeof(WeatherCombos)); }
        catch (Exception e) { Log.LogWarning("Could not hook the terminal, so the four weather combinations WeatherTweaks skips stay skipped: " + e.Message); }

        try
        {
            HarmonyInstance.PatchAll(typeof(ArmoryApparatusEvents));
            Log.LogInfo("The Grand Armory's teleporters react to the apparatus again.");
        }
        catch (Exception e)
        {
            Log.LogWarning("Could not hook the apparatus, so the Grand Armory's teleporters keep ignoring it being pulled: " + e.Message);
        }

        // These handlers are added before the merchant and CodeRebirth checks, so they still run
        // if Awake returns early below.
        LethalContent.Items.BeforeFreeze += SpiderWallRange.Apply;
        SpiderWebRelease.ApplyVanilla();
        LethalContent.Items.BeforeFreeze += SpiderWebRelease.ApplyWesley;
        LethalContent.Items.BeforeFreeze += BodyCamSunGuard.Apply;
        try { HarmonyInstance.PatchAll(typeof(TileBoundsRepair)); }
        catch (Exception e) { Log.LogWarning("Could not hook floor generation, so an interior that overrides a tile's bounds with an empty box will keep generating through it: " + e.Message); }
        // These postfixes are installed here even though OfficeElevatorCleanup.Apply is only
        // registered further down. They check the config and resolve LC Office on their own, so
        // they still work if that Apply never runs.
        try { HarmonyInstance.PatchAll(typeof(OfficeElevatorCleanup)); }
        catch (Exception e) { Log.LogWarning("Could not hook the ship leaving, so LC Office's elevator will keep turning up inside the next interior: " + e.Message); }
        try { HarmonyInstance.PatchAll(typeof(DeadRadarBlips)); }
        catch (Exception e) { Log.LogWarning("Could not guard the terminal-accessible objects, so a door or turret that outlives its level will keep throwing once a frame: " + e.Message); }
        try { HarmonyInstance.PatchAll(typeof(RadarNames)); }
        catch (Exception e) { Log.LogWarning("Could not hook the join values, so the ship monitor may keep naming one crewmate while showing another: " + e.Message); }
        try { HarmonyInstance.PatchAll(typeof(RadarTargetSync)); }
        catch (Exception e) { Log.LogWarning("Could not hook the map screen, so the ship monitor may show a different crewmate to each player: " + e.Message); }
        try { HarmonyInstance.PatchAll(typeof(Components)); }
        catch (Exception e) { Log.LogWarning("Could not hook content loading for the crafting components, so CodeRebirth's dormant scrap stays dormant and nothing that needs it can be built: " + e.Message); }
        try { HarmonyInstance.PatchAll(typeof(ScrapFloor)); }
        catch (Exception e) { Log.LogWarning("Could not hook scrap spawning, so the crafting parts stay as rare as each moon happens to make them and some recipes will need a specific moon: " + e.Message); }
        try { HarmonyInstance.PatchAll(typeof(MerchantContent)); }
        catch (Exception e)
        {
            Log.LogError("Could not hook DawnLib's content loading, so the merchant is untouched - you will get CodeRebirth's coin economy as shipped, or nothing at all if [Merchant Options] is off: " + e);
            // Returning here skips every BeforeFreeze registration below and the loaded message.
            return;
        }

        // A non-null Instance means CodeRebirth's plugin object already exists. Its content was
        // therefore registered before these patches could see it.
        if (Chainloader.PluginInfos.TryGetValue(CodeRebirthGuid, out PluginInfo crInfo) && crInfo.Instance != null)
        {
            Log.LogError(
                "CodeRebirth loaded before this mod, so its content was registered before the patch was in place and nothing here will take effect. "
                + "BepInEx awakes plugins in GUID order, so this mod's GUID (" + Guid + ") has to sort ahead of CodeRebirth's and this build's does not. That is a bug in this mod, not in your install.");
            return;
        }

        // All of these run only once content loading reaches the freeze, by which point other
        // mods' types can be found by name. OxidizerActivation.Apply keeps its own flag, so it
        // patches only once even if it is called again.
        LethalContent.Items.BeforeFreeze += WarnIfBundleOff;
        LethalContent.Items.BeforeFreeze += Components.Verify;
        LethalContent.Items.BeforeFreeze += SluggerAim.Apply;
        LethalContent.Items.BeforeFreeze += SluggerPointBlank.Apply;
        LethalContent.Items.BeforeFreeze += LaserTurretWalls.Apply;
        LethalContent.Items.BeforeFreeze += SnailCatOwner.Apply;
        LethalContent.Items.BeforeFreeze += StoptimeFix.Apply;
        LethalContent.Items.BeforeFreeze += OxidizerActivation.Apply;
        LethalContent.Items.BeforeFreeze += InteractLock.Apply;
        LethalContent.Items.BeforeFreeze += UnlockerRoll.Apply;
        LethalContent.Items.BeforeFreeze += MoonListLayout.Apply;
        LethalContent.Items.BeforeFreeze += MoonListSort.Apply;
        LethalContent.Items.BeforeFreeze += MoonListWeather.Apply;
        LethalContent.Items.BeforeFreeze += OfficeElevatorCleanup.Apply;
        LethalContent.Items.BeforeFreeze += EmotePoseRestore.Apply;
        LethalContent.Items.BeforeFreeze += EmoteCameraYaw.Apply;
        LethalContent.Items.BeforeFreeze += FairTurretSpeed.Apply;
        LethalContent.Items.BeforeFreeze += ProbeTimers.Apply;
        LethalContent.Items.BeforeFreeze += FrameProbe.Apply;
        LethalContent.Items.BeforeFreeze += RecipeFile.Write;
        LethalContent.Items.BeforeFreeze += EazyBakeReach.Apply;
        LethalContent.Items.BeforeFreeze += InteriorSpawners.Apply;
        LethalContent.Items.BeforeFreeze += CrateStock.Apply;
        Log.LogInfo(Name + " " + Version + " loaded.");
    }

    private static void WarnIfBundleOff()
    {
        // If the merchant bundle was seen during loading, there is nothing to warn about.
        if (MerchantContent.SawBundle) return;
        // The type lookup tells a missing CodeRebirth apart from one whose merchant bundle is
        // switched off. Only the second case earns a warning.
        if (AccessTools.TypeByName("CodeRebirth.src.Plugin") == null)
        {
            Log.LogInfo("CodeRebirth is not installed, so there is nothing for this mod to do.");
            return;
        }
        Log.LogWarning(
            "The merchant bundle never loaded, so there is nothing to sell or remove. Set 'Enabled = true' under [Merchant Options] in CodeRebirth.cfg - this mod exists to make that safe.");
    }
}
