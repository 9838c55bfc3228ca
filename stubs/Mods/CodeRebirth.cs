// Stand-in for CodeRebirth, as DraneNex reaches it by name. Its plugin (GUID "CodeRebirth") registers
// Tornado and Meteor Shower with WeatherRegistry and hands DawnLib its bundles while it awakes: the
// Merchant bundle, loaded only while [Merchant Options] Enabled is true in CodeRebirth.cfg, and the
// dormant scrap. Each class below does what DraneNex changes, with the fault it fixes and the IL shape
// its transpilers look for:
// - the enemies' coin drops (CodeRebirthUtils.HandleEnemyDropRates), and the wooden crate (ItemCrate),
//   whose pool is the terminal's store items that no moon lists as scrap;
// - the laser turret, whose beam passes walls on the Default layer; the Rail Slugger (ElectricSlugger),
//   which aims along its holder's body and misses what its sphere starts inside; the EZ Bake Oven
//   (EazyBake, EzBakeBakingRegion), which bakes only colliders that carry an IHittable themselves;
// - the Oxidizer, whose release clears activatingItem only once its tank is charged, and whose
//   pocketing never clears it; the Ship Upgrade Unlocker, which rolls flat over every
//   unlockable not yet owned;
// - the snail cat, whose sync converts its owner reference with DawnLib's conversion, which throws for
//   a cat held by nobody;
// - the Stoptime Watch slowdown, which speeds the local player up by 1/(timeScale*0.8) and slows them
//   back by 1/6, and undoes a trigger's faster hold only while time is still slowed.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Dawn.Utils;
using Dusk;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Video;
using WeatherRegistry;

namespace CodeRebirth.src
{
    [BepInPlugin("CodeRebirth", "CodeRebirth", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            WeatherManager.RegisterWeather(new Weather("Tornado", new Color(0.4f, 0.4f, 0.4f)));
            WeatherManager.RegisterWeather(new Weather("Meteor Shower", new Color(1, 0, 1)));
            var content = new ContentHandler(Config);
            if (Config.Bind("Merchant Options", "Enabled", true, "Whether the merchant and his stock are loaded.").Value)
                content.LoadAllContent(Content.CodeRebirthBundle.Merchant());
            content.LoadAllContent(Content.CodeRebirthBundle.Scrap());
        }
    }
}

namespace CodeRebirth.src.Content
{
    /// <summary>An asset bundle as CodeRebirth hands it to DawnLib: its config name and its definitions.</summary>
    public class CodeRebirthBundle : IAssetBundleLoader
    {
        private readonly List<DuskContentDefinition> _content = new List<DuskContentDefinition>();
        public AssetBundleData AssetBundleData { get; } = new AssetBundleData();
        public IEnumerable<DuskContentDefinition> Content => _content;
        public CodeRebirthBundle(string configName) { AssetBundleData.configName = configName; }

        public static CodeRebirthBundle Merchant() => new CodeRebirthBundle("Merchant")
            .Items("", "Rail Slugger", "Oxidizer", "Stoptime Watch", "Guardsman Phone", "Ship Upgrade Unlocker", "Scrap-a-pult", "X-ray Glasses")
            .Items("lethal_company:all=+8", "Mole Digger", "Nitroglycerin Crate", "Remote Detonator")
            .Items("lethal_company:all=+20", "Coin", "Crisp Dollar Bill", "Wallet")
            .Add(Item("Denomination Analyzer", "", 120))
            .Add(Unlockable("Common Vending Machine"), Unlockable("Uncommon Vending Machine"), Unlockable("Rare Vending Machine"), Unlockable("Legendary Vending Machine"))
            .Add(Named<DuskEntityDefinition>("Merchant"), Named<DuskEnemyDefinition>("Debt Collector"), Named<DuskEntityDefinition>("Military Plane"), Named<DuskEnemyDefinition>("Guardsman"));

        /// <summary>Scrap CodeRebirth ships with no moon weights, so it never spawns.</summary>
        public static CodeRebirthBundle Scrap() => new CodeRebirthBundle("Scrap")
            .Items("", "Ruby Crystal", "Sapphire Crystal", "Emerald Crystal", "Birthday Card", "Disposable Camera", "Music Box", "Rolling Duck",
                "Scribbled Paper", "Teddy Bear", "Walking Cane", "Wilted Rose", "Spud Tater", "Plastic Cake", "Ducky Tube");

        private CodeRebirthBundle Items(string weights, params string[] names) => Add(names.Select(n => Item(n, weights, 0)).ToArray());
        private CodeRebirthBundle Add(params DuskContentDefinition[] definitions) { _content.AddRange(definitions); return this; }

        private static T Named<T>(string name) where T : DuskContentDefinition, new()
        {
            var definition = ScriptableObject.CreateInstance<T>();
            definition.EntityNameReference = name;
            return definition;
        }

