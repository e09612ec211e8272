/*
 * Stand-in for the game that loads the plug-in: only the classes and members that src/ calls or
 * patches, each doing its plain work (a landing runs the level, a day passes in orbit, the terminal
 * sells and parses, players take damage, items drain and land, weapons hit, enemies take hits).
 * Methods that src/ patches keep src/'s parameter names and are never inlined, so the patches run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public PlayerControllerB[] allPlayerScripts;
    public AllItemsList allItemsList;
    public Transform[] playerSpawnPositions;
    public Transform elevatorTransform;
    public ManualCameraRenderer mapScreen;
    public float companyBuyingRate = 0.3f;
    public int collidersAndRoomMaskAndDefault = 2305;

    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }

    /// <summary>The ship lands: the round manager runs the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        Console.WriteLine("[game] the ship lands on " + currentLevel.sceneName);
        var rm = RoundManager.Instance;
        rm.currentLevel = currentLevel;
        rm.RefreshEnemiesList();
        rm.SpawnScrapInLevel();
        rm.FinishGeneratingNewLevelClientRpc();
    }

    /// <summary>Back in orbit: a day passes, new weather, the day's buying rate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
        var tod = TimeOfDay.Instance;
        tod.daysUntilDeadline = Mathf.Max(0, tod.daysUntilDeadline - 1);
        SetPlanetsWeather();
        tod.SetBuyingRateForDay();
        Console.WriteLine("[game] back in orbit, days left " + tod.daysUntilDeadline);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer = 0)
    {
        foreach (var l in levels.Where(l => l.sceneName != "CompanyBuilding"))
            l.currentWeather = UnityEngine.Random.value < 0.5f ? LevelWeatherType.None : (LevelWeatherType)UnityEngine.Random.Range(0, 6);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats, bool abridgedVersion = false)
    {
        Console.WriteLine("[game] the crew is fired");
        ResetShip();
    }

    /// <summary>Credits and quota back to their start.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        var t = FindObjectOfType<Terminal>();
        if (t != null) t.groupCredits = Terminal.StartCredits;
        var tod = TimeOfDay.Instance;
        tod.profitQuota = TimeOfDay.StartQuota; tod.quotaFulfilled = 0; tod.timesFulfilledQuota = 0;
        tod.daysUntilDeadline = TimeOfDay.DeadlineDays;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (Instance == this) Instance = null; }
}

public class TimeOfDay : NetworkBehaviour
{
    public const int StartQuota = 130, DeadlineDays = 3;
    public static TimeOfDay Instance;
    public int profitQuota = StartQuota, quotaFulfilled, timesFulfilledQuota, daysUntilDeadline = DeadlineDays;
    public float globalTimeSpeedMultiplier = 1f, currentDayTime;

    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => currentDayTime += Time.deltaTime * globalTimeSpeedMultiplier;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBuyingRateForDay() => StartOfRound.Instance.companyBuyingRate = 1f - 0.2f * daysUntilDeadline;

    /// <summary>The quota is met: one more fulfilled, a higher quota, the deadline reset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        quotaFulfilled = Mathf.Max(0, quotaFulfilled - profitQuota);
        profitQuota = Mathf.RoundToInt(profitQuota * 1.5f);
        daysUntilDeadline = DeadlineDays;
    }

    public void SyncNewProfitQuotaClientRpc(int newProfitQuota, int overtimeBonus, int fulfilledQuota)
    {
        profitQuota = newProfitQuota; timesFulfilledQuota = fulfilledQuota;
        quotaFulfilled = 0; daysUntilDeadline = DeadlineDays;
    }
}

public class Terminal : NetworkBehaviour
{
    public const int StartCredits = 60;
    public Item[] buyableItemsList;
    public int groupCredits = StartCredits, numberOfItemsInDropship, textAdded;
    public List<int> orderedItemsFromTerminal = new List<int>();
    public TMP_InputField screenText = new TMP_InputField();
    public AudioClip enterTerminalSFX, leaveTerminalSFX;
    public AudioClip[] keyboardClips;
    /// <summary>The English words the terminal knows, each leading to its node.</summary>
    public Dictionary<string, TerminalNode> keywords = new Dictionary<string, TerminalNode>();

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() => screenText.text = "";

    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip;
    }

    /// <summary>A purchase: pays and orders the item when credits cover it, then shows the node.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        int price = node.buyItemIndex >= 0 ? buyableItemsList[node.buyItemIndex].creditsWorth : 0;
        if (node.buyItemIndex >= 0 && groupCredits >= price)
        {
            groupCredits -= price;
            orderedItemsFromTerminal.Add(node.buyItemIndex);
            numberOfItemsInDropship = orderedItemsFromTerminal.Count;
        }
        LoadNewNode(node);
    }

    public void LoadNewNode(TerminalNode node)
    {
        screenText.text = (node.clearPreviousText ? "" : screenText.text + "\n") + node.displayText;
        textAdded = 0;
    }

    /// <summary>The node of the first typed word that is a keyword, else null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        string typed = text.Substring(text.Length - Mathf.Max(0, Mathf.Min(textAdded, text.Length)));
        foreach (var w in typed.Split(' '))
            if (keywords.TryGetValue(w.Trim().ToLowerInvariant(), out var node)) return node;
        return null;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int buyItemIndex = -1, buyVehicleIndex = -1;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public AudioSource UIAudio;
    public AudioClip globalNotificationSFX, displayCollectedScrapSFXSmall, scanSFX, levelIncreaseSFX;
    public string lastTip;
    public int shownHealth = 100;

    void Awake() => Instance = this;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        lastTip = bodyText;
        Console.WriteLine("[tip] " + headerText + ": " + bodyText);
    }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) => shownHealth = health;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName;
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity }

public class Battery { public float charge = 1f; }

public class GrabbableObject : NetworkBehaviour
{
    public Battery insertedBattery;
    public float fallTime = 1f, batteryUsage = 100f;
    public bool isInShipRoom, isInElevator, isBeingUsed;

    /// <summary>An item in use drains its battery over batteryUsage seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (isBeingUsed && insertedBattery != null)
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / batteryUsage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHitGround() => fallTime = 1f;

    /// <summary>A melee swing: hits each enemy within reach once.</summary>
    protected void HitNear(int force)
    {
        var hit = new HashSet<EnemyAI>();
        foreach (var c in Physics.OverlapSphere(transform.position, 1.5f, 1 << 19, QueryTriggerInteraction.Collide))
        {
            var e = c.GetComponent<EnemyAICollisionDetect>()?.mainScript;
            if (e != null && !e.isEnemyDead && hit.Add(e))
                e.HitEnemyOnLocalClient(force, (e.transform.position - transform.position).normalized, null, true, -1);
        }
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    [MethodImpl(MethodImplOptions.NoInlining)] public void HitShovel() => HitNear(shovelHitForce);
}

public class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;
    [MethodImpl(MethodImplOptions.NoInlining)] public void HitKnife() => HitNear(knifeHitForce);
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canDie = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public NavMeshAgent agent;

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() => RoundManager.Instance?.SpawnedEnemies.Add(this);
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy() => RoundManager.Instance?.SpawnedEnemies.Remove(this);

    /// <summary>The base takes no HP: each kind of enemy handles its own hits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        Console.WriteLine("[game] " + enemyType.enemyName + " hit, force " + force);

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!enemyType.canDie) return;
        isEnemyDead = true;
        Console.WriteLine("[game] " + enemyType.enemyName + " killed");
    }

    /// <summary>A living player within range (nothing blocks sight here), or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1) =>
        InSight(range).FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f) =>
        InSight(range).FirstOrDefault();

    /// <summary>Living players within range, closest first.</summary>
    IEnumerable<PlayerControllerB> InSight(int range) =>
        StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead
            && Vector3.Distance(p.transform.position, transform.position) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position));
}

public class PufferAI : EnemyAI { }

public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>(),
        OutsideEnemies = new List<SpawnableEnemyWithRarity>(), DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount = 4, maxOutsideEnemyPowerCount = 3;
}

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public SelectableLevel currentLevel;
    public float currentMaxInsidePower, currentMaxOutsidePower, scrapValueMultiplier = 0.4f, scrapAmountMultiplier = 1f;
    public bool powerOffPermanently, lightsOn = true;
    /// <summary>The last level's scrap: how many pieces and their total value.</summary>
    public int scrapCount, scrapValue;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEnemiesList()
    {
        currentMaxInsidePower = currentLevel.maxEnemyPowerCount;
        currentMaxOutsidePower = currentLevel.maxOutsideEnemyPowerCount;
    }

    /// <summary>Twelve pieces worth 100 each, scaled by the multipliers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        scrapCount = Mathf.RoundToInt(12 * scrapAmountMultiplier);
        scrapValue = Mathf.RoundToInt(scrapCount * 100 * scrapValueMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
        powerOffPermanently = false;
        TurnOnAllLights(true);
    }

    public void TurnOnAllLights(bool on) => lightsOn = on;
}

public class BreakerBox : MonoBehaviour { public bool isPowerOn = true; }

public class ManualCameraRenderer : MonoBehaviour { public Camera cam; }

namespace TMPro
{
    public class TMP_InputField { public string text = ""; }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public string playerUsername;
        public bool isPlayerControlled, isPlayerDead, isSprinting, inTerminalMenu;
        public int health = 100;
        public float movementSpeed = 4.6f, jumpForce = 13f, climbSpeed = 4f, sprintMeter = 1f, sprintTime = 11f;
        /// <summary>The frame's look input, and how far the camera has turned.</summary>
        public float lookInput, lookAngle;
        public Camera gameplayCamera;
        public GrabbableObject currentlyHeldObjectServer;

        /// <summary>Looks around, and the sprint meter drains while sprinting and refills otherwise.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            PlayerLookInput();
            if (isPlayerControlled && !isPlayerDead)
                sprintMeter = Mathf.Clamp01(sprintMeter + (isSprinting ? -1f : 1f) * Time.deltaTime / sprintTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void PlayerLookInput() => lookAngle += lookInput;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            HUDManager.Instance?.UpdateHealthUI(health, true);
            if (health == 0) { isPlayerDead = true; Console.WriteLine("[game] " + playerUsername + " died"); }
        }

        /// <summary>The held item drops at the player's feet and hits the ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            currentlyHeldObjectServer = null;
            item.transform.position = transform.position;
            item.OnHitGround();
        }
    }
}
