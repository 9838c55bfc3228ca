/*
 * Tests for the merchant integration. Each test loads a fresh merchant bundle into the running
 * game under one changed setting. It then checks the result against the shop, the registries, the
 * crate pool, the terminal words or the recipes file. Restored wraps most of these tests, so
 * whatever a late load adds to the terminal, the round's item and unlockable lists and DawnLib's
 * registries is put back afterwards, and no test depends on the order they run in. The freeze and
 * recipe tests instead start a separate run through Game.RunExample, write into its folder before
 * it starts, and read its output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CodeRebirth.src.Content;
using CodeRebirth.src.Content.Maps;
using CodeRebirth.src.Util;
using Dawn;
using Dusk;
using UnityEngine;
using Xunit;

namespace DraneNex.Tests
{
    public class MerchantTests
    {
        /// <summary>Registers a fresh copy of a CodeRebirth bundle into the running game, as a late bundle (scratch config).</summary>
        private static void Load(CodeRebirthBundle bundle) =>
            new ContentHandler(new ConfigFile(Path.Combine(Game.Folder, "reload.cfg"), false)).LoadAllContent(bundle);

        /// <summary>Runs the body on the lobby's terminal, then puts the game's and DawnLib's lists back.</summary>
        private static void Restored(Action<Terminal> body)
        {
            // Read only for its side effect, before the lobby objects below are looked up.
            _ = Game.Player;
            var round = StartOfRound.Instance;
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The store array and keyword array are kept by reference. Assigning them back undoes
            // code that swaps in a new array, as the alias test does when it appends a keyword,
            // but not edits made inside the same array.
            var store = terminal.buyableItemsList;
            var keywords = terminal.terminalNodes.allKeywords;
            // Each keyword's noun array is saved by index, so the restore loop can pair it with
            // the same keyword in the saved keyword array.
            var nouns = keywords.Select(k => k.compatibleNouns).ToList();
            // Each Keep call snapshots a list now, and the returned actions run in the finally
            // block even when an assertion inside the body fails.
            var lists = new List<Action> { Keep(round.allItemsList.itemsList), Keep(round.unlockablesList.unlockables), Keep(LethalContent.Items.Registered),
                Keep(LethalContent.Unlockables.Registered), Keep(DuskEntityDefinition.Registered), Keep(ItemCrate.ShopItemList) };
            try { body(terminal); }
            finally
            {
                terminal.buyableItemsList = store;
                terminal.terminalNodes.allKeywords = keywords;
                for (int i = 0; i < keywords.Length; i++) keywords[i].compatibleNouns = nouns[i];
                foreach (var restore in lists) restore();
            }
        }

        /// <summary>
        /// Copies the list's current entries and returns an action that clears and refills that
        /// same list object, so every holder of the reference sees the old contents again. The copy
        /// is shallow, so changes made inside the items themselves stay.
        /// </summary>
        private static Action Keep<T>(List<T> list)
        {
            var old = list.ToList();
            return () => { list.Clear(); list.AddRange(old); };
        }

        [Fact]
        public void Stock_SellsTheNamedItemsAtTheirPrices()
        {
            // Stock works as the list of what the store sells. A named item gets the given price,
            // an unnamed one such as Stoptime Watch is left out, and an enemy name or an unknown
            // name only produces a log line.
            Game.With("Shop", "Stock", "Oxidizer=250, Guardsman=90, Golden Spork=5", () => Restored(terminal =>
            {
                var log = Game.LogOf(() => Load(CodeRebirthBundle.Merchant()));
                Assert.Equal(250, terminal.buyableItemsList.Single(i => i.itemName == "Oxidizer").creditsWorth);
                // The price must also reach the node the terminal returns for a typed purchase,
                // not only the item's creditsWorth.
                Assert.Equal(250, terminal.ParsePlayerSentence("buy oxidizer").itemCost);
                Assert.DoesNotContain(terminal.buyableItemsList, i => i.itemName == "Stoptime Watch");
                Assert.Contains(log, l => l.Contains("'Guardsman' is a DuskEnemyDefinition, not an item, so it cannot be put in the store."));
                Assert.Contains(log, l => l.Contains("Nothing in the merchant bundle is called 'Golden Spork' (Stock)."));
            }));
        }

        [Fact]
        public void RemoveCoinEconomy_RegistersTheCoinPiecesNowhereUnlessSwitchedOff()
        {
            // With the default settings, the six coin items, the vending machines and the
            // Merchant, Debt Collector and Military Plane entities are never registered, and no
            // enemy gets a coin drop rate. Other merchant content such as Rail Slugger and
            // Guardsman is still registered.
            _ = Game.Player;
            var round = StartOfRound.Instance;
            string[] coins = { "Coin", "Crisp Dollar Bill", "Wallet", "Denomination Analyzer", "Scrap-a-pult", "X-ray Glasses" };
            Assert.DoesNotContain(round.allItemsList.itemsList, i => coins.Contains(i.itemName));
            Assert.Contains(round.allItemsList.itemsList, i => i.itemName == "Rail Slugger");
            Assert.DoesNotContain(round.unlockablesList.unlockables, u => u.unlockableName.EndsWith("Vending Machine"));
            Assert.DoesNotContain(DuskEntityDefinition.Registered, n => n is "Merchant" or "Debt Collector" or "Military Plane");
            Assert.Contains("Guardsman", DuskEntityDefinition.Registered);
            CodeRebirthUtils.HandleEnemyDropRates();
            Assert.Empty(CodeRebirthUtils.EnemyCoinDropRates);

            // Switching RemoveCoinEconomy off and loading a second copy registers the six coin
            // items, the Legendary Vending Machine as always in stock, and the Debt Collector.
            // Restored removes them again, so later tests see the default state.
            Game.With("Economy", "RemoveCoinEconomy", false, () => Restored(_ =>
            {
                Load(CodeRebirthBundle.Merchant());
                Assert.Equal(coins.Length, round.allItemsList.itemsList.Count(i => coins.Contains(i.itemName)));
                Assert.Contains(round.unlockablesList.unlockables, u => u.unlockableName == "Legendary Vending Machine" && u.alwaysInStock);
                Assert.Contains("Debt Collector", DuskEntityDefinition.Registered);
            }));
        }

        [Fact]
        public void Weights_AreWhatDawnLibRegisters()
        {
            _ = Game.Player;
            // Last picks the newest definition with that name, because each Load registers another
            // copy after the one from game start, and only the newest reflects the changed
            // setting. It throws if the name was never registered.
            string Weights(string name) => LethalContent.Items.Registered.Last(d => d.EntityNameReference == name).Config.MoonSpawnWeights.Value;
            Assert.Equal("lethal_company:all=+2", Weights("Birthday Card"));
            Assert.Equal("", Weights("Mole Digger"));
            Assert.Equal("lethal_company:valley=+2, lethal_company:marsh=+2", Weights("Spud Tater"));

            // '===' cannot be read as weights, so the crate keeps its default of all=+8 and the
            // log quotes the rejected text.
            Game.With("Components", "Weights", "Nitroglycerin Crate : ===", () => Restored(_ =>
            {
                var log = Game.LogOf(() => Load(CodeRebirthBundle.Merchant()));
                Assert.Equal("lethal_company:all=+8", Weights("Nitroglycerin Crate"));
                Assert.Contains(log, l => l.Contains("'Nitroglycerin Crate' has weights DawnLib could not read, so it stays as it was: ==="));
            }));
            // Spaces around the '=' leave the moon and the sign or operator as written.
            Game.With("Components", "Weights", "Nitroglycerin Crate : valley = -3, marsh = *2", () => Restored(_ =>
            {
                // Bare moon names gain the lethal_company: prefix, while '-3' and '*2' keep their
                // signs.
                Load(CodeRebirthBundle.Merchant());
                Assert.Equal("lethal_company:valley=-3, lethal_company:marsh=*2", Weights("Nitroglycerin Crate"));
            }));
        }

        [Fact]
        public void BundleOff_IsWarnedAboutAtTheFreeze()
        {
            // The running game's own log carries neither warning, so both can only come from the
            // two runs below.
            Assert.DoesNotContain(Game.Log, l => l.Contains("never loaded") || l.Contains("CodeRebirth is not installed"));
            // Disabling the merchant section in CodeRebirth's config before start keeps the bundle
            // from loading. The never-loaded warning appears, and the rewrite message does not.
            var off = Game.RunExample(prepare: folder =>
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "CodeRebirth.cfg"), "[Merchant Options]\nEnabled = false\n"));
            Assert.Contains("The merchant bundle never loaded, so there is nothing to sell or remove.", off);
            Assert.DoesNotContain("Merchant bundle rewritten", off);
            // Without mods, the not-installed message replaces the never-loaded one rather than
            // adding to it.
            var without = Game.RunExample(args: "--without-mods");
            Assert.Contains("CodeRebirth is not installed, so there is nothing for this mod to do.", without);
            Assert.DoesNotContain("never loaded", without);
        }

        [Fact]
        public void CrateOnly_PutsTheItemInTheCratePoolOnce()
        {
            // Oxidizer is stocked, Rocket Launcher is crate-only, and Golden Spork names nothing
            // in the bundle.
            Game.With("Shop", "Stock", "Oxidizer=250", () => Game.With("Shop", "CrateOnly", "Rocket Launcher, Golden Spork", () => Restored(terminal =>
            {
                Load(CodeRebirthBundle.Merchant());
                var rocket = Game.NewItem("Rocket Launcher");
                // The launcher is made up here and added to the round's list, which Restored's
                // Keep clears back out afterwards.
                StartOfRound.Instance.allItemsList.itemsList.Add(rocket);
                var crates = new List<ItemCrate>();
                try
                {
                    // Three crates, each followed by a stepped frame, check that more than one
                    // crate still adds the launcher once and logs each message only once.
                    var log = Game.LogOf(() => { for (int i = 0; i < 3; i++) { crates.Add(new GameObject("Crate").AddComponent<ItemCrate>()); Frames.Step(); } });
                    Assert.Single(ItemCrate.ShopItemList, i => i == rocket);
                    Assert.Contains(ItemCrate.ShopItemList, i => i.itemName == "Oxidizer");
                    // Crate-only keeps the item out of the terminal store, while the stocked
                    // Oxidizer goes into the crate pool as well.
                    Assert.DoesNotContain(rocket, terminal.buyableItemsList);
                    Assert.Single(log, l => l.Contains("Wooden crates can now hold Rocket Launcher"));
                    Assert.Single(log, l => l.Contains("CrateOnly names 'Golden Spork'"));
                }
                finally { foreach (var crate in crates) UnityEngine.Object.Destroy(crate.gameObject); }
            })));
        }

        [Fact]
        public void StoreAliases_GiveAShadowedItemASecondWordOnce()
        {
            Game.With("Shop", "Stock", "Rail Slugger=400", () => Restored(terminal =>
            {
                Load(CodeRebirthBundle.Merchant());
                // A made-up 'rail' keyword takes the first word of 'rail slugger'. The keyword
                // array is replaced, not edited, so Restored's reassignment removes the keyword.
                var rail = ScriptableObject.CreateInstance<TerminalKeyword>();
                rail.word = "rail";
                terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(rail).ToArray();
                // Opening the terminal twice must add the 'slugger' keyword and its log line once,
                // not once per opening.
                var log = Game.LogOf(() => { terminal.BeginUsingTerminal(); terminal.BeginUsingTerminal(); });
                var buy = terminal.terminalNodes.allKeywords.Single(k => k.isVerb && k.word == "buy");
                Assert.Single(terminal.terminalNodes.allKeywords, k => k.word == "slugger");
                // Same checks that 'buy slugger' reaches the very node that buy's 'rail slugger'
                // noun leads to.
                Assert.Same(buy.compatibleNouns.Single(n => n.noun.word == "rail slugger").result, terminal.ParsePlayerSentence("buy slugger"));
                Assert.Contains("'Rail Slugger' is shadowed in the terminal by 'rail', so it can also be bought as 'slugger'.", Assert.Single(log));
            }));
        }

        [Fact]
        public void Recipes_AreWrittenOnceAfterTheLeadingComments()
        {
            // The line the recipes are written under; later runs rely on finding it to skip
            // writing.
            const string Marker = "# CYVETIA's Modpack Integration - keep this line and these are never written again.";
            string Recipes(string folder) => Path.Combine(folder, "BepInEx", "config", "CraftingLibrary", "recipes.txt");
            void Write(string folder, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Recipes(folder))); File.WriteAllText(Recipes(folder), text); }

            string first = null;
            // The first run starts from a recipes file with two comments, a blank line and one
            // existing recipe.
            var log = Game.RunExample(prepare: f => { first = f; Write(f, "# Crafting Library\n# one recipe a line\n\nLamp = Bottles, Big bolt\n"); });
            Assert.Contains("Wrote 16 recipes into recipes.txt.", log);
            var lines = File.ReadAllLines(Recipes(first)).ToList();
            int marker = lines.IndexOf(Marker);
            // The 16 recipes go under the marker, after the leading comments and blank line and
            // before the file's own Lamp recipe, so Lamp's index must exceed marker + 16.
            Assert.Equal(new[] { "# Crafting Library", "# one recipe a line" }, lines.Take(2));
            Assert.All(lines.Take(marker), l => Assert.True(l.Length == 0 || l.StartsWith("#")));
            Assert.True(lines.FindIndex(l => l.StartsWith("Rail Slugger = ")) > marker && lines.IndexOf("Lamp = Bottles, Big bolt") > marker + 16);

            // A run on the first run's output, and a run on a file holding the other marker line
            // shown, must both write nothing and leave the text exactly as it was.
            foreach (var text in new[] { File.ReadAllText(Recipes(first)), "# MerchantSalvage - keep this line and these are never written again.\nLamp = Bottles\n" })
            {
                string again = null;
                Assert.DoesNotContain("Wrote 16 recipes", Game.RunExample(prepare: f => { again = f; Write(f, text); }));
                Assert.Equal(text, File.ReadAllText(Recipes(again)));
            }
        }
    }
}
