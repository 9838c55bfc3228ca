// Stand-in for CodeRebirth's Stoptime Watch slowdown and its Oxidizer, as DraneNex reaches them by
// name. The slowdown speeds the local player up by 1/(timeScale*0.8) and slows them back by 1/6,
// and undoes a trigger's faster hold only while time is still slowed; the Oxidizer's release returns
// before clearing activatingItem while its tank is not charged, and pocketing it never clears it.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace CodeRebirth.src.MiscScripts
{
    public static class SlowDownEffect
    {
        public static bool isSlowDownEffectActive;

        /// <summary>Slows the world for duration real seconds and speeds the local player up to move through it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoSlowdownEffect(float duration, float timeScale)
        {
            var player = GameNetworkManager.Instance.localPlayerController;
            isSlowDownEffectActive = true;
            Time.timeScale = timeScale;
            player.movementSpeed /= timeScale * 0.8f;
            player.StartCoroutine(EndSlowdown(player, duration));
        }

        private static IEnumerator EndSlowdown(PlayerControllerB player, float duration)
        {
            for (float t = 0f; t < duration; t += Time.unscaledDeltaTime) yield return null;
            Time.timeScale = 1f;
            player.movementSpeed /= 6f;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime) yield return null;
            isSlowDownEffectActive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SlowTrigger(InteractTrigger trigger) => trigger.timeToHoldSpeedMultiplier *= 5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetSlowTrigger(InteractTrigger trigger)
        {
            if (Time.timeScale < 1f) trigger.timeToHoldSpeedMultiplier /= 5f;
        }
    }
}

namespace CodeRebirth.src.Content.Items
{
    public class Oxidizer : GrabbableObject
    {
        public bool tankCharged;
        public bool isSpraying;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (buttonDown)
            {
                playerHeldBy.activatingItem = true;
                isSpraying = true;
                return;
            }
            isSpraying = false;
            if (!tankCharged) return;
            playerHeldBy.activatingItem = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PocketItem()
        {
            base.PocketItem();
            isSpraying = false;
        }
    }
}
