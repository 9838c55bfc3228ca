// Stand-in for CodeRebirth, as DraneNex reaches it by name: its plugin (GUID "CodeRebirth"), which
// registers its content through DawnLib while it awakes.
using BepInEx;

namespace CodeRebirth.src
{
    [BepInPlugin("CodeRebirth", "CodeRebirth", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Content.Weathers.CodeRebirthWeathers.Register();
            foreach (var bundle in Content.CodeRebirthBundle.All(Config)) new Dusk.ContentHandler(Config).LoadAllContent(bundle);
        }
    }
}
