namespace DraneNex;

using HarmonyLib;
using System;
using System.Reflection;

/// <summary>
/// "Oxidizer" (CodeRebirth) runs its effect while the interact key is held. When the key
/// is released or the item is pocketed, PlayerControllerB.activatingItem can stay true,
/// and while it is true the player cannot use items, objects or doors until they drop the
/// bottle.
///
/// After the Oxidizer's ItemActivate (on release) and PocketItem, the lock is cleared on
/// the client holding the item, which is where it is set.
/// </summary>
internal static class OxidizerActivation
{
    private const string OxidizerTypeName = "CodeRebirth.src.Content.Items.Oxidizer";

    private static bool applied;

    internal static void Apply()
    {
        // Set before the try, so a failed attempt is never repeated and the methods are never
        // patched twice, however often this runs.
        if (applied) return;
        applied = true;
        try
        {
            var type = AccessTools.TypeByName(OxidizerTypeName);
            // A null type means CodeRebirth is absent: nothing is patched and nothing is logged.
            if (type != null)
            {
                // Both methods are looked up before either is patched, so if one is missing,
                // neither gets a postfix.
                var itemActivate = Method(type, "ItemActivate", typeof(bool), typeof(bool));
                var pocketItem = Method(type, "PocketItem");
                Plugin.HarmonyInstance.Patch(itemActivate, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(OxidizerActivation), nameof(AfterActivate))));
                Plugin.HarmonyInstance.Patch(pocketItem, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(OxidizerActivation), nameof(AfterPocket))));
                Plugin.Log.LogInfo("The Oxidizer can no longer leave you unable to interact.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not patch the Oxidizer, so putting it away mid-spray can leave you unable to press E until you drop it: " + e.Message);
        }
    }

    private static MethodInfo Method(Type type, string name, params Type[] parameters)
    {
        var method = AccessTools.Method(type, name, parameters);
        // Throwing instead of returning null sends a renamed or missing method to the catch in
        // Apply and its warning.
        if (method == null) throw new MissingMethodException(type.FullName, name);
        return method;
    }

    // Only the release of the key ends the spray; pressing it leaves the lock alone.
    private static void AfterActivate(GrabbableObject __instance, bool buttonDown)
    {
        if (buttonDown) return;
        Release(__instance);
    }

    private static void AfterPocket(GrabbableObject __instance)
    {
        Release(__instance);
    }

    private static void Release(GrabbableObject item)
    {
        try
        {
            if (!Cfg.FixOxidizerActivation.Value) return;
            var owner = item?.playerHeldBy;
            if (owner == null) return;
            // Only the client that set the lock has to clear it.
            if (owner != GameNetworkManager.Instance?.localPlayerController) return;
            // Only this flag is cleared; nothing is done to the item itself.
            owner.activatingItem = false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not clear the interact lock after the Oxidizer: " + e);
        }
    }
}
