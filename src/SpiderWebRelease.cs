using System;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;

namespace DraneNex;

/// <summary>
/// Keeps a player from staying slowed by a spider's web after a crewmate teleports.
///
/// PlayerLeaveWeb is hooked on the bunker spider's web and, when Wesley's Interior Tools is
/// installed, on its Arachnohead web too; the call goes ahead only for the local player.
/// </summary>
internal static class SpiderWebRelease
{
    private const string WesleyToolsGuid = "MagicWesley.WesleysInteriorTools";
    private const string ArachnoheadWiresType = "WesleysInteriorTools.EnemyAiChanges.ArachnoheadWires";

    /// <summary>
    /// Separate flags, so the vanilla hook and the Wesley hook are each tried once, independently.
    /// </summary>
    private static bool vanillaTried;
    private static bool wesleyTried;

    internal static void ApplyVanilla()
    {
        if (vanillaTried) return;
        vanillaTried = true;
        Patch(typeof(SandSpiderWebTrap), "the bunker spider's");
    }

    internal static void ApplyWesley()
    {
        if (wesleyTried) return;
        wesleyTried = true;

        //Resolved from the chainloader rather than referenced, so nothing is compiled against it.
        if (!Chainloader.PluginInfos.TryGetValue(WesleyToolsGuid, out var info) || info.Instance == null)
        {
            Plugin.Log.LogInfo(
                "Wesley's Interior Tools is not installed, so there are no Arachnohead webs to fix - only the bunker spider's.");
            return;
        }

        // Looked up in the plugin instance's own assembly, so a same-named type elsewhere is never
        // picked.
        var wires = info.Instance.GetType().Assembly.GetType(ArachnoheadWiresType);
        if (wires == null)
        {
            Plugin.Log.LogWarning(
                $"Wesley's Interior Tools no longer has {ArachnoheadWiresType}, so its Arachnohead webs are not " +
                "checked for the stuck slowdown. If the Arachnohead still lays webs, this fix needs pointing at " +
                "wherever they moved.");
            return;
        }

        Patch(wires, "the Arachnohead's");
    }

    private static void Patch(Type web, string whose)
    {
        try
        {
            // The exact signature is required, so an overload with other parameters is never
            // hooked.
            if (AccessTools.Method(web, nameof(SandSpiderWebTrap.PlayerLeaveWeb),
                    new[] { typeof(PlayerControllerB) }) is not { } leave)
            {
                Plugin.Log.LogWarning(
                    $"{web.FullName} no longer has PlayerLeaveWeb(PlayerControllerB), so {whose} webs can still keep a " +
                    "player slowed after a crewmate teleports.");
                return;
            }

            // Both web types share this one Prefix.
            Plugin.HarmonyInstance.Patch(leave,
                prefix: new HarmonyMethod(typeof(SpiderWebRelease), nameof(Prefix)));
            Plugin.Log.LogInfo(
                $"Walking out of {whose} web ends the slowdown again, even if a crewmate used a door while you were in it.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                $"Could not hook {whose} web, so it can still keep a player slowed after a crewmate teleports: {e.Message}");
        }
    }

    /// <summary>False stops the original method running.</summary>
    private static bool Prefix(PlayerControllerB __0)
    {
        try
        {
            if (!Cfg.FixStuckWebSlowdown.Value) return true;

            //Only the local player's own call goes ahead.
            var local = GameNetworkManager.Instance?.localPlayerController;
            // __0 binds by position, so this works whatever each web type names its parameter.
            // With no local player known the call proceeds; for any other player it is skipped on
            // this client.
            return local == null || __0 == local;
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Could not judge a web's teleport listener: {e.Message}");
            // On failure the original runs as it would unpatched.
            return true;
        }
    }
}
