// Stand-in for Lethal Company's own classes (Assembly-CSharp) that DraneNex names. Each method the
// plug-in patches does a plain version of what the game does with the values the patch reads or
// writes; nothing renders, plays or goes over a real network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class Item : ScriptableObject
{
    public string itemName = "";
    public int creditsWorth;
    public int minValue, maxValue;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public float verticalOffset;
    public bool canBeGrabbedBeforeGameStart;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity(Item item, int rarity) { spawnableItem = item; this.rarity = rarity; }
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public int levelID;
    public string riskLevel = "";
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap = 8, maxScrap = 12;
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isBeingUsed;
    public int scrapValue;
    public Vector3 targetFloorPosition;

    public virtual void Update() { }
    /// <summary>A held item follows the holder it is parented to.</summary>
    public virtual void LateUpdate()
    {
        if (parentObject != null) transform.position = parentObject.position;
    }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void EquipItem() { }
    public virtual void PocketItem() { }

    /// <summary>Drops the item to the floor below it: it rests at targetFloorPosition at once, where the game lets it fall over frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallToGround(bool randomizePosition = false)
    {
        targetFloorPosition = GetItemFloorPosition();
        transform.position = targetFloorPosition;
    }

    /// <summary>The floor under the start position (the item's own, when none is given) plus the item's verticalOffset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        if (Physics.Raycast(startPosition, Vector3.down, out var hit, 80f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * itemProperties.verticalOffset;
        return startPosition;
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;

    /// <summary>Taking the apparatus leaves its dock empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem() => isLungDocked = false;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) => boolValue = !boolValue;
}

public class DoorLock : NetworkBehaviour { }

public class InteractTrigger : NetworkBehaviour
{
    public bool interactable = true;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public float currentCooldownValue, cooldownTime = 1f;
    public bool oneHandedItemAllowed = true, twoHandedItemAllowed;
    public bool allowUseWhileInAnimation;

