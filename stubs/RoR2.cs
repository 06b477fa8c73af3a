// Stand-in for the game's RoR2 assembly: bodies with their stats, health, teams, catalogs, the run,
// the director and its monster cards, rewards, drops, chat, the damage and death events, and the
// HUD bars (RoR2.UI). A plain stand-in that lets the plugin run; not the game.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public enum TeamIndex : sbyte { None = -1, Player = 1, Monster = 2 }

    public enum DamageColorIndex { Default = 0, Bleed = 2, Item = 3 }

    public struct ProcChainMask { }

    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public class SurvivorDef
    {
        public GameObject bodyPrefab;
    }

    public static class SurvivorCatalog
    {
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs { get { return survivorDefs; } }
    }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        public static int bodyCount { get { return prefabs.Length; } }

        /// <summary>Each prefab's body gets its index in this list.</summary>
        public static void SetBodyPrefabs(GameObject[] bodyPrefabs)
        {
            prefabs = bodyPrefabs;
            for (int i = 0; i < prefabs.Length; i++) prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }

        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex i)
        {
            return (int)i >= 0 && (int)i < prefabs.Length ? prefabs[(int)i].GetComponent<CharacterBody>() : null;
        }

        public static GameObject FindBodyPrefab(string name) { return prefabs.FirstOrDefault(p => p.name == name); }
    }

    public class TeamDef
    {
        public int softCharacterLimit;
    }

    public static class TeamCatalog
    {
        public static readonly Dictionary<TeamIndex, TeamDef> teamDefs = new Dictionary<TeamIndex, TeamDef>();
        public static TeamDef GetTeamDef(TeamIndex i) { TeamDef d; return teamDefs.TryGetValue(i, out d) ? d : null; }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team)
        {
            return CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent && b.teamComponent.teamIndex == team)
                .Select(b => b.teamComponent).ToList().AsReadOnly();
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isChampion, isElite;
        public CharacterMaster master;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, levelMaxShield;
        public float baseMoveSpeed, levelMoveSpeed, baseAttackSpeed, levelAttackSpeed, baseDamage, levelDamage;
        public float baseArmor, baseCrit, baseAcceleration, baseJumpPower, levelJumpPower;

        public float level { get; private set; }
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float crit { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }

        public TeamComponent teamComponent { get { return GetComponent<TeamComponent>(); } }
        public HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }
        public ModelLocator modelLocator { get { return GetComponent<ModelLocator>(); } }
        public Vector3 corePosition { get { return transform.position; } }
        public string GetDisplayName() { return name; }

        void Start()
        {
            instances.Add(this);
            RecalculateStats();
            healthComponent.health = maxHealth;
            healthComponent.shield = maxShield;
            if (onBodyStartGlobal != null) onBodyStartGlobal(this);
        }

        internal protected override void OnDestroyed() { instances.Remove(this); }

        /// <summary>
        /// Stats from the base and per-level fields at the team's level. A raised max health raises
        /// the current health by as much.
        /// </summary>
        public void RecalculateStats()
        {
            // Stats here are linear in level, with no items, buffs or elite effects. The game's
            // RecalculateStats also applies all of those.
            level = TeamManager.instance && teamComponent ? TeamManager.instance.GetTeamLevel(teamComponent.teamIndex) : 1;
            float up = level - 1f, oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * up;
            regen = baseRegen + levelRegen * up;
            maxShield = baseMaxShield + levelMaxShield * up;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * up;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * up;
            damage = baseDamage + levelDamage * up;
            armor = baseArmor;
            crit = baseCrit;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * up;
            HealthComponent hc = healthComponent;
            if (hc && maxHealth > oldMax) hc.health += maxHealth - oldMax;
            if (hc) hc.health = Mathf.Min(hc.health, maxHealth);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield;
        public CharacterBody body { get { return GetComponent<CharacterBody>(); } }
        public float fullHealth { get { return body.maxHealth; } }
        public float fullShield { get { return body.maxShield; } }
        public float combinedHealth { get { return health + shield; } }
        public float fullCombinedHealth { get { return fullHealth + fullShield; } }
        public bool alive { get { return health > 0f; } }

        public float HealFraction(float fraction, ProcChainMask procChainMask)
        {
            float before = health;
            health = Mathf.Min(fullHealth, health + fraction * fullHealth);
            return health - before;
        }

        /// <summary>Kills the body with no attacker.</summary>
        public void Suicide() { Die(null); }

        /// <summary>
        /// The hit as the server deals it: health drops, the damage event fires, and a hit that
        /// empties health kills.
        /// </summary>
        public void TakeDamage(DamageInfo info)
        {
            // Armor and crits are ignored, so damage comes off shield and then health exactly as
            // given. In the game, TakeDamage reduces damage by armor and doubles crits.
            if (!alive) return;
            float dealt = Mathf.Min(info.damage, combinedHealth);
            float fromShield = Mathf.Min(shield, dealt);
            shield -= fromShield;
            health -= dealt - fromShield;
            CharacterBody attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            GlobalEventManager.ServerDamageDealt(new DamageReport(this, attacker, info, dealt));
            if (!alive) Die(attacker);
        }

        /// <summary>
        /// The death event fires, the game pays its own base reward to the killer, and the body is
        /// destroyed.
        /// </summary>
        public void Die(CharacterBody attacker)
        {
            health = 0f;
            GlobalEventManager.CharacterDeath(new DamageReport(this, attacker, new DamageInfo(), 0f));
            DeathRewards dr = GetComponent<DeathRewards>();
            if (dr && attacker && attacker.master) attacker.master.GiveMoney(dr.goldReward);
            if (dr && attacker && ExperienceManager.instance) ExperienceManager.instance.AwardExperience(body.corePosition, attacker, dr.expReward);
            Destroy(gameObject);
        }
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
    }

    public class DamageReport
    {
        public readonly CharacterBody victimBody, attackerBody;
        public readonly HealthComponent victim;
        public readonly CharacterMaster attackerMaster;
        public readonly DamageInfo damageInfo;
        public readonly float damageDealt;

        public DamageReport(HealthComponent victim, CharacterBody attacker, DamageInfo info, float dealt)
        {
            this.victim = victim;
            victimBody = victim.body;
            attackerBody = attacker;
            attackerMaster = attacker ? attacker.master : null;
            damageInfo = info;
            damageDealt = dealt;
        }
    }

    /// <summary>What a client is told of a hit, for its damage numbers.</summary>
    public class DamageDealtMessage
    {
        public float damage;
        public GameObject attacker;
        public Vector3 position;
        public bool crit;
        public DamageColorIndex damageColorIndex;
    }

    public class GlobalEventManager
    {
        public static Action<DamageReport> onCharacterDeathGlobal;
        public static Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        internal static void CharacterDeath(DamageReport r) { if (onCharacterDeathGlobal != null) onCharacterDeathGlobal(r); }
        internal static void ServerDamageDealt(DamageReport r) { if (onServerDamageDealt != null) onServerDamageDealt(r); }
        public static void ClientDamageNotified(DamageDealtMessage m) { if (onClientDamageNotified != null) onClientDamageNotified(m); }
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward, expReward;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public uint money;
        public void GiveMoney(uint amount) { money += amount; }
    }

    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }
        readonly Dictionary<TeamIndex, uint> levels = new Dictionary<TeamIndex, uint>();
        readonly Dictionary<TeamIndex, ulong> experience = new Dictionary<TeamIndex, ulong>();

        void Awake() { instance = this; }

        /// <summary>
        /// The level moves only through LevelUp. In the game, a team's level follows its
        /// experience, so GiveTeamExperience would raise it.
        /// </summary>
        public uint GetTeamLevel(TeamIndex team) { uint l; return levels.TryGetValue(team, out l) ? l : 1u; }
        public void LevelUp(TeamIndex team) { levels[team] = GetTeamLevel(team) + 1; }
        public ulong GetTeamExperience(TeamIndex team) { ulong x; return experience.TryGetValue(team, out x) ? x : 0ul; }
        public void GiveTeamExperience(TeamIndex team, ulong amount) { experience[team] = GetTeamExperience(team) + amount; }
    }

    public class ExperienceManager : MonoBehaviour
    {
        public static ExperienceManager instance { get; private set; }
        void Awake() { instance = this; }

        /// <summary>The body's team gets the experience.</summary>
        public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount)
        {
            // Experience arrives at once here. The game sends it as orbs from origin that pay the
            // team when they arrive.
            if (TeamManager.instance && body.teamComponent) TeamManager.instance.GiveTeamExperience(body.teamComponent.teamIndex, amount);
        }
    }

    public class RunReport { }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public int stageClearCount;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        float stopwatch;

        void Awake() { instance = this; }
        void Start() { if (onRunStartGlobal != null) onRunStartGlobal(this); }
        void Update() { stopwatch += Time.deltaTime; }
        internal protected override void OnDestroyed() { if (instance == this) instance = null; }

        public float GetRunStopwatch() { return stopwatch; }
        public void GameOver() { if (onClientGameOverGlobal != null) onClientGameOverGlobal(this, new RunReport()); }
    }

    public static class PickupDropletController
    {
        public static readonly List<PickupIndex> created = new List<PickupIndex>();
        /// <summary>
        /// Only records the index, while the game spawns a droplet object that flies off and
        /// becomes a pickup.
        /// </summary>
        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) { created.Add(pickupIndex); }
    }

    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() { return baseToken; }
        }

        /// <summary>
        /// Writes to the console, while the game adds the message to the chat window.
        /// </summary>
        public static void AddMessage(string message) { Console.WriteLine("[Chat] " + message); }
        public static void SendBroadcastChat(ChatMessageBase message) { AddMessage(message.ConstructChatString()); }
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList { get { return localUsers.AsReadOnly(); } }
    }

    /// <summary>
    /// Holds settings only: unlike the game's director, it spends no credits and spawns nothing.
    /// </summary>
    public class CombatDirector : MonoBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();
        public float creditMultiplier = 1f, monsterCredit, eliteBias = 1f, spawnDistanceMultiplier = 1f;
        public float minSeriesSpawnInterval, maxSeriesSpawnInterval, minRerollSpawnInterval, maxRerollSpawnInterval;
        public int maximumNumberToSpawnBeforeSkipping;

        void Awake() { instancesList.Add(this); }
        internal protected override void OnDestroyed() { instancesList.Remove(this); }
    }

    public class SpawnCard : UnityEngine.Object
    {
        public GameObject prefab;
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        readonly List<ChoiceInfo> choices = new List<ChoiceInfo>();
        public int Count { get { return choices.Count; } }
        public void AddChoice(T value, float weight) { choices.Add(new ChoiceInfo { value = value, weight = weight }); }
        public ChoiceInfo GetChoice(int i) { return choices[i]; }
        public void ModifyChoiceWeight(int i, float weight) { choices[i] = new ChoiceInfo { value = choices[i].value, weight = weight }; }
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public WeightedSelection<DirectorCard> monsterSelection = new WeightedSelection<DirectorCard>();
        void Awake() { instance = this; }
        internal protected override void OnDestroyed() { if (instance == this) instance = null; }
    }

    /// <summary>The living champions of the monster team, as the boss bar sees them.</summary>
    public class BossGroup : MonoBehaviour
    {
        /// <summary>
        /// Any living champion counts, whatever its team. The game's BossGroup follows only the
        /// members of its own combat squad.
        /// </summary>
        IEnumerable<CharacterBody> Bosses()
        {
            return CharacterBody.readOnlyInstancesList.Where(b => b && b.isChampion && b.healthComponent && b.healthComponent.alive);
        }
        public float totalObservedHealth { get { return Bosses().Sum(b => b.healthComponent.combinedHealth); } }
        public float totalMaxObservedMaxHealth { get { return Bosses().Sum(b => b.healthComponent.fullCombinedHealth); } }
    }
}

namespace RoR2.UI
{
    using TMPro;

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
        void Awake() { instances.Add(this); }
        internal protected override void OnDestroyed() { instances.Remove(this); }
    }

    /// <summary>Writes the game's own plain numbers every frame.</summary>
    public class HealthBar : MonoBehaviour
    {
        public HealthComponent _source;
        public TextMeshPro currentHealthText, fullHealthText;

        void Update()
        {
            if (!_source) return;
            currentHealthText.text = Mathf.Round(_source.combinedHealth).ToString("0");
            fullHealthText.text = Mathf.Round(_source.fullCombinedHealth).ToString("0");
        }
    }

    public class HUDBossHealthBarController : MonoBehaviour
    {
        public BossGroup currentBossGroup;
        public TextMeshPro healthLabel;

        void Update()
        {
            if (!currentBossGroup) return;
            healthLabel.text = Mathf.Round(currentBossGroup.totalObservedHealth).ToString("0") + "/" + Mathf.Round(currentBossGroup.totalMaxObservedMaxHealth).ToString("0");
        }
    }
}
