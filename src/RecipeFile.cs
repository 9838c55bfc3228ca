using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

namespace DraneNex
{
    // Writes the craftable entries this mod ships into the Crafting Library's recipes.txt, once, so they
    // are actually craftable out of the box. The library reads that file and nothing else; it has no
    // registration API and no config for its recipes, so this is the only route in that does not ask
    // every user to copy ten lines by hand.
    //
    // It only ever adds to recipes.txt, never replaces it.
    internal static class RecipeFile
    {
        /// <summary>
        /// Looked up among loaded plugins only. When the library is not loaded, nothing is created,
        /// and the flag below still stops any retry this session.
        /// </summary>
        private const string LibraryGuid = "Cyvetia.CraftingLibrary";
        private const string FileName = "recipes.txt";

        /// <summary>
        /// Compared whole-line after Trim, so any edit to this line makes the next session write
        /// the whole block again.
        /// </summary>
        private const string Marker =
            "# CYVETIA's Modpack Integration - keep this line and these are never written again.";

        // The name this marker had while the mod was built on the original Merchant+Salvage. Still used to
        // recognise a file that already has the list written into it.
        private const string LegacyMarker =
            "# MerchantSalvage - keep this line and these are never written again.";

        private static bool written;

        internal static void Write()
        {
            // The flag is set before the try, so a failed write is not retried until the next
            // session.
            if (written) return;
            written = true; // once per session

            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(LibraryGuid))
                    return;

                string dir = Path.Combine(Paths.ConfigPath, "CraftingLibrary");
                string path = Path.Combine(dir, FileName);

                // An existing but empty file also gives an empty list, and is treated the same as
                // a missing one.
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();

                // Either marker counts, so a file that already has the older marker is never given
                // a second copy of the block.
                bool already = lines.Any(line =>
                    line.Trim() == Marker || line.Trim() == LegacyMarker);
                if (already)
                    return;

                if (lines.Count == 0)
                    Plugin.Log.LogWarning("recipes.txt did not exist yet, so it has been created with only this " +
                                          "mod's recipes in it and no header.");
                // The insert position depends only on the leading comments. For ["# a", "", "# b",
                // "X = y"] the block goes in at index 3, before "X = y".
                lines.InsertRange(AfterLeadingComments(lines), Block(lines));

                Directory.CreateDirectory(dir);
                // ReadAllLines drops the final line break, so one is added back. Line endings are
                // always written as "\n", whatever the file used before.
                File.WriteAllText(path, string.Join("\n", lines) + "\n");

                Plugin.Log.LogInfo("Wrote " + Recipes.Length + " recipes into recipes.txt. Edit them there; they " +
                                   "will not be written again.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write this mod's recipes into recipes.txt, so nothing from it " +
                                      "can be crafted until they are added by hand: " + e.Message);
            }
        }

        // Insert after any leading comment block, so comments at the top of the file stay above the
        // first real entry.
        private static int AfterLeadingComments(List<string> lines)
        {
            // Blank lines count as part of the leading block too. A file of only comments and
            // blanks returns Count, so the block is appended at the end.
            int i = 0;
            while (i < lines.Count)
            {
                string line = lines[i].Trim();
                if (line.Length != 0 && !line.StartsWith("#"))
                    break;
                i++;
            }
            return i;
        }

        /// <summary>
        /// The closing "" keeps the block separated from whatever entry follows it.
        /// </summary>
        private static IEnumerable<string> Block(List<string> existing)
        {
            if (existing.Count > 0 && existing[existing.Count - 1].Trim().Length != 0)
                yield return "";

            yield return Marker;
            foreach (var recipe in Recipes) yield return recipe;
            yield return "";
        }

        /// <summary>
        /// Written verbatim, and only into a file that has neither marker. Changing an entry here
        /// never reaches a file that has already been written.
        /// </summary>
        private static readonly string[] Recipes =
        {
            "Rail Slugger = Ruby Crystal, Saw Blade x2, Rusted Pick Head, Big bolt x2 | value=0 | info=Electric slug thrower. Pump to charge, pierces a whole line.",
            "Oxidizer = Chemical jug x2, Hand Drill, Big bolt, Metal sheet | value=0 | info=Flamethrower. Hold to spray, release for a blast.",
            "Mole Digger = Rusted Pick Head, Hand Drill, Large axle, Big bolt | value=0 | info=Digging tool. Switch on, then dig.",
            "Nitroglycerin Crate = Chemical jug, Homemade flashbang x2, Metal sheet x2, Big bolt | value=0 | info=Explosive crate. Kills anything within 15m when hit.",
            "Remote Detonator = Remote, Control pad, Metal sheet | value=0 | info=Sets off every placed crate at once.",
            "EZ Bake Oven = Cookie pan, Tea kettle, Control pad, Metal sheet | value=0 | info=Burns what is in front of it. Toggle, needs a battery.",
            "Rubber band = Rubber Ducky, Big bolt | value=0 | info=Charge, release, fling yourself forward.",
            "Old Booze = Bottles, Jar of pickles | value=0 | info=Heals 50 health, once. Leaves you drunk.",
            "Mouse Trap x2 = Metal sheet x2, Big bolt | value=0 | info=Arms where you drop it. Snaps on anyone, you included.",
            "Guardsman Phone = Old phone, Mirror, Control pad, Big bolt | value=0 | info=Calls a Guardsman. Outdoors only.",
            "FogHorn = Airhorn x2, Hard Hat, Metal sheet x2, Big bolt | value=0 | info=Clears the weather. Gets less reliable with every use.",
            "WalkieYellie = Old phone, Airhorn | value=0 | info=Hold to talk. Carries across the moon.",
            "Lifeform Analyser = Magnifying glass, Mirror, Control pad | value=0 | info=Outlines creatures through walls.",
            "InfiniKey = Hand Drill, Control pad, Metal sheet, Big bolt x2 | value=0 | info=Unlocks any locked door, again and again.",
            "Stoptime Watch = Sapphire Crystal, Alarm Clock, Magnifying glass | value=0 | info=Slows the world to a fifth for 30s.",
            "Ship Upgrade Unlocker = Emerald Crystal, Gold bar, Control pad, Metal sheet | value=0 | info=Unlocks a random ship upgrade, free. Single use.",
        };
    }
}
