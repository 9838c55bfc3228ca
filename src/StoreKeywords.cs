using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DraneNex;

/// <summary>
/// Gives every shop item whose first word is already taken by another terminal keyword a second
/// word to be bought by, while leaving the existing keywords untouched.
/// </summary>
[HarmonyPatch]
internal static class StoreKeywords
{
    private const string Marker = "DraneNexAlias:";
    /// <summary>
    /// Keyed by the item name as configured, so each missing item is warned about once a session.
    /// </summary>
    private static readonly HashSet<string> Complained = new();

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
    [HarmonyPostfix]
    private static void AddAliases(Terminal __instance)
    {
        try
        {
            // Runs on every terminal use. The marker check in Aliased keeps an item from being
            // aliased twice.
            Fix(__instance, Cfg.ShopList().Keys);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not check the store keywords. Any item whose first word " +
                                $"collides with an existing one will not be typeable: {e}");
        }
    }

    private static void Fix(Terminal terminal, IEnumerable<string> soldItems)
    {
        var nodes = terminal != null ? terminal.terminalNodes : null;
        if (nodes == null || nodes.allKeywords == null) return;

        var buy = Find(nodes.allKeywords, "buy");
        if (buy == null || buy.compatibleNouns == null) return;

        // Working copies, so the arrays are replaced only if something was added.
        var keywords = nodes.allKeywords.ToList();
        var nouns = buy.compatibleNouns.ToList();
        int added = 0;

        foreach (string itemName in soldItems)
        {
            // Words are compared case-sensitively below, so the name is trimmed and lowercased
            // first.
            string name = itemName.Trim().ToLowerInvariant();
            if (name.IndexOf(' ') < 0) continue; //only names of more than one word are checked
            // An item already given an alias on an earlier terminal use is skipped.
            if (Aliased(nodes.allKeywords, name)) continue;

            var noun = nouns.FirstOrDefault(n => n?.noun != null && n.noun.word == name);
            if (noun == null)
            {
                Missing(itemName);
                continue;
            }

            // For "big red bolt" this is "big".
            string word = name[..name.IndexOf(' ')];
            if (Find(nodes.allKeywords, word) == null) continue; //nothing shadows it

            //Another word of the name that no keyword answers to yet.
            // The working copy, so an alias given earlier in this pass is taken too.
            string alias = FreeWordIn(name, keywords.ToArray());
            if (alias == null)
            {
                Plugin.Log.LogWarning(
                    $"'{itemName}' cannot be typed in the terminal: the word '{word}' is already taken and every " +
                    "other word in its name is too. Rename it in Shop/Stock, or in CodeRebirth.cfg, to something unique.");
                continue;
            }

            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            // The marker goes in the asset name, not the typed word, so players never see it.
            keyword.name = Marker + name;
            keyword.word = alias;
            keyword.isVerb = false;
            keyword.defaultVerb = buy;
            keyword.compatibleNouns = Array.Empty<CompatibleNoun>();

            keywords.Add(keyword);
            // Points at the same result node as the item's own entry, so both words buy the same
            // thing.
            nouns.Add(new CompatibleNoun(keyword, noun.result));
            added++;

            Plugin.Log.LogInfo($"'{itemName}' is shadowed in the terminal by '{word}', so it can also be bought as '{alias}'.");
        }

        if (added == 0) return;

        nodes.allKeywords = keywords.ToArray();
        buy.compatibleNouns = nouns.ToArray();
    }

    /// <summary>The last of an item's words, of two letters or more, that nothing else answers to.</summary>
    private static string FreeWordIn(string name, TerminalKeyword[] keywords)
    {
        // Searches from the last word back: if "bolt" is taken, "big red bolt" gets "red".
        var words = name.Split(' ');
        for (int i = words.Length - 1; i >= 0; i--)
        {
            var candidate = words[i];
            // This also drops the empty pieces left by doubled spaces.
            if (candidate.Length < 2) continue; //"a", "I", "X"
            if (Find(keywords, candidate) == null) return candidate;
        }
        return null;
    }

    private static TerminalKeyword Find(TerminalKeyword[] keywords, string word)
    {
        foreach (var keyword in keywords)
        {
            if (keyword != null && keyword.word == word) return keyword;
        }
        return null;
    }

    private static bool Aliased(TerminalKeyword[] keywords, string itemName)
    {
        foreach (var keyword in keywords)
        {
            if (keyword != null && keyword.name == Marker + itemName) return true;
        }
        return false;
    }

    private static void Missing(string itemName)
    {
        if (!Complained.Add(itemName)) return;
        Plugin.Log.LogWarning(
            $"'{itemName}' is on sale but the terminal has no entry for it, so it cannot be bought by " +
            "any name. Check that it is spelled in Shop/Stock exactly as CodeRebirth spells it.");
    }
}