    /// <summary>The trigger goes off and starts its cooldown; what it sets off in the game (its events) has no stand-in.</summary>
    public void Interact(Transform playerTransform)
    {
        if (interactable && currentCooldownValue <= 0f) currentCooldownValue = cooldownTime;
    }
}

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3;
    public bool isEnemyDead;

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemy();
    }
    public void HitFromExplosion(float distance) => HitEnemy(distance < 3f ? 2 : 1);
    public virtual void KillEnemy(bool destroy = false) => isEnemyDead = true;
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript == null || mainScript.isEnemyDead) return false;
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class SandSpiderAI : EnemyAI
{
    public RaycastHit rayHit;

    /// <summary>Looks for a wall ahead to hang a web on: a sweep up to 10 m, then a ray up to 10.1 m onto it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetWallPositionForSpiderMesh()
    {
        var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        if (!Physics.SphereCast(transform.position, 0.5f, transform.forward, out rayHit, 10f, mask, QueryTriggerInteraction.Ignore)) return false;
        return Physics.Raycast(transform.position, rayHit.point - transform.position, out rayHit, 10.1f, mask, QueryTriggerInteraction.Ignore);
    }
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public bool hinderingLocalPlayer;

    /// <summary>Walking into the web slows the local player.</summary>
    public void PlayerEnterWeb(PlayerControllerB playerScript)
    {
        if (hinderingLocalPlayer || playerScript != GameNetworkManager.Instance?.localPlayerController) return;
        hinderingLocalPlayer = true;
        playerScript.isMovementHindered++;
        playerScript.hinderedMultiplier *= 3.5f;
    }

    /// <summary>Leaving ends the web's hold whoever the call names, but only the local player's own leaving undoes the slowdown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerLeaveWeb(PlayerControllerB playerScript)
    {
        if (!hinderingLocalPlayer) return;
        hinderingLocalPlayer = false;
        if (playerScript != GameNetworkManager.Instance?.localPlayerController) return;
        playerScript.isMovementHindered = Mathf.Max(0, playerScript.isMovementHindered - 1);
        playerScript.hinderedMultiplier /= 3.5f;
    }

    /// <summary>The teleport listener: any player's teleport counts as leaving the web.</summary>
    private void OnPlayerTeleported(PlayerControllerB playerScript) => PlayerLeaveWeb(playerScript);

    private void OnEnable() => StartOfRound.PlayerTeleported += OnPlayerTeleported;
    private void OnDisable() => StartOfRound.PlayerTeleported -= OnPlayerTeleported;
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

/// <summary>What Fair AI's TurretAIPatch reaches by name: the mode, three private fields and SwitchTurretMode.</summary>
public class Turret : NetworkBehaviour
{
    public TurretMode turretMode;
    private TurretMode turretModeLastFrame;
    private bool wasTargetingPlayerLastFrame;
    private float rotationRange = 45f;

    private void SwitchTurretMode(int mode) => turretMode = (TurretMode)mode;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public GameObject mapRadarObject;

    /// <summary>Keeps the map icon on the object; throws once the icon is destroyed, as Unity does.</summary>
    private void Update() => mapRadarObject.transform.position = transform.position;
}

public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;
    public TransformAndName(Transform newTransform, string newName, bool nonPlayer = false)
    {
        transform = newTransform; name = newName; isNonPlayer = nonPlayer;
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;
    public Coroutine updateMapCameraCoroutine;

    public string AddTransformAsTargetToRadar(Transform newTransform, string enemyName, bool isNonPlayer = false)
    {
        radarTargets.Add(new TransformAndName(newTransform, enemyName, isNonPlayer));
        // A non-player target re-sorts the whole list, players included, by network object id.
        if (isNonPlayer) radarTargets = radarTargets.OrderBy(t => t.transform != null && t.transform.GetComponent<NetworkObject>() is NetworkObject n ? n.NetworkObjectId : 0).ToList();
        return enemyName;
    }

    /// <summary>Switches the monitor to the target a frame later.</summary>
    public IEnumerator updateMapTarget(int setRadarTargetIndex, bool calledFromRPC = true)
    {
        yield return null;
        targetTransformIndex = setRadarTargetIndex;
    }

    /// <summary>An index that has run off the list falls back to the first target.</summary>
    private void Update()
    {
        if (targetTransformIndex >= radarTargets.Count) targetTransformIndex = 0;
    }
}

public class UnlockableItem
{
    public string unlockableName = "";
    /// <summary>0 suits, 1 ship furniture and upgrades.</summary>
    public int unlockableType = 1;
    public bool alwaysInStock;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
}

public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }

