/*
 * Takes over the Ship Upgrade Unlocker's activation with a Harmony prefix. The prefix builds a
 * pool of choices not yet owned, picks one at random and grants it, then reproduces the item's
 * jingle and despawn and announces the result through UnlockerNet. Apply must run first: it
 * resolves the reflected field and coroutine that the prefix and Consume use without null checks,
 * and only after that applies this class's patches. Lategame Upgrades' node list and rank-up
 * method are looked up there too, and if either is null that mod's upgrades are simply left out.
 * Whenever the roll cannot finish, the prefix returns true and CodeRebirth's own method runs.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DraneNex
{
    /// <summary>
    /// Replaces CodeRebirth's ShipUnlocker roll with one drawing from the player's own choice of categories: suits,
    /// decor, upgrades and, once Lategame Upgrades is installed, that mod's upgrades.
    ///
    /// Both mods are reached through reflection, so this mod runs whether or not either is installed.
    /// </summary>
    [HarmonyPatch]
    internal static class UnlockerRoll
    {
        // Held as strings on purpose: the types are only there if their mods are, which is checked where they are patched.
        private const string UnlockerTypeName = "CodeRebirth.src.Content.Items.ShipUnlocker";
        private const string UpgradeApiTypeName = "MoreShipUpgrades.API.UpgradeApi";

        /// <summary>One unlockable the player could roll: a vanilla unlockable by index, or a Lategame Upgrades node.</summary>
        private sealed class Choice
        {
            /// <summary>
            /// Position in StartOfRound's unlockables list, passed to the buy RPC; it stays -1 for
            /// Lategame nodes, which use Node instead.
            /// </summary>
            public int Index = -1;
            /// <summary>
            /// Non-null marks a Lategame Upgrades node, and Grant uses this to choose between the
            /// two grant paths.
            /// </summary>
            public object Node;
            public string Name;
            /// <summary>
            /// Defaults to true, so vanilla unlockables are announced with no player name attached.
            /// </summary>
            public bool Shared = true;
            /// <summary>
            /// True when the node was already unlocked, so the announcement says upgraded rather
            /// than unlocked.
            /// </summary>
            public bool Rankup;
        }

        /// <summary>
        /// Set before the config check, so Apply's body runs at most once even when the option is
        /// off or patching fails.
        /// </summary>
        private static bool applied;
        /// <summary>
        /// Both members are resolved in Apply and read by Prefix and Consume without null checks;
        /// Apply returns before patching if either is missing.
        /// </summary>
        private static FieldInfo usedOnceField;
        private static MethodInfo despawnCoroutine;

        /// <summary>
        /// Stays null when Lategame Upgrades is absent; a null purchaseableNodes makes
        /// AddLategameUpgrades return early, and a null rankup makes GrantLategame refuse.
        /// </summary>
        private static Type lategameApi;
        private static MethodInfo purchaseableNodes;
        private static MethodInfo rankup;

        /// <summary>
        /// Patches the unlocker once, and only when CodeRebirth's type is there and looks as expected, so that a missing
        /// or changed mod is logged rather than thrown.
        /// </summary>
        internal static void Apply()
        {
            if (applied)
            {
                return;
            }
            applied = true;

            if (!Cfg.RerollShipUnlocker.Value)
            {
                return;
            }

            try
            {
                Type unlocker = AccessTools.TypeByName(UnlockerTypeName);
                if (unlocker == null)
                {
                    return;
                }

                usedOnceField = AccessTools.Field(unlocker, "usedOnce");
                despawnCoroutine = AccessTools.Method(unlocker, "WaitForEndOfFrame");
                if (usedOnceField == null || despawnCoroutine == null)
                {
                    Plugin.Log.LogWarning("CodeRebirth's ShipUnlocker no longer looks the way this mod expects, so its roll is left alone and it keeps handing out furniture.");
                    return;
                }

                // Patched only after both reflected members were found, since Prefix reads
                // usedOnceField from its first line.
                Plugin.HarmonyInstance.PatchAll(typeof(UnlockerRoll));
                // PatchAll(Type) reaches only the one class, so the announcements are patched here as well.
                Plugin.HarmonyInstance.PatchAll(typeof(UnlockerNet));

                lategameApi = AccessTools.TypeByName(UpgradeApiTypeName);
                if (lategameApi != null)
                {
                    purchaseableNodes = AccessTools.Method(lategameApi, "GetPurchaseableUpgradeNodes");
                    rankup = NodeOverload(lategameApi, "TriggerUpgradeRankup");
                }

                Plugin.Log.LogInfo("The Ship Upgrade Unlocker now rolls from " + Cfg.UnlockerPool.Value + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch the Ship Upgrade Unlocker, so it keeps rolling across every suit and ornament in the game: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony calls this while patching; a thrown MissingMethodException makes PatchAll fail,
        /// and Apply's catch logs it.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            MethodInfo method = AccessTools.Method(AccessTools.TypeByName(UnlockerTypeName), "ItemActivate",
                new[] { typeof(bool), typeof(bool) });
            if (method == null)
            {
                throw new MissingMethodException(UnlockerTypeName + ".ItemActivate(bool, bool)");
            }
            return method;
        }

        /// <summary>
        /// Returning false skips CodeRebirth's method. Any early true leaves usedOnce untouched, so
        /// the original sees the item as unused.
        /// </summary>
        private static bool Prefix(GrabbableObject __instance)
        {
            // True runs CodeRebirth's own method, which is the right answer in every case where this one could not safely do its job.
            try
            {
                // The boxed field value is cast to bool?, so a missing value counts as not used; a
                // non-owner or an item already used falls through to the original.
                if (__instance == null || !__instance.IsOwner || ((bool?)usedOnceField.GetValue(__instance)) == true)
                {
                    return true;
                }

                Stopwatch clock = Stopwatch.StartNew();
                List<Choice> pool = Pool();
                long poolMs = clock.ElapsedMilliseconds;
                if (pool.Count == 0)
                {
                    Plugin.Log.LogInfo("The Ship Upgrade Unlocker found nothing left to unlock.");
                    return true;
                }

                // The upper bound is exclusive for integers, so with three choices the index is 0,
                // 1 or 2.
                Choice choice = pool[Random.Range(0, pool.Count)];

                clock.Restart();
                if (!Grant(choice))
                {
                    return true;
                }
                long grantMs = clock.ElapsedMilliseconds;

                // Marked only after a grant succeeds, so a later activation of the same item falls
                // through at the first check.
                usedOnceField.SetValue(__instance, true);
                long playMs = Consume(__instance);

                clock.Restart();
                Tell(choice);
                long noticeMs = clock.ElapsedMilliseconds;

                Plugin.Log.LogInfo("The Ship Upgrade Unlocker gave " + choice.Name + (choice.Node != null ? " (Lategame upgrade)" : " (ship unlockable)")
                    + " - pool " + poolMs + " ms, grant " + grantMs + " ms, jingle " + playMs + " ms, notice " + noticeMs + " ms.");
                // Consume has already played the jingle and started the despawn, so the original
                // is not needed.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("The Ship Upgrade Unlocker's roll failed, so CodeRebirth's own runs instead: " + e);
                return true;
            }
        }

        /// <summary>Everything in the chosen categories that has not been unlocked yet, and nothing the pack has excluded.</summary>
        private static List<Choice> Pool()
        {
            var pool = new List<Choice>();
            HashSet<string> categories = Cfg.UnlockerCategories();
            HashSet<string> excluded = Cfg.UnlockerExcluded();

            List<UnlockableItem> list = StartOfRound.Instance?.unlockablesList?.unlockables;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    UnlockableItem item = list[i];
                    // Skips entries already owned, excluded by name, or in a category the config
                    // has not chosen.
                    if (item == null || item.hasBeenUnlockedByPlayer || item.alreadyUnlocked
                        || excluded.Contains(item.unlockableName) || !categories.Contains(CategoryOf(item)))
                    {
                        continue;
                    }
                    pool.Add(new Choice { Index = i, Name = item.unlockableName });
                }
            }

            if (categories.Contains("lategame"))
            {
                AddLategameUpgrades(pool, excluded);
            }
            return pool;
        }

        /// <summary>
        /// Suits are unlockableType 0; among the rest, alwaysInStock separates the ship's upgrades from its decor.
        /// </summary>
        private static string CategoryOf(UnlockableItem entry)
        {
            // A suit maps to suits whatever its other flags; any other type maps to upgrades when
            // alwaysInStock is true, for example, and to decor otherwise.
            if (entry.unlockableType == 0)
            {
                return "suits";
            }
            return entry.alwaysInStock ? "upgrades" : "decor";
        }

        private static void AddLategameUpgrades(List<Choice> pool, HashSet<string> excluded)
        {
            try
            {
                if (purchaseableNodes == null)
                {
                    return;
                }
                // Static and parameterless, so both arguments are null; a result that is not
                // enumerable adds nothing.
                var nodes = purchaseableNodes.Invoke(null, null) as IEnumerable;
                if (nodes == null)
                {
                    return;
                }
                foreach (object node in nodes)
                {
                    if (node == null)
                    {
                        continue;
                    }
                    string upgrade = Read(node, "Name") as string;
                    if (string.IsNullOrEmpty(upgrade) || excluded.Contains(upgrade))
                    {
                        continue;
                    }
                    // A missing or unreadable Unlocked property gives null, which counts as not
                    // unlocked.
                    bool unlocked = (bool?)Read(node, "Unlocked") == true;
                    if (unlocked)
                    {
                        // A node can be unlocked and still below its cap, in which case it can rank up again.
                        int current = (int?)Read(node, "CurrentUpgrade") ?? 0;
                        // Example: current 2 with max 3 stays in the pool as a rank-up, while
                        // current 3 with max 3 is skipped. A missing CurrentUpgrade reads as 0 and
                        // a missing MaxUpgrade as 1.
                        int max = (int?)Read(node, "MaxUpgrade") ?? 1;
                        if (current >= max)
                        {
                            continue;
                        }
                    }
                    // Only an explicit false makes an upgrade per-player; a missing SharedUpgrade
                    // counts as shared.
                    pool.Add(new Choice
                    {
                        Node = node,
                        Name = upgrade,
                        Shared = (bool?)Read(node, "SharedUpgrade") != false,
                        Rankup = unlocked
                    });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read Lategame Upgrades' store, so the unlocker rolls without it: " + e.Message);
            }
        }

        /// <summary>
        /// Keyed by property name alone, so the PropertyInfo found on the first node's type is
        /// reused for every later node.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> nodeProperties = new Dictionary<string, PropertyInfo>();

        private static object Read(object node, string property)
        {
            if (node == null)
            {
                return null;
            }
            if (!nodeProperties.TryGetValue(property, out PropertyInfo cached))
            {
                cached = AccessTools.Property(node.GetType(), property);
                // A null lookup result is cached as well, so a missing property is not searched
                // for again and reads as null.
                nodeProperties[property] = cached;
            }
            return cached?.GetValue(node);
        }

        private static bool Grant(Choice choice)
        {
            try
            {
                if (choice.Node != null)
                {
                    return GrantLategame(choice);
                }

                // Without a terminal there is no credit figure to pass along, so the grant is
                // refused and Prefix falls back to the original.
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null)
                {
                    Plugin.Log.LogWarning("No terminal in the scene, so the unlocker could not buy " + choice.Name + " without risking the crew's credits.");
                    return false;
                }
                // Sends the list index together with the terminal's current credits.
                StartOfRound.Instance.BuyShipUnlockableServerRpc(choice.Index, terminal.groupCredits);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not unlock " + choice.Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The same Lategame call serves both a first unlock and a further rank, depending on the
        /// node's state.
        /// </summary>
        private static bool GrantLategame(Choice choice)
        {
            MethodInfo trigger = rankup;
            if (trigger == null)
            {
                Plugin.Log.LogWarning("Lategame Upgrades has no TriggerUpgradeRankup(node) any more, so " + choice.Name + " could not be granted.");
                return false;
            }
            trigger.Invoke(null, new[] { choice.Node });
            return true;
        }

        /// <summary>The one-parameter overload that takes a node rather than a string.</summary>
        private static MethodInfo NodeOverload(Type api, string name)
        {
            // Returns the first public static overload with exactly one parameter that is not a
            // string, or null if there is none.
            foreach (MethodInfo candidate in api.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (candidate.Name != name)
                {
                    continue;
                }
                ParameterInfo[] parameters = candidate.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType != typeof(string))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static void Tell(Choice choice)
        {
            // A shared choice sends an empty name, which leaves out the " for ..." part of the
            // notice; a per-player one names the local player.
            UnlockerNet.Announce(choice.Name, choice.Rankup ? UnlockerNet.Kind.Rankup : UnlockerNet.Kind.Unlocked,
                choice.Shared ? string.Empty : Player());
        }

        private static string Player()
        {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Falls back to "you" when no local player or username is available.
            return string.IsNullOrEmpty(local?.playerUsername) ? "you" : local.playerUsername;
        }

        // --- reproduce the part of CodeRebirth's own method this prefix skips past ---

        /// <summary>
        /// Plays the unlocker's jingle and despawns it, returning how long playing the jingle took on the main thread.
        /// </summary>
        private static long Consume(GrabbableObject unlocker)
        {
            // Times only the jingle; the despawn coroutine below is started after the clock stops.
            var clock = Stopwatch.StartNew();
            try
            {
                Smooth(unlocker);
                // The server triggers the client RPC, while a client plays the sound and video on
                // its own machine only.
                if (unlocker.IsServer)
                {
                    AccessTools.Method(unlocker.GetType(), "PlaySoundClientRpc")?.Invoke(unlocker, null);
                }
                else
                {
                    PlayLocally(unlocker);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The unlocker's jingle could not be played: " + e.Message);
            }
            clock.Stop();

            try
            {
                // Calling the reflected method only builds the coroutine; it runs once it is
                // started on the unlocker itself.
                if (despawnCoroutine.Invoke(unlocker, null) is IEnumerator finish)
                {
                    unlocker.StartCoroutine(finish);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The unlocker was used but could not be destroyed: " + e.Message);
            }
            return clock.ElapsedMilliseconds;
        }

        private static void Smooth(GrabbableObject unlocker)
        {
            if (!Cfg.SmoothUnlockerVideo.Value)
            {
                return;
            }
            try
            {
                // Sets Unity's VideoPlayer waitForFirstFrame to false, if the field and property
                // exist; failure is logged at debug level only.
                if (AccessTools.Field(unlocker.GetType(), "videoPlayer")?.GetValue(unlocker) is Component player)
                {
                    AccessTools.Property(player.GetType(), "waitForFirstFrame")?.SetValue(player, false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not relax the unlocker's video: " + e.Message);
            }
        }

        /// <summary>Plays the unlocker's sound and video on this client only.</summary>
        private static void PlayLocally(GrabbableObject unlocker)
        {
            Type type = unlocker.GetType();
            if (AccessTools.Field(type, "audioPlayer")?.GetValue(unlocker) is AudioSource audio)
            {
                audio.Play();
            }
            if (AccessTools.Field(type, "videoPlayer")?.GetValue(unlocker) is Component player)
            {
                player.gameObject.SetActive(true);
                // Calls Play only when playOnAwake is explicitly false; activating the object
                // covers the true case, and a missing property calls nothing.
                if ((bool?)AccessTools.Property(player.GetType(), "playOnAwake")?.GetValue(player) == false)
                {
                    AccessTools.Method(player.GetType(), "Play")?.Invoke(player, null);
                }
            }
        }
    }
}
