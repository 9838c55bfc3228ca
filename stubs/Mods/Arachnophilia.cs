// Stand-in for Arachnophilia (plugin "impulse.Arachnophilia"): at its Awake its own Harmony transpiler,
// under its GUID, widens the bunker spider's wall search from 10f and 10.1f to 100f and 100.1f.
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace Arachnophilia
{
    [BepInPlugin("impulse.Arachnophilia", "Arachnophilia", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("impulse.Arachnophilia").Patch(
            AccessTools.Method(typeof(SandSpiderAI), nameof(SandSpiderAI.GetWallPositionForSpiderMesh)),
            transpiler: new HarmonyMethod(typeof(Plugin), nameof(Widen)));

        private static IEnumerable<CodeInstruction> Widen(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Ldc_R4 && code.operand is float f && (f == 10f || f == 10.1f)) code.operand = f == 10f ? 100f : 100.1f;
                yield return code;
            }
        }
    }
}
