/*
 * Finds tile prefabs whose bounds override is switched on with a box of no size on any axis, turns
 * that override off and has the tile recalculate its bounds. Two Harmony prefixes feed one
 * routine, one as StartOfRound starts and one before each GenerateNewFloor, and each walks the
 * round manager's indoor map types, their dungeon flows and every tile set those flows reach. The
 * static Checked set is shared by both calls and never cleared, so a flow is walked by whichever
 * call meets it first and skipped after that. One thrown exception turns the repair off for the
 * rest of the session.
 */
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;

namespace DraneNex
{
    /// <summary>
    /// A tile prefab that overrides its bounding volume with one of zero size collides with nothing at all, so generation
    /// can place other tiles inside it. This measures such a prefab's bounds again, from the tile itself.
    /// </summary>
    [HarmonyPatch]
    internal static class TileBoundsRepair
    {
        /// <summary>
        /// Set by the first exception caught in Repair; from then on both prefixes return at once.
        /// </summary>
        private static bool _failed;

        // Each dungeon flow is walked only once.
        private static readonly HashSet<DungeonFlow> Checked = new HashSet<DungeonFlow>();

        // Runs as the lobby loads, so the flows known by then are repaired before the first landing.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        private static void BeforeLobby()
        {
            // RoundManager.Instance may not be assigned yet when StartOfRound starts, so the scene
            // is searched as a fallback; if both give null, Repair stops at its flow-types check.
            RoundManager round = RoundManager.Instance;
            if (round == null)
            {
                round = Object.FindAnyObjectByType<RoundManager>();
            }
            Repair(round, atLanding: false);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
        private static void BeforeFloor(RoundManager __instance)
        {
            // Runs before every floor, but only flows not seen on an earlier call are walked, so
            // later landings cost little more than set lookups.
            Repair(__instance, atLanding: true);
        }

        private static void Repair(RoundManager round, bool atLanding)
        {
            if (_failed)
            {
                return;
            }

            try
            {
                // Checked before any flow is marked, so a flow met while the option is off stays
                // unmarked and can still be repaired on a later call once the option is on.
                if (!Cfg.RepairEmptyTileBounds.Value)
                {
                    return;
                }

                IndoorMapType[] flowTypes = round?.dungeonFlowTypes;
                if (flowTypes == null)
                {
                    return;
                }

                // Each prefab is measured once.
                HashSet<Tile> done = new HashSet<Tile>();
                List<string> repaired = new List<string>();
                int flows = 0;

                foreach (IndoorMapType type in flowTypes)
                {
                    DungeonFlow flow = type?.dungeonFlow;
                    // Add returns false for a flow walked on an earlier call or listed twice in
                    // this array. The flow is marked before its walk, so one that throws part-way
                    // is never walked again.
                    if (flow == null || !Checked.Add(flow))
                    {
                        continue;
                    }
                    // Counts only the flows that are new on this call, which decides below whether
                    // anything is logged.
                    flows++;

                    foreach (TileSet set in TileSetsOf(flow))
                    {
                        if (set?.TileWeights?.Weights == null)
                        {
                            continue;
                        }
                        foreach (GameObjectChance chance in set.TileWeights.Weights)
                        {
                            GameObject prefab = chance?.Value;
                            if (prefab == null)
                            {
                                continue;
                            }
                            Tile tile = prefab.GetComponent<Tile>();
                            // A prefab shared by several tile sets or flows is handled once per
                            // call; a prefab with no Tile component is skipped.
                            if (tile == null || !done.Add(tile))
                            {
                                continue;
                            }
                            if (IsEmptyOverride(tile))
                            {
                                // The override is turned off before recalculating, so the tile
                                // stops carrying the empty box as its bounds.
                                tile.OverrideAutomaticTileBounds = false;
                                tile.RecalculateBounds();
                                repaired.Add(flow.name + "/" + prefab.name);
                            }
                        }
                    }
                }

                // Every flow had been checked on an earlier call, so nothing is logged and
                // repeated landings stay quiet.
                if (flows == 0)
                {
                    return;
                }
                if (repaired.Count == 0)
                {
                    Plugin.Log.LogDebug("Every tile prefab has a bounding volume with some size to it, so none needed measuring again.");
                    return;
                }

                string names = string.Join(", ", repaired.ToArray());
                // A repair at landing means its flow was first met after the lobby prefix had run,
                // which is why this case logs a warning.
                if (atLanding)
                {
                    Plugin.Log.LogWarning("Measured the bounds of " + repaired.Count
                        + " tile prefab(s) whose own override was an empty box: " + names + ". Their flow was registered after the lobby loaded,"
                        + " so a mod that copied tile bounds then keeps the empty box until the next lobby.");
                    return;
                }
                Plugin.Log.LogInfo("Measured the bounds of " + repaired.Count
                    + " tile prefab(s) whose own override was an empty box, so the generator can collide against them again: " + names + ".");
            }
            catch (System.Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("Could not check the tile prefabs' bounding volumes, so an interior that overrides one with an empty box may generate through itself: " + e.Message);
            }
        }

        /// <summary>
        /// True only for an enabled override whose size is zero or negative on all three axes:
        /// (0,0,0) qualifies, (0,2,0) does not, and a disabled override never does.
        /// </summary>
        private static bool IsEmptyOverride(Tile tile)
        {
            if (!tile.OverrideAutomaticTileBounds)
            {
                return false;
            }
            Vector3 size = tile.TileBoundsOverride.size;
            return size.x <= 0f && size.y <= 0f && size.z <= 0f;
        }

        /// <summary>
        /// Lazily yields tile sets from three places: each graph node, the main, branch-start and
        /// branch-cap sets of each archetype on each graph line, and each tile injection rule. A
        /// set can come out more than once, and Repair's per-tile set absorbs the repeats. Because
        /// this is an iterator, an exception raised here surfaces inside Repair's loop and is
        /// caught there.
        /// </summary>
        private static IEnumerable<TileSet> TileSetsOf(DungeonFlow flow)
        {
            if (flow.Nodes != null)
            {
                foreach (GraphNode node in flow.Nodes)
                {
                    if (node?.TileSets != null)
                    {
                        foreach (TileSet set in node.TileSets)
                        {
                            yield return set;
                        }
                    }
                }
            }
            if (flow.Lines != null)
            {
                foreach (GraphLine line in flow.Lines)
                {
                    if (line?.DungeonArchetypes == null)
                    {
                        continue;
                    }
                    foreach (DungeonArchetype archetype in line.DungeonArchetypes)
                    {
                        if (archetype == null)
                        {
                            continue;
                        }
                        if (archetype.TileSets != null)
                        {
                            foreach (TileSet set in archetype.TileSets)
                            {
                                yield return set;
                            }
                        }
                        if (archetype.BranchStartTileSets != null)
                        {
                            foreach (TileSet set in archetype.BranchStartTileSets)
                            {
                                yield return set;
                            }
                        }
                        if (archetype.BranchCapTileSets != null)
                        {
                            foreach (TileSet set in archetype.BranchCapTileSets)
                            {
                                yield return set;
                            }
                        }
                    }
                }
            }
            if (flow.TileInjectionRules != null)
            {
                foreach (TileInjectionRule rule in flow.TileInjectionRules)
                {
                    if (rule?.TileSet != null)
                    {
                        yield return rule.TileSet;
                    }
                }
            }
        }
    }
}
