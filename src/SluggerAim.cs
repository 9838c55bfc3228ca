using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DraneNex
{
    // The Rail Slugger fires out of your body, so you have to crouch to hit anything lower than eye level.
    //
    // ElectricSlugger.ItemActivate takes holder.gameObject.transform.forward as its shoot direction, and a
    // PlayerControllerB's transform is its body. This swaps that one read for the holder's camera.
    [HarmonyPatch]
    internal static class SluggerAim
    {
        /// <summary>
        /// Found by name at runtime, so this assembly has no compile-time reference to the
        /// slugger's type.
        /// </summary>
        private const string SluggerTypeName = "CodeRebirth.src.Content.Items.ElectricSlugger";

        private static bool applied;
        private static bool rewritten;

        // Called from Plugin rather than left to PatchAll, so nothing is patched when CodeRebirth is not
        // installed.
        internal static void Apply()
        {
            // Once a session, even if patching failed.
            if (applied) return;
            applied = true;

            try
            {
                if (AccessTools.TypeByName(SluggerTypeName) == null)
                    return; // CodeRebirth is not installed, so there is nothing to do

                // Applies TargetMethod and Transpiler from this class. rewritten is set during the
                // transpiler run, so it can be checked right after.
                Plugin.HarmonyInstance.PatchAll(typeof(SluggerAim));

                if (rewritten)
                    Plugin.Log.LogInfo("The Rail Slugger now fires where you look.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch the Rail Slugger's aim, so it keeps firing level with your eyes " +
                                      "and you will have to crouch to hit anything low: " + e.Message);
            }
        }

        private static MethodBase TargetMethod()
        {
            var activate = AccessTools.Method(
                AccessTools.TypeByName(SluggerTypeName), "ItemActivate", new[] { typeof(bool), typeof(bool) });
            // Throwing here makes PatchAll throw, and Apply catches it and logs it.
            if (activate == null)
                throw new MissingMethodException(SluggerTypeName, "ItemActivate(bool, bool)");
            return activate;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);

            var gameObject = AccessTools.PropertyGetter(typeof(Component), nameof(Component.gameObject));
            var transform = AccessTools.PropertyGetter(typeof(GameObject), nameof(GameObject.transform));
            var forward = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.forward));

            var method = AccessTools.Method(typeof(SluggerAim), nameof(LookForward));

            // Found by its chain of calls, so it does not matter what the variable is called in the source.
            var hits = new List<int>();
            // Matches the three calls get_gameObject → get_transform → get_forward back to back.
            for (int i = 0; i + 2 < code.Count; i++)
                if (code[i].Calls(gameObject) && code[i + 1].Calls(transform) && code[i + 2].Calls(forward))
                    hits.Add(i);

            // With zero or several matches the method is returned unchanged rather than guessing
            // which one is the aim.
            if (hits.Count != 1)
            {
                Plugin.Log.LogWarning("Expected exactly one body-forward aim in " + SluggerTypeName +
                                      $".ItemActivate and found {hits.Count}. CodeRebirth has changed this method since 1.6.9, " +
                                      "so the Rail Slugger keeps the aim it ships with rather than being patched blind.");
                return code;
            }

            int at = hits[0];
            // get_gameObject leaves the GameObject on the stack. LookForward(GameObject) takes it
            // and returns the Vector3 that get_forward used to leave, so the stack stays balanced.
            // The middle instruction is edited in place, so any labels on it are kept.
            code[at + 1].opcode = OpCodes.Call;
            code[at + 1].operand = method;
            code.RemoveAt(at + 2);

            rewritten = true;
            return code;
        }

        // With FixSluggerAim off, or without a camera to read, this returns exactly what CodeRebirth
        // compiled: the body's forward.
        internal static Vector3 LookForward(GameObject holder)
        {
            try
            {
                // Read on every shot, so toggling FixSluggerAim takes effect without repatching.
                if (Cfg.FixSluggerAim.Value && holder != null &&
                    holder.TryGetComponent<PlayerControllerB>(out var player) &&
                    player.gameplayCamera != null)
                {
                    return player.gameplayCamera.transform.forward;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not read the holder's look direction, so this shot fires along their " +
                                    "body as CodeRebirth intended: " + e);
            }

            // With no holder at all this returns world forward instead of throwing inside the
            // shot.
            return holder != null ? holder.transform.forward : Vector3.forward;
        }
    }
}
