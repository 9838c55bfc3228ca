/*
 * Runs as a prefix on every content-bundle load, but it acts only on the bundle whose configName
 * is Merchant. Each content definition's name is read through reflection. A name on the removed
 * list is tagged Unimplemented. A name on the shop list that is an item definition gets IsShopItem
 * and Cost set. The counters and the _seen set carry over from one call to the next. At the end,
 * every configured name that matched nothing is reported. When the coin economy is off, enemy coin
 * drops are patched through NoCoins on the first pass that succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DraneNex
{
    // Before CodeRebirth's Merchant bundle registers its content, the items in the shop
    // list are made store items at the configured price, and the listed pieces of the
    // coin economy are tagged Unimplemented so they stay out of the game.
    [HarmonyPatch]
    internal static class MerchantContent
    {
        private const string MerchantBundle = "Merchant";

        /// <summary>
        /// Set as soon as the Merchant bundle passes the name check, even if the reflection lookups
        /// below then fail.
        /// </summary>
        internal static bool SawBundle;

        /// <summary>
        /// These counters are never reset, so if the Merchant bundle loads twice, the logged totals
        /// include the earlier pass.
        /// </summary>
        private static int _sold;
        private static int _removed;
        /// <summary>
        /// Stays false when NoCoins cannot find its method, so a later Merchant pass tries again.
        /// </summary>
        private static bool _dropRatesPatched;

        /// <summary>
        /// Both members are resolved once, when the class is first used. Either is null if DawnLib
        /// no longer has it, and that case is checked before any definition is touched.
        /// </summary>
        private static readonly PropertyInfo NameOf = AccessTools.Property(typeof(Dusk.DuskContentDefinition), "EntityNameReference");
        private static readonly FieldInfo    TagsOf = AccessTools.Field(typeof(Dusk.DuskContentDefinition), "_tags");
        /// <summary>
        /// Holds every name that was actually sold or removed. Missing compares the configured
        /// names against this set, ignoring case.
        /// </summary>
        private static readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        [HarmonyPatch(typeof(Dusk.ContentHandler), nameof(Dusk.ContentHandler.LoadAllContent),
            new Type[] { typeof(Dusk.IAssetBundleLoader) })]
        [HarmonyPrefix]
        private static void BeforeBundleRegisters(Dusk.IAssetBundleLoader bundle)
        {
            // The error is logged with its stack trace, and the exception does not leave the
            // prefix. LoadAllContent still runs, because a void prefix never skips the original.
            try { Rewrite(bundle); }
            catch (Exception ex) { Plugin.Log.LogError("Left the merchant bundle as CodeRebirth shipped it: " + ex); }
        }

        private static void Rewrite(Dusk.IAssetBundleLoader bundle)
        {
            // A null bundle or a bundle without AssetBundleData falls out here.
            if (bundle?.AssetBundleData is not { } data) return;
            if (!string.Equals(data.configName, MerchantBundle, StringComparison.OrdinalIgnoreCase)) return;
            SawBundle = true;

            if (NameOf == null || TagsOf == null)
            {
                Plugin.Log.LogError("DawnLib's content definitions have moved - " + (NameOf == null ? "EntityNameReference" : "_tags") + " is gone. The merchant bundle is left alone.");
                return;
            }

            var stock   = Cfg.ShopList();
            var removed = Cfg.RemovedList();

            if (Cfg.RemoveCoinEconomy.Value && !_dropRatesPatched) _dropRatesPatched = NoCoins.StopEnemyDrops(Plugin.HarmonyInstance);

            foreach (var definition in bundle.Content)
            {
                if (definition == null) continue;
                var name = NameOf.GetValue(definition) as string;
                if (string.IsNullOrEmpty(name)) continue;

                // Removal is checked first, so a name on both lists is removed and never sold.
                if (removed.Contains(name)) { Unregister(definition, name); continue; }

                if (!stock.TryGetValue(name, out var price)) continue;
                // A shop entry that is not an item is not added to _seen, so Missing also warns
                // about it by name.
                if (definition is Dusk.DuskItemDefinition item) Sell(item, name, price);
                else Plugin.Log.LogWarning("'" + name + "' is a " + definition.GetType().Name + ", not an item, so it cannot be put in the store.");
            }

            Plugin.Log.LogInfo("Merchant bundle rewritten: " + _sold + " item(s) in the store, " + _removed + " piece(s) of the coin economy removed"
                + (Cfg.RemoveCoinEconomy.Value ? (_dropRatesPatched ? ", enemy coin drops off." : ", but enemy coin drops could not be stopped.") : "."));

            Missing(stock.Keys, "Stock");
            Missing(removed, "Removed");
        }

        private static void Unregister(Dusk.DuskContentDefinition definition, string name)
        {
            // The tag list is taken as a non-generic IList, so Add works whatever element type the
            // field declares.
            if (TagsOf.GetValue(definition) is not IList tags) { Plugin.Log.LogWarning("Could not reach the tag list on '" + name + "'; it stays in the game."); return; }
            tags.Add(Dawn.Tags.Unimplemented);

            // An unlockable is also marked as decor rather than a ship upgrade.
            if (definition is Dusk.DuskUnlockableDefinition unlockable) { Write(unlockable, "IsShipUpgrade", false); Write(unlockable, "IsDecor", true); }

            _removed++; _seen.Add(name);
            Plugin.Log.LogDebug("Removed " + name + ".");
        }

        private static void Sell(Dusk.DuskItemDefinition item, string name, int price)
        {
            Write(item, "IsShopItem", true);
            Write(item, "Cost", price);
            if (item.Item != null) item.Item.canBeGrabbedBeforeGameStart = true;
            _sold++; _seen.Add(name);
            Plugin.Log.LogInfo(name + " is now sold in the terminal for " + price + " credits.");
        }

        /// <summary>
        /// A missing property throws, and the catch in BeforeBundleRegisters ends the whole pass.
        /// Definitions changed earlier in the loop keep their changes.
        /// </summary>
        private static void Write(object target, string property, object value)
        {
            var p = AccessTools.Property(target.GetType(), property);
            if (p == null) throw new MissingMemberException(target.GetType().Name, property);
            p.SetValue(target, value);
        }

        /// <summary>
        /// For example, a shop entry whose name appears nowhere in the bundle is named in a warning
        /// along with its setting.
        /// </summary>
        private static void Missing(IEnumerable<string> wanted, string setting)
        {
            foreach (var name in wanted)
                if (!_seen.Contains(name))
                    Plugin.Log.LogWarning("Nothing in the merchant bundle is called '" + name + "' (" + setting + "). Check the spelling against the names in CodeRebirth.cfg under [Merchant Options].");
        }
    }
}
