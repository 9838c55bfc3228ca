// Stand-in for DawnLib (Dawn and Dusk) as DraneNex calls it: content definitions handed over in
// bundles through ContentHandler.LoadAllContent, tags, namespaced weights, and the content freeze
// (LethalContent.Freeze, which the host program calls once the lobby has loaded). Registration does
// the real work plainly: a definition tagged Unimplemented is registered nowhere; each setting is bound
// in the mod's config under "<bundle configName> Options"; items join the game's item list, shop items
// the terminal's store; unlockables the unlockables list, as upgrade or decor. Content registered after
// the freeze (a late bundle) joins the running game at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Dawn;
using Dusk.Weights;
using GameNetcodeStuff;
using UnityEngine;

namespace Dawn
{
    public sealed class NamespacedKey
    {
        public string Namespace { get; }
        public string Key { get; }
        public NamespacedKey(string ns, string key) { Namespace = ns; Key = key; }
        /// <summary>"ns:key", or a bare key in the lethal_company namespace.</summary>
        public static NamespacedKey ForceParse(string text)
        {
            int colon = text.IndexOf(':');
            return colon < 0 ? new NamespacedKey("lethal_company", text) : new NamespacedKey(text.Substring(0, colon), text.Substring(colon + 1));
        }
        public override string ToString() => Namespace + ":" + Key;
    }

    public static class Tags
    {
        public static readonly NamespacedKey Unimplemented = new NamespacedKey("dawn_lib", "unimplemented");
    }

    public sealed class Registry<T>
    {
        public event Action BeforeFreeze;
        public List<T> Registered { get; } = new List<T>();
        public bool IsFrozen { get; private set; }
        internal void Freeze()
        {
            BeforeFreeze?.Invoke();
            IsFrozen = true;
        }
    }

    public static class LethalContent
    {
        public static Registry<Dusk.DuskItemDefinition> Items { get; } = new Registry<Dusk.DuskItemDefinition>();
        public static Registry<Dusk.DuskUnlockableDefinition> Unlockables { get; } = new Registry<Dusk.DuskUnlockableDefinition>();

        /// <summary>Fires BeforeFreeze, then puts what was registered into the loaded lobby.</summary>
        public static void Freeze()
        {
            Items.Freeze();
            foreach (var def in Items.Registered) AddToGame(def);
            foreach (var def in Unlockables.Registered) AddToGame(def);
        }

        internal static void AddToGame(Dusk.DuskContentDefinition def) => def.AddToGame(StartOfRound.Instance, UnityEngine.Object.FindObjectOfType<Terminal>());
    }
}

namespace Dawn.Utils
{
    /// <summary>A player sent over the network by client id; converting one that names nobody throws.</summary>
    public class PlayerControllerReference
    {
        public ulong PlayerClientId { get; set; } = ulong.MaxValue;
        public bool IsValid => Find() != null;
        private PlayerControllerB Find() =>
            StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && p.playerClientId == PlayerClientId);

        public static implicit operator PlayerControllerB(PlayerControllerReference reference) =>
            reference.Find() ?? throw new KeyNotFoundException("No player with client id " + reference.PlayerClientId);
        public static implicit operator PlayerControllerReference(PlayerControllerB player) =>
            new PlayerControllerReference { PlayerClientId = player.playerClientId };
    }
}

namespace Dusk.Weights
{
    public enum MathOperation { Additive, Subtractive, Multiplicative, Divisive }

    public class NamespacedConfigWeight
    {
        public NamespacedKey NamespacedKey;
        public MathOperation MathOperation;
        public float Weight;

        public override string ToString()
        {
            string sign = MathOperation == MathOperation.Subtractive ? "-" : MathOperation == MathOperation.Multiplicative ? "*"
                : MathOperation == MathOperation.Divisive ? "/" : "+";
            return NamespacedKey + "=" + sign + Weight.ToString(CultureInfo.InvariantCulture);
        }
    }
}

namespace Dusk
{
    public class AssetBundleData
    {
        public string configName = "";
    }

    public interface IAssetBundleLoader
    {
        AssetBundleData AssetBundleData { get; }
        IEnumerable<DuskContentDefinition> Content { get; }
    }

