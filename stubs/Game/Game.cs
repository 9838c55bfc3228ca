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
    public int itemId;
    public bool isScrap;
    public int creditsWorth;
    public int minValue, maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public string grabAnim = "";
    public float verticalOffset;
    public bool canBeGrabbedBeforeGameStart;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity() { }
    public SpawnableItemWithRarity(Item item, int rarity) { spawnableItem = item; this.rarity = rarity; }
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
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
    public bool isHeld, isPocketed, isBeingUsed, hasHitGround;
    public int scrapValue;
    public Vector3 startFallingPosition, targetFloorPosition;

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void LateUpdate()
    {
        if (parentObject != null) transform.position = parentObject.position;
    }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void EquipItem() { isPocketed = false; }
    public virtual void PocketItem() { isPocketed = true; }
    public virtual void DiscardItem() { isHeld = false; playerHeldBy = null; parentObject = null; }

    /// <summary>Aims the item at the floor below it; it then rests at targetFloorPosition.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallToGround(bool randomizePosition = false)
    {
        startFallingPosition = transform.position;
        targetFloorPosition = GetItemFloorPosition(default);
        hasHitGround = false;
        transform.position = targetFloorPosition;
        hasHitGround = true;
    }

    /// <summary>The floor under the start position (the item's own, when none is given) plus the item's verticalOffset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        float offset = itemProperties != null ? itemProperties.verticalOffset : 0f;
        if (Physics.Raycast(startPosition, Vector3.down, out var hit, 80f, StartOfRound.CollidersRoomDefault, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * offset;
        return startPosition;
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;
    public bool isLungPowered = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem()
    {
        base.EquipItem();
        // Pulling the apparatus from its dock cuts the facility's power.
        if (isLungDocked) { isLungDocked = false; isLungPowered = false; }
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) => boolValue = !boolValue;
}

public class DoorLock : NetworkBehaviour { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "", disabledHoverTip = "";
    public bool interactable = true;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public float currentCooldownValue;
    public bool oneHandedItemAllowed = true, twoHandedItemAllowed;
    public bool allowUseWhileInAnimation;
    /// <summary>Stand-in only: how often the trigger went off.</summary>
    public int timesInteracted;

    public void Interact(Transform playerTransform)
    {
        if (!interactable || currentCooldownValue > 0f) return;
        timesInteracted++;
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
        var mask = StartOfRound.CollidersRoomDefault;
        if (!Physics.SphereCast(transform.position, 0.5f, transform.forward, out rayHit, 10f, mask, QueryTriggerInteraction.Ignore)) return false;
        return Physics.Raycast(transform.position, rayHit.point - transform.position, out rayHit, 10.1f, mask, QueryTriggerInteraction.Ignore);
    }
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public SandSpiderAI mainScript;
    public bool hinderingLocalPlayer;
    public PlayerControllerB currentTrappedPlayer;

    /// <summary>Walking into the web slows the local player.</summary>
    public void PlayerEnterWeb(PlayerControllerB playerScript)
    {
        if (hinderingLocalPlayer || playerScript != GameNetworkManager.Instance?.localPlayerController) return;
        hinderingLocalPlayer = true;
        currentTrappedPlayer = playerScript;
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
        currentTrappedPlayer = null;
    }

    /// <summary>The teleport listener: any player's teleport counts as leaving the web.</summary>
    public void OnPlayerTeleported(PlayerControllerB playerScript) => PlayerLeaveWeb(playerScript);

    private void OnEnable() => StartOfRound.PlayerTeleported += OnPlayerTeleported;
    private void OnDisable() => StartOfRound.PlayerTeleported -= OnPlayerTeleported;
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

public class Turret : NetworkBehaviour
{
    public TurretMode turretMode;
    public bool turretActive = true;
    private float turretInterval;
    private bool wasTargetingPlayerLastFrame;
    private float rotationRange = 45f;

    private void Update()
    {
        if (!turretActive) return;
        turretInterval += Time.deltaTime;
    }
    private void SwitchTurretMode(int mode) => turretMode = (TurretMode)mode;
    private TurretMode turretModeLastFrame;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public string objectCode = "";
    public GameObject mapRadarObject;
    public float distanceToRadar;

    /// <summary>Keeps the map icon on the object; throws once the icon is destroyed, as Unity does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (mapRadarObject is null) return;
        distanceToRadar = Vector3.Distance(mapRadarObject.transform.position, transform.position);
    }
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
    public PlayerControllerB targetedPlayer;
    public Coroutine updateMapCameraCoroutine;

    public string AddTransformAsTargetToRadar(Transform newTransform, string enemyName, bool isNonPlayer = false)
    {
        radarTargets.Add(new TransformAndName(newTransform, enemyName, isNonPlayer));
        // A non-player target re-sorts the whole list, players included, by network object id.
        if (isNonPlayer) radarTargets = radarTargets.OrderBy(t => t.transform != null && t.transform.GetComponent<NetworkObject>() is NetworkObject n ? n.NetworkObjectId : 0).ToList();
        return enemyName;
    }

    public void SwitchRadarTargetForward(bool callRPC)
    {
        if (radarTargets.Count == 0) return;
        updateMapCameraCoroutine = StartCoroutine(updateMapTarget((targetTransformIndex + 1) % radarTargets.Count, !callRPC));
    }

    public IEnumerator updateMapTarget(int setRadarTargetIndex, bool calledFromRPC = true)
    {
        yield return null;
        if (setRadarTargetIndex < 0 || setRadarTargetIndex >= radarTargets.Count) yield break;
        targetTransformIndex = setRadarTargetIndex;
        targetedPlayer = radarTargets[setRadarTargetIndex].transform != null
            ? radarTargets[setRadarTargetIndex].transform.GetComponent<PlayerControllerB>() : null;
    }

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
    public bool IsPlaceable;
    public bool inStorage;
}

public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }

