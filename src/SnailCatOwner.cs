using System;
using System.Collections.Generic;
using HarmonyLib;
using Dawn.Utils;
using GameNetcodeStuff;

namespace DraneNex;

/// <summary>
/// Spawns a snail cat held by nobody without its owner sync throwing.
///
/// SyncNewSnailCatClientRpc converts the PlayerControllerReference it was sent into a player. For a
/// reference that names nobody that conversion throws, so the one conversion in the method is
/// replaced by <see cref="Resolve"/>, which answers null instead.
/// </summary>
[HarmonyPatch]
internal static class SnailCatOwner
{
    private const string SnailCatTypeName = "CodeRebirth.src.Content.Enemies.SnailCatAI";

    private static bool applied;
    private static bool rewritten;
    /// <summary>
    /// Static and never reset, so the notice appears once a session.
    /// </summary>
    private static bool reported;

    internal static void Apply()
    {
        if (applied) return;
        applied = true;

        try
        {
            if (AccessTools.TypeByName(SnailCatTypeName) == null) return; //not installed; nothing to touch

            // PatchAll calls TargetMethod, which throws when the signature is gone, and the catch
            // below reports it.
            Plugin.HarmonyInstance.PatchAll(typeof(SnailCatOwner));

            if (rewritten)
                Plugin.Log.LogInfo("A snail cat held by nobody no longer throws when it spawns.");
        }
        catch (Exception e)
        {
            string detail = e.InnerException == null
                ? $"{e.GetType().Name}: {e.Message}"
                : $"{e.GetType().Name}: {e.Message} -> {e.InnerException.GetType().Name}: {e.InnerException.Message}";
            Plugin.Log.LogWarning(
                "Could not patch the snail cat's owner sync, so every snail cat that spawns will keep " +
                $"throwing an unhandled RPC exception. It is noisy rather than harmful: {detail}");
        }
    }

    // SyncNewSnailCatClientRpc(Vector3, string, float, PlayerControllerReference)
    //
    // Matching on the name with no parameter types resolves whichever overload happens to be first,
    // which would patch something unrelated if CodeRebirth ever added one of these.
    private static System.Reflection.MethodBase TargetMethod()
    {
        var targetMethod = AccessTools.Method(AccessTools.TypeByName(SnailCatTypeName), "SyncNewSnailCatClientRpc",
            new[] { typeof(UnityEngine.Vector3), typeof(string), typeof(float), typeof(PlayerControllerReference) });
        return targetMethod ?? throw new MissingMethodException(SnailCatTypeName,
            "SyncNewSnailCatClientRpc(Vector3, string, float, PlayerControllerReference)");
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);

        //The conversion PlayerControllerReference.op_Implicit(PlayerControllerReference) returning
        //PlayerControllerB, found by searching rather than by naming it.
        System.Reflection.MethodInfo conversion = null;
        // Filtered by return and parameter type, because a type can declare several op_Implicit
        // overloads, one per conversion.
        foreach (var candidate in typeof(PlayerControllerReference).GetMethods(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            if (candidate.Name != "op_Implicit") continue;
            if (candidate.ReturnType != typeof(PlayerControllerB)) continue;
            var ps = candidate.GetParameters();
            if (ps.Length != 1 || ps[0].ParameterType != typeof(PlayerControllerReference)) continue;
            conversion = candidate;
            break;
        }

        // Without the conversion there is nothing to match, so the method is returned as it came.
        if (conversion == null)
        {
            Plugin.Log.LogWarning(
                "DawnLib no longer converts a PlayerControllerReference to a PlayerControllerB the way " +
                "this patch expects, so the snail cat's owner sync is left as it shipped.");
            return code;
        }

        var resolver = AccessTools.Method(typeof(SnailCatOwner), nameof(Resolve));

        //Exactly one conversion is expected; anything else is left alone rather than rewritten blindly.
        var sites = new List<int>();
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].Calls(conversion)) sites.Add(i);
        }

        // Zero calls and several calls both leave the method unchanged.
        if (sites.Count != 1)
        {
            Plugin.Log.LogWarning(
                $"Expected exactly one owner lookup in {SnailCatTypeName}.SyncNewSnailCatClientRpc " +
                $"and found {sites.Count}. CodeRebirth has changed how a snail cat is handed to " +
                "a player, so the sync is left as it shipped rather than being patched blind.");
            return code;
        }

        // Resolve takes and returns the same types as the conversion, so swapping only the operand
        // keeps the stack valid.
        code[sites[0]].operand = resolver;
        rewritten = true;
        return code;
    }

    /// <summary>Who is holding the cat, or null when the reference names nobody.</summary>
    internal static PlayerControllerB Resolve(PlayerControllerReference reference)
    {
        // With the fix off this is the same implicit conversion the call made before, so behavior
        // is unchanged.
        if (!Cfg.FixSnailCatOwner.Value) return reference;

        try
        {
            // A null or invalid reference gives null here instead of reaching the conversion that
            // throws.
            if (reference == null || !reference.IsValid)
            {
                //Once a session: a lobby full of snail cats would be one line each otherwise.
                if (!reported)
                {
                    reported = true;
                    Plugin.Log.LogInfo(
                        "A snail cat spawned held by nobody. CodeRebirth would have thrown an unhandled " +
                        "RPC exception here; the cat is otherwise unaffected, and this is said once a session.");
                }
                return null;
            }

            // The reference is valid here, so the ordinary conversion is used.
            return reference;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning(
                $"Could not work out who is holding a snail cat, so it is treated as held by nobody: {e.Message}");
            // Any failure counts as held by nobody rather than being thrown back into the RPC.
            return null;
        }
    }
}
