/*
 * Lets wooden crates hold items named in the CrateOnly config. Apply runs only when that list is
 * non-empty. It finds CodeRebirth's crate type by name, keeps its static ShopItemList field, and
 * postfixes the crate's Start. The first Start that sees a filled pool looks up each configured
 * name in StartOfRound's item list and appends any item not already there. Because that list is
 * shared through a static field, one pass stocks every crate, and the stocked flag keeps it to one
 * pass per session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DraneNex
{
    /// <summary>
    /// Adds the items named in CrateOnly to the wooden crate's item pool.
    /// </summary>
    internal static class CrateStock
    {
        private const string CrateTypeName = "CodeRebirth.src.Content.Maps.ItemCrate";
        /// <summary>
        /// Read with GetValue(null), so it is a static list shared by all crates.
        /// </summary>
        private static FieldInfo pool;
        /// <summary>
        /// Set once a pass has run, even one that failed or matched nothing.
        /// </summary>
        private static bool stocked;

        internal static void Apply()
        {
            try
            {
                if (Cfg.CrateOnlyList().Count == 0)
                    return;
                var type = AccessTools.TypeByName(CrateTypeName);
                // CodeRebirth not present: nothing is patched and nothing is logged.
                if (type == null)
                    return;
                pool = AccessTools.Field(type, "ShopItemList");
                var start = AccessTools.Method(type, "Start");
                if (pool == null || start == null)
                {
                    Plugin.Log.LogWarning("CodeRebirth's crate no longer keeps its pool in ItemCrate.ShopItemList,"
                        + " so nothing named in CrateOnly can be put in a crate. Nothing else is affected.");
                    return;
                }
                Plugin.HarmonyInstance.Patch(start,
                    postfix: new HarmonyMethod(typeof(CrateStock), nameof(Postfix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not reach CodeRebirth's crate pool, so nothing named in CrateOnly"
                    + " can be put in a crate: " + e.Message);
            }
        }

        private static void Postfix()
        {
            if (stocked)
                return;
            try
            {
                // A missing or still-empty pool returns without setting stocked, so a later
                // crate's Start tries again.
                if (!(pool.GetValue(null) is List<Item> live) || live.Count == 0)
                    return;
                var added = new List<string>();
                foreach (var name in Cfg.CrateOnlyList())
                {
                    var item = Find(name);
                    if (item == null)
                    {
                        Plugin.Log.LogWarning("CrateOnly names '" + name
                            + "', which no installed mod registered, so no crate can hold one."
                            + " Check the spelling against the item's in-game name.");
                        continue;
                    }
                    // Skips items the pool already holds, including a repeat name in CrateOnly.
                    if (live.Contains(item))
                        continue;
                    live.Add(item);
                    added.Add(item.itemName);
                }
                // Set even when some names were not found, so those names are not retried this
                // session.
                stocked = true;
                if (added.Count > 0)
                    Plugin.Log.LogInfo("Wooden crates can now hold " + string.Join(", ", added)
                        + " - one entry each in a pool of " + live.Count + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not add the CrateOnly items to the crate pool: " + e.Message);
                // Set on failure too, so a throw is not repeated for every crate that starts.
                stocked = true;
            }
        }

        private static Item Find(string name)
        {
            // If the round or its item list is not up yet, every name is reported as unregistered
            // and the pass still counts as done.
            var all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (all == null)
                return null;
            foreach (var item in all)
                if (item != null && string.Equals(item.itemName, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            return null;
        }
    }
}