public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public float holdFillAmount;
    /// <summary>Stand-in only: what the HUD has shown, newest last.</summary>
    public readonly List<string> tips = new List<string>(), notifications = new List<string>(), chatMessages = new List<string>();

    private void Awake() => Instance = this;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        tips.Add(headerText + ": " + bodyText);
    public void DisplayGlobalNotification(string displayText) => notifications.Add(displayText);
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false) =>
        chatMessages.Add(chatMessage);
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }
    public Light sunDirect;
    public Light sunIndirect;
    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    /// <summary>Stand-in only: raised for every teleported player; the webs' teleport listeners hang on it.</summary>
    public static event Action<PlayerControllerB> PlayerTeleported;

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public ManualCameraRenderer mapScreen;
    public bool shipHasLanded, inShipPhase = true, suckingPlayersOutOfShip;
    /// <summary>The layers Colliders, Room and Default.</summary>
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");

    private void Awake()
    {
        Instance = this;
        allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
    }

    private void Start() { }

    internal static void RaiseTeleported(PlayerControllerB player) => PlayerTeleported?.Invoke(player);

    /// <summary>The ship takes off: the round ends and the ship is back in orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipHasLanded = false;
        inShipPhase = true;
    }

    /// <summary>Unlocks the entry and sets the crew's credits.</summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public SelectableLevel currentLevel;
    public int currentDungeonType;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public RuntimeDungeon dungeonGenerator;
    public List<GrabbableObject> spawnedScrap = new List<GrabbableObject>();
    /// <summary>Stand-in only: each item and weight the last roll drew from.</summary>
    public List<KeyValuePair<Item, int>> rolledFrom = new List<KeyValuePair<Item, int>>();

    private void Awake() => Instance = this;

    /// <summary>Rolls minScrap..maxScrap pieces (six more in a flooded interior) from the moon's spawnableScrap by rarity and spawns them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap.Where(s => s.rarity > 0).ToList();
        rolledFrom = pool.Select(s => new KeyValuePair<Item, int>(s.spawnableItem, s.rarity)).ToList();
        int total = pool.Sum(s => s.rarity);
        if (total <= 0) return;
        int count = UnityEngine.Random.Range(currentLevel.minScrap, currentLevel.maxScrap);
        if (currentDungeonType == 4) count += 6;
        for (int i = 0; i < count; i++)
        {
            int roll = UnityEngine.Random.Range(0, total);
            var pick = pool.First(s => (roll -= s.rarity) < 0);
            var go = new GameObject(pick.spawnableItem.itemName);
            var scrap = go.AddComponent<GrabbableObject>();
            scrap.itemProperties = pick.spawnableItem;
            spawnedScrap.Add(scrap);
        }
    }

    /// <summary>Generates the interior with the current dungeon flow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        if (dungeonGenerator == null) dungeonGenerator = new RuntimeDungeon();
        dungeonGenerator.Generator.DungeonFlow = dungeonFlowTypes[currentDungeonType].dungeonFlow;
        dungeonGenerator.Generate();
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public int itemCost;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public int groupCredits = 60;
    public Item[] buyableItemsList = new Item[0];

    /// <summary>The terminal's keywords start with the store's verb, "buy"; what is sold joins its nouns.</summary>
    private void Awake()
    {
        var buy = ScriptableObject.CreateInstance<TerminalKeyword>();
        buy.word = "buy"; buy.isVerb = true;
        terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminalNodes.allKeywords = new[] { buy };
    }
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal() { }

    /// <summary>The node a typed sentence leads to: "buy x" goes through the buy verb's nouns, a noun alone through its default verb.</summary>
    public TerminalNode ParsePlayerSentence(string sentence)
    {
        var words = sentence.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var verb = terminalNodes.allKeywords.FirstOrDefault(k => k.isVerb && k.word == words[0]);
        var nounWord = verb != null ? words.Skip(1).FirstOrDefault() : words[0];
        var noun = terminalNodes.allKeywords.FirstOrDefault(k => !k.isVerb && k.word == nounWord);
        if (noun == null) return null;
        return (verb ?? noun.defaultVerb)?.compatibleNouns.FirstOrDefault(c => c.noun == noun)?.result;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public int health = 100;
        public float movementSpeed = 4.6f;
        public int isMovementHindered;
        public float hinderedMultiplier = 1f;
        public bool isPlayerDead, isPlayerControlled = true;
        public bool isInHangarShipRoom, isInsideFactory;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public Transform localItemHolder, serverItemHolder;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject, twoHanded, twoHandedAnimation;
        public bool activatingItem, waitingToDropItem, throwingObject, isGrabbingObjectAnimation;
        public bool inSpecialMenu, isTypingChat, inTerminalMenu, IsInspectingItem;
        public bool jetpackControls, disablingJetpackControls;
        public bool inSpecialInteractAnimation, isClimbingLadder;
        public EnemyAI inAnimationWithEnemy;
        public InteractTrigger hoveringOverTrigger;
        public bool isHoldingInteract;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            GameNetworkManager.Instance.localPlayerController = this;
            StartOfRound.Instance.localPlayerController = this;
        }

        private void Update()
        {
            if (!IsOwner || !isPlayerControlled) return;
            if (isHoldingInteract) ClickHoldInteraction();
        }

        /// <summary>The interact key: refused while any of these states holds, else the hovered trigger goes off unless it is held to fill.</summary>
        private void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled) return;
            if (inSpecialMenu || isGrabbingObjectAnimation || isTypingChat || inTerminalMenu || throwingObject || IsInspectingItem
                || inAnimationWithEnemy != null || jetpackControls || disablingJetpackControls) return;
            if (hoveringOverTrigger != null && !hoveringOverTrigger.holdInteraction && !inSpecialInteractAnimation)
                hoveringOverTrigger.Interact(transform);
        }

        /// <summary>Fills the hold bar while interact is held on a hold trigger; the trigger goes off when it is full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClickHoldInteraction()
        {
            var hud = HUDManager.Instance;
            var trigger = hoveringOverTrigger;
            if (trigger == null || !trigger.holdInteraction || !trigger.interactable) return;
            hud.holdFillAmount += Time.deltaTime * trigger.timeToHoldSpeedMultiplier;
            if (hud.holdFillAmount < trigger.timeToHold) return;
            hud.holdFillAmount = 0f;
            trigger.Interact(transform);
        }

        /// <summary>The game turns the player and camera by the look input here; the stand-in has no input to turn by.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerLookInput() { }

        /// <summary>Names the ship monitor's player targets by player index, as the game does, whatever each points at.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNewPlayerValuesClientRpc(ulong[] playerSteamIds)
        {
            var round = StartOfRound.Instance;
            for (int i = 0; i < playerSteamIds.Length && i < round.allPlayerScripts.Length && i < round.mapScreen.radarTargets.Count; i++)
                if (!round.mapScreen.radarTargets[i].isNonPlayer) round.mapScreen.radarTargets[i].name = round.allPlayerScripts[i].playerUsername;
        }

        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null) => playerBodyAnimator.SetBool("Grab", setTrue);

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, int causeOfDeath = 0, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health > 0) return;
            health = 0;
            isPlayerDead = true;
            isPlayerControlled = false;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f)
        {
            transform.position = pos;
            StartOfRound.RaiseTeleported(this);
        }

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            DamagePlayer(force * 10);
            return true;
        }
    }
}

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        public bool OverrideAutomaticTileBounds;
        public Bounds TileBoundsOverride;
        public Bounds Bounds;

        /// <summary>The override box when it is switched on, else the box around the tile's colliders, in the tile's space.</summary>
        public void RecalculateBounds()
        {
            if (OverrideAutomaticTileBounds) { Bounds = TileBoundsOverride; return; }
            var colliders = GetComponentsInChildren<Collider>(true);
            if (colliders.Length == 0) { Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = colliders[0].bounds;
            foreach (var c in colliders) b.Encapsulate(c.bounds);
            Bounds = new Bounds(transform.InverseTransformPoint(b.center), b.size);
        }
    }

    public class GameObjectChance
    {
        public GameObject Value;
        public GameObjectChance(GameObject value) { Value = value; }
    }

    public class GameObjectChanceTable { public List<GameObjectChance> Weights = new List<GameObjectChance>(); }

    public class TileSet : ScriptableObject { public GameObjectChanceTable TileWeights = new GameObjectChanceTable(); }

    public class DungeonArchetype : ScriptableObject
    {
        public List<TileSet> TileSets = new List<TileSet>();
        public List<TileSet> BranchStartTileSets = new List<TileSet>();
        public List<TileSet> BranchCapTileSets = new List<TileSet>();
    }

    public class TileInjectionRule { public TileSet TileSet; }

    public class DungeonGenerator
    {
        public DungeonFlow DungeonFlow;
        /// <summary>Stand-in only: the tiles of the last generation.</summary>
        public List<Tile> PlacedTiles = new List<Tile>();
    }

    public class RuntimeDungeon
    {
        public DungeonGenerator Generator = new DungeonGenerator();

        /// <summary>Places one tile from each of the flow's node tilesets, measuring its bounds as DunGen does.</summary>
        public void Generate()
        {
            Generator.PlacedTiles.Clear();
            foreach (var set in Generator.DungeonFlow.Nodes.SelectMany(n => n.TileSets))
            {
                var tile = set.TileWeights.Weights[0].Value.GetComponent<Tile>();
                tile.RecalculateBounds();
                Generator.PlacedTiles.Add(tile);
            }
        }
    }
}

namespace DunGen.Graph
{
    public class GraphNode { public List<TileSet> TileSets = new List<TileSet>(); }
    public class GraphLine { public List<DungeonArchetype> DungeonArchetypes = new List<DungeonArchetype>(); }

    public class DungeonFlow : ScriptableObject
    {
        public List<GraphNode> Nodes = new List<GraphNode>();
        public List<GraphLine> Lines = new List<GraphLine>();
        public List<TileInjectionRule> TileInjectionRules = new List<TileInjectionRule>();
    }
}
