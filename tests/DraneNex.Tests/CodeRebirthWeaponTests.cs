/*
 * Tests Rail Slugger aim and point-blank shots, EazyBake reach and the laser turret's walls
 * against the box-collider physics. Helpers build a holder with an eye-height camera, and enemies
 * whose trigger box sits on the Enemies layer under an EnemyAICollisionDetect. Each test works at
 * its own far x (1000, 1100, 2000, or the player's own spot), so other tests' colliders stay out
 * of reach. Each test compares enemyHP, which starts at 3, or player health, once with the named
 * setting passed false to Game.With and once by default, and destroys its objects in finally.
 */
using CodeRebirth.src.Content.Items;
using CodeRebirth.src.Content.Maps;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace DraneNex.Tests
{
    public class CodeRebirthWeaponTests
    {
        /// <summary>A player with a camera at eye height holding a Rail Slugger, far from everything else.</summary>
        private static ElectricSlugger Slugger(Vector3 at)
        {
            var body = new GameObject("Holder");
            body.transform.position = at;
            var holder = body.AddComponent<PlayerControllerB>();
            holder.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            holder.gameplayCamera.transform.SetParent(body.transform, false);
            // The camera sits 1.6 m above the holder's feet, while the gun stays at the body's
            // origin; the shot geometry below is measured from this eye point.
            holder.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
            var gun = new GameObject("Slugger").AddComponent<ElectricSlugger>();
            gun.transform.SetParent(body.transform, false);
            gun.playerHeldBy = holder;
            return gun;
        }

        /// <summary>An enemy: AI on the root, its hit box (EnemyAICollisionDetect) on a child, the trigger collider on
        /// that child or, nested, one level further down.</summary>
        private static EnemyAI Enemy(Vector3 at, bool nested = false)
        {
            var root = new GameObject("Enemy");
            root.transform.position = at;
            var ai = root.AddComponent<EnemyAI>();
            var hitBox = new GameObject("HitBox");
            hitBox.transform.SetParent(root.transform, false);
            hitBox.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            var shape = hitBox;
            // With nested set, the collider sits one level below the EnemyAICollisionDetect. The
            // collider's own GameObject then carries no hit box, and the hit box must be looked up
            // on its parent.
            if (nested) { shape = new GameObject("Shape"); shape.transform.SetParent(hitBox.transform, false); }
            shape.layer = LayerMask.NameToLayer("Enemies");
            // A BoxCollider's size defaults to one, so each enemy is a 1 m trigger cube centred on
            // its position. Only queries that include triggers and the Enemies layer can find it.
            shape.AddComponent<BoxCollider>().isTrigger = true;
            return ai;
        }

        [Fact]
        public void FixSluggerAim_ShotFollowsTheCameraDownToALowEnemy()
        {
            var gun = Slugger(new Vector3(1000, 0, 0));
            var enemy = Enemy(new Vector3(1000, 0.3f, 4));
            try
            {
                // The enemy's centre is 4 m ahead and 1.3 m below the eye (1.6 - 0.3). tan 18° is
                // about 0.325, and 4 × 0.325 ≈ 1.3, so the line of an 18° downward pitch meets it.
                gun.playerHeldBy.gameplayCamera.transform.localEulerAngles = new Vector3(18, 0, 0);
                // With the setting passed false, the shot leaves the enemy at 3 HP; the normal
                // shot then takes 2, leaving 1.
                Game.With("Fixes", "FixSluggerAim", false, () => gun.ItemActivate(true, true));
                Assert.Equal(3, enemy.enemyHP);
                gun.ItemActivate(true, true);
                Assert.Equal(1, enemy.enemyHP);
            }
            finally { Object.Destroy(gun.transform.root.gameObject); Object.Destroy(enemy.gameObject); }
        }

        [Fact]
        public void FixSluggerPointBlank_HitsAnEnemyTouchingTheMuzzleButNoCrewmate()
        {
            var gun = Slugger(new Vector3(1100, 0, 0));
            // The enemy is at eye height, 0.8 m ahead: its 1 m box spans z 0.3 to 1.3, starting
            // 0.3 m in front of the camera. The crewmate's 1 m box, on the Player layer, fills the
            // same space.
            var at = new Vector3(1100, 1.6f, 0.8f);
            var enemy = Enemy(at);
            var crew = new GameObject("Crewmate") { layer = LayerMask.NameToLayer("Player") };
            crew.transform.position = at;
            var mate = crew.AddComponent<PlayerControllerB>();
            crew.AddComponent<BoxCollider>();
            try
            {
                Game.With("Fixes", "FixSluggerPointBlank", false, () => gun.ItemActivate(true, true));
                Assert.Equal(3, enemy.enemyHP);
                gun.ItemActivate(true, true);
                Assert.Equal(1, enemy.enemyHP);
                // The crewmate sharing that space must keep full health after the enemy is hit.
                Assert.Equal(100, mate.health);
            }
            finally { Object.Destroy(gun.transform.root.gameObject); Object.Destroy(enemy.gameObject); Object.Destroy(crew); }
        }

        [Fact]
        public void FixEazyBakeReach_BakesAnEnemyWhoseHitBoxIsOnItsParentButNotThroughAWall()
        {
            var at = new Vector3(2000, 0, 0);
            var oven = new GameObject("EazyBake").AddComponent<EazyBake>();
            oven.transform.position = at;
            oven.playerHeldBy = Game.Player;
            var region = new GameObject("BakingRegion");
            region.transform.SetParent(oven.transform, false);
            var volume = region.AddComponent<BoxCollider>();
            volume.isTrigger = true;
            // The 6 × 2 × 6 region reaches 3 m either side of the oven in x. Both enemies, at +1.5
            // and -2 and each 1 m wide, lie inside it.
            volume.size = new Vector3(6, 2, 6);
            region.AddComponent<EzBakeBakingRegion>();
            var inside = Enemy(at + new Vector3(1.5f, 0, 0), true);
            var walledOff = Enemy(at + new Vector3(-2, 0, 0), true);
            // The wall, on the Room layer, spans x -1.1 to -0.9 from the oven. That puts it
            // between the oven and the enemy at -2, but not the one at +1.5.
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") }.AddComponent<BoxCollider>();
            wall.transform.position = at + new Vector3(-1, 0, 0);
            wall.size = new Vector3(0.2f, 3, 3);
            try
            {
                oven.ItemActivate(true, true);
                // Steps at most 30 frames and stops as soon as the inside enemy loses health,
                // collecting the log those frames write.
                var log = Game.LogOf(() => { for (int i = 0; i < 30 && inside.enemyHP == 3; i++) Frames.Step(); });
                Assert.Equal(2, inside.enemyHP);
                Assert.Equal(3, walledOff.enemyHP);
                Assert.Contains(log, l => l.Contains("EZ Bake Oven: hit 1 enemy(ies) its own detection missed. It saw 3 collider(s), 2 of them an enemy's, 0 with an IHittable")
                    && l.Contains("carry no IHittable of their own"));
            }
            finally
            {
                oven.ItemActivate(false, true);
                foreach (var o in new Object[] { oven.gameObject, inside.gameObject, walledOff.gameObject, wall.gameObject }) Object.Destroy(o);
            }
        }

        [Fact]
        public void FixLaserTurretWalls_AWallOnDefaultStopsTheBeam()
        {
            var player = Game.Player;
            var p = player.transform.position;
            // The layer and health are saved so that finally can put the shared player back.
            int layer = player.gameObject.layer, health = player.health;
            // Puts the player on the Player layer, with a 0.8 × 2 × 0.8 box standing from its feet
            // to 2 m up.
            player.gameObject.layer = LayerMask.NameToLayer("Player");
            var body = player.gameObject.AddComponent<BoxCollider>();
            body.center = new Vector3(0, 1, 0);
            body.size = new Vector3(0.8f, 2, 0.8f);
            var turret = new GameObject("LaserTurret").AddComponent<LaserTurret>();
            turret.transform.position = p + new Vector3(0, 1, -6);
            // The wall is left on layer 0, which the layer list names Default. At z -3 it stands
            // between the turret, 6 m back along -z, and the player.
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = p + new Vector3(0, 1, -3);
            wall.size = new Vector3(3, 3, 0.2f);
            try
            {
                var log = Game.LogOf(turret.FireLaser);
                Assert.Equal(health, player.health);
                Assert.Single(log, l => l.Contains("The laser turret was stopped by 'Wall'"));
                // Behind the player the wall is farther than the player, so the beam still lands.
                wall.transform.position = p + new Vector3(0, 1, 3);
                turret.FireLaser();
                // Each shot that lands costs 20 health, so after the next unblocked shot the
                // player has health - 40.
                Assert.Equal(health - 20, player.health);
                Object.Destroy(wall.gameObject);
                turret.FireLaser();
                Assert.Equal(health - 40, player.health);
            }
            finally
            {
                player.health = health;
                player.gameObject.layer = layer;
                Object.Destroy(body); Object.Destroy(turret.gameObject); Object.Destroy(wall.gameObject);
            }
        }
    }
}
