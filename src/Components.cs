/*
 * Loads configured spawn weights onto CodeRebirth's crafting components before DawnLib registers
 * them. A Harmony prefix on ContentHandler.LoadAllContent runs for each bundle, and for each
 * DuskItemDefinition whose entity name is a key in Cfg.ComponentList it replaces
 * MoonSpawnWeightsConfig with weights parsed from the config text. The value "none" instead sets
 * an empty list and blanks MoonSpawnWeights. Items given real weights are queued in _edited until
 * Verify checks them after registration, warns about any still blank, and empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Dawn;
using Dusk;
using Dusk.Weights;
using HarmonyLib;

namespace DraneNex
{
    [HarmonyPatch]
    internal static class Components
    {
        /// <summary>
        /// If this property cannot be found, Apply returns at once and no item is edited.
        /// </summary>
        private static readonly PropertyInfo NameOf = AccessTools.Property(typeof(DuskContentDefinition), "EntityNameReference");
        private static readonly Regex Whitespace = new Regex(@"\s+");
        /// <summary>
        /// If this field is missing, the SetValue call in ParseWeights is skipped and each weight
        /// keeps its default operation.
        /// </summary>
        private static readonly FieldInfo OperationField = AccessTools.Field(typeof(NamespacedConfigWeight), "MathOperation");
        /// <summary>
        /// Only items given real weights are queued here, not "none" items. It fills across every
        /// bundle until Verify clears it.
        /// </summary>
        private static readonly List<DuskItemDefinition> _edited = new List<DuskItemDefinition>();

        /// <summary>
        /// Before DawnLib builds its rarity tables, so what it reads is the list we set.
        /// </summary>
        [HarmonyPatch(typeof(ContentHandler), nameof(ContentHandler.LoadAllContent), new[] { typeof(IAssetBundleLoader) })]
        [HarmonyPrefix]
        private static void BeforeBundleRegisters(IAssetBundleLoader bundle)
        {
            // Anything edited before a throw stays edited, and the original LoadAllContent still
            // runs afterwards.
            try { Apply(bundle); }
            catch (Exception e) { Plugin.Log.LogError("Left the crafting components as CodeRebirth shipped them, so they will not spawn: " + e); }
        }

        private static void Apply(IAssetBundleLoader bundle)
        {
            if (bundle?.Content == null || NameOf == null)
                return;

            var spawns = Cfg.ComponentList();
            if (spawns.Count == 0)
                return;

            foreach (var content in bundle.Content)
            {
                if (!(content is DuskItemDefinition def))
                    continue;

                var name = NameOf.GetValue(content) as string;
                if (string.IsNullOrEmpty(name) || !spawns.TryGetValue(name, out var weights))
                    continue;

                // Matches "none" in any letter case.
                var none = string.Equals(weights, "none", StringComparison.OrdinalIgnoreCase);
                var parsed = none ? new List<NamespacedConfigWeight>() : ParseWeights(weights);
                // "none" deliberately yields an empty list. A real entry that parses to nothing is
                // rejected instead, so the item keeps its shipped weights.
                if (!none && (parsed == null || parsed.Count == 0))
                {
                    Plugin.Log.LogWarning("'" + name + "' has weights DawnLib could not read, so it stays as it was: " + weights);
                    continue;
                }

                // Ours replaces whatever the item shipped with.
                AccessTools.Property(typeof(DuskItemDefinition), "MoonSpawnWeightsConfig")?.SetValue(def, parsed);

                if (none)
                {
                    // The shipped string is blanked as well as the list, so neither source can
                    // give the item moon weights.
                    AccessTools.Property(typeof(DuskItemDefinition), "MoonSpawnWeights")?.SetValue(def, string.Empty);
                    Plugin.Log.LogInfo(name + " no longer spawns as scrap.");
                }
                else
                {
                    // Only these items are checked later by Verify.
                    _edited.Add(def);
                    Plugin.Log.LogInfo(name + " now spawns as scrap: " + weights);
                }
            }
        }

        /// <summary>"name=0.1, other_name=-0.5" in, strongly-typed weights out.</summary>
        private static List<NamespacedConfigWeight> ParseWeights(string input)
        {
            var result = new List<NamespacedConfigWeight>();
            if (string.IsNullOrWhiteSpace(input))
                return result;

            // Example: "Lunar Extract = 0.3" becomes "lunar_extract=0.3" (the spaces beside the '='
            // are dropped, the others become underscores), which splits into "lunar_extract" and "0.3".
            foreach (var chunk in input.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // whitespace becomes underscores, so a bare "Lunar Extract = 0.3" still parses
                var parts = Whitespace.Replace(chunk.Trim().ToLowerInvariant(), "_").Replace("_=", "=").Replace("=_", "=")
                                      .Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                // A chunk such as "=" splits into no parts and is skipped.
                if (parts.Length == 0)
                    continue;

                // Only the text before the first '=' becomes the key. Any part after a second '='
                // is ignored.
                var weight = new NamespacedConfigWeight { NamespacedKey = NamespacedKey.ForceParse(parts[0]) };

                var operation = "Additive";
                var value = 0f;
                if (parts.Length > 1)
                {
                    // The first character of the value chooses the operation. A digit, '+' or '.'
                    // falls to Additive.
                    switch (parts[1][0])
                    {
                        case '-': operation = "Subtractive"; break;
                        case '*': operation = "Multiplicative"; break;
                        case '/': operation = "Divisive"; break;
                        default: operation = "Additive"; break;
                    }
                    // the whole value first, then without its leading sign
                    if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                        && !float.TryParse(parts[1].Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        // For example, "march=/x" fails both attempts and becomes Divisive with
                        // weight 0. "march" with no '=' becomes Additive with weight 0, and no
                        // warning is logged.
                        Plugin.Log.LogWarning("Could not read the weight in '" + chunk.Trim() + "', so it counts as zero.");
                        value = 0f;
                    }
                }

                // The sign is carried by the operation, so only the magnitude is stored. "=-0.5"
                // parses as -0.5 and becomes Subtractive 0.5. "=*2" fails the first parse, "2"
                // succeeds, and it becomes Multiplicative 2.
                weight.Weight = Math.Abs(value);
                // The operation is set by its enum name on whatever type the field declares.
                OperationField?.SetValue(weight, Enum.Parse(OperationField.FieldType, operation));
                result.Add(weight);
            }
            return result;
        }

        /// <summary>
        /// Warns about each edited item whose spawn weights are still blank after registration.
        /// </summary>
        internal static void Verify()
        {
            foreach (var def in _edited)
            {
                // Each item is checked in its own try, so one failure does not skip the rest.
                try
                {
                    // A null Config or a null entry collapses to null here and so counts as blank.
                    if (!string.IsNullOrWhiteSpace(def?.Config?.MoonSpawnWeights?.Value))
                        continue;
                    var name = NameOf.GetValue(def) as string;
                    Plugin.Log.LogWarning("'" + name + "' still has no spawn weights after registration. Set '"
                        + name + " | Allow Editing Config' to false in CodeRebirth.cfg, or write the weights into '"
                        + name + " | Preset Moon Weights' by hand.");
                }
                catch (Exception e) { Plugin.Log.LogDebug("Could not check a component's weights: " + e.Message); }
            }
            // Clearing the queue stops a later call from warning about the same items again.
            _edited.Clear();
        }
    }
}
