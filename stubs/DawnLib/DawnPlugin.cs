// Stand-in for DawnLib's two BepInEx plugins (Dawn and Dusk), so plugins that depend on them load after them.
using BepInEx;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "1.0.0")]
    public class DawnPlugin : BaseUnityPlugin { }
}

namespace Dusk
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib.dusk", "DuskLib", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib")]
    public class DuskPlugin : BaseUnityPlugin { }
}
