/*
 * Covers three per-player guards around interaction: a log line naming the flags that made an
 * interact press or a hold-to-interact do nothing, clearing an activatingItem flag left set with
 * an empty hand, and releasing a player stuck in an enemy kill animation. Each test uses the
 * shared Game.Player and steps frames so the per-frame checks run. Every flag a test set is reset
 * in finally, so later tests start from a clean player.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DraneNex.Tests
{
    public class InteractLockTests
    {
        [Fact]
        public void ReportInteractLocks_NamesWhatRefusedAPressOrAHold()
        {
            var player = Game.Player;
            // Invokes the private Interact_performed handler by reflection with a performed
            // context, as a key press would.
            void Press() => AccessTools.Method(player.GetType(), "Interact_performed").Invoke(player, new object[] { new InputAction.CallbackContext { performed = true } });
            var trigger = new GameObject("Storage door").AddComponent<InteractTrigger>();
            try
            {
                Frames.Step(2.1f); // past any earlier report's two seconds
                player.inTerminalMenu = player.activatingItem = true;
                // Two presses inside two seconds produce a single report. It lists every blocking
                // flag and what the hand holds.
                var log = Game.LogOf(() => { Press(); Press(); });
                Assert.Single(log, l => l.Contains("Interact was"));
                Assert.EndsWith("Interact was refused. Blocked by: inTerminalMenu, activatingItem (pickup and slots only). Holding: nothing.", log[0]);

                player.inTerminalMenu = player.activatingItem = false;
                // With no flag set, a press after the two-second window goes through and nothing
                // is reported.
                Frames.Step(2.1f);
                Assert.Empty(Game.LogOf(Press));

                (trigger.holdInteraction, trigger.interactable) = (true, false);
                (player.hoveringOverTrigger, player.isHoldingInteract) = (trigger, true);
                // A held interact on a trigger that is not interactable is checked on the next
                // frame and reported with the trigger's name.
                Assert.Contains(Game.LogOf(() => Frames.Step()), l => l.EndsWith("Hold-to-interact on 'Storage door' was refused. Blocked by: trigger.interactable is false."));
            }
            finally
            {
                player.inTerminalMenu = player.activatingItem = player.isHoldingInteract = false;
                player.hoveringOverTrigger = null;
                Object.Destroy(trigger.gameObject);
            }
        }

        /// <summary>
        /// The flag is set and cleared twice, but only one log line is written. With an item in
        /// hand, the flag is left set.
        /// </summary>
        [Fact]
        public void ClearStuckActivation_ClearsTheFlagOnlyWithAnEmptyHand()
        {
            var player = Game.Player;
            var held = new GameObject("Shovel").AddComponent<GrabbableObject>();
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    player.activatingItem = true;
                    Frames.Step();
                    Assert.False(player.activatingItem);
                }
                Assert.Single(Game.Log, l => l.Contains("Cleared an interact lock that was left set with an empty hand."));

                player.currentlyHeldObjectServer = held;
                player.activatingItem = true;
                Frames.Step();
                Assert.True(player.activatingItem);
            }
            finally
            {
                player.activatingItem = false;
                player.currentlyHeldObjectServer = null;
                Object.Destroy(held.gameObject);
            }
        }

        /// <summary>
        /// A kill animation held for 14 s is kept. After 1.5 s more, past 15 s, it is released with
        /// a log line. A second enemy's animation is released on the frame after that enemy dies,
        /// without waiting out the 15 s.
        /// </summary>
        [Fact]
        public void ClearStuckEnemyAnimation_ReleasesAfterFifteenSecondsOrWhenTheEnemyDies()
        {
            var player = Game.Player;
            var dog = new GameObject("Eyeless dog").AddComponent<EnemyAI>();
            var second = new GameObject("Second dog").AddComponent<EnemyAI>();
            try
            {
                player.inAnimationWithEnemy = dog;
                // Steps of 0.1 s up to 14 s stay under the limit.
                Frames.Run(14f, 0.1f);
                Assert.Same(dog, player.inAnimationWithEnemy);
                var log = Game.LogOf(() => Frames.Run(1.5f, 0.1f));
                Assert.Null(player.inAnimationWithEnemy);
                Assert.Contains(log, l => l.Contains("Released a kill animation that never finished (it has been 15s and the player is still alive)."));

                player.inAnimationWithEnemy = second;
                Frames.Step();
                Assert.Same(second, player.inAnimationWithEnemy);
                second.KillEnemy();
                Frames.Step();
                Assert.Null(player.inAnimationWithEnemy);
            }
            finally
            {
                player.inAnimationWithEnemy = null;
                Object.Destroy(dog.gameObject);
                Object.Destroy(second.gameObject);
            }
        }
    }
}
