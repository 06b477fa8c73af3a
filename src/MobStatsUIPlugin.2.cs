/*
 * Scales enemy stats, director spawning, kill rewards and item drops from settings shown in the
 * RiskOfOptions menu, and can turn a random enemy into a temporary rage mob. Awake binds every
 * setting, then OnGameLoaded snapshots each body prefab once, and ApplyAll rebuilds prefabs, live
 * bodies, the monster cap and every CombatDirector from those snapshots and the current
 * multipliers, so applying again never stacks. Update runs timers for director re-application,
 * time and stage growth, elite checks and rage spawning and expiry, while OnDeath pays extra gold,
 * experience and drops on the host. The host sends its synced settings and rage values to clients
 * in network messages; a client keeps a backup of its own values while it uses the host's, then
 * restores them when it leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace MobStatsUI
{
    /// <summary>
    /// Declared as a hard dependency because Awake registers every setting with ModSettingsManager,
    /// which comes from this dependency.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Guid, Name, Version)]
    public class MobStatsUIPlugin : BaseUnityPlugin
    {
        public const string Guid = "galvarel.MobStatsUI";
        public const string Name = "MobStatsUI";
        public const string Version = "5.3.1";

        /// <summary>
        /// Static handle to the one plugin instance, so static handlers can reach the Logger,
        /// Config and StartCoroutine; it is set first in Awake.
        /// </summary>
        private static MobStatsUIPlugin I;
        /// <summary>
        /// ready turns true only after OnGameLoaded has filled the snapshots, and every apply path
        /// checks it. While suppress is true, setting changes neither reapply stats nor mark the
        /// config for sending.
        /// </summary>
        private static bool ready, suppress;

        /// <summary>
        /// dirTimer counts unscaled seconds toward the next periodic check. rageTimer counts scaled
        /// game time toward the next rage attempt.
        /// </summary>
        private float dirTimer, rageTimer;
        /// <summary>
        /// Adds up the check interval each periodic pass while debug logging is on, so the log is
        /// written about every 5 seconds.
        /// </summary>
        private float logTimer;

        // ---------------- state ----------------
        private struct Snap
        {
            /// <summary>
            /// Vanilla prefab values copied once at load. Set always multiplies these, never the
            /// current body fields, so applying the same settings twice gives the same result.
            /// </summary>
            public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen;
            public float baseMaxShield, levelMaxShield;
            public float baseMoveSpeed, levelMoveSpeed;
            public float baseAttackSpeed, levelAttackSpeed;
            public float baseDamage, levelDamage;
            public float baseArmor, baseCrit, baseAcceleration;
            public float baseJumpPower, levelJumpPower;
            /// <summary>
            /// Copied from the prefab's isChampion; Set uses it to decide whether the boss
            /// multipliers apply.
            /// </summary>
            public bool champion;
        }
        /// <summary>
        /// One snapshot per BodyIndex. Bodies with no snapshot are never scaled or chosen as rage
        /// mobs.
        /// </summary>
        private static readonly Dictionary<BodyIndex, Snap> snaps = new Dictionary<BodyIndex, Snap>();
        /// <summary>
        /// BodyIndex of each survivor prefab, used to leave player characters unchanged unless the
        /// setting says otherwise.
        /// </summary>
        private static readonly HashSet<BodyIndex> survivors = new HashSet<BodyIndex>();

        /// <summary>
        /// Random multipliers given to one rage mob. born holds Time.time at creation and is
        /// compared with the lifetime setting.
        /// </summary>
        private class Rage
        {
            /// <summary>
            /// size multiplies the model scale; ms, atk, hp and dmg multiply stats after all other
            /// factors in Set.
            /// </summary>
            public float size, ms, atk, hp, dmg, born;
        }
        /// <summary>
        /// Live rage mobs on this machine. The host fills it in TryRage and a client fills it from
        /// OnRageMsg; dead or destroyed keys are pruned on timers.
        /// </summary>
        private static readonly Dictionary<CharacterBody, Rage> rages = new Dictionary<CharacterBody, Rage>();
        /// <summary>
        /// Model scale each body had before the first resize, so later resizes start from it
        /// instead of compounding.
        /// </summary>
        private static readonly Dictionary<CharacterBody, Vector3> origScale = new Dictionary<CharacterBody, Vector3>();
        /// <summary>
        /// Every bound entry in creation order, walked by reset and by settings sync.
        /// </summary>
        private static readonly List<ConfigEntryBase> all = new List<ConfigEntryBase>();

        // ---------------- config ----------------
        private static string Clean(string k)
        {
            // Removes each of these characters from the label so the menu text can be used as the
            // config key; the same cleaned key is what sync matches on.
            foreach (var c in new[] { "=", "\n", "\t", "\\", "\"", "\'", "[", "]" })
                k = k.Replace(c, "");
            return k;
        }

        /// <summary>
        /// Hooked to entries that change stats or spawning, so moving one of those sliders
        /// reapplies at once unless a batch update is running.
        /// </summary>
        private static void Changed()
        {
            if (!suppress) ApplyAll();
        }

        /// <summary>
        /// Global mob multipliers and flat additions read by Set; timeScale feeds the per-minute
        /// growth factor.
        /// </summary>
        private static ConfigEntry<float> health, regen, shield, moveSpeed, attackSpeed, damage;
        private static ConfigEntry<float> accel, jump, armorAdd, critAdd, sizeMult, timeScale;
        private static ConfigEntry<bool> affectSurvivors;
        /// <summary>
        /// Champion-only extras: health, damage and speed in Set, gold and XP in OnDeath, spawn
        /// weight in ApplyBossWeight, and extra drops.
        /// </summary>
        private static ConfigEntry<float> bossHealth, bossDamage, bossSpeed, bossAttack, bossGold, bossXp, bossDrops, bossWeight;
        private static ConfigEntry<float> eliteHealth, eliteDamage;
        /// <summary>
        /// Director and cap multipliers read in ApplyDirectors and ApplyAll.
        /// </summary>
        private static ConfigEntry<float> creditMult, spawnSpeed, perSeries, capMult, eliteMult, distMult;
        private static ConfigEntry<float> goldMult, xpMult, goldCap, xpCap;
        private static ConfigEntry<float> dropChance, dropW1, dropW2, dropW3;

        /// <summary>
        /// Rage settings are read when a rage is attempted, created or killed, so most of them are
        /// bound without a live reapply.
        /// </summary>
        private static ConfigEntry<bool> rageOn, rageAnnounce, rageElite;
        private static ConfigEntry<float> rageInterval, rageChance, rageMax, rageLifetime;
        private static ConfigEntry<float> rageHp, rageDmg;
        private static ConfigEntry<float> rageSMin, rageSMax, rageMMin, rageMMax, rageAMin, rageAMax;
        private static ConfigEntry<float> rageGold, rageXp, rageDropChance, rageDropCount, rageW1, rageW2, rageW3;
        /// <summary>
        /// One shared first, every and max for all stage rules; MakeRule copies these references
        /// into every StageRule.
        /// </summary>
        private static ConfigEntry<float> stageFirst, stageEvery, stageMax;

        /// <summary>
        /// A per-stat multiplier with the shared schedule; StageMul turns it into the factor for
        /// the current stage.
        /// </summary>
        private class StageRule { public ConfigEntry<float> mult, first, every, max; }
        private static StageRule stHp, stDmg, stMs, stAtk, stCredit;

        private static ConfigEntry<KeyboardShortcut> toggleKey;
        private static ConfigEntry<bool> statsOn, debugLog;
        /// <summary>
        /// Seconds between the heavier periodic checks in Update, clamped there to at least 0.1.
        /// </summary>
        private static ConfigEntry<float> checkInterval;

        /// <summary>
        /// Binds a float setting under a cleaned key, shows it as a bounded number field, and adds
        /// it to the list used by reset and sync. With apply true any change reapplies everything;
        /// with apply false the value only takes effect where it is next read.
        /// </summary>
        private ConfigEntry<float> Num(string section, string key, float def, string desc,
                                       float min, float max = 100000f, bool apply = true)
        {
            // Config.Bind returns an entry whose value comes from the config file when the key
            // already exists there, otherwise from def.
            var e = Config.Bind(section, Clean(key), def, desc);
            ModSettingsManager.AddOption(new FloatFieldOption(e, new RiskOfOptions.OptionConfigs.FloatFieldConfig { Min = min, Max = max, FormatString = "{0:0.##}" }));
            if (apply) e.SettingChanged += (s, a) => Changed();
            all.Add(e);
            return e;
        }
        /// <summary>
        /// Same as Num for a checkbox, but by default without a live reapply, since most toggles
        /// are read when they are needed.
        /// </summary>
        private ConfigEntry<bool> Toggle(string section, string key, bool def, string desc, bool apply = false)
        {
            var e = Config.Bind(section, Clean(key), def, desc);
            ModSettingsManager.AddOption(new CheckBoxOption(e));
            if (apply) e.SettingChanged += (s, a) => Changed();
            all.Add(e);
            return e;
        }

        /// <summary>
        /// Binds all settings, hooks run and game events, and defers catalog work to OnGameLoaded,
        /// because the body and survivor catalogs are not ready yet.
        /// </summary>
        private void Awake()
        {
            // Set before anything else, because Say, LogWarn and the coroutine in OnBodyStart go
            // through this instance.
            I = this;

            // Health, armor, damage, speed, shield, regen, crit, size
            health = Num("Mobs", "Max Health x", 1f, "Multiplier of base+per-level max health of all mobs", 0f);
            regen = Num("Mobs", "Regen x", 1f, "Multiplier of health regen", 0f);
            shield = Num("Mobs", "Max Shield x", 1f, "Multiplier of max shield", 0f);
            moveSpeed = Num("Mobs", "Move Speed x", 1f, "Multiplier of movement speed", 0f);
            attackSpeed = Num("Mobs", "Attack Speed x", 1f, "Multiplier of attack speed", 0f);
            damage = Num("Mobs", "Damage x", 1f, "Multiplier of damage (this is also how hard mobs hit players)", 0f);
            accel = Num("Mobs", "Acceleration x", 1f, "Multiplier of acceleration", 0f);
            jump = Num("Mobs", "Jump Power x", 1f, "Multiplier of jump power", 0f);
            armorAdd = Num("Mobs", "Armor +", 0f, "Flat armor added to all mobs", -1000f);
            critAdd = Num("Mobs", "Crit Chance +", 0f, "Flat crit chance (%) added to all mobs", 0f);
            sizeMult = Num("Mobs", "Size x", 1f, "Model size multiplier of all mobs (visual, host-side)", 0.1f, 50f);
            timeScale = Num("Mobs", "Growth per minute (%)", 0f, "Mobs get this % more health and damage for every minute of the run, on top of normal difficulty", 0f);
            // Bound with a live reapply, since switching it decides whether survivor bodies are
            // scaled or reset to their snapshot.
            affectSurvivors = Toggle("Mobs", "Also affect survivors", false, "If off, only non-survivor bodies are changed", true);

            // Bosses on top
            bossHealth = Num("Bosses", "Boss Health x", 1f, "Extra multiplier for champions/bosses (stacks with Mobs)", 0f);
            bossDamage = Num("Bosses", "Boss Damage x", 1f, "Extra multiplier for bosses", 0f);
            bossSpeed = Num("Bosses", "Boss Move Speed x", 1f, "Extra multiplier for bosses", 0f);
            bossAttack = Num("Bosses", "Boss Attack Speed x", 1f, "Extra multiplier for bosses", 0f);

            // Elites on top
            eliteHealth = Num("Elites", "Elite Health x", 1f, "Extra health multiplier for elite mobs (stacks with Mobs)", 0f);
            eliteDamage = Num("Elites", "Elite Damage x", 1f, "Extra damage multiplier for elite mobs (stacks with Mobs)", 0f);
            // The director's eliteBias is divided by this, so 2 halves the bias; the 0.01 lower
            // bound keeps the division finite.
            eliteMult = Num("Elites", "Elite chance x", 1f, "Higher = more elites (director elite bias is divided by this)", 0.01f);

            // Spawning
            creditMult = Num("Spawning", "Spawn credits x", 1f, "Director gets credits faster: more / stronger mobs", 0f);
            // Divides all four director spawn intervals; 2 makes every pause half as long.
            spawnSpeed = Num("Spawning", "Spawn speed x", 1f, "Pauses between spawn waves are divided by this", 0.01f);
            perSeries = Num("Spawning", "Mobs per wave x", 1f, "Max mobs spawned in a row before the director pauses", 0.1f);
            capMult = Num("Spawning", "Mob cap x", 1f, "Limit of simultaneously alive monsters (default ~40)", 0.1f);
            distMult = Num("Spawning", "Spawn distance x", 1f, "Lower = mobs spawn closer to players, higher = farther", 0.1f, 100f);

            // Rewards and drops
            goldMult = Num("Rewards and drops", "Gold from mobs x", 1f, "Extra gold for kills. Values below 1 do nothing", 1f, 100000f, false);
            // Minimum 1 because OnDeath pays only the part above 1 on top of the vanilla reward.
            xpMult = Num("Rewards and drops", "XP from mobs x", 1f, "Extra experience for kills. Values below 1 do nothing", 1f, 100000f, false);
            goldCap = Num("Rewards and drops", "Max extra gold per kill (0 for no limit)", 0f, "Safety cap for the bonus gold of one kill", 0f, 1e8f, false);
            xpCap = Num("Rewards and drops", "Max extra XP per kill (0 for no limit)", 0f, "Safety cap for the bonus experience of one kill", 0f, 1e8f, false);
            dropChance = Num("Rewards and drops", "Item drop chance per kill (%)", 0f, "Every mob kill can drop an item", 0f, 100f, false);
            dropW1 = Num("Rewards and drops", "Drop weight: white", 80f, "Relative chance of white items", 0f, 100000f, false);
            dropW2 = Num("Rewards and drops", "Drop weight: green", 18f, "Relative chance of green items", 0f, 100000f, false);
            dropW3 = Num("Rewards and drops", "Drop weight: red", 2f, "Relative chance of red items", 0f, 100000f, false);
            bossWeight = Num("Bosses", "Boss spawn weight x", 1f, "How often the director picks bosses (champions) next to normal mobs on this stage. 2 means about twice as often. 1 means unchanged", 0f);
            bossGold = Num("Bosses", "Boss gold x", 1f, "Extra gold multiplier for killing bosses (champions)", 1f, 100000f, false);
            bossXp = Num("Bosses", "Boss XP x", 1f, "Extra experience multiplier for killing bosses", 1f, 100000f, false);
            // Rounded to a whole number of drops per boss kill, using the rage tier weights.
            bossDrops = Num("Bosses", "Boss extra drops", 0f, "Additional items dropped by a boss (uses the rage drop weights)", 0f, 100f, false);

            // Rage mob
            rageOn = Toggle("Rage mob", "Enable rage mob", false, "Every interval a random mob becomes a rage mob");
            // Toggles bound without apply; Update and TryRage read them each time.
            rageAnnounce = Toggle("Rage mob", "Announce in chat", true, "Chat message when a rage mob appears");
            rageElite = Toggle("Rage mob", "Only elites", true, "Only an elite mob can become the rage mob");
            rageInterval = Num("Rage mob", "Interval (seconds)", 120f, "How often a rage mob is attempted", 1f, 100000f, false);
            rageChance = Num("Rage mob", "Chance per attempt (%)", 100f, "Chance that an attempt succeeds", 0f, 100f, false);
            rageMax = Num("Rage mob", "Max alive at once", 1f, "Limit of rage mobs on the map", 1f, 1000f, false);
            // 0 disables CheckRageLifetime, so rage mobs then stay until killed.
            rageLifetime = Num("Rage mob", "Lifetime (seconds, 0 for unlimited)", 90f, "The rage mob disappears without rewards after this many seconds", 0f, 100000f, false);
            rageHp = Num("Rage mob", "Health x", 3f, "Health multiplier", 0f, 100000f, false);
            rageDmg = Num("Rage mob", "Damage x", 1.5f, "Damage multiplier", 0f, 100000f, false);
            rageSMin = Num("Rage mob", "Size min", 1.5f, "Random size range (min)", 0.1f, 50f, false);
            rageSMax = Num("Rage mob", "Size max", 3f, "Random size range (max)", 0.1f, 50f, false);
            rageMMin = Num("Rage mob", "Move speed min", 1.2f, "Random move speed multiplier (min)", 0f, 100f, false);
            rageMMax = Num("Rage mob", "Move speed max", 2.5f, "Random move speed multiplier (max)", 0f, 100f, false);
            rageAMin = Num("Rage mob", "Attack speed min", 1.2f, "Random attack speed multiplier (min)", 0f, 100f, false);
            rageAMax = Num("Rage mob", "Attack speed max", 2.5f, "Random attack speed multiplier (max)", 0f, 100f, false);
            rageGold = Num("Rage mob", "Gold x", 3f, "Extra gold multiplier for the rage mob, on top of normal", 1f, 100000f, false);
            rageXp = Num("Rage mob", "XP x", 3f, "Extra experience multiplier for the rage mob, on top of normal", 1f, 100000f, false);
            rageDropChance = Num("Rage mob", "Drop chance (%)", 100f, "Chance that rage mob drops items", 0f, 100f, false);
            rageDropCount = Num("Rage mob", "Drop count", 1f, "How many items drop", 1f, 100f, false);
            rageW1 = Num("Rage mob", "Drop weight: white", 40f, "Relative chance of white items", 0f, 100000f, false);
            rageW2 = Num("Rage mob", "Drop weight: green", 45f, "Relative chance of green items", 0f, 100000f, false);
            rageW3 = Num("Rage mob", "Drop weight: red", 15f, "Relative chance of red items", 0f, 100000f, false);

            // Stage-based upgrade
            stageFirst = Num("Stages", "First upgrade at stage", 5f, "The first upgrade happens when this stage starts. Stages before it are not changed", 1f, 1000f);
            stageEvery = Num("Stages", "Upgrade every (stages)", 5f, "After the first upgrade, mobs are upgraded again every this many stages", 1f, 1000f);
            stageMax = Num("Stages", "Max upgrades (0 for unlimited)", 0f, "Stop upgrading after this many upgrades", 0f, 1000f);
            stHp = MakeRule("Stages", "Health", 1.5f, "Health");
            stDmg = MakeRule("Stages", "Damage", 1f, "Damage");
            stMs = MakeRule("Stages", "Move speed", 1f, "Move speed");
            stAtk = MakeRule("Stages", "Attack speed", 1f, "Attack speed");
            // Spawn credits are read only in ApplyDirectors, which the periodic check reruns
            // anyway, so this rule is bound without a live reapply.
            stCredit = MakeRule("Stages", "Spawn credits", 1f, "Spawn credits (more credits means more mobs)", false);

            // Run summary
            statsOn = Toggle("General", "Run summary in chat", true, "Prints statistics when the run ends");

            // Bound directly because a keybind needs KeyBindOption instead of the float or bool
            // helpers, so it is added to all by hand.
            toggleKey = Config.Bind("General", "Toggle key", new KeyboardShortcut(KeyCode.F8), "Enable or disable the whole mod");
            ModSettingsManager.AddOption(new KeyBindOption(toggleKey));
            all.Add(toggleKey);

            // Each run starts with fresh counters for the summary.
            Run.onRunStartGlobal += (run) => stats = new RunStats();
            // The summary is printed when the game-over event fires; PrintStats returns at once on
            // clients and when the summary is off.
            Run.onClientGameOverGlobal += (run, report) => PrintStats();

            // Bound without apply; Update reads it on every frame.
            checkInterval = Num("General", "Check interval (seconds)", 1f, "How often director settings and time growth are re-applied", 0.1f, 60f, false);
            debugLog = Toggle("General", "Debug log", false, "Writes director info to the BepInEx console every 5 seconds");

            // Nothing in this group affects gameplay, so it is never taken
            // from the host
            localOnly.Add(toggleKey);
            // Listed in localOnly, so SerializeSynced leaves these out and a client keeps its own
            // values for them.
            localOnly.Add(debugLog);
            localOnly.Add(statsOn);
            localOnly.Add(checkInterval);

            // The button resets first and then calls ApplyAll once, since ResetAll holds back the
            // per-entry reapply.
            ModSettingsManager.AddOption(new GenericButtonOption("Reset to vanilla", "General",
                "Set every setting of this mod back to the default (vanilla) value", "Reset",
                new UnityAction(() => { ResetAll(); ApplyAll(); })));

            LoadIcon();
            ModSettingsManager.SetModDescription("Global multipliers for mob stats, spawning, drops, stage scaling and a rage mob (live).");

            // Any change outside a batch marks the config for sending and stamps the time, so
            // CheckNet sends once 0.75 seconds after the last change.
            Config.SettingChanged += (sender, args) => { if (!suppress) { cfgDirty = true; cfgDirtyAt = Time.unscaledTime; } };
            // On quit, any host values a client is holding are swapped back for its own before the
            // file can be saved.
            Application.quitting += RestoreLocal;
            // Catalog-based setup runs once the game has finished loading.
            RoR2Application.onLoad += OnGameLoaded;
        }

        /// <summary>
        /// Creates one stage multiplier setting labelled from n and attaches the shared schedule
        /// entries.
        /// </summary>
        private StageRule MakeRule(string sec, string n, float mult, string what, bool apply = true)
        {
            // The description promises stacking: with 1.5 per upgrade, two upgrades give 1.5 × 1.5
            // = 2.25.
            return new StageRule
            {
                mult = Num(sec, n + ": x per upgrade", mult, what + " is multiplied by this at every upgrade (1.5 means +50% each time, and it stacks, 1 means no change)", 0f, 100000f, apply),
                first = stageFirst, every = stageEvery, max = stageMax,
            };
        }

        /// <summary>
        /// Looks for icon.png next to the dll, then in the folder above, and gives it to the menu;
        /// any failure only logs a warning.
        /// </summary>
        private void LoadIcon()
        {
            try
            {
                // Info.Location is the plugin dll path, so dir is its folder.
                string dir = Path.GetDirectoryName(Info.Location);
                string path = Path.Combine(dir, "icon.png");
                if (!File.Exists(path)) path = Path.Combine(Directory.GetParent(dir).FullName, "icon.png");
                if (!File.Exists(path)) { LogWarn("icon.png was not found next to the dll, the menu will show no picture"); return; }

                // The 2×2 size is replaced when LoadImage decodes the file; a false result means
                // the bytes were not a readable image.
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(File.ReadAllBytes(path))) return;
                // The sprite covers the whole texture with its pivot in the centre.
                ModSettingsManager.SetModIcon(Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)));
            }
            catch (Exception e) { LogWarn("Icon failed: " + e.Message); }
        }

        /// <summary>
        /// Writes to the BepInEx log and to the local chat in green; chat errors are swallowed
        /// because chat may not exist, for example before a run.
        /// </summary>
        private static void Say(string m)
        {
            if (I != null) I.Logger.LogInfo("[MobStatsUI] " + m);
            // Chat.AddMessage shows the line only on this machine.
            try { Chat.AddMessage("<color=#80ff80>[MobStatsUI] " + m + "</color>"); } catch { }
        }
        /// <summary>
        /// Warning-level log only, with no chat output.
        /// </summary>
        private static void LogWarn(string m)
        {
            if (I != null) I.Logger.LogWarning("[MobStatsUI] " + m);
        }
        /// <summary>
        /// Sends a chat line to everyone when hosting, otherwise shows it locally; any chat error
        /// is ignored.
        /// </summary>
        private static void Broadcast(string msg)
        {
            try
            {
                // Only the host can broadcast, a client just shows it locally
                if (NetworkServer.active) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = msg });
                else Chat.AddMessage(msg);
            }
            catch { }
        }

        /// <summary>
        /// Sets every entry, including the local-only ones, to its default. suppress stops one
        /// ApplyAll per entry; the button runs one afterwards. The config is marked for sending once.
        /// </summary>
        private static void ResetAll()
        {
            // Without suppress, every entry set here would call ApplyAll and mark the config dirty
            // on its own.
            suppress = true;
            // BoxedValue accepts each entry's own type, so floats, bools and the keybind reset
            // through one loop.
            foreach (var e in all) e.BoxedValue = e.DefaultValue;
            suppress = false;
            // Marked by hand because the SettingChanged handler skipped the resets while suppress
            // was on.
            cfgDirty = true; cfgDirtyAt = Time.unscaledTime;
        }

        // ---------------- game start ----------------
        private static void OnGameLoaded()
        {
            // Collects the body index of every survivor so ApplyBody can tell player characters
            // apart.
            foreach (var def in SurvivorCatalog.allSurvivorDefs)
            {
                // Survivor defs without a body prefab are skipped instead of failing the whole
                // setup.
                if (def == null || def.bodyPrefab == null) continue;
                var b = def.bodyPrefab.GetComponent<CharacterBody>();
                if (b) survivors.Add(b.bodyIndex);
            }

            // Snapshots every body prefab exactly once. This must happen before the first
            // ApplyAll, which overwrites the prefab fields these values come from.
            for (int i = 0; i < BodyCatalog.bodyCount; i++)
            {
                var idx = (BodyIndex)i;
                var p = BodyCatalog.GetBodyPrefabBodyComponent(idx);
                // Body indices with no prefab component get no snapshot and so are never touched
                // later.
                if (!p) continue;
                snaps[idx] = new Snap
                {
                    baseMaxHealth = p.baseMaxHealth,
                    levelMaxHealth = p.levelMaxHealth,
                    baseRegen = p.baseRegen,
                    levelRegen = p.levelRegen,
                    baseMaxShield = p.baseMaxShield,
                    levelMaxShield = p.levelMaxShield,
                    baseMoveSpeed = p.baseMoveSpeed,
                    levelMoveSpeed = p.levelMoveSpeed,
                    baseAttackSpeed = p.baseAttackSpeed,
                    levelAttackSpeed = p.levelAttackSpeed,
                    baseDamage = p.baseDamage,
                    levelDamage = p.levelDamage,
                    baseArmor = p.baseArmor,
                    baseCrit = p.baseCrit,
                    baseAcceleration = p.baseAcceleration,
                    baseJumpPower = p.baseJumpPower,
                    levelJumpPower = p.levelJumpPower,
                    champion = p.isChampion,
                };
            }

            // The vanilla soft limit of the monster team, kept so the cap multiplier always scales
            // the original value.
            var team = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            if (team != null) origMonsterCap = team.softCharacterLimit;

            // Hooked only after the snapshots exist, since OnBodyStart and OnDeath depend on them.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;

            // ready opens ApplyAll and the Update loop; the first ApplyAll right after pushes the
            // loaded settings onto prefabs and any live bodies.
            ready = true;
            ApplyAll();
        }

        /// <summary>
        /// Only bodies with a team component count, and the Player and None teams are excluded, so
        /// every other team is an enemy.
        /// </summary>
        private static bool IsEnemy(CharacterBody b)
        {
            if (!b || !b.teamComponent) return false;
            var t = b.teamComponent.teamIndex;
            return t != TeamIndex.Player && t != TeamIndex.None;
        }

        // ---------------- stat application ----------------
        private static void Set(CharacterBody b, Snap s, bool neutral, Rage rg)
        {
            // The toggle key turning the mod off forces the snapshot values and drops the rage
            // factors, which brings a body back to vanilla.
            if (!modEnabled) { neutral = true; rg = null; }

            // Neutral factors: multipliers of 1 and flat additions of 0 leave each stat at its
            // snapshot value.
            float hp = 1, reg = 1, shd = 1, ms = 1, atk = 1, dmg = 1, acc = 1, jmp = 1, armor = 0, crit = 0;

            if (!neutral)
            {
                // Only health and damage carry the per-minute time factor.
                hp = health.Value * timeFactor;
                reg = regen.Value;
                shd = shield.Value;
                ms = moveSpeed.Value;
                atk = attackSpeed.Value;
                dmg = damage.Value * timeFactor;
                acc = accel.Value;
                jmp = jump.Value;
                armor = armorAdd.Value;
                crit = critAdd.Value;

                // Boss and elite factors multiply on top of the global ones. Example: health x2,
                // boss health x3 and elite health x1.5 give 9 times the snapshot health.
                if (s.champion)
                {
                    hp *= bossHealth.Value;
                    dmg *= bossDamage.Value;
                    ms *= bossSpeed.Value;
                    atk *= bossAttack.Value;
                }
                if (b.isElite)
                {
                    hp *= eliteHealth.Value;
                    dmg *= eliteDamage.Value;
                }

                // Stage upgrades multiply last among the settings. With first 5, every 5 and 1.5
                // per upgrade, a body at stage 10 gets 1.5² = 2.25 more health.
                hp *= StageHp();
                dmg *= StageDmg();
                ms *= StageMul(stMs);
                atk *= StageMul(stAtk);
            }

            // Rage factors still apply to a neutral body, so a survivor-type rage target changes
            // only by its rage values.
            if (rg != null)
            {
                hp *= rg.hp;
                dmg *= rg.dmg;
                ms *= rg.ms;
                atk *= rg.atk;
            }

            // Base and per-level values share one factor, so the whole level curve scales evenly.
            b.baseMaxHealth = s.baseMaxHealth * hp;
            b.levelMaxHealth = s.levelMaxHealth * hp;
            b.baseRegen = s.baseRegen * reg;
            b.levelRegen = s.levelRegen * reg;
            b.baseMaxShield = s.baseMaxShield * shd;
            b.levelMaxShield = s.levelMaxShield * shd;
            b.baseMoveSpeed = s.baseMoveSpeed * ms;
            b.levelMoveSpeed = s.levelMoveSpeed * ms;
            b.baseAttackSpeed = s.baseAttackSpeed * atk;
            b.levelAttackSpeed = s.levelAttackSpeed * atk;
            b.baseDamage = s.baseDamage * dmg;
            b.levelDamage = s.levelDamage * dmg;
            b.baseAcceleration = s.baseAcceleration * acc;
            b.baseJumpPower = s.baseJumpPower * jmp;
            b.levelJumpPower = s.levelJumpPower * jmp;
            // Armor and crit are additive: snapshot 20 armor plus 30 gives 50, and a negative
            // setting can lower armor.
            b.baseArmor = s.baseArmor + armor;
            b.baseCrit = s.baseCrit + crit;
        }

        /// <summary>
        /// Scales the model from its first seen scale: the global size setting unless skipped or
        /// the mod is off, times the rage size. Example: size 1.5 and rage size 2 give 3 times the
        /// original.
        /// </summary>
        private static void ApplyScale(CharacterBody b, bool skip)
        {
            var model = b.modelLocator ? b.modelLocator.modelTransform : null;
            if (!model) return;
            Vector3 orig;
            // The scale is stored the first time a body is seen, so repeated calls never compound
            // the resize.
            if (!origScale.TryGetValue(b, out orig))
            {
                orig = model.localScale;
                origScale[b] = orig;
            }
            float s = skip || !modEnabled ? 1f : sizeMult.Value;
            Rage rg;
            // Rage size applies even when skip is set, but never while the mod is disabled.
            if (modEnabled && rages.TryGetValue(b, out rg)) s *= rg.size;
            model.localScale = orig * s;
        }

        /// <summary>
        /// Full refresh for one live body from its snapshot, then RecalculateStats so the new base
        /// values take effect.
        /// </summary>
        private static void ApplyBody(CharacterBody body)
        {
            Snap s;
            // Bodies whose index has no snapshot are left alone.
            if (!body || !snaps.TryGetValue(body.bodyIndex, out s)) return;
            // Survivor bodies are reset to their snapshot unless "Also affect survivors" is on.
            // Any team other than Player and None counts as an enemy and gets scaled; a survivor
            // body left neutral by skip keeps only its rage size.
            bool skip = survivors.Contains(body.bodyIndex) && !affectSurvivors.Value;
            Rage rg;
            // A body that is not a rage mob gets null here, which Set treats as no rage factors.
            rages.TryGetValue(body, out rg);
            Set(body, s, skip, rg);
            if (IsEnemy(body)) ApplyScale(body, skip);
            body.RecalculateStats();
        }

        /// <summary>
        /// Rebuilds everything from the current settings: body prefabs, each live body, the monster
        /// team cap and the directors. It does nothing before OnGameLoaded has run.
        /// </summary>
        private static void ApplyAll()
        {
            if (!ready) return;
            // Writing to the prefabs makes newly spawned bodies start with scaled values before
            // OnBodyStart has applied them.
            foreach (var kv in snaps)
            {
                var b = BodyCatalog.GetBodyPrefabBodyComponent(kv.Key);
                if (!b) continue;
                bool skip = survivors.Contains(kv.Key) && !affectSurvivors.Value;
                // Prefabs never get rage factors; rage is kept only on live bodies.
                Set(b, kv.Value, skip, null);
            }
            // Every live CharacterBody, including players, goes through ApplyBody, which resets or
            // scales it as its type calls for.
            foreach (var b in FindObjectsOfType<CharacterBody>()) ApplyBody(b);

            var team = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            // Example: a vanilla cap of 40 with a cap setting of 1.5 gives 60; the result never
            // drops below 1, and a disabled mod writes back the vanilla cap.
            if (team != null && origMonsterCap > 0)
                team.softCharacterLimit = Mathf.Max(1, Mathf.RoundToInt(origMonsterCap * (modEnabled ? capMult.Value : 1f)));

            ApplyDirectors();
        }

        // ---------------- bosses on spawn ----------------
        private static bool IsBossCard(DirectorCard dc)
        {
            // A card is a boss card only when its spawn prefab has a master whose body prefab is a
            // champion; any missing link returns false.
            if (dc == null || dc.spawnCard == null || dc.spawnCard.prefab == null) return false;
            var m = dc.spawnCard.prefab.GetComponent<CharacterMaster>();
            var b = m && m.bodyPrefab ? m.bodyPrefab.GetComponent<CharacterBody>() : null;
            return b && b.isChampion;
        }

        // Remembers the vanilla value of something we already changed once,
        // so re-applying never multiplies it a second time
        private class Tracked
        {
            /// <summary>
            /// orig is the last value seen from outside, and last is the value most recently
            /// written; NaN means nothing has been written yet.
            /// </summary>
            private float orig = 0f, last = float.NaN;
            /// <summary>
            /// Returns f applied to the remembered original. Example: a field at 0.75 with x2
            /// writes 1.5; the next call sees 1.5, which matches last, so it keeps 0.75 and x1
            /// writes 0.75 again.
            /// </summary>
            public float Get(float current, Func<float, float> f)
            {
                // When the current value differs from what was last written, something else
                // changed the field, and that value becomes the new original.
                if (float.IsNaN(last) || !Mathf.Approximately(current, last)) orig = current;
                last = f(orig);
                return last;
            }
        }
        /// <summary>
        /// One tracker per director card, keyed by the card object itself.
        /// </summary>
        private static readonly Dictionary<DirectorCard, Tracked> bossWeights = new Dictionary<DirectorCard, Tracked>();

        /// <summary>
        /// Scales the weight of each champion card in the current stage's monster selection by the
        /// boss weight setting, measured from the remembered original.
        /// </summary>
        private static void ApplyBossWeight()
        {
            var stage = ClassicStageInfo.instance;
            var sel = stage != null ? stage.monsterSelection : null;
            if (sel == null) return;
            // Negative settings are treated as 0, which gives boss cards zero weight; a disabled
            // mod uses 1 to put back the original weights.
            float mult = modEnabled ? Mathf.Max(0f, bossWeight.Value) : 1f;
            for (int i = 0; i < sel.Count; i++)
            {
                var ch = sel.GetChoice(i);
                if (!IsBossCard(ch.value)) continue;

                Tracked tr;
                if (!bossWeights.TryGetValue(ch.value, out tr)) bossWeights[ch.value] = tr = new Tracked();
                float w = tr.Get(ch.weight, (o) => o * mult);
                // The weight is written only when it actually changes, to avoid needless calls to
                // ModifyChoiceWeight.
                if (!Mathf.Approximately(w, ch.weight)) sel.ModifyChoiceWeight(i, w);
            }
        }

        // Vanilla value of every director field we touch, so changing a
        // slider back to normal always gets the vanilla value again
        private class DirState
        {
            /// <summary>
            /// One tracker per field, so each field keeps its own remembered original.
            /// </summary>
            public Tracked credit = new Tracked(), minS = new Tracked(), maxS = new Tracked();
            public Tracked minR = new Tracked(), maxR = new Tracked(), skip = new Tracked();
            public Tracked elite = new Tracked(), dist = new Tracked();
        }
        /// <summary>
        /// Keyed by the director's Unity instance ID, so each CombatDirector object keeps its own
        /// originals.
        /// </summary>
        private static readonly Dictionary<int, DirState> dirStates = new Dictionary<int, DirState>();

        /// <summary>
        /// Pushes credit, interval, series size, elite bias and distance factors onto every
        /// CombatDirector in the scene. Each field goes through a Tracked, so calling this each
        /// check interval never compounds.
        /// </summary>
        private static void ApplyDirectors()
        {
            // Boss weight errors are logged and the director fields are still applied.
            try { ApplyBossWeight(); } catch (Exception e) { LogWarn("Boss weight failed: " + e.Message); }
            // Credits combine the spawning setting and the stage credit rule: x2 with one stage
            // upgrade of x1.5 gives 3.
            float cm = modEnabled ? creditMult.Value * StageCredit() : 1f;
            // The lower bounds here repeat the menu minimums, so the divisions below stay finite
            // even if the file holds a smaller value.
            float sp = modEnabled ? Mathf.Max(spawnSpeed.Value, 0.01f) : 1f;
            float dist = modEnabled ? Mathf.Max(distMult.Value, 0.05f) : 1f;
            float ps = modEnabled ? perSeries.Value : 1f;
            float el = modEnabled ? Mathf.Max(eliteMult.Value, 0.01f) : 1f;
            foreach (var d in FindObjectsOfType<CombatDirector>())
            {
                if (!d) continue;
                int key = d.GetInstanceID();
                DirState o;
                if (!dirStates.TryGetValue(key, out o)) dirStates[key] = o = new DirState();

                // Example with spawn speed 2: min and max series intervals of 10 and 20 seconds
                // become 5 and 10.
                d.creditMultiplier = o.credit.Get(d.creditMultiplier, (v) => v * cm);
                d.minSeriesSpawnInterval = o.minS.Get(d.minSeriesSpawnInterval, (v) => v / sp);
                d.maxSeriesSpawnInterval = o.maxS.Get(d.maxSeriesSpawnInterval, (v) => v / sp);
                d.minRerollSpawnInterval = o.minR.Get(d.minRerollSpawnInterval, (v) => v / sp);
                d.maxRerollSpawnInterval = o.maxR.Get(d.maxRerollSpawnInterval, (v) => v / sp);
                // At least one mob per series.
                // Rounded inside, so the tracked value is the one written and the next check knows it.
                d.maximumNumberToSpawnBeforeSkipping = Mathf.RoundToInt(
                    o.skip.Get(d.maximumNumberToSpawnBeforeSkipping, (v) => Mathf.Max(1, Mathf.RoundToInt(v * ps))));
                // eliteBias is divided, so a higher elite chance setting gives a lower bias.
                d.eliteBias = o.elite.Get(d.eliteBias, (v) => v / el);
                // Spawn distance is multiplied, so values below 1 bring spawns closer.
                d.spawnDistanceMultiplier = o.dist.Get(d.spawnDistanceMultiplier, (v) => v * dist);
            }
        }

        /// <summary>
        /// Starts a short delayed apply for each new body once the mod is ready.
        /// </summary>
        private static void OnBodyStart(CharacterBody body)
        {
            if (!ready || !body || I == null) return;
            // A coroutine needs a MonoBehaviour, so the static handler runs it on the plugin
            // instance.
            I.StartCoroutine(Delayed(body));
        }

        private static System.Collections.IEnumerator Delayed(CharacterBody body)
        {
            // The 0.25 second wait gives the new body time to finish starting before its stats are
            // set.
            yield return new WaitForSeconds(0.25f);
            // The body is checked again, since it may have been destroyed or changed team during
            // the wait.
            if (body && IsEnemy(body)) ApplyBody(body);
        }

        // ---------------- rewards ----------------
        private static void OnDeath(DamageReport r)
        {
            // Only the host pays rewards and drops, and nothing is paid while the mod is disabled.
            if (!NetworkServer.active || !ready || !modEnabled || r == null) return;
            var body = r.victimBody;
            if (!body || !IsEnemy(body)) return;

            // Timed out, no rewards
            if (expired.Remove(body))
            {
                // A rage mob killed by the lifetime check is forgotten and counted as expired,
                // with no bonus gold, experience or drops.
                rages.Remove(body);
                stats.expired++;
                return;
            }

            stats.kills++;

            // Rage and boss status are read before the rage entry is removed further down.
            bool isRage = rages.ContainsKey(body);
            bool isBoss = body.isChampion;
            // Example: gold x2 with a rage gold x3 gives 6; a boss rage mob would also multiply in
            // the boss gold setting.
            float goldMul = goldMult.Value * (isRage ? rageGold.Value : 1f) * (isBoss ? bossGold.Value : 1f);
            float xpMul = xpMult.Value * (isRage ? rageXp.Value : 1f) * (isBoss ? bossXp.Value : 1f);

            // Gold and experience are already granted vanilla style, so only
            // the extra part is paid here
            if (goldMul > 1.001f || xpMul > 1.001f)
            {
                // Rewards are based on the values in the body's DeathRewards component; without
                // one, no extra gold or experience is paid.
                var rw = body.GetComponent<DeathRewards>();
                if (rw)
                {
                    // Only the part above 1 is paid. With 20 vanilla gold and a total multiplier
                    // of 6 the extra is 20 × 5 = 100, and a cap of 50 lowers it to 50.
                    float extraGold = goldMul > 1f ? rw.goldReward * (goldMul - 1f) : 0f;
                    float extraXp = xpMul > 1f ? rw.expReward * (xpMul - 1f) : 0f;
                    if (goldCap.Value > 0f) extraGold = Mathf.Min(extraGold, goldCap.Value);
                    if (xpCap.Value > 0f) extraXp = Mathf.Min(extraXp, xpCap.Value);

                    // Gold goes to the killer's master and only when at least 1 whole unit is due;
                    // the cast to uint drops any fraction.
                    if (extraGold >= 1f && r.attackerMaster)
                    {
                        // Only money actually given is added to the run summary.
                        r.attackerMaster.GiveMoney((uint)extraGold);
                        stats.gold += extraGold;
                    }
                    if (extraXp >= 1f)
                    {
                        // Experience is counted in the summary whether it is given to the killer
                        // or shared with the team.
                        stats.xp += extraXp;
                        // With a known attacker body the experience is awarded from the victim's
                        // position; otherwise it goes to the player team as a whole.
                        if (r.attackerBody && ExperienceManager.instance)
                            ExperienceManager.instance.AwardExperience(body.corePosition, r.attackerBody, (ulong)extraXp);
                        else if (TeamManager.instance) // team experience is shared between players
                            TeamManager.instance.GiveTeamExperience(TeamIndex.Player, (ulong)extraXp);
                    }
                }
            }

            // A rage kill rolls its own drop chance and uses the rage weights instead of the
            // normal per-kill drop.
            if (isRage)
            {
                stats.ragesKilled++;

                // Example: a 100% chance and a count of 2.4 give 2 drops after rounding.
                if (UnityEngine.Random.value * 100f < rageDropChance.Value)
                    for (int k = 0; k < Mathf.RoundToInt(rageDropCount.Value); k++)
                        DropOne(body.corePosition, rageW1.Value, rageW2.Value, rageW3.Value);

                // Removed so the body is not treated as a rage mob again.
                rages.Remove(body);
            }
            else if (dropChance.Value > 0f && UnityEngine.Random.value * 100f < dropChance.Value)
            {
                // Normal kills roll the per-kill chance once; at 0 nothing is rolled.
                DropOne(body.corePosition, dropW1.Value, dropW2.Value, dropW3.Value);
            }

            // Boss drops come on top of any rage or normal drop and use the rage tier weights.
            if (isBoss)
                for (int k = 0; k < Mathf.RoundToInt(bossDrops.Value); k++)
                    DropOne(body.corePosition, rageW1.Value, rageW2.Value, rageW3.Value);
        }

        /// <summary>
        /// Chooses a tier by relative weight, picks a random item still available in that tier for
        /// this run, and throws it upward from just above the position.
        /// </summary>
        private static void DropOne(Vector3 pos, float w1, float w2, float w3)
        {
            var run = Run.instance;
            if (!run) return;
            float total = w1 + w2 + w3;
            // With no run, or all weights at 0 or below, nothing drops and nothing is counted.
            if (total <= 0f) return;

            // Available drop lists of the current run
            float roll = UnityEngine.Random.value * total;
            List<PickupIndex> list = roll < w1 ? run.availableTier1DropList
                                   : roll < w1 + w2 ? run.availableTier2DropList
                                                    : run.availableTier3DropList;
            // An empty tier list ends the drop without falling back to another tier.
            if (list == null || list.Count == 0) return;

            PickupIndex pi = list[UnityEngine.Random.Range(0, list.Count)];
            // Mostly upward velocity with a small random sideways push, so several drops spread
            // out.
            var vel = Vector3.up * 20f + new Vector3(UnityEngine.Random.Range(-5f, 5f), 0f, UnityEngine.Random.Range(-5f, 5f));
            PickupDropletController.CreatePickupDroplet(pi, pos + Vector3.up * 1.5f, vel);
            // Counted only after a droplet was created.
            stats.items++;
        }

        // ---------------- loop ----------------
        private void Update()
        {
            // Nothing runs until the catalogs are snapshotted.
            if (!ready) return;
            // Network setup and config sending run every frame, even outside a run.
            CheckNet();

            if (toggleKey.Value.IsDown())
            {
                // Local only: the toggle changes this machine's bodies, cap and directors and is
                // never sent to other players.
                modEnabled = !modEnabled;
                ApplyAll();
                Say(modEnabled ? "Mod ENABLED" : "Mod DISABLED");
            }

            // Outside a run the time factor and stage marker are reset, so the next run starts
            // neutral and its first stage triggers an ApplyAll.
            if (Run.instance == null) { timeFactor = 1f; lastStage = -1; return; }

            // Heavy stuff on a timer, not every frame
            dirTimer += Time.unscaledDeltaTime;
            // Driven by unscaled time, so these checks keep their pace when the game's time scale
            // changes.
            if (dirTimer >= Mathf.Max(0.1f, checkInterval.Value))
            {
                dirTimer = 0f;
                // Reapplied each interval because directors created after the last apply, for
                // example on a new stage, otherwise keep vanilla values.
                ApplyDirectors();

                if (debugLog.Value)
                {
                    // Adds the interval length, not real time, so the 5 second log pace follows
                    // the checks.
                    logTimer += Mathf.Max(0.1f, checkInterval.Value);
                    if (logTimer >= 5f) { logTimer = 0f; LogDebug(); }
                }

                // per minute growth, reapplied only when it changed by 5%
                float f = 1f + timeScale.Value / 100f * (Run.instance.GetRunStopwatch() / 60f);
                // Rounded to steps of 0.05 so ApplyAll runs only when growth crosses a step.
                // Example: 10% per minute after 4.2 minutes gives 1.42, stored as 1.4.
                f = Mathf.Round(f * 20f) / 20f;
                // A new growth step rescales every prefab and live body, since health and damage
                // carry the factor.
                if (!Mathf.Approximately(f, timeFactor)) { timeFactor = f; ApplyAll(); }

                int st = StageNumber();
                // A stage change re-evaluates every stage rule through ApplyAll.
                if (st != lastStage) { lastStage = st; ApplyAll(); }

                // Clients only forget rage mobs that are gone, the host
                // handles their lifetime
                if (!NetworkServer.active) CleanupRages();
                // Model scales of destroyed bodies are dropped on host and client alike.
                foreach (var k in origScale.Keys.Where((k) => !k).ToList()) origScale.Remove(k);

                // Runs on every machine so elite multipliers reach elites seen locally.
                CheckElites();
                // Lifetime expiry is enforced by the host only.
                if (NetworkServer.active && modEnabled) CheckRageLifetime();
            }

            if (rageOn.Value && modEnabled && NetworkServer.active)
            {
                // Scaled deltaTime, so rage attempts slow down or pause along with game time.
                rageTimer += Time.deltaTime;
                float iv = Mathf.Max(1f, rageInterval.Value);
                // A successful attempt restarts the interval. When no candidate was found, the
                // timer is set to half a second below the interval, so the next try comes about
                // 0.5 seconds later.
                if (rageTimer >= iv) rageTimer = TryRage() ? 0f : Mathf.Max(0f, iv - 0.5f);
            }
        }

        /// <summary>
        /// Writes the alive monster count, the current cap and the key fields of each director to
        /// the BepInEx log.
        /// </summary>
        private void LogDebug()
        {
            var dirs = FindObjectsOfType<CombatDirector>();
            // Counts members of the Monster team only.
            var mon = TeamComponent.GetTeamMembers(TeamIndex.Monster).Count;
            var td = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            Logger.LogInfo(string.Format("[MobStatsUI] directors={0} monstersAlive={1} cap={2}",
                dirs.Length, mon, td != null ? td.softCharacterLimit : -1));
            foreach (var d in dirs)
                Logger.LogInfo(string.Format("  {0}: credit={1:0} mult={2} series={3}-{4} skip={5} elite={6} dist={7}",
                    d.name, d.monsterCredit, d.creditMultiplier,
                    d.minSeriesSpawnInterval, d.maxSeriesSpawnInterval,
                    d.maximumNumberToSpawnBeforeSkipping, d.eliteBias, d.spawnDistanceMultiplier));
        }

        /// <summary>
        /// The first stage is 1, so after two cleared stages this returns 3; with no run it returns
        /// 1.
        /// </summary>
        private static int StageNumber()
        {
            if (!Run.instance) return 1;
            return Run.instance.stageClearCount + 1;
        }

        /// <summary>
        /// Returns mult raised to the number of upgrades reached at the current stage.
        /// </summary>
        private static float StageMul(StageRule r)
        {
            int st = StageNumber();
            // first and every are rounded and held at 1 or more, so a schedule value of 0 or a
            // fraction cannot divide by zero.
            int first = Mathf.Max(1, Mathf.RoundToInt(r.first.Value));
            if (st < first) return 1f;
            int every = Mathf.Max(1, Mathf.RoundToInt(r.every.Value));
            // Example with first 5 and every 5: stage 5 gives 1 upgrade, stage 9 still 1, stage 10
            // gives 2.
            int n = 1 + (st - first) / every;
            int max = Mathf.RoundToInt(r.max.Value);
            // A max of 0 or below means unlimited; with max 3, stage 30 stops at 3 upgrades.
            if (max > 0) n = Mathf.Min(n, max);
            // Negative multipliers are treated as 0, so the factor is never negative.
            return Mathf.Pow(Mathf.Max(0f, r.mult.Value), n);
        }
        private static float StageHp() { return StageMul(stHp); }
        private static float StageDmg() { return StageMul(stDmg); }
        private static float StageCredit() { return StageMul(stCredit); }

        // Every new elite is reapplied once, so the elite multipliers
        // reach it even when it became elite after spawning
        private static readonly HashSet<CharacterBody> eliteDone = new HashSet<CharacterBody>();
        /// <summary>
        /// Reapplies each enemy elite once and tops it back up to full health if it was full before
        /// its max health grew.
        /// </summary>
        private static void CheckElites()
        {
            if (!modEnabled) return;
            // Destroyed bodies are dropped first so the set does not keep growing through a run.
            eliteDone.RemoveWhere((b) => !b);
            foreach (var b in FindObjectsOfType<CharacterBody>())
            {
                if (!b || !IsEnemy(b) || !b.isElite) continue;
                // A body is handled only once even if it stays elite, which keeps these refreshes
                // rare.
                if (eliteDone.Contains(b)) continue;
                eliteDone.Add(b);

                // An elite at full health is kept at full health after the
                // max health change
                var hc = b.healthComponent;
                // Full means above 99%, and a zero max health is ignored to avoid dividing by
                // zero.
                bool full = hc && hc.fullHealth > 0f && hc.health / hc.fullHealth > 0.99f;
                ApplyBody(b);
                // Healing happens only on the host and only for a living body.
                if (full && NetworkServer.active && hc.alive) hc.HealFraction(1f, default(ProcChainMask));
            }
        }

        /// <summary>
        /// On the host, kills each rage mob that has lived past the lifetime and marks it expired,
        /// so OnDeath pays nothing for it.
        /// </summary>
        private static void CheckRageLifetime()
        {
            // A lifetime of 0 or below means rage mobs never expire.
            if (rageLifetime.Value <= 0f) return;
            float now = Time.time;
            // Iterates a copy, since the death caused here can change rages while the loop runs.
            foreach (var kv in rages.ToList())
            {
                var b = kv.Key;
                // Bodies already dead or destroyed are skipped; TryRage and CleanupRages remove
                // them later.
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                if (now - kv.Value.born < rageLifetime.Value) continue;
                // Added before Suicide so the set is already filled when the death event reaches
                // OnDeath.
                expired.Add(b);
                b.healthComponent.Suicide();
            }
        }

        /// <summary>
        /// Broadcasts the run counters in three chat lines from the host when the summary is on.
        /// </summary>
        private static void PrintStats()
        {
            if (!statsOn.Value) return;
            if (!NetworkServer.active) return;
            Broadcast("<color=#80d0ff>=== MobStatsUI run summary ===</color>");
            Broadcast("Kills: " + stats.kills + " | Rage mobs: " + stats.ragesSpawned + " spawned, " + stats.ragesKilled + " killed, " + stats.expired + " expired");
            Broadcast("Bonus: " + stats.gold.ToString("0") + " gold, " + stats.xp.ToString("0") + " XP, " + stats.items + " items");
        }

        // ---------------- rage mob ----------------
        private static float Rnd(float a, float b) { return UnityEngine.Random.Range(Mathf.Min(a, b), Mathf.Max(a, b)); }

        /// <summary>
        /// On the host, picks a random living enemy and makes it a rage mob with random size and
        /// speed factors. A true result means the attempt is finished, including when the cap or
        /// chance blocked it; false means no candidate existed.
        /// </summary>
        private static bool TryRage()
        {
            // Drop mobs the game destroyed while we were holding them
            foreach (var k in rages.Keys.Where((k) => !k || !k.healthComponent || !k.healthComponent.alive).ToList()) rages.Remove(k);
            // Stored scales of destroyed bodies are dropped here as well.
            foreach (var k in origScale.Keys.Where((k) => !k).ToList()) origScale.Remove(k);

            // The cap is rounded, so 1.4 allows 1 rage mob at a time.
            if (rages.Count >= Mathf.RoundToInt(rageMax.Value)) return true;
            // Example: at 30%, rolls from 30 upward fail, so about 70% of attempts do nothing but
            // still restart the timer.
            if (UnityEngine.Random.value * 100f >= rageChance.Value) return true;

            // A candidate must be a living enemy with a snapshot, not already a rage mob and not a
            // champion, and must be elite when the elite-only setting is on.
            var list = FindObjectsOfType<CharacterBody>().Where((b) => b && IsEnemy(b)
                && b.healthComponent && b.healthComponent.alive && !rages.ContainsKey(b) && snaps.ContainsKey(b.bodyIndex)
                && !b.isChampion && (!rageElite.Value || b.isElite)).ToList();
            if (list.Count == 0) return false;

            var target = list[UnityEngine.Random.Range(0, list.Count)];
            // Each range is sorted by Rnd, so a min above max still picks between them.
            var r = new Rage
            {
                size = Rnd(rageSMin.Value, rageSMax.Value),
                ms = Rnd(rageMMin.Value, rageMMax.Value),
                atk = Rnd(rageAMin.Value, rageAMax.Value),
                hp = rageHp.Value,
                dmg = rageDmg.Value,
                born = Time.time,
            };
            // Registered before ApplyBody, so Set and ApplyScale find the rage factors.
            rages[target] = r;
            ApplyBody(target);
            // Healed to full, since ApplyBody just raised max health.
            target.healthComponent.HealFraction(1f, default(ProcChainMask));
            stats.ragesSpawned++;

            if (rageAnnounce.Value) Broadcast("<color=#ff3030>A RAGE MOB has appeared!</color>");

            // The random values go to clients so their copy of the body matches.
            SendRage(target, r);
            return true;
        }

        // ---------------- network sync ----------------
        private const short MsgRage = 29101;
        /// <summary>
        /// Message type numbers used to register handlers and to send; host and client must use the
        /// same ones.
        /// </summary>
        private const short MsgCfg = 29102;
        private const short MsgHello = 29103;

        /// <summary>
        /// The client the handlers were registered on; a new client object means fresh registration
        /// and a new hello.
        /// </summary>
        private static NetworkClient registeredClient;
        /// <summary>
        /// Set once the hello handler is registered on the server, and cleared when the server
        /// stops so it is registered again next time.
        /// </summary>
        private static bool serverHandlers;
        // A single hello can be lost, so it is sent more than once
        private static bool helloPending;
        /// <summary>
        /// helloAt is the unscaled time of the next hello, with 0 meaning not yet scheduled;
        /// helloSent counts hellos already sent.
        /// </summary>
        private static float helloAt;
        private static int helloSent;

        /// <summary>
        /// Called every frame: registers the handlers, sends pending config changes as host, asks
        /// the host for its settings as a client, and restores local values when no longer
        /// connected to a host.
        /// </summary>
        private static void CheckNet()
        {
            if (NetworkServer.active)
            {
                if (!serverHandlers)
                {
                    NetworkServer.RegisterHandler(MsgHello, OnHello);
                    serverHandlers = true;
                }
                // A machine that starts hosting drops any host values it took as a client.
                if (syncedActive) RestoreLocal();

                // Waits until 0.75 seconds pass with no further change, so dragging a slider sends
                // one batch instead of one per step.
                if (cfgDirty && Time.unscaledTime - cfgDirtyAt > 0.75f)
                {
                    cfgDirty = false;
                    // A null connection sends to every client.
                    SendConfig(null);
                }
            }
            else serverHandlers = false;

            if (!NetworkClient.active)
            {
                registeredClient = null;
                helloPending = false;
                // On leaving a session the client's own settings come back.
                if (syncedActive) RestoreLocal();
                return;
            }

            // The first entry of NetworkClient.allClients is used as the connection to the host.
            if (NetworkClient.allClients.Count == 0) return;
            var client = NetworkClient.allClients[0];
            if (client == null) return;

            if (client != registeredClient)
            {
                client.RegisterHandler(MsgRage, OnRageMsg);
                client.RegisterHandler(MsgCfg, OnCfgMsg);
                registeredClient = client;
                // A new client object always starts a new hello sequence.
                helloPending = true;
                helloSent = 0;
                helloAt = 0f;
            }

            if (helloPending && client.isConnected)
            {
                // Wait a few seconds after connecting, then ask twice in
                // case one is lost
                if (helloAt <= 0f) { helloAt = Time.unscaledTime + 3f; return; }
                // After the 3 second delay the first hello is sent, a second one follows 6 seconds
                // later, and then the sequence stops.
                if (Time.unscaledTime >= helloAt)
                {
                    client.Send(MsgHello, new HelloMsg());
                    helloSent++;
                    if (helloSent >= 2) helloPending = false;
                    else helloAt = Time.unscaledTime + 6f;
                }
            }
        }

        /// <summary>
        /// Answers a client's hello with the full synced config and every living rage mob, sent to
        /// that connection only.
        /// </summary>
        private static void OnHello(NetworkMessage netMsg)
        {
            if (netMsg == null || netMsg.conn == null) return;
            SendConfig(netMsg.conn);
            SendAllRages(netMsg.conn);
        }

        /// <summary>
        /// Sends each living rage mob to a single connection, so a client that joins late sees the
        /// right sizes and stats.
        /// </summary>
        private static void SendAllRages(NetworkConnection conn)
        {
            foreach (var kv in rages.ToList())
                if (kv.Key && kv.Key.healthComponent && kv.Key.healthComponent.alive)
                    SendRage(kv.Key, kv.Value, conn);
        }

        // ---------------- host settings ----------------
        private static string SerializeSynced()
        {
            // Builds section/key=value pairs for every entry that is not local-only, with key and
            // value URI-escaped, and joins them with '|'.
            var parts = all.Where(e => !localOnly.Contains(e))
                .Select(e => Uri.EscapeDataString(e.Definition.Section + "/" + e.Definition.Key) + "=" +
                             Uri.EscapeDataString(e.GetSerializedValue()));
            return string.Join("|", parts);
        }

        /// <summary>
        /// Splits the serialized settings into numbered parts under a new version number and sends
        /// them to one connection or to all clients.
        /// </summary>
        private static void SendConfig(NetworkConnection conn)
        {
            if (!NetworkServer.active) return;
            string data = SerializeSynced();
            // Sent in parts of 600 characters each
            int total = Mathf.Max(1, (data.Length + 600 - 1) / 600);
            // A new version for each send lets a client drop parts left over from an older send.
            int ver = ++syncVersion;
            for (int i = 0; i < total; i++)
            {
                int s = i * 600;
                var m = new ConfigChunkMsg
                {
                    ver = ver, idx = i, total = total,
                    part = s < data.Length ? data.Substring(s, Mathf.Min(600, data.Length - s)) : ""
                };
                if (conn != null) conn.Send(MsgCfg, m);
                else NetworkServer.SendToAll(MsgCfg, m);
            }
        }

        /// <summary>
        /// Collects config parts on a client and applies the settings once every part of one
        /// version has arrived.
        /// </summary>
        private static void OnCfgMsg(NetworkMessage netMsg)
        {
            // The message is read before the early returns below.
            var m = netMsg.ReadMessage<ConfigChunkMsg>();
            if (NetworkServer.active) return; // we are the host, we already use the real settings
            if (!ready) return;

            // A new version or a different part count discards the partial buffer and starts
            // again.
            if (m.ver != cfgVer || cfgParts == null || cfgParts.Length != m.total)
            {
                cfgVer = m.ver;
                cfgParts = new string[Mathf.Max(1, m.total)];
                cfgGot = 0;
            }
            // Part indices outside the buffer are ignored.
            if (m.idx < 0 || m.idx >= cfgParts.Length) return;
            // A repeated part is stored only once, so duplicates do not count toward completion.
            if (cfgParts[m.idx] == null) { cfgParts[m.idx] = m.part ?? ""; cfgGot++; }
            if (cfgGot < cfgParts.Length) return; // still waiting for the other parts

            // Parts are joined by index, so the order of arrival does not matter.
            string data = string.Concat(cfgParts);
            cfgParts = null;
            ApplySynced(data);
        }

        /// <summary>
        /// Overwrites the synced entries with the host's values, backing up the client's own values
        /// the first time, then reapplies everything.
        /// </summary>
        private static void ApplySynced(string data)
        {
            if (I == null) return;
            var synced = all.Where(e => !localOnly.Contains(e)).ToList();

            // The backup is taken only on entry to synced mode, so later config messages never
            // overwrite the client's real values.
            if (!syncedActive)
            {
                // Our own settings go back untouched as soon as the client
                // leaves, so the local file is never saved with these values
                localBackup.Clear();
                foreach (var e in synced) localBackup[e] = e.GetSerializedValue();
                // Turning off save-on-set keeps the host's values out of the config file while
                // they are in use.
                I.Config.SaveOnConfigSet = false;
                syncedActive = true;
                Say("Settings are now taken from the host");
            }

            // The host sends the full settings as key=value pairs
            var vals = new Dictionary<string, string>();
            // A pair that does not split into exactly two pieces on '=' is skipped.
            foreach (var part in data.Split('|'))
            {
                var kv = part.Split('=');
                if (kv.Length != 2) continue;
                vals[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
            }

            // suppress keeps each changed entry from reapplying and from marking the config to
            // send; one ApplyAll follows.
            suppress = true;
            foreach (var e in synced)
            {
                string v;
                // Entries the host did not send keep their current value, and a value that fails
                // to parse is ignored.
                if (vals.TryGetValue(e.Definition.Section + "/" + e.Definition.Key, out v))
                    try { e.SetSerializedValue(v); } catch { }
            }
            suppress = false;
            ApplyAll();
        }

        /// <summary>
        /// Puts back the client's own values, turns saving back on, saves the file and reapplies;
        /// it does nothing when no host values are in use.
        /// </summary>
        private static void RestoreLocal()
        {
            if (!syncedActive || I == null) return;
            // The restore runs as one batch with a single ApplyAll at the end.
            suppress = true;
            foreach (var kv in localBackup)
                try { kv.Key.SetSerializedValue(kv.Value); } catch { }
            suppress = false;
            localBackup.Clear();
            syncedActive = false;
            I.Config.SaveOnConfigSet = true;
            // Saving failures are ignored so the restore always finishes.
            try { I.Config.Save(); } catch { }
            // ApplyAll only after the catalogs are ready; the quit handler may run at any time.
            if (ready) ApplyAll();
        }

        // ---------------- synced settings state ----------------
        // Settings that are never taken from the host
        private static readonly HashSet<ConfigEntryBase> localOnly = new HashSet<ConfigEntryBase>();

        // Our own values, so the synced ones never get written to the file
        private static readonly Dictionary<ConfigEntryBase, string> localBackup = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// True while the client runs on host values and localBackup holds its own.
        /// </summary>
        private static bool syncedActive;
        /// <summary>
        /// Version of the config parts now being collected; -1 before any message has arrived.
        /// </summary>
        private static int cfgVer = -1;

        // ---------------- settings sent by the host ----------------
        private static bool cfgDirty;
        /// <summary>
        /// Unscaled time of the last marked change, used for the 0.75 second delay before sending.
        /// </summary>
        private static float cfgDirtyAt;
        /// <summary>
        /// Raised for every send, so each batch has a version number of its own.
        /// </summary>
        private static int syncVersion;
        /// <summary>
        /// cfgGot counts distinct parts received for the current version, and cfgParts holds them
        /// by index until all have arrived.
        /// </summary>
        private static int cfgGot;
        private static string[] cfgParts;

        // ---------------- rage sync ----------------
        private static void SendRage(CharacterBody b, Rage r, NetworkConnection conn = null)
        {
            // Only the host sends, and a body without a NetworkIdentity cannot be named on
            // clients, so it is skipped.
            if (!NetworkServer.active || !b) return;
            var ni = b.GetComponent<NetworkIdentity>();
            if (!ni) return;
            // The netId lets the client find its own copy of the body.
            var m = new RageNetMsg { id = ni.netId, size = r.size, ms = r.ms, atk = r.atk, hp = r.hp, dmg = r.dmg };
            if (conn != null) conn.Send(MsgRage, m);
            else NetworkServer.SendToAll(MsgRage, m);
        }

        /// <summary>
        /// Records the rage factors the host sent for a body that exists on this client and applies
        /// them to it at once.
        /// </summary>
        private static void OnRageMsg(NetworkMessage netMsg)
        {
            var m = netMsg.ReadMessage<RageNetMsg>();
            // The host already has the real values
            if (NetworkServer.active || !ready) return;

            // A body not yet spawned on this client is ignored; a later hello answer can resend
            // it.
            var go = ClientScene.FindLocalObject(m.id);
            if (!go) return;
            var b = go.GetComponent<CharacterBody>();
            if (!b) return;

            // born is the client's own time; clients never expire rage mobs, so it only fills the
            // field.
            rages[b] = new Rage { size = m.size, ms = m.ms, atk = m.atk, hp = m.hp, dmg = m.dmg, born = Time.time };
            ApplyBody(b);
        }

        /// <summary>
        /// Removes rage entries whose bodies are gone or dead; Update calls it on clients, since
        /// the host also removes them in OnDeath and TryRage.
        /// </summary>
        private static void CleanupRages()
        {
            foreach (var k in rages.Keys.Where((k) => !k || !k.healthComponent || !k.healthComponent.alive).ToList()) rages.Remove(k);
        }

        /// <summary>
        /// Rage mobs killed by the lifetime check, so OnDeath can withhold their rewards.
        /// </summary>
        private static readonly HashSet<CharacterBody> expired = new HashSet<CharacterBody>();
        /// <summary>
        /// Run counters on the host, replaced by a fresh object when each run starts.
        /// </summary>
        private static RunStats stats = new RunStats();
        private class RunStats
        {
            public int kills, ragesSpawned, ragesKilled, expired, items;
            public float gold, xp;
        }

        // Switched by the toggle key, local to each player
        private static bool modEnabled = true;
        /// <summary>
        /// -1 until the vanilla monster cap is read; ApplyAll changes the cap only when this is
        /// above 0.
        /// </summary>
        private static int origMonsterCap = -1;
        /// <summary>
        /// The last stage number ApplyAll ran for; -1 makes the first check in a run apply.
        /// </summary>
        private static int lastStage = -1;
        /// <summary>
        /// Per-minute growth factor for health and damage, held at 1 outside a run.
        /// </summary>
        private static float timeFactor = 1f;
    }
}
