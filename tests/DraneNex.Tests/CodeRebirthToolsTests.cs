/*
 * Tests two behaviours on the shared Game.Player: the slowdown effect acting on a ship lever
 * trigger, and the Oxidizer's activating lock. Each test asserts the default outcome, then repeats
 * the same steps inside Game.With with the named setting passed false and asserts the other
 * outcome. A finally block restores the player and Time.timeScale and destroys what the test made.
 */
using CodeRebirth.src.Content.Items;
using CodeRebirth.src.MiscScripts;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace DraneNex.Tests
{
    public class CodeRebirthToolsTests
    {
        [Fact]
        public void FixStoptimeWatch_LeavesSpeedAndHoldSpeedAsTheyWere()
        {
            var player = Game.Player;
            float start = player.movementSpeed;
            var trigger = new GameObject("ShipLever").AddComponent<InteractTrigger>();
            // Runs one slowdown cycle and returns the speed it leaves. The slowdown and
            // SlowTrigger start, 1.5 s of frames pass, the trigger is reset, and 1 s more runs
            // before the speed is read.
            float Use()
            {
                SlowDownEffect.DoSlowdownEffect(1f, 0.2f);
                SlowDownEffect.SlowTrigger(trigger);
                Frames.Run(1.5f);
                // Time is back, the effect's flag is not yet: the game's own undo does nothing now.
                SlowDownEffect.ResetSlowTrigger(trigger);
                Frames.Run(1f);
                return player.movementSpeed;
            }
            try
            {
                Assert.Equal(start, Use(), 1e-4f);
                Assert.Equal(1f, trigger.timeToHoldSpeedMultiplier);
                Assert.Equal(1f, Time.timeScale);

                trigger.timeToHoldSpeedMultiplier = 1f;
                // With the setting passed false, the speed comes back divided by 0.96, so a start
                // of 4.8 returns as 5. The hold multiplier is then left at 5 instead of 1.
                Game.With("Fixes", "FixStoptimeWatch", false, () => Assert.Equal(start / 0.96f, Use(), 1e-4f));
                Assert.Equal(5f, trigger.timeToHoldSpeedMultiplier);
            }
            finally
            {
                player.movementSpeed = start;
                Time.timeScale = 1f;
                Object.Destroy(trigger.gameObject);
            }
        }

        [Fact]
        public void FixOxidizerActivation_ClearsTheLocalHoldersLockOnReleaseAndPocket()
        {
            var local = Game.Player;
            var other = new GameObject("Crewmate").AddComponent<PlayerControllerB>();
            var oxidizer = new GameObject("Oxidizer").AddComponent<Oxidizer>();
            try
            {
                // Locks the given holder with an activate, then frees it by pocketing or by
                // ItemActivate(false, false). It returns whether the holder is still marked as
                // activating.
                bool Release(PlayerControllerB holder, bool pocket)
                {
                    oxidizer.playerHeldBy = holder;
                    oxidizer.ItemActivate(true, true);
                    Assert.True(holder.activatingItem);
                    if (pocket) oxidizer.PocketItem(); else oxidizer.ItemActivate(false, false);
                    return holder.activatingItem;
                }
                Assert.False(Release(local, false));
                Assert.False(Release(local, true));
                Assert.True(Release(other, false));
                Game.With("Fixes", "FixOxidizerActivation", false, () => Assert.True(Release(local, false)));
            }
            finally
            {
                // The run with the setting passed false leaves the shared player's flag set, so it
                // is cleared here for the tests that follow.
                local.activatingItem = false;
                Object.Destroy(other.gameObject);
                Object.Destroy(oxidizer.gameObject);
            }
        }
    }
}