        private static DuskItemDefinition Item(string name, string weights, int cost)
        {
            var definition = Named<DuskItemDefinition>(name);
            definition.Item = ScriptableObject.CreateInstance<global::Item>();
            definition.Item.itemName = name;
            definition.MoonSpawnWeights = weights;
            definition.IsShopItem = cost > 0;
            definition.Cost = cost;
            return definition;
        }

        private static DuskUnlockableDefinition Unlockable(string name)
        {
            var definition = Named<DuskUnlockableDefinition>(name);
            definition.IsShipUpgrade = true;
            return definition;
        }
    }
}

namespace CodeRebirth.src.Util
{
    public class CodeRebirthUtils
    {
        /// <summary>Enemy name to the percent chance it drops a Crisp Dollar Bill when it dies.</summary>
        public static readonly Dictionary<string, int> EnemyCoinDropRates = new Dictionary<string, int>();

        /// <summary>Gives every enemy DawnLib registered its coin drop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleEnemyDropRates()
        {
            foreach (var name in DuskEntityDefinition.Registered) EnemyCoinDropRates[name] = 10;
        }
    }
}

namespace CodeRebirth.src.Content.Maps
{
    public class ItemCrate : MonoBehaviour
    {
        /// <summary>One pool for every crate, filled by the first crate that starts.</summary>
        public static List<Item> ShopItemList = new List<Item>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var terminal = FindObjectOfType<Terminal>();
            if (ShopItemList.Count > 0 || terminal == null) return;
            var scrap = StartOfRound.Instance.levels.SelectMany(l => l.spawnableScrap).Select(s => s.spawnableItem);
            ShopItemList.AddRange(terminal.buyableItemsList.Except(scrap));
        }
    }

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

    public class Oxidizer : GrabbableObject
    {
        public bool tankCharged;

        /// <summary>Pressing locks the holder's interactions while it sprays; releasing unlocks them only once the tank is charged.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (buttonDown) playerHeldBy.activatingItem = true;
            else if (tankCharged) playerHeldBy.activatingItem = false;
        }

        /// <summary>The Oxidizer's own, so a patch on it reaches no other item; it leaves the lock as it is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PocketItem() => base.PocketItem();
    }

    public class ShipUnlocker : GrabbableObject
    {
        public bool usedOnce;
        public AudioSource audioPlayer;
        public VideoPlayer videoPlayer;

        /// <summary>Unlocks one unlockable the crew does not own yet, any of them alike, then plays the jingle and despawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            if (usedOnce) return;
            usedOnce = true;
            var list = StartOfRound.Instance.unlockablesList.unlockables;
            var open = Enumerable.Range(0, list.Count).Where(i => !list[i].hasBeenUnlockedByPlayer && !list[i].alreadyUnlocked).ToList();
            if (open.Count > 0) StartOfRound.Instance.BuyShipUnlockableServerRpc(open[Random.Range(0, open.Count)], FindObjectOfType<Terminal>().groupCredits);
            PlaySoundClientRpc();
            StartCoroutine(WaitForEndOfFrame());
        }

        /// <summary>The jingle and the tablet's video, on every client.</summary>
        public void PlaySoundClientRpc()
        {
            audioPlayer.Play();
            videoPlayer.gameObject.SetActive(true);
            videoPlayer.Play();
        }

        public IEnumerator WaitForEndOfFrame()
        {
            yield return new UnityEngine.WaitForEndOfFrame();
            NetworkObject.Despawn();
        }
    }
}

namespace CodeRebirth.src.Content.Enemies
{
    public class SnailCatAI : EnemyAI
    {
        public string catName = "";

        /// <summary>Gives a new cat its name and size, then hands it to the player holding it, if any.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncNewSnailCatClientRpc(Vector3 color, string name, float scale, PlayerControllerReference playerHolding)
        {
            catName = name;
            transform.localScale = Vector3.one * scale;
            PlayerControllerB player = playerHolding;
            if (player == null) return;
            transform.SetParent(player.transform, false);
            player.isHoldingObject = true;
        }
    }
}

namespace CodeRebirth.src.MiscScripts
{
    public static class SlowDownEffect
    {
        /// <summary>Slows the world for duration real seconds and speeds the local player up to move through it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoSlowdownEffect(float duration, float timeScale)
        {
            var player = GameNetworkManager.Instance.localPlayerController;
            Time.timeScale = timeScale;
            player.movementSpeed /= timeScale * 0.8f;
            player.StartCoroutine(EndSlowdown(player, duration));
        }

        private static IEnumerator EndSlowdown(PlayerControllerB player, float duration)
        {
            for (float t = 0f; t < duration; t += Time.unscaledDeltaTime) yield return null;
            Time.timeScale = 1f;
            player.movementSpeed /= 6f;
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
