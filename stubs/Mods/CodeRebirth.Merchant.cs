// Stand-in for CodeRebirth's merchant content as DraneNex meets it: the bundles its plugin hands to
// DawnLib (the Merchant bundle, loaded only while [Merchant Options] Enabled is true in CodeRebirth.cfg,
// and the dormant scrap), the enemies' coin drops (CodeRebirthUtils.HandleEnemyDropRates) and the
// wooden crate (ItemCrate), whose pool is the terminal's store items that no moon lists as scrap.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Dusk;
using UnityEngine;

namespace CodeRebirth.src.Content
{
    /// <summary>An asset bundle as CodeRebirth hands it to DawnLib: its config name and its definitions.</summary>
    public class CodeRebirthBundle : IAssetBundleLoader
    {
        private readonly List<DuskContentDefinition> _content = new List<DuskContentDefinition>();
        public AssetBundleData AssetBundleData { get; } = new AssetBundleData();
        public IEnumerable<DuskContentDefinition> Content => _content;
        public CodeRebirthBundle(string configName) { AssetBundleData.configName = configName; }

        /// <summary>The bundles CodeRebirth registers while it awakes.</summary>
        public static IEnumerable<CodeRebirthBundle> All(ConfigFile config)
        {
            if (config.Bind("Merchant Options", "Enabled", true, "Whether the merchant and his stock are loaded.").Value) yield return Merchant();
            yield return Scrap();
        }

        public static CodeRebirthBundle Merchant() => new CodeRebirthBundle("Merchant")
            .Items("", "Rail Slugger", "Oxidizer", "Stoptime Watch", "Guardsman Phone", "Ship Upgrade Unlocker", "Scrap-a-pult", "X-ray Glasses")
            .Items("lethal_company:all=+8", "Mole Digger", "Nitroglycerin Crate", "Remote Detonator")
            .Items("lethal_company:all=+20", "Coin", "Crisp Dollar Bill", "Wallet")
            .Add(Item("Denomination Analyzer", "", 120))
            .Add(Unlockable("Common Vending Machine"), Unlockable("Uncommon Vending Machine"), Unlockable("Rare Vending Machine"), Unlockable("Legendary Vending Machine"))
            .Add(Named<DuskEntityDefinition>("Merchant"), Named<DuskEnemyDefinition>("Debt Collector"), Named<DuskEntityDefinition>("Military Plane"), Named<DuskEnemyDefinition>("Guardsman"));

        /// <summary>Scrap CodeRebirth ships with no moon weights, so it never spawns.</summary>
        public static CodeRebirthBundle Scrap() => new CodeRebirthBundle("Scrap")
            .Items("", "Ruby Crystal", "Sapphire Crystal", "Emerald Crystal", "Birthday Card", "Disposable Camera", "Music Box", "Rolling Duck",
                "Scribbled Paper", "Teddy Bear", "Walking Cane", "Wilted Rose", "Spud Tater", "Plastic Cake", "Ducky Tube");

        private CodeRebirthBundle Items(string weights, params string[] names) => Add(names.Select(n => Item(n, weights, 0)).ToArray());
        private CodeRebirthBundle Add(params DuskContentDefinition[] definitions) { _content.AddRange(definitions); return this; }

        private static T Named<T>(string name) where T : DuskContentDefinition, new()
        {
            var definition = ScriptableObject.CreateInstance<T>();
            definition.EntityNameReference = name;
            return definition;
        }

        private static DuskItemDefinition Item(string name, string weights, int cost)
        {
            var definition = Named<DuskItemDefinition>(name);
            definition.Item = ScriptableObject.CreateInstance<global::Item>();
            definition.Item.itemName = name;
            definition.MoonSpawnWeights = weights;
            definition.IsShopItem = cost > 0;
            definition.Cost = cost;
            return definition;
        }

        private static DuskUnlockableDefinition Unlockable(string name)
        {
            var definition = Named<DuskUnlockableDefinition>(name);
            definition.IsShipUpgrade = true;
            return definition;
        }
    }
}

namespace CodeRebirth.src.Util
{
    public class CodeRebirthUtils
    {
        /// <summary>Enemy name to the percent chance it drops a Crisp Dollar Bill when it dies.</summary>
        public static readonly Dictionary<string, int> EnemyCoinDropRates = new Dictionary<string, int>();

        /// <summary>Gives every enemy DawnLib registered its coin drop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleEnemyDropRates()
        {
            foreach (var name in DuskEntityDefinition.Registered) EnemyCoinDropRates[name] = 10;
        }
    }
}

namespace CodeRebirth.src.Content.Maps
{
    public class ItemCrate : MonoBehaviour
    {
        /// <summary>One pool for every crate, filled by the first crate that starts.</summary>
        public static List<Item> ShopItemList = new List<Item>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var terminal = FindObjectOfType<Terminal>();
            if (ShopItemList.Count > 0 || terminal == null) return;
            var scrap = StartOfRound.Instance.levels.SelectMany(l => l.spawnableScrap).Select(s => s.spawnableItem);
            ShopItemList.AddRange(terminal.buyableItemsList.Except(scrap));
        }

        /// <summary>What an opened crate hands out.</summary>
        public Item PickItem() => ShopItemList.Count == 0 ? null : ShopItemList[Random.Range(0, ShopItemList.Count)];
    }
}