public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
    public float MapTileSize = 1f;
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
    public float normalizedTimeOfDay;
    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    /// <summary>Colliders, Room and Default, as the game's own mask of that name.</summary>
    public static int CollidersRoomDefault => LayerMask.GetMask("Colliders", "Room", "Default");
    /// <summary>Stand-in only: raised for every teleported player, as the game's teleport event.</summary>
    public static event Action<PlayerControllerB> PlayerTeleported;

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public ManualCameraRenderer mapScreen;
    public bool shipHasLanded, inShipPhase = true, suckingPlayersOutOfShip;
    public int collidersAndRoomMaskAndDefault = CollidersRoomDefault;

    private void Awake()
    {
        Instance = this;
        if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        if (unlockablesList == null) unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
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

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        var entry = unlockablesList.unlockables[unlockableID];
        entry.hasBeenUnlockedByPlayer = true;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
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

    private void Awake() => Instance = this;

    /// <summary>Rolls minScrap..maxScrap pieces (six more in a flooded interior) from the moon's spawnableScrap by rarity and spawns them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap.Where(s => s?.spawnableItem != null && s.rarity > 0).ToList();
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
        if (currentDungeonType >= 0 && currentDungeonType < dungeonFlowTypes.Length)
            dungeonGenerator.Generator.DungeonFlow = dungeonFlowTypes[currentDungeonType].dungeonFlow;
        dungeonGenerator.Generate();
    }

    /// <summary>Stand-in only: each item and weight the last roll drew from.</summary>
    public List<KeyValuePair<Item, int>> rolledFrom = new List<KeyValuePair<Item, int>>();
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public int buyItemIndex = -1;
    public int itemCost;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalKeyword defaultVerb;
    public TerminalNode specialKeywordResult;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun() { }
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

    private void Awake() { if (terminalNodes == null) terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>(); }
    private void Start() { }

    public void BeginUsingTerminal() { }

    /// <summary>The node a typed sentence leads to: "buy x" goes through the buy verb's nouns.</summary>
    public TerminalNode ParsePlayerSentence(string sentence)
    {
        var words = sentence.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        var verb = terminalNodes.allKeywords.FirstOrDefault(k => k.isVerb && k.word == words[0]);
        var nounWord = verb != null ? words.Skip(1).FirstOrDefault() : words[0];
        var noun = terminalNodes.allKeywords.FirstOrDefault(k => !k.isVerb && k.word == nounWord);
        if (noun == null) return verb?.specialKeywordResult;
        verb = verb ?? noun.defaultVerb;
        return verb?.compatibleNouns.FirstOrDefault(c => c.noun == noun)?.result ?? noun.specialKeywordResult;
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
        public int currentItemSlot;
        public bool isHoldingObject, twoHanded, twoHandedAnimation;
        public bool activatingItem, waitingToDropItem, throwingObject, isGrabbingObjectAnimation;
        public bool inSpecialMenu, isTypingChat, inTerminalMenu, IsInspectingItem;
        public bool jetpackControls, disablingJetpackControls;
        public bool inSpecialInteractAnimation, isClimbingLadder;
        public EnemyAI inAnimationWithEnemy;
        public InteractTrigger hoveringOverTrigger;
        public bool isHoldingInteract;
        /// <summary>Stand-in only: the look input of this frame, yaw and pitch in degrees.</summary>
        public Vector2 lookInput;

        public void ConnectClientToPlayerObject()
        {
            if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = this;
            if (StartOfRound.Instance != null) StartOfRound.Instance.localPlayerController = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!IsOwner || !isPlayerControlled) return;
            if (isHoldingInteract) ClickHoldInteraction();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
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
            if (hud == null || trigger == null || !trigger.holdInteraction || !trigger.interactable) return;
            hud.holdFillAmount += Time.deltaTime * trigger.timeToHoldSpeedMultiplier;
            if (hud.holdFillAmount < trigger.timeToHold) return;
            hud.holdFillAmount = 0f;
            trigger.Interact(transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerLookInput()
        {
            if (gameplayCamera == null) return;
            transform.Rotate(new Vector3(0, lookInput.x, 0));
            gameplayCamera.transform.localEulerAngles = new Vector3(gameplayCamera.transform.localEulerAngles.x - lookInput.y, 0, 0);
        }

        /// <summary>Names the ship monitor's player targets by player index, as the game does, whatever each points at.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNewPlayerValuesClientRpc(ulong[] playerSteamIds)
        {
            var round = StartOfRound.Instance;
            if (round?.mapScreen == null) return;
            for (int i = 0; i < playerSteamIds.Length && i < round.allPlayerScripts.Length && i < round.mapScreen.radarTargets.Count; i++)
                if (!round.mapScreen.radarTargets[i].isNonPlayer) round.mapScreen.radarTargets[i].name = round.allPlayerScripts[i].playerUsername;
        }

        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            if (playerBodyAnimator == null) return;
            playerBodyAnimator.SetBool("Grab", setTrue);
            if (currentItem?.itemProperties != null && !string.IsNullOrEmpty(currentItem.itemProperties.grabAnim))
                playerBodyAnimator.SetBool(currentItem.itemProperties.grabAnim, setTrue);
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, int causeOfDeath = 0, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(force);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, int causeOfDeath = 0, int deathAnimation = 0)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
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
        public float MainPathWeight = 1f, BranchPathWeight = 1f;
        public GameObjectChance() { }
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
            var flow = Generator.DungeonFlow;
            if (flow == null) return;
            foreach (var set in flow.Nodes.SelectMany(n => n.TileSets))
            {
                var prefab = set?.TileWeights.Weights.FirstOrDefault()?.Value;
                var tile = prefab != null ? prefab.GetComponent<Tile>() : null;
                if (tile == null) continue;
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
