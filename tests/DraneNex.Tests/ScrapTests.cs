/*
 * Tests for the scrap settings: minimum rates for crafting parts, weather-gated items, interior
 * spawners and the floor-offset clamp. Drop runs the game's own scrap spawn once on a made-up
 * moon. It returns the log and a copy of the pool that spawn rolled from, then removes the spawned
 * scrap and restores the round's level and interior. WithItems puts test items at the front of the
 * game's item list and reruns StartOfRound.Start so the game picks them up, then undoes both
 * afterwards. The tests compare the rolled pool with the moon's own list to show that changes last
 * for one drop only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JLL.Components;
using UnityEngine;
using WeatherRegistry;
using Xunit;
using Object = UnityEngine.Object;

namespace DraneNex.Tests
{
    public class ScrapTests
    {
        private static SelectableLevel Moon(string name, int min, int max, params SpawnableItemWithRarity[] pool)
        {
            // A bare level with only a name, a scrap range and a pool; callers destroy it.
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = name; level.minScrap = min; level.maxScrap = max;
            level.spawnableScrap.AddRange(pool);
            return level;
        }

        /// <summary>One drop on the moon, with the plug-in's items first in the game's list; returns the pool it rolled from and the log.</summary>
        private static List<string> Drop(SelectableLevel level, out Dictionary<Item, int> pool, int dungeonType = 0)
        {
            var manager = RoundManager.Instance;
            var (before, type) = (manager.currentLevel, manager.currentDungeonType);
            // Scrap spawned before this point belongs to the game, so only the entries from mark
            // onwards are destroyed and removed.
            int mark = manager.spawnedScrap.Count;
            manager.currentLevel = level; manager.currentDungeonType = dungeonType;
            try { return Game.LogOf(manager.SpawnScrapInLevel); }
            finally
            {
                // The pool is copied in finally, so the caller gets it even if the spawn throws,
                // and later drops cannot change it.
                pool = manager.rolledFrom.ToDictionary(kv => kv.Key, kv => kv.Value);
                manager.spawnedScrap.Skip(mark).ToList().ForEach(s => Object.Destroy(s.gameObject));
                manager.spawnedScrap.RemoveRange(mark, manager.spawnedScrap.Count - mark);
                (manager.currentLevel, manager.currentDungeonType) = (before, type);
            }
        }

        /// <summary>Runs the body with these items first in the game's item list, as a lobby load would find them.</summary>
        private static void WithItems(Item[] parts, Action body)
        {
            _ = Game.Player;
            var items = StartOfRound.Instance.allItemsList.itemsList;
            // StartOfRound.Start is private, hence the reflection call. It runs after the insert
            // and again after the removal, so the game sees the list in each state.
            void Reload() => AccessTools.Method(typeof(StartOfRound), "Start").Invoke(StartOfRound.Instance, null);
            items.InsertRange(0, parts);
            Reload();
            // WeatherNameRates is emptied for the body, so weather rules cannot add items to the
            // pools these tests count.
            try { Game.With("Components", "WeatherNameRates", "", body); }
            finally { foreach (var p in parts) { items.Remove(p); Object.Destroy(p); } Reload(); }
        }

        [Fact]
        public void MinimumRates_AddsTheMissingPartForOneDropAndLeavesSkippedMoonsAlone()
        {
            // Only the drill and saw go into the game's list. The fish sits only in a moon's pool,
            // and the third MinimumRates entry names nothing installed.
            Item drill = Game.NewItem("Hand Drill"), saw = Game.NewItem("Saw Blade"), fish = Game.NewItem("Plastic fish");
            WithItems(new[] { drill, saw }, () => Game.With("Components", "MinimumRates", "Hand Drill : 8 | Saw Blade : 8 | Drane test gizmo : 4", () =>
            {
                var level = Moon("Scrap moon", 8, 12, new SpawnableItemWithRarity(fish, 300), new SpawnableItemWithRarity(saw, 90));
                var log = Drop(level, out var pool);
                // 9.5 pieces a drop from a pool of 390: 390 / (9.5 * 8 - 1) = 5.2, so a weight of 5.
                Assert.Equal(5, pool[drill]);
                // Saw Blade already has 90, far above what a rate of 8 a drop needs, so it is
                // neither raised nor lowered.
                Assert.Equal(90, pool[saw]);
                // The moon's own list is untouched, because the drill was added to this drop's
                // pool only.
                Assert.Equal(new[] { (fish, 300), (saw, 90) }, level.spawnableScrap.Select(s => (s.spawnableItem, s.rarity)));
                // The parts share is (90 + 5) / 395 = 24%.
                Assert.Contains(log, l => l.EndsWith("Crafting parts on Scrap moon: raised 0, added 1; pool 390 -> 395, parts 24% of it."));
                // A second drop is added to the same log, to show the missing-item warning appears
                // once over both drops.
                log.AddRange(Drop(level, out _));
                Assert.Single(log, l => l.Contains("No installed mod registered an item called 'Drane test gizmo'"));

                // The number is optional on either side: the setting's and the moon's.
                foreach (var (skip, name) in new[] { ("7 Dine", "Dine"), ("Dine", "7 Dine") })
                    Game.With("Components", "MinimumRatesSkipMoons", skip, () =>
                    {
                        // The skip works whether the number sits in the setting or in the moon's
                        // name: no parts line is logged, only fish is rolled, and the moon keeps
                        // one entry.
                        var dine = Moon(name, 8, 12, new SpawnableItemWithRarity(fish, 300));
                        Assert.DoesNotContain(Drop(dine, out var rolled), l => l.Contains("Crafting parts on"));
                        Assert.Equal(new[] { fish }, rolled.Keys);
                        Assert.Single(dine.spawnableScrap);
                        Object.Destroy(dine);
                    });

                // 225 pieces from a pool of 100: even one point lands a drill 8 * 225 / 101 = 17.8 times as often as asked.
                var big = Moon("Big moon", 200, 251, new SpawnableItemWithRarity(fish, 100));
                // A weight cannot go below 1, so on this drop the log reports how many times more
                // often than asked the drill will land, instead of lowering the weight further.
                Assert.Contains(Drop(big, out pool), l => l.Contains("Big moon rolls 225 pieces from a pool of 100") && l.Contains("Hand Drill x17.8"));
                Assert.Equal(1, pool[drill]);
                Object.Destroy(big); Object.Destroy(level);
            }));
            Object.Destroy(fish);
        }

        [Fact]
        public void MinimumRates_PutsARaisedWeightBackAndCountsAFloodedInteriorsExtraPieces()
        {
            Item drill = Game.NewItem("Hand Drill"), mirror = Game.NewItem("Mirror"), fish = Game.NewItem("Plastic fish");
            WithItems(new[] { drill, mirror }, () => Game.With("Components", "MinimumRates", "Hand Drill : 8 | Mirror : 8", () =>
            {
                // The mirror starts at weight 1. 391 / (9.5 * 8 - 1) = 391 / 75 = 5.2 raises it to
                // 5 and adds the drill at 5, so the pool goes 391 + 4 + 5 = 400, with parts 10 of
                // 400.
                var level = Moon("Scrap moon", 8, 12, new SpawnableItemWithRarity(fish, 390), new SpawnableItemWithRarity(mirror, 1));
                Assert.Contains(Drop(level, out var pool), l => l.EndsWith("raised 1, added 1; pool 391 -> 400, parts 2% of it."));
                Assert.Equal(5, pool[mirror]);
                // The raise applies to that drop only; the moon's entry is back at 1 afterwards.
                Assert.Equal(1, level.spawnableScrap[1].rarity);
                // Flooded: 15.5 pieces, 391 / (15.5 * 8 - 1) = 3.2.
                Drop(level, out pool, 4);
                // The rate is worked from 391, the moon's own total, which shows the earlier raise
                // of the mirror did not carry over.
                Assert.Equal(3, pool[drill]);
                // Neither drop appended anything to the moon's list.
                Assert.Equal(2, level.spawnableScrap.Count);
                Object.Destroy(level);
            }));
            Object.Destroy(fish);
        }

        [Fact]
        public void WeatherNameRates_AddsTheItemForTheDropUnderAMatchingCombinedWeatherOnly()
        {
            Item ruby = Game.NewItem("Ruby Crystal"), bolt = Game.NewItem("Bolt");
            // Bolt stays in the moon's pool, so the drop has something to roll besides the ruby.
            var level = Moon("Weather moon", 30, 30, new SpawnableItemWithRarity(bolt, 1));
            WithItems(new[] { ruby }, () => Game.With("Components", "MinimumRates", "", () =>
            {
                // The weather is taken from WeatherRegistry's own list, so the combined weather is
                // one the registry knows.
                var eclipse = WeatherManager.Weathers.First(w => w.Name == "Eclipsed + Flooded");
                try
                {
                    WeatherManager.CurrentWeathers[level] = eclipse;
                    // 'eclips' matches as part of a weather name, so it covers both plain Eclipsed
                    // and the combined weather.
                    Game.With("Components", "WeatherNameRates", "Ruby Crystal : eclips : 2", () =>
                    {
                        var log = Drop(level, out var pool);
                        Assert.Equal(1, pool[ruby]);
                        Assert.Contains(log, l => l.EndsWith("Weather here is 'Eclipsed + Flooded', so Ruby Crystal can spawn on this drop."));
                        // Said once, on the first drop with a rule: the weathers WeatherRegistry knows that the rule matches.
                        Assert.Contains(log, l => l.Contains("Ruby Crystal spawns in ") && l.Contains("weathers: Eclipsed, Eclipsed + Flooded"));

                        // With no current weather the rule no longer matches, and the ruby is
                        // absent again.
                        WeatherManager.CurrentWeathers.Remove(level);
                        Drop(level, out pool);
                        Assert.DoesNotContain(ruby, pool.Keys);
                    });
                    WeatherManager.CurrentWeathers[level] = eclipse;
                    Game.With("Components", "WeatherNameRates", "Ruby Crystal : 2", () =>
                    {
                        // An entry with only two parts is skipped with a warning and adds nothing.
                        Assert.Contains(Drop(level, out var pool), l => l.Contains("Ignoring WeatherNameRates entry 'Ruby Crystal : 2': it needs three parts"));
                        Assert.DoesNotContain(ruby, pool.Keys);
                    });
                }
                finally { WeatherManager.CurrentWeathers.Remove(level); Object.Destroy(level); Object.Destroy(bolt); }
            }));
        }

        [Fact]
        public void InteriorSpawnerChance_SkipsTheListedPartsOnlyAtZeroAndPlacesEverythingAtOne()
        {
            _ = Game.Player;
            // The startup log shows the default chance of 25%, which the 0 and 1 runs below
            // override.
            Assert.Contains(Game.Log, l => l.EndsWith("Interiors that place their own crafting parts now do so 25% of the time."));
            Item kettle = Game.NewItem("Tea kettle"), bolt = Game.NewItem("Big bolt"), key = Game.NewItem("Elevator key");
            var mine = new[] { kettle, bolt, key };
            // Lets a spawner run for one frame, then collects and destroys every grabbable of the
            // three test items and returns their items.
            List<Item> Place()
            {
                var spawner = new GameObject("Endless Hall spawner").AddComponent<ItemSpawner>();
                spawner.items.AddRange(mine);
                Frames.Step();
                Object.Destroy(spawner.gameObject);
                var placed = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Where(g => mine.Contains(g.itemProperties)).ToList();
                placed.ForEach(g => Object.Destroy(g.gameObject));
                return placed.Select(g => g.itemProperties).ToList();
            }
            Game.With("Components", "InteriorSpawnerChance", 0f, () =>
            {
                // At 0 the listed parts, the kettle and bolt, are skipped, but the key is still
                // placed. SpawnItem itself returns null for a part.
                Assert.Equal(new[] { key }, Place());
                Assert.Null(ItemSpawner.SpawnItem(kettle, Vector3.zero));
            });
            // At 1 all three items are placed.
            Game.With("Components", "InteriorSpawnerChance", 1f, () => Assert.Equal(mine, Place()));
            foreach (var item in mine) Object.Destroy(item);
        }

        [Fact]
        public void ClampFloorOffsets_RestsAnItemWithAnAbsurdOffsetOnTheFloor()
        {
            _ = Game.Player;
            var floor = new GameObject("Floor");
            // A 10 by 1 by 10 box centred at y -0.5 puts the floor's top at y 0 under x 500, where
            // Drop starts each item 2m up.
            floor.AddComponent<BoxCollider>().size = new Vector3(10, 1, 10);
            floor.transform.position = new Vector3(500, -0.5f, 0);
            float Drop(Item item)
            {
                var dropped = new GameObject(item.itemName).AddComponent<GrabbableObject>();
                dropped.itemProperties = item;
                dropped.transform.position = new Vector3(500, 2, 0);
                dropped.FallToGround();
                // Object.Destroy takes effect at the end of the frame, so targetFloorPosition can
                // still be read after this call.
                Object.Destroy(dropped.gameObject);
                return dropped.targetFloorPosition.y;
            }
            Item slugger = Game.NewItem("Test Rail Slugger"), bell = Game.NewItem("Test bell"), other = Game.NewItem("Test Slugger off");
            // 10m is within MaxFloorOffset, which the config file before the start set (clamped) to 50.
            (slugger.verticalOffset, bell.verticalOffset, other.verticalOffset) = (124f, 10f, 124f);
            try
            {
                var log = Game.LogOf(() =>
                {
                    // Both slugger drops rest at 0. The clamp writes 0 back into the item, so the
                    // second drop finds nothing to clamp and the warning is logged once.
                    Assert.Equal(0f, Drop(slugger), 3);
                    Assert.Equal(0f, Drop(slugger), 3);
                    // The bell's 10m is within the allowed offset, so it rests 10m above the floor
                    // and is not logged.
                    Assert.Equal(10f, Drop(bell), 3);
                });
                Assert.Equal(0f, slugger.verticalOffset);
                Assert.Single(log, l => l.Contains("'Test Rail Slugger' asks to rest 124m off the floor"));
                Assert.DoesNotContain(log, l => l.Contains("Test bell"));
                // With the fix off, the 124m offset passes through unchanged. A separate item is
                // needed because the slugger's offset is now 0.
                Game.With("Fixes", "ClampFloorOffsets", false, () => Assert.Equal(124f, Drop(other), 3));
            }
            finally { Object.Destroy(floor); foreach (var item in new[] { slugger, bell, other }) Object.Destroy(item); }
        }
    }
}
