// Stand-in for Wesley's Interior Tools (plugin "MagicWesley.WesleysInteriorTools"): the Arachnohead's
// web, a copy of the bunker spider's web with the same teleport listener, so the same stuck slowdown.
// A copy in its own class, as in the mod, not a SandSpiderWebTrap: DraneNex hooks its PlayerLeaveWeb
// on its own, found in this plugin's assembly.
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace WesleysInteriorTools
{
    [BepInPlugin("MagicWesley.WesleysInteriorTools", "Wesley's Interior Tools", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace WesleysInteriorTools.EnemyAiChanges
{
    public class ArachnoheadWires : MonoBehaviour
    {
        public bool hinderingLocalPlayer;

        public void PlayerEnterWeb(PlayerControllerB playerScript)
        {
            if (hinderingLocalPlayer || playerScript != GameNetworkManager.Instance?.localPlayerController) return;
            hinderingLocalPlayer = true;
            playerScript.isMovementHindered++;
            playerScript.hinderedMultiplier *= 3.5f;
        }

        /// <summary>Ends the hold whoever the call names; only the local player's own leaving undoes the slowdown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerLeaveWeb(PlayerControllerB playerScript)
        {
            if (!hinderingLocalPlayer) return;
            hinderingLocalPlayer = false;
            if (playerScript != GameNetworkManager.Instance?.localPlayerController) return;
            playerScript.isMovementHindered = Mathf.Max(0, playerScript.isMovementHindered - 1);
            playerScript.hinderedMultiplier /= 3.5f;
        }

        private void OnPlayerTeleported(PlayerControllerB playerScript) => PlayerLeaveWeb(playerScript);
        private void OnEnable() => StartOfRound.PlayerTeleported += OnPlayerTeleported;
        private void OnDisable() => StartOfRound.PlayerTeleported -= OnPlayerTeleported;
    }
}
