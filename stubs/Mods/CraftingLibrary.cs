// Stand-in for the Crafting Library: only its plugin, by GUID, which DraneNex looks for before it
// writes its recipes into <ConfigPath>/CraftingLibrary/recipes.txt.
using BepInEx;

namespace CraftingLibrary
{
    [BepInPlugin("Cyvetia.CraftingLibrary", "CraftingLibrary", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}
