/*
 * Starts the plug-in once and checks what it leaves behind: the BepInEx config file holds every
 * section and key with its defaults and clamped values, the Harmony patches are owned by the
 * plug-in's id, and the start log has the loaded line but no load-order warning.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace DraneNex.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStart_WritesEveryKeyReadsTheFileAndInstallsThePatches()
        {
            // Read only for its side effect, since everything below assumes the plug-in has
            // already started.
            _ = Game.Player;
            var file = File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", Plugin.Guid + ".cfg"));
            foreach (var key in new[] { "[Shop]", "Stock = ", "[Components]", "Weights = ", "InteriorSpawnerChance = 0.25", "[Economy]", "RemoveCoinEconomy = true",
                "[Fixes]", "ClampFloorOffsets = true", "# Acceptable value range: From 0.25 to 50", "[Diagnostics]", "FrameProbe = false", "Announce = Tip" })
                Assert.Contains(key, file);
            // Counts value lines only, so "Stock = " counts and a "#" comment line does not;
            // adding or removing a setting changes the 55.
            Assert.Equal(55, file.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));

            // 99 was in the file before the start; BepInEx holds it inside the acceptable range.
            Assert.Equal(50f, Game.Setting<float>("Fixes", "MaxFloorOffset").Value);
            Assert.Contains("MaxFloorOffset = 50", file);

            // Each target must carry a patch registered under Plugin.Guid, not just any patch.
            foreach (var target in new[] { AccessTools.Method(typeof(GrabbableObject), "FallToGround"), AccessTools.Method(typeof(Terminal), "BeginUsingTerminal"),
                AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"), AccessTools.Method(typeof(LungProp), "EquipItem") })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target).Owners);
            Assert.Contains(Game.Log, l => l.EndsWith("CYVETIA's Modpack Integration 1.5.1 loaded."));
            Assert.DoesNotContain(Game.Log, l => l.Contains("CodeRebirth loaded before this mod"));
        }
    }
}
