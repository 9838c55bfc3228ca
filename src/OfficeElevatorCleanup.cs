namespace DraneNex;

using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// "The Office Elevator (LC Office)" leaves its elevator cabin (ElevatorSystem) and its
/// shelf (ElevatorStorage) behind once a level is over, so they turn up inside the next
/// interior. The host removes both after the ship has left.
///
/// The elevator also has to learn that the apparatus has been pulled. When that happens
/// in the LC Office interior, the ElevatorSystem is told directly and its screen is
/// switched off.
/// </summary>
[HarmonyPatch]
internal static class OfficeElevatorCleanup
{
    private const string SystemTypeName = "LCOffice.Components.ElevatorSystem";
    private const string StorageTypeName = "LCOffice.Components.ElevatorStorage";
    private const string ScreenTypeName = "LCOffice.Components.WeirdScreen";
    private const string FlowName = "OfficeDungeonFlow";

    /// <summary>
    /// Set by the first Resolve call whether or not it succeeds, so the lookup is never retried and
    /// a missing LC Office costs nothing later.
    /// </summary>
    private static bool looked;
    private static Type systemType;
    private static Type storageType;
    private static Type screenType;
    private static PropertyInfo system;
    private static MethodInfo onRemoveApparatus;
    private static MethodInfo disableScreen;

    internal static void Apply()
    {
        if (!Cfg.DespawnOfficeElevator.Value) return;
        // LC Office is a soft dependency. Resolve it lazily, at the end of content loading,
        // so the options exist either way and the whole thing is a no-op when the mod is
        // not installed.
        if (!Resolve()) return;
        Plugin.Log.LogInfo(
            "LC Office's elevator will be despawned when the ship leaves"
            + (onRemoveApparatus != null ? ", and told when the apparatus is pulled." : "."));
    }

    private static bool Resolve()
    {
        // Later calls reuse the first outcome. A non-null systemType is the only success marker,
        // which is why the catch below clears it.
        if (looked) return systemType != null;
        looked = true;
        try
        {
            systemType = AccessTools.TypeByName(SystemTypeName);
            // Without the cabin type, every other member stays null and every hook returns early.
            if (systemType == null) return false;
            storageType = AccessTools.TypeByName(StorageTypeName);
            screenType = AccessTools.TypeByName(ScreenTypeName);
            // Each of these may come back null on its own; every caller checks the one it uses
            // before touching it.
            system = AccessTools.Property(systemType, "System");
            onRemoveApparatus = AccessTools.Method(systemType, "OnRemoveApparatus", Type.EmptyTypes);
            disableScreen = screenType == null ? null : AccessTools.Method(screenType, "DisableScreen", Type.EmptyTypes);

            if (storageType == null)
                Plugin.Log.LogWarning(
                    "LC Office is installed but has no ElevatorStorage type any more, so only the cabin will be removed when the ship leaves; the shelf, if it still exists, will turn up inside the next interior. Its code has changed.");
            if (onRemoveApparatus == null)
                Plugin.Log.LogWarning(
                    "LC Office is installed but ElevatorSystem.OnRemoveApparatus could not be found, so its elevator will not react to the apparatus being pulled. Its code has changed.");
            return true;
        }
        catch (Exception e)
        {
            // Cleared so every later Resolve reports failure, even if the lookup got partway
            // before throwing.
            systemType = null;
            Plugin.Log.LogWarning("Could not reach LC Office, so its elevator will keep turning up inside the next interior: "
                + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// After the ship has left (StartOfRound.ShipLeave). Only the host does this; the
    /// despawn of a network object reaches every client.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
    private static void AfterShipLeave()
    {
        try
        {
            if (!Cfg.DespawnOfficeElevator.Value) return;
            var net = Unity.Netcode.NetworkManager.Singleton;
            // Only the server despawns; clients stop here and receive the despawn through netcode.
            if (net == null || !net.IsServer) return;
            if (!Resolve()) return;

            // A null storageType makes Despawn return 0, so the cabin is still removed on its own.
            int count = Despawn(systemType) + Despawn(storageType);
            if (count > 0)
                Plugin.Log.LogInfo(
                    "Removed LC Office's elevator as the ship left (" + count + " object(s)), so it does not turn up inside the next interior.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not remove LC Office's elevator as the ship left, so it will turn up inside the next interior: " + e.Message);
        }
    }

    /// <summary>
    /// A netcode object is despawned so the removal replicates; a plain one has no network
    /// presence and is simply destroyed. Returns how many were removed.
    /// </summary>
    private static int Despawn(Type type)
    {
        if (type == null) return 0;
        int n = 0;
        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(
            type, FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var c = o as Component;
            if (c == null) continue;
            var net = c.GetComponent<Unity.Netcode.NetworkObject>();
            // Destroy covers objects with no NetworkObject or one that is not spawned; either kind
            // is counted in the total.
            if (net != null && net.IsSpawned) net.Despawn();
            else UnityEngine.Object.Destroy(c.gameObject);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Before the apparatus is equipped, which is the moment it is pulled out while still
    /// docked. The ElevatorSystem is told that the apparatus is no longer docked, and the
    /// elevator's screen is switched off. Only done when the interior being played in is
    /// LC Office's, so other moons' apparatus is left alone.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(LungProp), "EquipItem")]
    private static void BeforeEquip(LungProp __instance)
    {
        try
        {
            if (!Cfg.DespawnOfficeElevator.Value) return;
            // Only matters when the apparatus is still docked, and only in the LC Office interior.
            if (!__instance.isLungDocked) return;
            // Any missing link in this chain means no interior is known, and nothing is done.
            var flow = RoundManager.Instance?.dungeonGenerator?.Generator?.DungeonFlow;
            // Ordinal prefix match, so any flow whose name starts with OfficeDungeonFlow counts as
            // LC Office's.
            if (flow == null || !flow.name.StartsWith(FlowName, StringComparison.Ordinal)) return;
            if (!Resolve()) return;

            if (onRemoveApparatus != null)
            {
                // System is read as a static property. If it is unset, the call is skipped but the
                // screen is still switched off.
                var sys = system?.GetValue(null) as Component;
                if (sys != null) onRemoveApparatus.Invoke(sys, null);
            }
            // Switch the screen off as the apparatus goes.
            if (disableScreen != null)
            {
                // Only the first screen found is switched off.
                var screen = UnityEngine.Object.FindFirstObjectByType(screenType);
                if (screen != null) disableScreen.Invoke(screen, null);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not tell LC Office's elevator the apparatus was pulled, so it carries on as if it were docked: " + e.Message);
        }
    }
}
