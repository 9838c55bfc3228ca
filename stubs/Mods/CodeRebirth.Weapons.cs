// Stand-in for CodeRebirth's Rail Slugger (ElectricSlugger), EZ Bake Oven (EazyBake with its
// EzBakeBakingRegion) and laser turret (LaserTurret), as DraneNex patches them: each keeps the fault
// DraneNex fixes and the IL shape its transpilers look for.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace CodeRebirth.src.Content.Items
{
    public class ElectricSlugger : GrabbableObject
    {
        private readonly RaycastHit[] hits = new RaycastHit[16];
        public float range = 30f;
        public int damage = 2;

        /// <summary>Fires from the holder's eyes along their body's forward (level, whatever the camera looks at) and
        /// hits what its metre-wide sphere cast reports; the cast reports nothing the sphere starts inside.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (!buttonDown || playerHeldBy == null) return;
            Vector3 origin = playerHeldBy.gameplayCamera.transform.position;
            Vector3 direction = playerHeldBy.gameObject.transform.forward;
            int count = Physics.SphereCastNonAlloc(origin, 0.5f, direction, hits, range,
                LayerMask.GetMask("Player", "Enemies", "Colliders", "Room"), QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
                if (hits[i].collider.TryGetComponent<IHittable>(out var hittable) && !ReferenceEquals(hittable, playerHeldBy))
                    hittable.Hit(damage, direction, playerHeldBy, true, -1);
        }
    }

    public class EazyBake : GrabbableObject
    {
        private float timeSinceLastDamage;
        public List<Collider> collidersInside = new List<Collider>();
        private readonly List<EnemyAI> hitEnemies = new List<EnemyAI>();
        private PlayerControllerB playerWhoToggledOn;

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            isBeingUsed = used;
            playerWhoToggledOn = used ? playerHeldBy : null;
        }

        /// <summary>Every quarter second while on, bakes the enemies in its region: only colliders that carry an
        /// IHittable themselves count, and its line of sight counts trigger volumes as walls.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            if (!isBeingUsed || Time.time - timeSinceLastDamage < 0.25f) return;
            timeSinceLastDamage = Time.time;
            hitEnemies.Clear();
            foreach (var col in collidersInside)
            {
                if (col == null || !(col.GetComponent<IHittable>() is EnemyAICollisionDetect detect) || detect.mainScript == null) continue;
                var enemy = detect.mainScript;
                if (hitEnemies.Contains(enemy) || Physics.Linecast(col.transform.position, transform.position,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Collide)) continue;
                hitEnemies.Add(enemy);
                if (enemy.IsOwner) enemy.HitFromExplosion(4f);
                enemy.HitEnemy(1, playerWhoToggledOn, false, -1);
            }
        }
    }

    /// <summary>The oven's trigger volume. Unity reports its contacts through OnTriggerEnter/Exit; the stand-in has
    /// no contact events, so it reads them with an overlap of its box each physics step.</summary>
    public class EzBakeBakingRegion : MonoBehaviour
    {
        private readonly Collider[] contacts = new Collider[64];

        private void FixedUpdate()
        {
            var oven = GetComponentInParent<EazyBake>();
            var box = GetComponent<Collider>();
            if (oven == null || box == null) return;
            var b = box.bounds;
            int n = Physics.OverlapBoxNonAlloc(b.center, b.extents, contacts, Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
            oven.collidersInside.Clear();
            for (int i = 0; i < n; i++) if (contacts[i] != box) oven.collidersInside.Add(contacts[i]);
        }
    }
}

namespace CodeRebirth.src.Content.Maps
{
    public class LaserTurret : Unity.Netcode.NetworkBehaviour
    {
        public float laserRange = 30f, laserThickness = 0.2f;
        public int laserDamage = 20;
        public Vector3 laserEnd;
        /// <summary>Colliders, Room, Player and InteractableObject: Default is not in it.</summary>
        private readonly int laserMask = LayerMask.GetMask("Colliders", "Room", "Player", "InteractableObject");

        /// <summary>Draws the beam as far as it reaches, then burns the local player if the beam is on them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireLaser()
        {
            Vector3 origin = transform.position, direction = transform.forward;
            RaycastHit hit;
            laserEnd = Physics.SphereCast(origin, laserThickness, direction, out hit, laserRange, laserMask, QueryTriggerInteraction.Ignore)
                ? hit.point : origin + direction * laserRange;
            if (Physics.SphereCast(origin, laserThickness, direction, out hit, laserRange, laserMask, QueryTriggerInteraction.Ignore)
                && hit.collider.TryGetComponent<PlayerControllerB>(out var player) && player == GameNetworkManager.Instance.localPlayerController)
                player.DamagePlayer(laserDamage, true, true, 0, 0, false, direction);
        }
    }
}
