using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DraneNex
{
    // Interiors built with JLL place their own items through ItemSpawner.SpawnItem. A crafting
    // part from the floor list is placed only with the chance InteriorSpawnerChance gives;
    // otherwise the spawn is skipped.
    internal static class InteriorSpawners
    {
        private const string SpawnerTypeName = "JLL.Components.ItemSpawner";

        private static HashSet<string> _parts;

        internal static void Apply()
        {
            try
            {
                Type spawner = AccessTools.TypeByName(SpawnerTypeName);
                // Without JLL, Apply returns here: nothing is patched and nothing is logged.
                if (spawner == null) return;

                var target = AccessTools.FirstMethod(spawner,
                    m => m.Name == "SpawnItem" && m.IsStatic);
                if (target == null)
                {
                    Plugin.Log.LogWarning(
                        "JLL's ItemSpawner no longer has a static SpawnItem, so the crafting parts "
                      + "interiors place for themselves are left alone.");
                    return;
                }

                Plugin.HarmonyInstance.Patch(target,
                    prefix: new HarmonyMethod(typeof(InteriorSpawners), nameof(Prefix)));

                Plugin.Log.LogInfo("Interiors that place their own crafting parts now do so "
                    + Math.Round(Cfg.InteriorSpawnerChance.Value * 100f) + "% of the time.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not hook JLL's item spawner, so interiors place every "
                    + "crafting part they were built with: " + ex.Message);
            }
        }

        // False tells Harmony to skip the original, and the spawn then returns null.
        private static bool Prefix(Item item, ref GrabbableObject __result)
        {
            try
            {
                float chance = Cfg.InteriorSpawnerChance.Value;
                // At a chance of 1 or more every spawn goes ahead and the floor list is never
                // read. A null or unnamed item is never skipped.
                if (chance >= 1f || item == null || string.IsNullOrEmpty(item.itemName)) return true;

                // The floor list is read once, on the first spawn that needs it.
                if (_parts == null) _parts = new HashSet<string>(Cfg.FloorList().Keys, StringComparer.OrdinalIgnoreCase);
                // Names match ignoring case. Changes to the floor list after the first spawn are
                // not seen.
                if (!_parts.Contains(item.itemName)) return true;

                // Example: at 0.25, a roll under 0.25 keeps the part, so about one spawn in four
                // goes ahead. At 0 or below, every listed part is skipped.
                if (UnityEngine.Random.value < chance) return true;

                __result = null;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not judge an interior's item spawn: " + ex.Message);
                // Any failure lets the spawn go ahead as JLL wrote it.
                return true;
            }
        }
    }
}