    public abstract class DuskContentDefinition : ScriptableObject
    {
        private List<NamespacedKey> _tags = new List<NamespacedKey>();
        public string EntityNameReference { get; set; } = "";
        public bool HasTag(NamespacedKey tag) => _tags.Contains(tag);
        /// <summary>Binds the definition's settings under the bundle's section and records it as registered.</summary>
        public abstract void Register(ConfigFile config, string section);
        /// <summary>Puts the registered definition into the loaded game.</summary>
        internal virtual void AddToGame(StartOfRound round, Terminal terminal) { }
    }

    public class ItemConfig
    {
        public ConfigEntry<string> MoonSpawnWeights;
    }

    public class DuskItemDefinition : DuskContentDefinition
    {
        public Item Item { get; set; }
        public bool IsShopItem { get; set; }
        public int Cost { get; set; }
        public string MoonSpawnWeights { get; set; } = "";
        public List<NamespacedConfigWeight> MoonSpawnWeightsConfig { get; set; } = new List<NamespacedConfigWeight>();
        public ItemConfig Config { get; private set; }

        /// <summary>Binds the item's weights, written from MoonSpawnWeightsConfig when it has entries, and registers it.</summary>
        public override void Register(ConfigFile config, string section)
        {
            string weights = MoonSpawnWeightsConfig.Count > 0 ? string.Join(", ", MoonSpawnWeightsConfig) : MoonSpawnWeights;
            Config = new ItemConfig { MoonSpawnWeights = config.Bind(section, EntityNameReference + " | Preset Moon Weights", weights, "Spawn weights per moon.") };
            Config.MoonSpawnWeights.Value = weights;
            LethalContent.Items.Registered.Add(this);
        }

        internal override void AddToGame(StartOfRound round, Terminal terminal)
        {
            round.allItemsList.itemsList.Add(Item);
            if (!IsShopItem) return;
            Item.creditsWorth = Cost;
            terminal.buyableItemsList = terminal.buyableItemsList.Concat(new[] { Item }).ToArray();
            var nodes = terminal.terminalNodes;
            var buy = nodes.allKeywords.First(k => k.isVerb && k.word == "buy");
            var noun = CreateInstance<TerminalKeyword>();
            noun.word = Item.itemName.ToLowerInvariant(); noun.defaultVerb = buy;
            var result = CreateInstance<TerminalNode>();
            result.itemCost = Cost;
            nodes.allKeywords = nodes.allKeywords.Concat(new[] { noun }).ToArray();
            buy.compatibleNouns = buy.compatibleNouns.Concat(new[] { new CompatibleNoun(noun, result) }).ToArray();
        }
    }

    public class DuskUnlockableDefinition : DuskContentDefinition
    {
        public UnlockableItem UnlockableItem { get; set; } = new UnlockableItem();
        public bool IsShipUpgrade { get; set; }
        public bool IsDecor { get; set; }

        /// <summary>An upgrade is always in stock; decor rotates.</summary>
        public override void Register(ConfigFile config, string section)
        {
            UnlockableItem.unlockableName = EntityNameReference;
            UnlockableItem.alwaysInStock = IsShipUpgrade && !IsDecor;
            LethalContent.Unlockables.Registered.Add(this);
        }

        internal override void AddToGame(StartOfRound round, Terminal terminal) => round.unlockablesList.unlockables.Add(UnlockableItem);
    }

    /// <summary>Other content (enemies, map objects, weathers) registers under its name only.</summary>
    public class DuskEntityDefinition : DuskContentDefinition
    {
        public static readonly List<string> Registered = new List<string>();
        public override void Register(ConfigFile config, string section) => Registered.Add(EntityNameReference);
    }

    public class DuskEnemyDefinition : DuskEntityDefinition { }

    public class ContentHandler
    {
        private readonly ConfigFile _config;
        public ContentHandler(ConfigFile config) { _config = config; }

        /// <summary>Registers every definition in the bundle that is not tagged Unimplemented.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadAllContent(IAssetBundleLoader bundle)
        {
            string section = bundle.AssetBundleData.configName + " Options";
            foreach (var definition in bundle.Content)
            {
                if (definition.HasTag(Tags.Unimplemented)) continue;
                definition.Register(_config, section);
                if (LethalContent.Items.IsFrozen) LethalContent.AddToGame(definition);
            }
        }
    }
}
