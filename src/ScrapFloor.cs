using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DraneNex
{
    // Gives the crafting parts a minimum spawn rate on each moon.
    //
    // RoundManager.SpawnScrapInLevel reads each moon's spawnableScrap afresh every time it runs, so this
    // runs as a prefix on it: raise what is already on the list to its proportional weight, or add what
    // is not, and the vanilla pass then spawns against a total that already includes it. Afterwards the
    // rarities are written back exactly as they were, so nothing keeps this mod's say after the drop has
    // been generated.
    [HarmonyPatch]
    internal static class ScrapFloor
    {
        // What this had raised, and whatever a moon had to be added for. Held only between the prefix
        // and the postfix of one call.
        private static readonly List<SpawnableItemWithRarity> _added = new();
        /// <summary>
        /// Each raised entry is stored with the rarity it had before, so the postfix can restore it
        /// exactly.
        /// </summary>
        private static readonly List<KeyValuePair<SpawnableItemWithRarity, int>> _raised = new();

        // Items already reported as unknown, so a typo logs once and not every round.
        private static readonly HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);

        // The moon's scrap list the _added entries went into, so PutBack removes them from that list.
        private static List<SpawnableItemWithRarity> _list;
        // Name against item, built once the game has its item list and dropped when a scene change means
        // the list has been unloaded rather than asking a dead object for its name.
        private static Dictionary<string, Item> _byName;

        /// <summary>
        /// The next Resolve rebuilds the map from the current item list.
        /// </summary>
        internal static void Forget() => _byName = null;

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void ForgetOnLoad() => Forget();

        /// <summary>
        /// Priority.Last runs this after the other prefixes, so the pool it measures already
        /// includes their changes to the list.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Raise(RoundManager __instance)
        {
            // Anything left over from a call whose postfix never ran is put back first.
            PutBack();
            // On a throw partway through, whatever was already added or raised is still recorded,
            // and the postfix puts it back.
            try { Apply(__instance); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not top up the crafting parts on this moon, so they spawn at whatever " +
                                      "weight they already had: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony skips a postfix when the original throws. That is why the prefix also calls
        /// PutBack before it does anything.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPostfix]
        private static void Restore(RoundManager __instance) => PutBack();

        private static void PutBack()
        {
            try
            {
                // Added entries are removed by reference from the list they were added to, not
                // from whatever moon is current now.
                if (_list != null)
                    foreach (var entry in _added)
                        _list.Remove(entry);

                // Last first, so an entry raised twice ends at the rarity it had before the first.
                _raised.Reverse();
                foreach (var saved in _raised)
                    if (saved.Key != null) saved.Key.rarity = saved.Value;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not put the scrap list back the way it was: " + e.Message);
            }

            // The lists are cleared even when restoring threw, so a failed restore is not
            // attempted again against stale entries.
            _added.Clear();
            _raised.Clear();
            _list = null;
        }

        private static void Apply(RoundManager manager)
        {
            var level = manager?.currentLevel;
            if (level?.spawnableScrap == null) return;

            var rates = Cfg.FloorList();
            if (rates.Count == 0 && Cfg.WeatherRateList().Count == 0)
                return; // floors off, with nothing weather-conditional either: leave the moons alone

            var skipped = Cfg.FloorSkippedMoons();
            // A moon is skipped if listed either by its full name or in the form Cfg.Numberless
            // gives.
            if (skipped.Contains(level.PlanetName) || skipped.Contains(Cfg.Numberless(level.PlanetName)))
                return;

            // The average number of pieces a drop rolls, plus more on a flooded interior.
            float pieces = (level.minScrap + level.maxScrap - 1) / 2f;
            if (manager.currentDungeonType == 4) // flooded interior
                pieces += 6f;
            if (pieces <= 0) return;

            // Only entries with positive rarity count. For example, weights 50, 30 and 0 give a
            // total of 80.
            int total = 0;
            foreach (var entry in level.spawnableScrap)
                if (entry != null && entry.rarity > 0)
                    total += entry.rarity;
            if (total <= 0) return;

            // Set before any TopUp, so PutBack knows which list to remove added entries from.
            _list = level.spawnableScrap;
            _overshot.Clear(); // a moon chooses once per drop, and the drop just regenerated
            // total is not recomputed between top-ups, so every part's weight is sized against the
            // pool as it was before this mod touched it.
            foreach (var rate in rates)
                TopUp(level, rate.Key, rate.Value, total, pieces);

            // Runs before the weather pass, so its raised and added counts cover the floor list
            // only.
            Report(level, total);
            ReportOvershoot(level, total, pieces);

            // Weather-conditional entries.
            var conditional = Cfg.WeatherRateList();
            if (conditional.Count == 0)
                return;

            Describe(conditional); // once: says which entries never spawn in this game at all

            string weather = WeatherNames.Of(level);
            if (string.IsNullOrEmpty(weather))
                return; // fails soft: if nothing is found, nothing is added either

            var granted = new List<string>();
            foreach (var rate in conditional)
                if (weather.IndexOf(rate.Match, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    TopUp(level, rate.Item, rate.Landings, total, pieces))
                    granted.Add(rate.Item);

            if (granted.Count > 0)
                Plugin.Log.LogInfo("Weather here is '" + weather + "', so " + string.Join(", ", granted) +
                                   " can spawn on this drop.");
        }

        // Once per round, and changes nothing: for confirming that the moons in question have been raised.
        private static void Report(SelectableLevel level, int before)
        {
            try
            {
                var parts = new HashSet<string>(Cfg.FloorList().Keys, StringComparer.OrdinalIgnoreCase);
                int total = 0, part = 0;
                foreach (var entry in level.spawnableScrap)
                {
                    if (entry?.spawnableItem == null || entry.rarity <= 0) continue;
                    total += entry.rarity;
                    if (parts.Contains(entry.spawnableItem.itemName)) part += entry.rarity;
                }

                // Integer percent: parts worth 40 in a pool of 400 log as 10%.
                Plugin.Log.LogInfo("Crafting parts on " + level.PlanetName + ": raised " + _raised.Count +
                                   ", added " + _added.Count + "; pool " + before + " -> " + total +
                                   ", parts " + (total > 0 ? 100 * part / total : 0) + "% of it.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not describe the floor: " + e.Message);
            }
        }

        // Said for each part here whose rate cannot be held on this pool: the moon chooses its scrap once
        // per drop, and this set is cleared before each drop, so no part is ever warned about that did not
        // overshoot.
        private static readonly Dictionary<string, float> _overshot =
            new(StringComparer.OrdinalIgnoreCase);

        private static void ReportOvershoot(SelectableLevel level, int total, float pieces)
        {
            if (_overshot.Count == 0) return;
            try
            {
                var names = new List<string>();
                foreach (var kv in _overshot) names.Add(kv.Key + " x" + kv.Value.ToString("0.#"));

                Plugin.Log.LogWarning(level.PlanetName + " rolls " + pieces.ToString("0.#") + " pieces from a pool of " +
                                      total + ", so one point of weight is already too much and " + _overshot.Count +
                                      " part(s) cannot be held to their rate here: " + string.Join(", ", names.ToArray()) +
                                      ". Add this moon to MinimumRatesSkipMoons if that is too generous.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not describe the rate overshoot: " + e.Message);
            }
        }

        private static bool _described;

        // Once, against the ones that will ever be rolled: a rule whose word is not in any weather name is almost
        // certainly misspelled, and sits here doing nothing all session.
        private static void Describe(List<Cfg.WeatherRate> rates)
        {
            // Set before the check, so this runs once a session even when no weathers are known
            // yet.
            if (_described) return;
            _described = true;
            try
            {
                var known = WeatherNames.Known();
                if (known.Count == 0) return;

                foreach (var rate in rates)
                {
                    var matched = new List<string>();
                    foreach (var name in known)
                        if (name.IndexOf(rate.Match, StringComparison.OrdinalIgnoreCase) >= 0)
                            matched.Add(name);

                    if (matched.Count == 0)
                        Plugin.Log.LogWarning("No weather in this game has '" + rate.Match + "' in its name, so " +
                                              rate.Item + " will never spawn from that rule. The " + known.Count +
                                              " weathers here are: " + string.Join(", ", known.ToArray()));
                    else
                        Plugin.Log.LogInfo(rate.Item + " spawns in " + matched.Count + " of this game's " +
                                           known.Count + " weathers: " + string.Join(", ", matched.ToArray()));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not check the weather rules: " + e.Message);
            }
        }

        // Raises the part to the weight its rate needs, or adds it at that weight. A part already weighted
        // higher is left alone.
        private static bool TopUp(SelectableLevel level, string name, float landings, int total, float pieces)
        {
            var item = Resolve(name);
            if (item == null)
            {
                // Each unknown name is warned about once a session, case-insensitively.
                if (_reported.Add(name))
                    Plugin.Log.LogWarning("No installed mod registered an item called '" + name + "', so it cannot be " +
                                          "given a spawn floor. Check the spelling against its in-game name.");
                return false;
            }

            // A zero weight means the rate cannot be expressed, so nothing is added and the part
            // is not reported as granted.
            int wanted = WeightFor(total, pieces, landings);
            if (wanted <= 0) return false;

            // Noted for the warning when even one point of weight is too much for this pool.
            float overshot = Overshoot(total, pieces, landings);
            // Under 1.5 times its rate, the excess is small enough not to warn about.
            if (overshot > 1.5f)
                _overshot[item.itemName] = overshot;

            var existing = Find(level, item);
            if (existing == null)
            {
                var add = new SpawnableItemWithRarity(item, wanted);
                level.spawnableScrap.Add(add);
                _added.Add(add);
            }
            else if (existing.rarity < wanted)
            {
                // Recorded before being overwritten. An entry already at or above wanted is left
                // alone and still counts as success.
                _raised.Add(new KeyValuePair<SpawnableItemWithRarity, int>(existing, existing.rarity));
                existing.rarity = wanted;
            }

            return true;
        }

        // total / (pieces*L - 1) = wanted; the -1 is what cancels the game's own +1 per level point. A part
        // already landing more often than that is left alone.
        private static int WeightFor(int total, float pieces, float landings)
        {
            // landings is the number of drops per piece of this part. With total 400, pieces 10
            // and landings 5: denom 49, weight round(8.16) = 8, and 10·8/408 ≈ 0.196 per drop,
            // about one in five. When pieces·landings ≤ 1 the weight is 0.
            float denom = pieces * landings - 1f;
            if (denom <= 0f) return 0;
            // Never less than one point, even when the rounded weight would be 0.
            return Math.Max(1, (int)Math.Round(total / denom));
        }

        // How far over its rate a part lands when the weight its rate asks for is under half a point, so the
        // smallest weight there is already gives it too much. 1 when the weight can hold the rate.
        private static float Overshoot(int total, float pieces, float landings)
        {
            if (total <= 0 || pieces <= 0f || landings <= 0f) return 1f;

            // With total 1000, pieces 20 and landings 200: wanted = 1000/3999 ≈ 0.25. The floor of
            // one point then gives 20/1001 per drop instead of 1/200, which is about 4.0 times the
            // rate.
            float wanted = total / (pieces * landings - 1f);
            if (wanted >= 0.5f) return 1f;

            return landings * pieces / (total + 1f);
        }

        private static SpawnableItemWithRarity Find(SelectableLevel level, Item item)
        {
            foreach (var entry in level.spawnableScrap)
                if (entry?.spawnableItem == item)
                    return entry;
            return null;
        }

        private static Item Resolve(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            if (_byName == null)
            {
                var all = StartOfRound.Instance?.allItemsList?.itemsList;
                // Not cached while the item list is missing, so a later call tries again.
                if (all == null) return null;
                _byName = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
                // Duplicate names keep the first item in the list. Lookups are trimmed and
                // case-insensitive.
                foreach (var item in all)
                    if (item != null && !string.IsNullOrEmpty(item.itemName) && !_byName.ContainsKey(item.itemName))
                        _byName[item.itemName] = item;
            }

            return _byName.TryGetValue(name.Trim(), out var found) ? found : null;
        }
    }
}
