// Stand-in for Lategame Upgrades (MoreShipUpgrades): the upgrade nodes of its store and the API call
// that ranks one up, as DraneNex reaches them by name.
using System.Collections.Generic;
using System.Linq;

namespace MoreShipUpgrades.API
{
    /// <summary>One upgrade in the store: bought once to unlock it, then ranked up to MaxUpgrade.</summary>
    public class CustomTerminalNode
    {
        public string Name { get; set; } = "";
        public bool Unlocked { get; set; }
        public int CurrentUpgrade { get; set; }
        public int MaxUpgrade { get; set; }
        public bool SharedUpgrade { get; set; }
    }

    public static class UpgradeApi
    {
        /// <summary>Stand-in only: the store's upgrades.</summary>
        public static readonly List<CustomTerminalNode> Nodes = new List<CustomTerminalNode>();

        public static IEnumerable<CustomTerminalNode> GetPurchaseableUpgradeNodes() => Nodes;

        /// <summary>Unlocks a node that is not yet owned, else raises it one rank.</summary>
        public static void TriggerUpgradeRankup(CustomTerminalNode node)
        {
            if (!node.Unlocked) node.Unlocked = true;
            else node.CurrentUpgrade++;
        }

        public static void TriggerUpgradeRankup(string upgradeName) => TriggerUpgradeRankup(Nodes.First(n => n.Name == upgradeName));
    }
}
