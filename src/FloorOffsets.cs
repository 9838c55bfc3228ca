/*
 * Before an item falls to the ground or has its floor position computed, checks its verticalOffset
 * against the absolute value of MaxFloorOffset and sets it to 0 when outside that range, warning
 * once per item name.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DraneNex;

/// <summary>
/// Rests an item on the floor when its vertical offset is beyond the configured limit.
/// </summary>
[HarmonyPatch]
internal static class FloorOffsets
{
    [HarmonyPatch(typeof(GrabbableObject), "FallToGround")]
    [HarmonyPrefix]
    private static void BeforeFalling(GrabbableObject __instance)
    {
        Check(__instance);
    }

    [HarmonyPatch(typeof(GrabbableObject), "GetItemFloorPosition")]
    [HarmonyPrefix]
    private static void BeforePlacing(GrabbableObject __instance)
    {
        Check(__instance);
    }

    private static void Check(GrabbableObject item)
    {
        try
        {
            if (!Cfg.ClampFloorOffsets.Value) return;

            Item properties = item != null ? item.itemProperties : null;
            if (properties == null) return;

            float offset = properties.verticalOffset;
            // Abs makes a negative setting act like a positive one: -0.5 or 0.5 both allow -0.5 to
            // 0.5, and an offset of 0.6 is reset.
            float limit = Mathf.Abs(Cfg.MaxFloorOffset.Value);
            if (offset >= -limit && offset <= limit) return;

            // Changes the item's properties object itself, so the reset stays for later calls.
            properties.verticalOffset = 0f;

            // HashSet.Add returns false for a name already seen, so each item name warns only
            // once.
            if (Reported.Add(properties.itemName))
            {
                Plugin.Log.LogWarning(string.Format("'{0}' asks to rest {1:0.##}m off the floor, which ", properties.itemName, offset) +
                    "would send it through the ceiling when dropped. Resting it on the floor instead. This is a bad measurement from whatever computes item floor offsets - Matty's Fixes does - not something CodeRebirth ships.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not check an item's floor offset: " + ex);
        }
    }

    private static readonly HashSet<string> Reported = new HashSet<string>();
}
