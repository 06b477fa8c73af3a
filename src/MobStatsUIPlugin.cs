/*
 * Scales enemy stats, director spawning, kill rewards and item drops from BepInEx config entries
 * shown in Risk of Options, and adds stage upgrades, run-time growth and a random rage mob. Awake
 * binds every entry. OnGameLoaded snapshots each body prefab's stats and sets ready, and from then
 * on Set computes stats from those snapshots times the current settings, so applying again never
 * compounds. Update runs a periodic check that reapplies directors, time growth, stage changes,
 * elites and rage lifetimes, and drains a frame-budgeted work queue of body refreshes. The host
 * sends its shared settings and state to clients, which back up their own values and restore them
 * on disconnect. A HUD pass shortens huge health texts, and floating TextMeshPro numbers show the
 * local player's huge hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace MobStatsUI
{
    /// <summary>
    /// Hard dependency: BepInEx loads this plugin only when Risk of Options is present, because
    /// every setting is registered with its ModSettingsManager.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    public class MobStatsUIPlugin : BaseUnityPlugin
    {
        public const string Guid = "galvarel.MobStatsUI";
        public const string Name = "MobStatsUI";
        public const string Version = "5.9.6";

        /// <summary>
        /// Set to this instance in Awake; static helpers go through it for Logger, Config and
        /// StartCoroutine, and skip that work while it is still null.
        /// </summary>
        static MobStatsUIPlugin I;
        /// <summary>
        /// False until OnGameLoaded has taken the prefab snapshots; ApplyAll, Update, OnBodyStart
        /// and the client message handlers do nothing before then.
        /// </summary>
        static bool ready;
        /// <summary>
        /// While true, Changed and the Config.SettingChanged handler ignore edits, so batch writes
        /// (paste, reset, host sync, restore) cause one ApplyAll and one dirty mark instead of one
        /// per entry.
        /// </summary>
        static bool suppress;
        /// <summary>
        /// dirTimer counts unscaled seconds toward the check interval, rageTimer counts scaled
        /// seconds toward the rage interval, and logTimer adds one check interval per check until 5
        /// s of debug logging are due.
        /// </summary>
        float dirTimer, rageTimer, logTimer;

        // ---------------------------------------------------------------
        // Mob stat settings
        // ---------------------------------------------------------------
        static ConfigEntry<float> health, regen, shield, moveSpeed, attackSpeed, damage, accel, jump, armorAdd, critAdd, sizeMult, timeScale;
        /// <summary>
        /// Read in ApplyBody and ApplyAll: when off, bodies whose index is in survivors get neutral
        /// multipliers, so only their rage values (if any) change them.
        /// </summary>
        static ConfigEntry<bool> affectSurvivors;

        /// <summary>
        /// Prefab stat values taken once at load. Set always multiplies these, never the body's
        /// current fields, so the same setting applied twice gives the same result.
        /// </summary>
        struct Snap
        {
            public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, levelMaxShield;
            public float baseMoveSpeed, levelMoveSpeed, baseAttackSpeed, levelAttackSpeed, baseDamage, levelDamage;
            public float baseArmor, baseCrit, baseAcceleration, baseJumpPower, levelJumpPower;
            public bool champion;
        }
        /// <summary>
        /// Filled in OnGameLoaded for every body prefab with a CharacterBody; ApplyBody and the
        /// rage candidate filter ignore bodies whose index has no entry.
        /// </summary>
        static readonly Dictionary<BodyIndex, Snap> snaps = new Dictionary<BodyIndex, Snap>();
        /// <summary>
        /// Body indexes of all survivor prefabs; used to leave player characters unchanged unless
        /// affectSurvivors is on.
        /// </summary>
        static readonly HashSet<BodyIndex> survivors = new HashSet<BodyIndex>();

        /// <summary>
        /// Extra multipliers (and flat armor and crit adds) for one category, applied by ApplyGroup
        /// on top of the Mobs values; size is used separately by ApplyScale.
        /// </summary>
        class Group
        {
            public ConfigEntry<float> hp, regen, shield, ms, atk, dmg, accel, jump, armor, crit, size;
        }
        /// <summary>
        /// bossG applies to bodies whose snapshot is a champion, eliteG to bodies whose live
        /// isElite is true; a body can get both.
        /// </summary>
        static Group bossG, eliteG;
        static ConfigEntry<float> bossGold, bossXp, bossWeight;

        /// <summary>
        /// chance is a percent, count is rounded to whole items, and the three weights are relative
        /// chances of white, green and red; RollDrop reads them.
        /// </summary>
        class DropCfg { public ConfigEntry<float> chance, count, w1, w2, w3; }
        static DropCfg bossDrop, eliteDrop;

        /// <summary>
        /// Director settings written by ApplyDirectors on every check, each through a Tracked so
        /// the game's own value is multiplied rather than the last result.
        /// </summary>
        static ConfigEntry<float> creditMult, spawnSpeed, perSeries, capMult, eliteMult, distMult;
        /// <summary>
        /// Reward multipliers for ordinary kills; OnDeath pays only the part above 1 on top of the
        /// game's own reward, and the caps limit that extra per kill.
        /// </summary>
        static ConfigEntry<float> goldMult, xpMult, goldCap, xpCap, dropChance, dropW1, dropW2, dropW3;
        static ConfigEntry<bool> rageOn, rageAnnounce, rageElite;
        /// <summary>
        /// Rage mob timing: interval between attempts, success chance in percent, how many may live
        /// at once, and lifetime in seconds (0 turns expiry off).
        /// </summary>
        static ConfigEntry<float> rageInterval, rageChance, rageMax, rageLifetime;
        /// <summary>
        /// Fixed health and damage multipliers plus random ranges for size, move speed and attack
        /// speed; Rnd draws each value when a rage mob is chosen.
        /// </summary>
        static ConfigEntry<float> rageHp, rageDmg, rageSMin, rageSMax, rageMMin, rageMMax, rageAMin, rageAMax;
        static ConfigEntry<float> rageGold, rageXp, rageDropChance, rageDropCount, rageW1, rageW2, rageW3;
        /// <summary>
        /// The shared stage schedule; MakeRule gives every StageRule these same three entries, so
        /// all stage multipliers upgrade on the same stages.
        /// </summary>
        static ConfigEntry<float> stageFirst, stageEvery, stageMax;
        /// <summary>
        /// One stat's stage multiplier plus references to the shared schedule; StageMul turns it
        /// into a power of mult.
        /// </summary>
        class StageRule { public ConfigEntry<float> mult, first, every, max; }
        static StageRule stHp, stDmg, stMs, stAtk, stCredit;
        /// <summary>
        /// Multipliers chosen for one rage body; born is Time.time when it was made (on a client,
        /// when the message arrived) and is compared with the lifetime on the host.
        /// </summary>
        class Rage { public float size, ms, atk, hp, dmg, born; }
        /// <summary>
        /// Rage bodies and their values; destroyed or dead keys are pruned in TryRage, CleanupRages
        /// and OnDeath.
        /// </summary>
        static readonly Dictionary<CharacterBody, Rage> rages = new Dictionary<CharacterBody, Rage>();
        /// <summary>
        /// The model localScale first seen for each enemy body; ApplyScale always scales from this,
        /// so changing the size settings does not multiply an already scaled model.
        /// </summary>
        static readonly Dictionary<CharacterBody, Vector3> origScale = new Dictionary<CharacterBody, Vector3>();
        /// <summary>
        /// Rage bodies killed by CheckRageLifetime; OnDeath removes them here, counts them as
        /// expired and gives no reward or drop.
        /// </summary>
        static readonly HashSet<CharacterBody> expired = new HashSet<CharacterBody>();

        /// <summary>
        /// Stored as a KeyboardShortcut; Update polls IsDown each frame to flip modEnabled.
        /// </summary>
        static ConfigEntry<KeyboardShortcut> toggleKey;
        static ConfigEntry<bool> statsOn, debugLog;
        static ConfigEntry<bool> shortHp, bigDmg;
        static ConfigEntry<float> bigDmgMin, bigDmgHeight, bigDmgLife, outAllW;
        static ConfigEntry<bool> outAll;
        static ConfigEntry<Color> outAllC;
        static ConfigEntry<float> checkInterval;

        /// <summary>
        /// Flipped by the toggle key. When false, Set, ApplyScale, ApplyBossWeight and
        /// ApplyDirectors write neutral values instead of skipping, which puts vanilla stats and
        /// director values back; OnDeath and CheckElites do nothing.
        /// </summary>
        static bool modEnabled = true;
        /// <summary>
        /// The Monster team's soft limit read at load; -1 until then, and ApplyAll only rewrites
        /// the cap while it is positive.
        /// </summary>
        static int origMonsterCap = -1;
        /// <summary>
        /// -1 means no stage seen; Update sets it back to -1 outside a run so the first check of
        /// the next run calls ApplyAll.
        /// </summary>
        static int lastStage = -1;
        /// <summary>
        /// Run-time growth factor in 5% steps, multiplying health and damage in Set; it is 1
        /// outside a run.
        /// </summary>
        static float timeFactor = 1f;

        /// <summary>
        /// Keyed by the DamageColorIndex value as an int, with -1 standing for the Crit entry.
        /// </summary>
        static readonly Dictionary<int, DmgTypeCfg> dmgCfg = new Dictionary<int, DmgTypeCfg>();
        /// <summary>
        /// size and outW are float entries; color and outC may stay null when binding the colors
        /// failed.
        /// </summary>
        class DmgTypeCfg { public string name; public int index; public ConfigEntry<float> size, outW; public ConfigEntry<Color> color, outC; }

        /// <summary>
        /// Face color default for the per-type color entry, and the color used when that entry
        /// could not be bound.
        /// </summary>
        static Color FallbackColor(string name)
        {
            switch (name)
            {
                case "Bleed": return new Color32(160, 0, 8, 255);
                case "Item": return new Color32(255, 170, 0, 255);
                default: return Color.white;
            }
        }
        /// <summary>
        /// Red outline for Crit, black for every other type.
        /// </summary>
        static Color FallbackOutline(string name)
        {
            return name == "Crit" ? new Color32(255, 10, 0, 255) : Color.black;
        }
        /// <summary>
        /// Last monster team level seen by RefreshOnLevelUp; -1 so the first check counts as a
        /// level change.
        /// </summary>
        static long lastTeamLevel = -1;
        /// <summary>
        /// Counters for the run summary; replaced at each run start and broadcast by the host at
        /// game over.
        /// </summary>
        class RunStats { public int kills, ragesSpawned, ragesKilled, expired, items; public float gold, xp; }
        static RunStats stats = new RunStats();

        // Host sync
        static float hostTimeFactor = 1f;
        /// <summary>
        /// Stage number reported by the host; StageNumber uses it on a client once hostState is
        /// set.
        /// </summary>
        static int hostStage = 1;
        /// <summary>
        /// Version of the config chunk set being assembled on a client; -1 before any chunk
        /// arrived.
        /// </summary>
        static int cfgVer = -1;
        /// <summary>
        /// The player's own serialized values of shared entries, captured when host settings first
        /// arrive and written back by RestoreLocal; a paste while synced updates this backup.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, string> localBackup = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Entries that stay per player: never serialized, never sent to clients and never
        /// overwritten by host sync or a pasted code. ResetAll still resets them.
        /// </summary>
        static readonly HashSet<ConfigEntryBase> localOnly = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Custom message type ids registered with UNet handlers; host and clients must use the
        /// same values.
        /// </summary>
        const short MsgRage = 29101, MsgCfg = 29102, MsgHello = 29103, MsgState = 29104;
        /// <summary>
        /// Remaining refresh passes after a monster level change; set to 3 and lowered once per
        /// check.
        /// </summary>
        static int levelPasses;
        /// <summary>
        /// Every bound entry in binding order; the settings code, host sync and ResetAll all
        /// iterate it.
        /// </summary>
        static readonly List<ConfigEntryBase> all = new List<ConfigEntryBase>();
        /// <summary>
        /// Elite bodies already re-applied once by CheckElites; destroyed ones are pruned there.
        /// </summary>
        static readonly HashSet<CharacterBody> eliteDone = new HashSet<CharacterBody>();
        /// <summary>
        /// Enemy bodies that already had a full apply from CheckElites or PumpWork, so CheckElites
        /// applies each new enemy once.
        /// </summary>
        static readonly HashSet<CharacterBody> bodyDone = new HashSet<CharacterBody>();
        /// <summary>
        /// True on a client after a StateMsg arrived; then StageNumber and the time factor follow
        /// the host. Cleared outside a run.
        /// </summary>
        static bool hostState;
        /// <summary>
        /// The NetworkClient whose handlers were registered; a different client object triggers
        /// registration and a new hello sequence.
        /// </summary>
        static NetworkClient registeredClient;
        /// <summary>
        /// Whether the host registered its MsgHello handler; reset when not hosting, so
        /// registration repeats for the next hosted session.
        /// </summary>
        static bool serverHandlers;
        /// <summary>
        /// helloPending means hello messages are still due; syncedActive means host values
        /// currently replace the player's shared settings.
        /// </summary>
        static bool helloPending, syncedActive;
        /// <summary>
        /// Set by any config change; the host sends its config once no further change has happened
        /// for 0.75 s.
        /// </summary>
        static bool cfgDirty;
        /// <summary>
        /// helloAt is the unscaled time of the next hello (0 = not scheduled); cfgDirtyAt is the
        /// time of the latest config change.
        /// </summary>
        static float helloAt, cfgDirtyAt;
        /// <summary>
        /// helloSent counts hellos sent on this client; syncVersion numbers each config send on the
        /// host; cfgGot counts distinct chunks received.
        /// </summary>
        static int helloSent, syncVersion, cfgGot;
        /// <summary>
        /// Chunk buffer for the config being received; null between complete sets.
        /// </summary>
        static string[] cfgParts;
        /// <summary>
        /// Embedded base64 image data that LoadIcon decodes when no icon.png file is found.
        /// </summary>
        const string IconData = "iVBORw0KGgoAAAANSUhEUgAAAQAAAAEACAIAAADTED8xAAAE10lEQVR4nO3cTW7TUABG0RR1DR0zYswiWASjLq4jFtEVsQjEoKJCEaRObL9n5Z4zReCk/a6fw9/D5y9fT1D1afYLgJkEQJoASBMAaQIgTQCkCYA0AZAmANIEQJoASBMAaQIgTQCkCYA0AZAmANIEQJoASHuc/QL+6/VJnHfl289fs1/CPxwoAIu/b2ff34P0MD8Au296/77PLWFmAKbP6c8MZmUwJwDT58ysDEYHYPpcMD6DoXO0fpYYuZNxV7J+lhu2lhGPQKbPDcY8Du0+Tetnjb33s+8JsObVH+QPStjKzWN4ffq03xge9vvv0W97w3Z/9w41jL0CuPZN2n3QEUaySwBXvTHTj5u7lsmfUK2fuRvY/gRYGLTpc2bKcjYOwPqPacpvRt/wXR6/ny2/LtbPSgu3sWHPo28M1s9lgxeyWQBLorR+lliyk60OgXEngPWz3LC1bBOAv/DDeJusbtBw3f651pjNbBDAhyFaP7f5cDnrDwGPLqTtHoDbP2sc/R/E+PjLXCsXaL6k7RuA5x/W23VFTgDSBEDaqgAuf/7w/MNWLm9pzedgJwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiDtcfYLuAc/Xl7GX/T78/P4i94fJwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpj7NfwMd+vLyMv+j35+fxF2U8JwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkLYqgG8/f1340dcndbGNy1u6vMPLHj5/+XrzTz7t+crg3X4zc5Mmbd8APAWx3q4rMlDS1gbgKZ+5Vi5w9xPAUxBr7L0f6yRtgwA+PIMcAtzmw+WsfwIfNE0NcK0xm9nmGj4KM94mqxt3Y3YIsNywtWx2mSU5aoAlluxkq4eO0YvUAJcNXsiWF1sYpQb4n4Xb2PAz58Zb1AA3G7/+0/q/Dv1Py/ftt484TR3M5Duxo4C5G9jlBDhd/64cBUFHGMleAZxuLVsJd+9Qw9gxgNO6000Jd+aYY9g3gNPsJzzuwK63wt3X6UbOGnvv53HXX/3N23twFHCVMbfOcaN0FLDcsLUMvStrgCVG7mTEI9DfPA5xwfhb5OgA3siAM7OeDuYE8EYGnGY/GM8M4M37+1dCykE+EM4P4N3ZV0QPd+Ygiz9zoADOHPPrxZ1xlyVNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKQJgDQBkCYA0gRAmgBIEwBpAiBNAKT9BtOnCa4FMicHAAAAAElFTkSuQmCC";

        /// <summary>
        /// Removes each listed character from the key before binding, so a label such as "A=B" is
        /// bound as "AB".
        /// </summary>
        static string Clean(string k)
        {
            foreach (char c in new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) k = k.Replace(c.ToString(), "");
            return k;
        }

        /// <summary>
        /// Reapplies every stat and director value right away after a setting change, unless a
        /// batch write has set suppress.
        /// </summary>
        static void Changed() { if (!suppress) ApplyAll(); }

        /// <summary>
        /// Binds a float entry and shows it as a field with up to two decimals. The min and max go
        /// only to the option field; the entry is bound without a range, so values from the file, a
        /// paste or host sync are not clamped here, and later code re-clamps some with Mathf.Max.
        /// apply wires the entry to Changed; every entry is added to all.
        /// </summary>
        ConfigEntry<float> Num(string section, string key, float def, string desc, float min, float max = 100000f, bool apply = true)
        {
            ConfigEntry<float> e = Config.Bind(section, Clean(key), def, desc);
            ModSettingsManager.AddOption(new FloatFieldOption(e, new FloatFieldConfig { Min = min, Max = max, FormatString = "{0:0.##}" }));
            if (apply) e.SettingChanged += (s, a) => Changed();
            all.Add(e);
            return e;
        }

        /// <summary>
        /// Same as Num for a checkbox, except that apply defaults to false.
        /// </summary>
        ConfigEntry<bool> Toggle(string section, string key, bool def, string desc, bool apply = false)
        {
            ConfigEntry<bool> e = Config.Bind(section, Clean(key), def, desc);
            ModSettingsManager.AddOption(new CheckBoxOption(e));
            if (apply) e.SettingChanged += (s, a) => Changed();
            all.Add(e);
            return e;
        }

        /// <summary>
        /// Binding order fixes the order of all, and with it the order of the settings code;
        /// everything here must exist before OnGameLoaded and the first ApplyAll.
        /// </summary>
        void Awake()
        {
            I = this;
            // Every Mobs entry uses apply=true, so editing it reapplies stats at once.
            health = Num("Mobs", "Max Health x", 1f, "Multiplier of base+per-level max health of all mobs", 0, 100000, true);
            regen = Num("Mobs", "Regen x", 1f, "Multiplier of health regen", 0, 100000, true);
            shield = Num("Mobs", "Max Shield x", 1f, "Multiplier of max shield", 0, 100000, true);
            moveSpeed = Num("Mobs", "Move Speed x", 1f, "Multiplier of movement speed", 0, 100000, true);
            attackSpeed = Num("Mobs", "Attack Speed x", 1f, "Multiplier of attack speed", 0, 100000, true);
            damage = Num("Mobs", "Damage x", 1f, "Multiplier of damage (this is also how hard mobs hit players)", 0, 100000, true);
            accel = Num("Mobs", "Acceleration x", 1f, "Multiplier of acceleration", 0, 100000, true);
            jump = Num("Mobs", "Jump Power x", 1f, "Multiplier of jump power", 0, 100000, true);
            armorAdd = Num("Mobs", "Armor +", 0f, "Flat armor added to all mobs", -1000f, 100000f, true);
            critAdd = Num("Mobs", "Crit Chance +", 0f, "Flat crit chance (%) added to all mobs", 0, 100000, true);
            // Scales the model transform only; ApplyScale multiplies the stored original scale by
            // this.
            sizeMult = Num("Mobs", "Size x", 1f, "Model size multiplier of all mobs (visual, host-side)", 0.1f, 50f, true);
            // Percent per minute of run time, read in Update: 10 after 15 minutes gives 1 + 0.1 ×
            // 15 = 2.5, before rounding to 5% steps.
            timeScale = Num("Mobs", "Growth per minute (%)", 0f, "Mobs get this % more health and damage for every minute of the run, on top of normal difficulty", 0, 100000, true);
            // Bound with apply=true so switching it re-evaluates every survivor body.
            affectSurvivors = Toggle("Mobs", "Also affect survivors", false, "If off, only non-survivor bodies are changed", true);

            // Boss and Elite groups are bound as full sets of extra multipliers in their own
            // sections.
            bossG = MakeGroup("Bosses", "Boss", "bosses (champions)");
            eliteG = MakeGroup("Elites", "Elite", "elite mobs");
            // Elite drops default to a 0% chance, so RollDrop returns at once until the player
            // raises it.
            eliteDrop = MakeDrop("Elites", "Elite", "an elite mob", 0f, 80f, 18f, 2f);
            // ApplyDirectors divides each director's eliteBias by this, after a floor of 0.01.
            eliteMult = Num("Elites", "Elite chance x", 1f, "Higher = more elites (director elite bias is divided by this)", 0.01f, 100000, true);

            // Multiplied with the stage credit rule into each director's creditMultiplier.
            creditMult = Num("Spawning", "Spawn credits x", 1f, "Director gets credits faster: more / stronger mobs", 0, 100000, true);
            // Spawn intervals are divided by this; ApplyDirectors floors it at 0.01 so the
            // division stays finite.
            spawnSpeed = Num("Spawning", "Spawn speed x", 1f, "Pauses between spawn waves are divided by this", 0.01f, 100000, true);
            perSeries = Num("Spawning", "Mobs per wave x", 1f, "Max mobs spawned in a row before the director pauses", 0.1f, 100000, true);
            // Applied to the Monster team soft limit in ApplyAll: an original 40 with 1.5 becomes
            // 60, and the result is never below 1.
            capMult = Num("Spawning", "Mob cap x", 1f, "Limit of simultaneously alive monsters (default ~40)", 0.1f, 100000, true);
            distMult = Num("Spawning", "Spawn distance x", 1f, "Lower = mobs spawn closer to players, higher = farther", 0.1f, 100f, true);

            // Minimum 1 because OnDeath only pays reward × (x − 1) on top of the game's payout; 2
            // means one extra copy of the gold.
            goldMult = Num("Rewards and drops", "Gold from mobs x", 1f, "Extra gold for kills. Values below 1 do nothing", 1f, 100000, false);
            xpMult = Num("Rewards and drops", "XP from mobs x", 1f, "Extra experience for kills. Values below 1 do nothing", 1f, 100000, false);
            // 0 disables the cap; OnDeath limits the bonus, not the game's own reward.
            goldCap = Num("Rewards and drops", "Max extra gold per kill (0 for no limit)", 0f, "Safety cap for the bonus gold of one kill", 0, 100000000, false);
            xpCap = Num("Rewards and drops", "Max extra XP per kill (0 for no limit)", 0f, "Safety cap for the bonus experience of one kill", 0, 100000000, false);
            // Rolled once per kill of a body that is neither rage, boss nor elite; those three use
            // their own tables.
            dropChance = Num("Rewards and drops", "Item drop chance per kill (%)", 0f, "Every normal mob kill can drop an item (bosses, elites and the rage mob have their own drop settings)", 0, 100, false);
            dropW1 = Num("Rewards and drops", "Drop weight: white", 80f, "Relative chance of white items", 0, 100000, false);
            dropW2 = Num("Rewards and drops", "Drop weight: green", 18f, "Relative chance of green items", 0, 100000, false);
            dropW3 = Num("Rewards and drops", "Drop weight: red", 2f, "Relative chance of red items", 0, 100000, false);

            // Multiplies the pool weight of champion cards on the current stage through
            // ApplyBossWeight; 0 removes them from selection.
            bossWeight = Num("Bosses", "Boss spawn weight x", 1f, "How often the director picks bosses (champions) next to normal mobs on this stage. 2 means about twice as often. 1 means unchanged", 0, 100000, true);
            bossGold = Num("Bosses", "Boss gold x", 1f, "Extra gold multiplier for killing bosses (champions)", 1f, 100000, false);
            bossXp = Num("Bosses", "Boss XP x", 1f, "Extra experience multiplier for killing bosses", 1f, 100000, false);
            // Boss drops are off by default (0% chance) and use their own tier weights.
            bossDrop = MakeDrop("Bosses", "Boss", "a boss", 0f, 40f, 45f, 15f);

            // Rage entries use apply=false: they are read when a rage mob is made or checked, not
            // pushed to existing bodies.
            rageOn = Toggle("Rage mob", "Enable rage mob", false, "Every interval a random mob becomes a rage mob", false);
            rageAnnounce = Toggle("Rage mob", "Announce in chat", true, "Chat message when a rage mob appears", false);
            rageElite = Toggle("Rage mob", "Only elites", true, "Only an elite mob can become the rage mob", false);
            rageInterval = Num("Rage mob", "Interval (seconds)", 120f, "How often a rage mob is attempted", 1f, 100000, false);
            rageChance = Num("Rage mob", "Chance per attempt (%)", 100f, "Chance that an attempt succeeds", 0, 100, false);
            // Compared after rounding with the number of live rage bodies in TryRage.
            rageMax = Num("Rage mob", "Max alive at once", 1f, "Limit of rage mobs on the map", 1f, 1000, false);
            // Checked by CheckRageLifetime on the host, which kills an expired rage body with no
            // reward.
            rageLifetime = Num("Rage mob", "Lifetime (seconds, 0 for unlimited)", 90f, "The rage mob disappears without rewards after this many seconds", 0, 100000, false);
            rageHp = Num("Rage mob", "Health x", 3f, "Health multiplier", 0, 100000, false);
            rageDmg = Num("Rage mob", "Damage x", 1.5f, "Damage multiplier", 0, 100000, false);
            // Min and max may be entered in either order; Rnd sorts them.
            rageSMin = Num("Rage mob", "Size min", 1.5f, "Random size range (min)", 0.1f, 50f, false);
            rageSMax = Num("Rage mob", "Size max", 3f, "Random size range (max)", 0.1f, 50f, false);
            rageMMin = Num("Rage mob", "Move speed min", 1.2f, "Random move speed multiplier (min)", 0f, 100f, false);
            rageMMax = Num("Rage mob", "Move speed max", 2.5f, "Random move speed multiplier (max)", 0f, 100f, false);
            rageAMin = Num("Rage mob", "Attack speed min", 1.2f, "Random attack speed multiplier (min)", 0f, 100f, false);
            rageAMax = Num("Rage mob", "Attack speed max", 2.5f, "Random attack speed multiplier (max)", 0f, 100f, false);
            rageGold = Num("Rage mob", "Gold x", 3f, "Extra gold multiplier for the rage mob, on top of normal", 1f, 100000, false);
            rageXp = Num("Rage mob", "XP x", 3f, "Extra experience multiplier for the rage mob, on top of normal", 1f, 100000, false);
            rageDropChance = Num("Rage mob", "Drop chance (%)", 100f, "Chance that rage mob drops items", 0, 100, false);
            rageDropCount = Num("Rage mob", "Drop count", 1f, "How many items drop", 1f, 100, false);
            rageW1 = Num("Rage mob", "Drop weight: white", 40f, "Relative chance of white items", 0, 100000, false);
            rageW2 = Num("Rage mob", "Drop weight: green", 45f, "Relative chance of green items", 0, 100000, false);
            rageW3 = Num("Rage mob", "Drop weight: red", 15f, "Relative chance of red items", 0, 100000, false);

            // These three entries are shared by all StageRules; changing them reapplies stats.
            stageFirst = Num("Stages", "First upgrade at stage", 5f, "The first upgrade happens when this stage starts. Stages before it are not changed", 1f, 1000f, true);
            stageEvery = Num("Stages", "Upgrade every (stages)", 5f, "After the first upgrade, mobs are upgraded again every this many stages", 1f, 1000f, true);
            stageMax = Num("Stages", "Max upgrades (0 for unlimited)", 0f, "Stop upgrading after this many upgrades", 0f, 1000, true);
            // Health defaults to ×1.5 per upgrade, so with the defaults mobs get 1.5× at stage 5
            // and 2.25× at stage 10.
            stHp = MakeRule("Stages", "Health", 1.5f, "Health", true);
            stDmg = MakeRule("Stages", "Damage", 1f, "Damage", true);
            stMs = MakeRule("Stages", "Move speed", 1f, "Move speed", true);
            stAtk = MakeRule("Stages", "Attack speed", 1f, "Attack speed", true);
            // apply=false because credits are read by ApplyDirectors, which runs every check
            // anyway.
            stCredit = MakeRule("Stages", "Spawn credits", 1f, "Spawn credits (more credits means more mobs)", false);

            statsOn = Toggle("General", "Run summary in chat", true, "Prints statistics when the run ends", false);
            // Bound directly because Num and Toggle only handle floats and bools; it is added to
            // all so Reset includes it.
            toggleKey = Config.Bind("General", "Toggle key", new KeyboardShortcut(KeyCode.F9), "Enable or disable the whole mod");
            ModSettingsManager.AddOption(new KeyBindOption(toggleKey));
            all.Add(toggleKey);
            // A fresh RunStats for each run so the summary covers one run.
            Run.onRunStartGlobal += run => stats = new RunStats();
            // PrintStats checks the setting and host role itself, so this fires on every client
            // but only the host prints.
            Run.onClientGameOverGlobal += (run, report) => PrintStats();
            // Read in Update; floored at 0.1 s there as well.
            checkInterval = Num("General", "Check interval (seconds)", 1f, "How often director settings and time growth are re-applied", 0.1f, 60f, false);
            debugLog = Toggle("General", "Debug log", false, "Writes director info to the BepInEx console every 5 seconds", false);
            shortHp = Toggle("Display", "Short HP numbers", true, "Shows huge health as 5.2B / 1.3T on the boss bar and health bars. Fixes the negative number the game shows above 2.1 billion (display only, your screen only)", false);
            bigDmg = Toggle("Display", "Big damage numbers", true, "The game shows at most 999M in damage numbers. Your hits above 1 billion also get a floating number like 24.5B / 1.4T (your screen only)", false);
            bigDmgMin = Num("Display", "Show big numbers from damage", 1e9f, "Hits at or above this get the extra floating number. The game itself shows nothing above 999M", 1000f, 1e15f, false);
            bigDmgHeight = Num("Display", "Number height", 3f, "How high above the enemy the big number appears. Raise it if the game's own number covers it", 0f, 20f, false);
            bigDmgLife = Num("Display", "Number lifetime (seconds)", 1f, "How long a big damage number stays on screen (it fades during the second half)", 0.2f, 10f, false);
            outAll = Toggle("Display", "One outline for all damage types", false, "On: every damage type uses the outline width and color below instead of its own", false);
            outAllW = Num("Display", "All types outline width", 0.1f, "Used when One outline for all damage types is on. 0 = no outline", 0f, 1f, false);
            // Color entries need ColorOption and a manual add to all, since Num and Toggle do not
            // cover colors.
            outAllC = Config.Bind("Display", "All types outline color", Color.black, "Used when One outline for all damage types is on");
            ModSettingsManager.AddOption(new ColorOption(outAllC));
            all.Add(outAllC);
            // Display, key and logging entries stay per player: a host cannot change how numbers
            // look on another player's screen.
            localOnly.Add(bigDmgLife);
            localOnly.Add(outAll); localOnly.Add(outAllW); localOnly.Add(outAllC);
            localOnly.Add(shortHp); localOnly.Add(bigDmg); localOnly.Add(bigDmgMin); localOnly.Add(bigDmgHeight);
            localOnly.Add(toggleKey); localOnly.Add(debugLog); localOnly.Add(statsOn); localOnly.Add(checkInterval);
            // CopyCode and PasteCode only cover shared entries, the same set the host sends.
            ModSettingsManager.AddOption(new GenericButtonOption("Copy settings code", "General",
                "Copies all your settings as one line of text. Send it to a friend, they paste it with the button below", "Copy", CopyCode));
            ModSettingsManager.AddOption(new GenericButtonOption("Paste settings code", "General",
                "Reads a settings code from the clipboard and applies it. Copy the code you got first", "Paste", PasteCode));
            ModSettingsManager.AddOption(new GenericButtonOption("Reset to vanilla", "General",
                "Set every setting of this mod back to the default (vanilla) value", "Reset", () => { ResetAll(); ApplyAll(); }));
            LoadIcon();
            ModSettingsManager.SetModDescription("Global multipliers for mob stats, spawning, drops, stage scaling and a rage mob (live).");

            // Fires for every entry of this plugin's config, local-only ones included. The flag is
            // read only in the host branch of CheckNet, which sends the shared settings once
            // changes stop for 0.75 s.
            Config.SettingChanged += (s, a) =>
            {
                if (suppress) return;
                cfgDirty = true;
                cfgDirtyAt = Time.unscaledTime;
            };
            // Writes the player's own values back and saves before exit, so host values held in
            // memory do not end up as the player's settings.
            Application.quitting += RestoreLocal;
            // Catalogs are only complete after the game has loaded, so snapshots and hooks wait
            // for this event.
            RoR2Application.onLoad += OnGameLoaded;
            // Runs after the frame's update code and just before canvases are rebuilt, so text
            // written here is what the HUD draws this frame.
            Canvas.willRenderCanvases += FixHud;
            // Damage-type entries are bound last, after all other Display entries.
            BuildDamageCfg();
            Logger.LogInfo("[MobStatsUI] v" + Version + " loaded, damage types in Display tab: " + dmgCfg.Count);
        }

        /// <summary>
        /// Explanation text appended to each damage type's setting descriptions.
        /// </summary>
        static string TypeHelp(string nm)
        {
            switch (nm)
            {
                case "Default": return "Normal attacks";
                case "Crit": return "Critical hits (any source)";
                case "Bleed": return "Bleeding";
                case "Item": return "Item damage: burn, electricity and other item effects (the game gives them one shared type)";
                default: return nm;
            }
        }

        /// <summary>
        /// Crit gets key -1 because it is not a DamageColorIndex name; the others are parsed from
        /// the enum by name. If parsing or binding the size entries fails, the type is skipped
        /// entirely and its colors are not bound. A color failure only leaves that type's color
        /// fields null.
        /// </summary>
        void BuildDamageCfg()
        {
            foreach (string nm in new[] { "Default", "Crit", "Bleed", "Item" })
            {
                DmgTypeCfg c = new DmgTypeCfg { name = nm };
                try
                {
                    // -1 is the key OnDamageMsg looks up for critical hits.
                    if (nm == "Crit") c.index = -1;
                    else c.index = Convert.ToInt32(Enum.Parse(typeof(DamageColorIndex), nm));
                    c.size = Num("Display", nm + " damage size x", 1f, "Size of the big number. " + TypeHelp(nm), 0.2f, 10f, false);
                    c.outW = Num("Display", nm + " damage outline width", 0.1f, "Outline thickness of the big number for this damage type. 0 = no outline", 0f, 1f, false);
                    localOnly.Add(c.size);
                    localOnly.Add(c.outW);
                    // Only stored once both float entries exist, so OnDamageMsg can read size on
                    // any stored entry.
                    dmgCfg[c.index] = c;
                }
                catch (Exception e) { LogWarn("Damage type " + nm + " size/vanilla failed: " + e); continue; }
                // A broken color is just skipped, the size setting above is still loaded.
                try
                {
                    // Colors default to FallbackColor and FallbackOutline, and both are added to
                    // all and localOnly like the size entries.
                    c.color = Config.Bind("Display", Clean(nm + " damage color"), FallbackColor(nm), "Color of the big number. " + TypeHelp(nm));
                    ModSettingsManager.AddOption(new ColorOption(c.color));
                    all.Add(c.color); localOnly.Add(c.color);
                    c.outC = Config.Bind("Display", Clean(nm + " outline color"), FallbackOutline(nm), "Outline color of the big number for this damage type");
                    ModSettingsManager.AddOption(new ColorOption(c.outC));
                    all.Add(c.outC); localOnly.Add(c.outC);
                }
                catch (Exception e) { LogWarn("Damage type " + nm + " color failed: " + e); }
            }
        }

        /// <summary>
        /// All drop entries use apply=false because they are read at kill time; count defaults to
        /// 1.
        /// </summary>
        DropCfg MakeDrop(string sec, string p, string who, float chance, float w1, float w2, float w3)
        {
            return new DropCfg
            {
                chance = Num(sec, p + " drop chance (%)", chance, "Chance that " + who + " drops items when killed. Independent of the rage mob and of normal mobs", 0, 100, false),
                count = Num(sec, p + " drop count", 1f, "How many items drop when the chance succeeds", 1f, 100f, false),
                w1 = Num(sec, p + " drop weight: white", w1, "Relative chance of white items", 0, 100000, false),
                w2 = Num(sec, p + " drop weight: green", w2, "Relative chance of green items", 0, 100000, false),
                w3 = Num(sec, p + " drop weight: red", w3, "Relative chance of red items", 0, 100000, false),
            };
        }

        /// <summary>
        /// Returns when the chance is 0 or the roll fails: with chance 25, a Random.value of 0.2
        /// gives 20 &lt; 25 and drops, 0.3 gives 30 and does not. The count is rounded, so 2.4
        /// drops two items, each with its own tier roll.
        /// </summary>
        static void RollDrop(DropCfg d, Vector3 pos)
        {
            if (d.chance.Value <= 0f || UnityEngine.Random.value * 100f >= d.chance.Value) return;
            for (int i = 0; i < Mathf.RoundToInt(d.count.Value); i++) DropOne(pos, d.w1.Value, d.w2.Value, d.w3.Value);
        }

        /// <summary>
        /// Every group entry applies immediately; t is shared by the plain multipliers as their
        /// description.
        /// </summary>
        Group MakeGroup(string sec, string p, string who)
        {
            string t = "Extra multiplier for " + who + " (stacks with Mobs)";
            return new Group
            {
                hp = Num(sec, p + " Health x", 1f, t, 0, 100000, true),
                regen = Num(sec, p + " Regen x", 1f, t, 0, 100000, true),
                shield = Num(sec, p + " Max Shield x", 1f, t, 0, 100000, true),
                ms = Num(sec, p + " Move Speed x", 1f, t, 0, 100000, true),
                atk = Num(sec, p + " Attack Speed x", 1f, t, 0, 100000, true),
                dmg = Num(sec, p + " Damage x", 1f, t, 0, 100000, true),
                accel = Num(sec, p + " Acceleration x", 1f, t, 0, 100000, true),
                jump = Num(sec, p + " Jump Power x", 1f, t, 0, 100000, true),
                armor = Num(sec, p + " Armor +", 0f, "Flat armor added to " + who + " on top of Mobs", -1000f, 100000f, true),
                crit = Num(sec, p + " Crit Chance +", 0f, "Flat crit chance (%) added to " + who + " on top of Mobs", 0, 100000, true),
                size = Num(sec, p + " Size x", 1f, "Model size multiplier of " + who + " (visual, needs the mod on every player)", 0.1f, 50f, true),
            };
        }

        /// <summary>
        /// Only mult is per rule; first, every and max point at the shared schedule entries.
        /// </summary>
        StageRule MakeRule(string sec, string n, float mult, string what, bool apply)
        {
            return new StageRule
            {
                mult = Num(sec, n + ": x per upgrade", mult, what + " is multiplied by this at every upgrade (1.5 means +50% each time, and it stacks, 1 means no change)", 0f, 100000, apply),
                first = stageFirst, every = stageEvery, max = stageMax,
            };
        }

        /// <summary>
        /// Looks for icon.png next to the plugin, then in its parent folder, and falls back to the
        /// embedded data. The 2×2 texture is resized by LoadImage; a failed decode returns without
        /// an icon, and exceptions are only logged.
        /// </summary>
        void LoadIcon()
        {
            try
            {
                byte[] data = null;
                string dir = System.IO.Path.GetDirectoryName(Info.Location);
                foreach (string d in new[] { dir, System.IO.Directory.GetParent(dir).FullName })
                {
                    string p = System.IO.Path.Combine(d, "icon.png");
                    if (System.IO.File.Exists(p)) { data = System.IO.File.ReadAllBytes(p); break; }
                }
                if (data == null) data = Convert.FromBase64String(IconData);
                Texture2D t = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(t, data)) return;
                ModSettingsManager.SetModIcon(Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)));
            }
            catch (Exception e) { LogWarn("Icon failed: " + e.Message); }
        }

        /// <summary>
        /// Logs the message and adds it to the local chat window; chat errors are swallowed so a
        /// message never throws.
        /// </summary>
        static void Say(string m)
        {
            if (I != null) I.Logger.LogInfo("[MobStatsUI] " + m);
            try { Chat.AddMessage("<color=#80ff80>[MobStatsUI] " + m + "</color>"); } catch { }
        }

        // ---------------------------------------------------------------
        // Short big numbers (K / M / B / T ...) for huge health on the
        // HUD health bars and the boss bar. Display only, the game logic
        // keeps the real numbers.
        // ---------------------------------------------------------------
        static readonly string[] Units = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp", "Oc", "No", "Dc" };
        /// <summary>
        /// HUD types found by name at runtime, so they need no compile-time reference.
        /// </summary>
        static Type bossBarType, healthBarType;
        /// <summary>
        /// hudScan is the next full rescan time, hudGate the next huge-health check, hudRetry the
        /// earliest rescan while the boss bar list is stale.
        /// </summary>
        static float hudScan, hudGate, hudRetry;
        /// <summary>
        /// hudLogged lets only one HUD warning be logged; hudInit marks the one-time type lookup as
        /// done; hugeHealth is the result of the last gate check.
        /// </summary>
        static bool hudLogged, hudInit, hugeHealth;
        /// <summary>
        /// Reflected fields of the HUD types; any that were not found stays null and its step is
        /// skipped.
        /// </summary>
        static FieldInfo bossGroupField, bossLabelField, barCurField, barFullField, barSourceField;
        /// <summary>
        /// Cached bar components, refilled by rescans and emptied while no body has huge health.
        /// </summary>
        static readonly List<UnityEngine.Object> hudBars = new List<UnityEngine.Object>();
        static readonly List<UnityEngine.Object> hudBoss = new List<UnityEngine.Object>();

        /// <summary>
        /// Rounds up, then prints under a million as a plain integer; otherwise the tier is
        /// floor(log10 / 3), capped at the last unit. 5,234,567,890 has log10 ≈ 9.72, tier 3, and
        /// prints "5.23B"; 1,500,000 prints "1.5M".
        /// </summary>
        static string Fmt(double v)
        {
            v = Math.Ceiling(v);
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            if (v < 1e6) return v.ToString("0", inv);
            int tier = (int)Math.Floor(Math.Log10(v) / 3);
            if (tier > Units.Length - 1) tier = Units.Length - 1;
            return (v / Math.Pow(1000, tier)).ToString("0.##", inv) + Units[tier];
        }

        // The boss and health bar texts are TextMeshPro; they are set by reflection.
        static readonly Dictionary<Type, PropertyInfo> textProps = new Dictionary<Type, PropertyInfo>();
        /// <summary>
        /// Reads the text component from field f, caches the text PropertyInfo per field type, and
        /// does nothing when the component is missing or destroyed, or has no writable text
        /// property.
        /// </summary>
        static void SetText(object inst, FieldInfo f, string text)
        {
            Component c = f.GetValue(inst) as Component;
            if (!c) return;
            PropertyInfo p;
            if (!textProps.TryGetValue(f.FieldType, out p)) textProps[f.FieldType] = p = f.FieldType.GetProperty("text");
            if (p != null && p.CanWrite) p.SetValue(c, text, null);
        }

        /// <summary>
        /// Rewrites HUD health texts only while a body has at least 2e9 max health, which is the
        /// range where the game's own text fails. Bars under that threshold are left as the game
        /// drew them. Any exception is logged once and the pass ends for that frame.
        /// </summary>
        static void FixHud()
        {
            try
            {
                // The null check covers frames before Awake has bound the entry.
                if (shortHp == null || !shortHp.Value) return;
                if (!hudInit)
                {
                    // Set before the lookup so a lookup that finds nothing is not retried every
                    // frame.
                    hudInit = true;
                    // Each type keeps the first assembly that defines it.
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (bossBarType == null) bossBarType = a.GetType("RoR2.UI.HUDBossHealthBarController");
                        if (healthBarType == null) healthBarType = a.GetType("RoR2.UI.HealthBar");
                    }
                    if (bossBarType != null)
                    {
                        bossGroupField = bossBarType.GetField("currentBossGroup", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        bossLabelField = bossBarType.GetField("healthLabel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    if (healthBarType != null)
                    {
                        barCurField = healthBarType.GetField("currentHealthText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        barFullField = healthBarType.GetField("fullHealthText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    if (healthBarType != null) barSourceField = healthBarType.GetField("_source", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Missing types turn the feature off for that bar kind only; the warning is
                    // logged once.
                    if ((bossBarType == null || healthBarType == null) && !hudLogged)
                    {
                        hudLogged = true;
                        LogWarn("HUD classes not found, Short HP numbers is off");
                    }
                }
                // Full pass only when some body has huge health. Resets when they are gone.
                if (Time.unscaledTime > hudGate)
                {
                    // The check over all bodies runs at most every 0.5 s of unscaled time, not
                    // each frame.
                    hudGate = Time.unscaledTime + 0.5f;
                    hugeHealth = false;
                    System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> cbs = CharacterBody.readOnlyInstancesList;
                    // 2e9 sits just under int.MaxValue, about 2.147e9, above which the game's
                    // integer text fails.
                    for (int i = 0; i < cbs.Count; i++) if (cbs[i] && cbs[i].maxHealth >= 2e9f) { hugeHealth = true; break; }
                    if (!hugeHealth)
                    {
                        // With no huge body, the caches are dropped and hudScan is reset so the
                        // next huge body rescans at once.
                        hudBars.Clear(); hudBoss.Clear(); hudScan = 0f;
                    }
                }
                if (!hugeHealth) return;
                // The boss list counts as stale when it is empty or holds a destroyed component.
                bool stale = hudBoss.Count == 0;
                for (int i = 0; i < hudBoss.Count && !stale; i++) if (!hudBoss[i]) stale = true;
                // Rescans every 5 s, or when stale at most every 0.25 s, so a boss bar that
                // appears later is found quickly.
                if (Time.unscaledTime > hudScan || (stale && Time.unscaledTime > hudRetry))
                {
                    hudRetry = Time.unscaledTime + 0.25f;
                    hudScan = Time.unscaledTime + 5f;
                    hudBars.Clear();
                    hudBoss.Clear();
                    foreach (RoR2.UI.HUD h in RoR2.UI.HUD.readOnlyInstanceList)
                    {
                        if (!h) continue;
                        // includeInactive is true so hidden bars are cached as well;
                        // activeInHierarchy is checked before each write.
                        if (healthBarType != null) hudBars.AddRange(h.GetComponentsInChildren(healthBarType, true));
                        if (bossBarType != null) hudBoss.AddRange(h.GetComponentsInChildren(bossBarType, true));
                    }
                }
                // Boss bar: observed health of all bosses together.
                foreach (UnityEngine.Object o in hudBoss)
                {
                    Component c = o as Component;
                    if (!c || !c.gameObject.activeInHierarchy || bossGroupField == null) continue;
                    // The boss bar shows the group's combined observed health, so the label is
                    // built from the group totals.
                    BossGroup g = bossGroupField.GetValue(c) as BossGroup;
                    if (!g) continue;
                    if (g.totalMaxObservedMaxHealth < 2e9f) { continue; } // vanilla bar handles normal bosses
                    // Written as "current/max", for example "5.23B/10B".
                    if (bossLabelField != null) SetText(c, bossLabelField, Fmt(g.totalObservedHealth) + "/" + Fmt(g.totalMaxObservedMaxHealth));
                }
                // Health bars: every bar whose health is above the limit
                foreach (UnityEngine.Object o in hudBars)
                {
                    Component c = o as Component;
                    if (!c || !c.gameObject.activeInHierarchy || barSourceField == null) continue;
                    // Each health bar reads its HealthComponent from the _source field.
                    HealthComponent hc = barSourceField.GetValue(c) as HealthComponent;
                    if (!hc) continue;
                    if (hc.fullCombinedHealth < 2e9f) continue; // vanilla amounts
                    // Current and full texts are written separately because the bar has two text
                    // fields.
                    if (barCurField != null) SetText(c, barCurField, Fmt(hc.combinedHealth));
                    if (barFullField != null) SetText(c, barFullField, Fmt(hc.fullCombinedHealth));
                }
            }
            catch (Exception e)
            {
                // Shares hudLogged with the lookup warning, so only the first HUD problem is
                // logged.
                if (!hudLogged) { hudLogged = true; LogWarn("HUD fix error: " + e.Message); }
            }
        }


        // ---------------------------------------------------------------
        // Big damage numbers: floating text for hits the game cannot show
        // (its limit is 999M), tinted and outlined per damage type.
        // The outline is made of four offset copies behind the number.
        // ---------------------------------------------------------------
        static void HookDamageNotified()
        {
            try
            {
                // The event is found by name, so if it is not there only this feature is turned
                // off.
                EventInfo ev = typeof(GlobalEventManager).GetEvent("onClientDamageNotified");
                if (ev == null) { LogWarn("Big damage numbers: game event not found, feature is off"); return; }
                // Builds a delegate of the event's own handler type with one parameter of its
                // message type, without naming that type in code; the argument is boxed to object
                // and passed to OnDamageMsg.
                ParameterExpression prm = Expression.Parameter(ev.EventHandlerType.GetMethod("Invoke").GetParameters()[0].ParameterType, "m");
                MethodCallExpression call = Expression.Call(typeof(MobStatsUIPlugin).GetMethod("OnDamageMsg", BindingFlags.Static | BindingFlags.NonPublic), Expression.Convert(prm, typeof(object)));
                // The target is null because the event is static.
                ev.AddEventHandler(null, Expression.Lambda(ev.EventHandlerType, call, prm).Compile());
            }
            catch (Exception e) { LogWarn("Big damage numbers off: " + e.Message); }
        }

        /// <summary>
        /// Public instance field first, then public property; null when neither exists. o must not
        /// be null.
        /// </summary>
        static object GetMember(object o, string name)
        {
            Type t = o.GetType();
            FieldInfo f = t.GetField(name);
            if (f != null) return f.GetValue(o);
            PropertyInfo p = t.GetProperty(name);
            return p != null ? p.GetValue(o, null) : null;
        }

        /// <summary>
        /// Spawns a floating number for a hit by a local player's body whose damage is at least the
        /// configured minimum. The font size, colors and outline come from the damage type's
        /// settings unless one outline for all is on. Errors are logged and no number appears.
        /// </summary>
        static void OnDamageMsg(object msg)
        {
            try
            {
                if (msg == null || bigDmg == null || !bigDmg.Value) return;
                // A missing damage member converts to 0, which is under any allowed minimum.
                float dmg = Convert.ToSingle(GetMember(msg, "damage"));
                if (dmg < bigDmgMin.Value) return;
                System.Collections.ObjectModel.ReadOnlyCollection<LocalUser> lus = LocalUserManager.readOnlyLocalUsersList;
                GameObject a = GetMember(msg, "attacker") as GameObject;
                if (!a) return;
                bool mine = false;
                // Hits count only when the attacker is a local user's current body, so other
                // players' hits and monster hits are ignored.
                for (int i = 0; i < lus.Count; i++)
                {
                    LocalUser u = lus[i];
                    if (u != null && u.cachedBody && u.cachedBody.gameObject == a) { mine = true; break; }
                }
                if (!mine) return;
                // Unboxing throws when the member is missing, and the catch below ends the call.
                Vector3 p = (Vector3)GetMember(msg, "position");
                bool crit = GetMember(msg, "crit") is bool && (bool)GetMember(msg, "crit");
                int dci = 0;
                // If the color index cannot be read, the Default entry (0) is used.
                try { dci = Convert.ToInt32(GetMember(msg, "damageColorIndex")); } catch { }
                // A crit uses the Crit settings whatever its color index, as long as the Crit
                // entry exists.
                if (crit && dmgCfg.ContainsKey(-1)) dci = -1;
                // Colour index 8 is shown with the Bleed settings.
                if (dci == 8) dci = (int)DamageColorIndex.Bleed;
                DmgTypeCfg cfg;
                // Fallback order: the exact type, then Default, then any entry; cfg is null only
                // if no damage type was bound.
                if (!dmgCfg.TryGetValue(dci, out cfg) && !dmgCfg.TryGetValue(0, out cfg)) cfg = dmgCfg.Values.FirstOrDefault();
                // A type whose color failed to bind still gets its fallback face color.
                Color face = cfg == null ? Color.white : (cfg.color == null ? FallbackColor(cfg.name) : cfg.color.Value);
                Color outC = outAll.Value ? outAllC.Value : (cfg != null && cfg.outC != null ? cfg.outC.Value : Color.black);
                float outW = outAll.Value ? outAllW.Value : (cfg != null && cfg.outW != null ? cfg.outW.Value : 0f);
                // Base font size 6 times the type's size setting, so ×2 gives 12.
                float size = 6f * (cfg != null ? cfg.size.Value : 1f);
                if (debugLog.Value) LogWarn("Big number: type=" + (cfg != null ? cfg.name : "none") + " colorIndex=" + dci + " crit=" + crit + " color=" + face + " outline=" + outC + " width=" + outW);
                GameObject root = new GameObject("MobStatsUI_DamageNumber");
                // Raised by the height setting above the hit point.
                root.transform.position = p + Vector3.up * bigDmgHeight.Value;
                string txt = Fmt(dmg);
                // The created component receives the lifetime, colors, outline copies and front
                // text, and Apply(1f) sets its starting look.
                BigDamageFloat bf = root.AddComponent<BigDamageFloat>();
                bf.life = bigDmgLife.Value;
                bf.face = face;
                bf.outline = outC;
                if (outW > 0f)
                {
                    // Offset = size × 0.025 × width: size 6 with width 0.1 gives 0.015 units. The
                    // four copies sit at the diagonal corners, a little behind the front text.
                    float off = size * 0.025f * Mathf.Clamp01(outW);
                    float[] ox = { -1, 1, -1, 1 };
                    float[] oy = { -1, -1, 1, 1 };
                    for (int i = 0; i < 4; i++)
                    {
                        GameObject c = new GameObject("outline");
                        c.transform.SetParent(root.transform, false);
                        c.transform.localPosition = new Vector3(ox[i] * off, oy[i] * off, 0.02f);
                        // Outline copies use sorting order 5000 and the front text 5001, so the
                        // face draws over its outline.
                        bf.backs.Add(MakeTmp(c, txt, size, 5000));
                    }
                }
                bf.front = MakeTmp(root, txt, size, 5001);
                bf.Apply(1f);
                Camera cam = Camera.main;
                // Moves the number one unit toward the main camera, when there is one.
                if (cam) root.transform.position += (cam.transform.position - root.transform.position).normalized * 1f;
            }
            catch (Exception e) { LogWarn("Big damage number error: " + e.Message); }
        }

        /// <summary>
        /// Makes a bold, centered, non-wrapping text that draws over scene geometry; order becomes
        /// the renderer's sorting order.
        /// </summary>
        static TextMeshPro MakeTmp(GameObject go, string text, float size, int order)
        {
            TextMeshPro tmp = go.AddComponent<TextMeshPro>();
            tmp.text = text;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontSize = size;
            tmp.fontStyle = FontStyles.Bold;
            tmp.enableWordWrapping = false;
            // fontMaterial gives this text its own material instance, so the shader and z-test
            // changes stay off the shared font material.
            Material mat = tmp.fontMaterial;
            if (mat)
            {
                // If the overlay shader is not found, the current shader is kept and only the
                // queue and z-test change.
                Shader s = Shader.Find("TextMeshPro/Distance Field Overlay");
                if (s != null) mat.shader = s;
                mat.renderQueue = 5000;
                // CompareFunction.Always: the depth test always passes and the number draws
                // over scene geometry. Render queue 5000 draws it after normal geometry.
                mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr) mr.sortingOrder = order;
            return tmp;
        }

        /// <summary>
        /// Debug logging only: logs a hit when either the raw damage or the damage dealt reaches
        /// 5e8.
        /// </summary>
        static void OnBigHit(DamageReport r)
        {
            try
            {
                if (debugLog == null || !debugLog.Value || r == null || r.damageInfo == null) return;
                if (r.damageDealt < 5e8f && r.damageInfo.damage < 5e8f) return;
                string vn = r.victimBody ? r.victimBody.GetDisplayName() : "?";
                float hp = r.victim ? r.victim.health : 0f;
                LogWarn("Big hit on " + vn + ": damageInfo=" + r.damageInfo.damage.ToString("0") + " dealt=" + r.damageDealt.ToString("0") + " victim hp left=" + hp.ToString("0"));
            }
            catch { }
        }

        /// <summary>
        /// Copies the live body list into an array, so spawns and deaths during the caller's loop
        /// do not change what it iterates.
        /// </summary>
        static CharacterBody[] Bodies()
        {
            System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> cbs = CharacterBody.readOnlyInstancesList;
            CharacterBody[] a = new CharacterBody[cbs.Count];
            for (int i = 0; i < a.Length; i++) a[i] = cbs[i];
            return a;
        }

        /// <summary>
        /// Array copy of the live directors for the same reason as Bodies.
        /// </summary>
        static CombatDirector[] Directors()
        {
            return CombatDirector.instancesList.ToArray();
        }

        static void LogWarn(string m)
        {
            if (I != null) I.Logger.LogWarning("[MobStatsUI] " + m);
        }

        /// <summary>
        /// The host broadcasts to all players with the message as the token; elsewhere it only
        /// shows locally. Errors are swallowed.
        /// </summary>
        static void Broadcast(string msg)
        {
            try { if (NetworkServer.active) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = msg }); else Chat.AddMessage(msg); } catch { }
        }

        // ---------------------------------------------------------------
        // Settings code: all shared settings as one clipboard line
        // ---------------------------------------------------------------
        const string CodePrefix = "MSUI1:";

        /// <summary>
        /// Builds the code as prefix + base64 of the gzip-compressed UTF-8 text from
        /// SerializeSynced, so local-only entries are never in it.
        /// </summary>
        static void CopyCode()
        {
            try
            {
                byte[] raw = System.Text.Encoding.UTF8.GetBytes(SerializeSynced());
                using (var ms = new System.IO.MemoryStream())
                {
                    // The gzip stream is disposed before ToArray so its last block is written;
                    // leaveOpen keeps the memory stream usable.
                    using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                        gz.Write(raw, 0, raw.Length);
                    GUIUtility.systemCopyBuffer = CodePrefix + Convert.ToBase64String(ms.ToArray());
                }
                Say("Settings code copied. Send it to a friend");
            }
            catch (Exception e) { Say("Could not copy: " + e.Message); }
        }

        /// <summary>
        /// Reverses CopyCode: strips the prefix, base64-decodes, gunzips and parses
        /// "Section/Key=value" pairs. Only shared entries named in the code change; all others keep
        /// their values.
        /// </summary>
        static void PasteCode()
        {
            try
            {
                string clip = (GUIUtility.systemCopyBuffer ?? "").Trim();
                if (!clip.StartsWith(CodePrefix)) { Say("The clipboard does not contain a settings code"); return; }
                byte[] data = Convert.FromBase64String(clip.Substring(CodePrefix.Length));
                string s;
                using (var ms = new System.IO.MemoryStream(data))
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var sr = new System.IO.StreamReader(gz, System.Text.Encoding.UTF8)) s = sr.ReadToEnd();
                Dictionary<string, string> map = new Dictionary<string, string>();
                // EscapeDataString encodes '=' and '|' inside keys and values, so each piece
                // splits into exactly two parts; pieces that do not are skipped.
                foreach (string p in s.Split('|'))
                {
                    string[] kv = p.Split('=');
                    if (kv.Length == 2) map[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
                }
                int n = 0;
                // No per-entry reapply or dirty mark happens while suppress is set. One ApplyAll
                // and one dirty mark follow the whole batch.
                suppress = true;
                // Local-only entries are skipped even if a code names them.
                foreach (ConfigEntryBase e in all.Where(x => !localOnly.Contains(x)))
                {
                    string v;
                    // Entries missing from the code are skipped, so an older or shorter code
                    // leaves the other settings as they are.
                    if (e == null || e.Definition == null || string.IsNullOrEmpty(e.Definition.Section) || string.IsNullOrEmpty(e.Definition.Key)
                        || !map.TryGetValue(e.Definition.Section + "/" + e.Definition.Key, out v)) continue;
                    // A value that does not parse is skipped and not counted. While the host's
                    // settings are used, a pasted value goes to the player's own backup instead.
                    try
                    {
                        string cur = e.GetSerializedValue();
                        e.SetSerializedValue(v); n++;
                        // While synced, the value is set only to parse and normalize it, stored in
                        // the backup, and the host's value is written back.
                        if (syncedActive) { localBackup[e] = e.GetSerializedValue(); e.SetSerializedValue(cur); }
                    }
                    catch { }
                }
                suppress = false;
                // The single dirty mark makes a host send the pasted values to clients 0.75 s
                // later.
                cfgDirty = true; cfgDirtyAt = Time.unscaledTime;
                ApplyAll();
                // Saving is skipped while synced, because the live values are then the host's.
                if (I != null && !syncedActive) I.Config.Save();
                Say("Settings code applied (" + n + " settings)" + (syncedActive ? ". The host's settings are used while you are in their game" : ""));
            }
            catch (Exception e)
            {
                // Clears suppress on failure too, otherwise later setting changes would be
                // ignored.
                suppress = false;
                Say("Could not read the code: " + e.Message);
            }
        }

        /// <summary>
        /// Includes local-only entries and the toggle key. The caller runs ApplyAll afterwards; the
        /// config is marked dirty once, so the host sends it.
        /// </summary>
        static void ResetAll()
        {
            suppress = true;
            // BoxedValue goes through the entry's normal setter, so SettingChanged fires but finds
            // suppress set.
            foreach (ConfigEntryBase e in all) e.BoxedValue = e.DefaultValue;
            suppress = false;
            cfgDirty = true; cfgDirtyAt = Time.unscaledTime;
        }

        // ---------------------------------------------------------------
        // Snapshots and apply
        // ---------------------------------------------------------------
        static void OnGameLoaded()
        {
            // Survivor indexes come from each survivor's body prefab; entries without a prefab or
            // body are skipped.
            foreach (SurvivorDef s in SurvivorCatalog.allSurvivorDefs)
            {
                if (s == null || s.bodyPrefab == null) continue;
                CharacterBody b = s.bodyPrefab.GetComponent<CharacterBody>();
                if (b) survivors.Add(b.bodyIndex);
            }
            // Snapshots must be taken before the first ApplyAll, because ApplyAll rewrites these
            // same prefab fields.
            for (int i = 0; i < BodyCatalog.bodyCount; i++)
            {
                BodyIndex idx = (BodyIndex)i;
                CharacterBody b = BodyCatalog.GetBodyPrefabBodyComponent(idx);
                if (!b) continue;
                snaps[idx] = new Snap
                {
                    baseMaxHealth = b.baseMaxHealth, levelMaxHealth = b.levelMaxHealth,
                    baseRegen = b.baseRegen, levelRegen = b.levelRegen,
                    baseMaxShield = b.baseMaxShield, levelMaxShield = b.levelMaxShield,
                    baseMoveSpeed = b.baseMoveSpeed, levelMoveSpeed = b.levelMoveSpeed,
                    baseAttackSpeed = b.baseAttackSpeed, levelAttackSpeed = b.levelAttackSpeed,
                    baseDamage = b.baseDamage, levelDamage = b.levelDamage,
                    baseArmor = b.baseArmor, baseCrit = b.baseCrit,
                    baseAcceleration = b.baseAcceleration,
                    baseJumpPower = b.baseJumpPower, levelJumpPower = b.levelJumpPower,
                    champion = b.isChampion,
                };
            }
            // The original cap is read once here; ApplyAll always scales from this value.
            TeamDef td = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            if (td != null) origMonsterCap = td.softCharacterLimit;
            // Hooks are added only after the catalogs are loaded, and ready is set last so nothing
            // applies before the snapshots exist.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            GlobalEventManager.onServerDamageDealt += OnBigHit;
            HookDamageNotified();
            ready = true;
            ApplyAll();
        }

        /// <summary>
        /// Any team other than Player and None counts as an enemy, so non-monster teams are scaled
        /// too.
        /// </summary>
        static bool IsEnemy(CharacterBody b)
        {
            if (!b || !b.teamComponent) return false;
            TeamIndex t = b.teamComponent.teamIndex;
            return t != TeamIndex.Player && t != TeamIndex.None;
        }

        /// <summary>
        /// Multiplies the rates by the group's values and adds its flat armor and crit, so group
        /// effects stack on the Mobs values.
        /// </summary>
        static void ApplyGroup(Group g, ref float hp, ref float rgn, ref float sh, ref float ms, ref float at, ref float dm, ref float ac, ref float jp, ref float ar, ref float cr)
        {
            hp *= g.hp.Value; rgn *= g.regen.Value; sh *= g.shield.Value;
            ms *= g.ms.Value; at *= g.atk.Value; dm *= g.dmg.Value;
            ac *= g.accel.Value; jp *= g.jump.Value;
            ar += g.armor.Value; cr += g.crit.Value;
        }

        /// <summary>
        /// Order of factors: Mobs × time growth, then boss group, then elite group, then stage
        /// rules, then rage. Example: health 2, time 1.5, boss 2, stage 1.5 gives hp 9, so a
        /// snapshot base health of 1000 becomes 9000. Neutral keeps 1 and 0 and restores the
        /// snapshot, but rage values still apply unless the mod is off.
        /// </summary>
        static void Set(CharacterBody b, Snap s, bool neutral, Rage rg)
        {
            // With the mod off everything is neutral and rage values are dropped too, which puts
            // vanilla stats back.
            if (!modEnabled) { neutral = true; rg = null; }
            float hp = 1f, rgn = 1f, sh = 1f, ms = 1f, at = 1f, dm = 1f, ac = 1f, jp = 1f, ar = 0f, cr = 0f;
            if (!neutral)
            {
                hp = health.Value * timeFactor;
                rgn = regen.Value;
                sh = shield.Value;
                ms = moveSpeed.Value;
                at = attackSpeed.Value;
                dm = damage.Value * timeFactor;
                ac = accel.Value;
                jp = jump.Value;
                ar = armorAdd.Value;
                cr = critAdd.Value;
                // Boss status comes from the snapshot's champion flag, elite status from the live
                // body.
                if (s.champion) ApplyGroup(bossG, ref hp, ref rgn, ref sh, ref ms, ref at, ref dm, ref ac, ref jp, ref ar, ref cr);
                if (b.isElite) ApplyGroup(eliteG, ref hp, ref rgn, ref sh, ref ms, ref at, ref dm, ref ac, ref jp, ref ar, ref cr);
                hp *= StageHp(); dm *= StageDmg(); ms *= StageMul(stMs); at *= StageMul(stAtk);
            }
            // Rage values multiply even when the body is neutral, so a skipped survivor chosen as
            // rage still changes.
            if (rg != null) { hp *= rg.hp; dm *= rg.dmg; ms *= rg.ms; at *= rg.atk; }

            // Both base and per-level values are scaled, so the multiplier holds at every level;
            // acceleration has no per-level field.
            b.baseMaxHealth = s.baseMaxHealth * hp;
            b.levelMaxHealth = s.levelMaxHealth * hp;
            b.baseRegen = s.baseRegen * rgn;
            b.levelRegen = s.levelRegen * rgn;
            b.baseMaxShield = s.baseMaxShield * sh;
            b.levelMaxShield = s.levelMaxShield * sh;
            b.baseMoveSpeed = s.baseMoveSpeed * ms;
            b.levelMoveSpeed = s.levelMoveSpeed * ms;
            b.baseAttackSpeed = s.baseAttackSpeed * at;
            b.levelAttackSpeed = s.levelAttackSpeed * at;
            b.baseDamage = s.baseDamage * dm;
            b.levelDamage = s.levelDamage * dm;
            b.baseAcceleration = s.baseAcceleration * ac;
            b.baseJumpPower = s.baseJumpPower * jp;
            b.levelJumpPower = s.levelJumpPower * jp;
            b.baseArmor = s.baseArmor + ar;
            b.baseCrit = s.baseCrit + cr;
        }

        /// <summary>
        /// Scale = size × boss size × elite size × rage size, applied to the first-seen scale: 1.2
        /// × elite 1.5 × rage 2 gives 3.6. Bodies without a model transform are left alone.
        /// </summary>
        static void ApplyScale(CharacterBody b, bool skip)
        {
            Transform t = b.modelLocator ? b.modelLocator.modelTransform : null;
            if (!t) return;
            Vector3 orig;
            if (!origScale.TryGetValue(b, out orig)) { orig = t.localScale; origScale[b] = orig; }
            // skip or mod off gives 1; rage size still applies when skip is set, but not when the
            // mod is off.
            float s = skip || !modEnabled ? 1f : sizeMult.Value;
            Snap sn;
            if (modEnabled && !skip && snaps.TryGetValue(b.bodyIndex, out sn) && sn.champion) s *= bossG.size.Value;
            if (modEnabled && !skip && b.isElite) s *= eliteG.size.Value;
            Rage rg;
            if (modEnabled && rages.TryGetValue(b, out rg)) s *= rg.size;
            t.localScale = orig * s;
        }

        /// <summary>
        /// Only bodies with a snapshot are changed. Survivors get neutral stats unless
        /// affectSurvivors is on, only enemies are scaled, and RecalculateStats makes the new base
        /// values take effect.
        /// </summary>
        static void ApplyBody(CharacterBody body)
        {
            Snap s;
            if (!body || !snaps.TryGetValue(body.bodyIndex, out s)) return;
            bool skip = survivors.Contains(body.bodyIndex) && !affectSurvivors.Value;
            Rage rg;
            rages.TryGetValue(body, out rg);
            Set(body, s, skip, rg);
            if (IsEnemy(body)) ApplyScale(body, skip);
            body.RecalculateStats();
        }

        // Stat refreshes are queued and spread over frames (about 2 ms per frame),
        // never all at once.
        static readonly Queue<CharacterBody> workQ = new Queue<CharacterBody>();
        /// <summary>
        /// A body in this map is queued; the value says whether it needs a full apply (true) or
        /// only a recalculation (false).
        /// </summary>
        static readonly Dictionary<CharacterBody, bool> workFull = new Dictionary<CharacterBody, bool>();

        /// <summary>
        /// A body already queued is not queued twice; a full request upgrades a queued light one,
        /// and a light request never downgrades.
        /// </summary>
        static void Enqueue(CharacterBody b, bool full)
        {
            if (!b) return;
            bool was;
            if (workFull.TryGetValue(b, out was)) { if (full && !was) workFull[b] = true; return; }
            workFull[b] = full;
            workQ.Enqueue(b);
        }

        /// <summary>
        /// Works through the queue for at most about 2 ms per frame. A full item runs ApplyBody and
        /// marks enemies in bodyDone; a light item only recalculates enemies. Destroyed bodies are
        /// dropped.
        /// </summary>
        static void PumpWork()
        {
            if (workQ.Count == 0) return;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            while (workQ.Count > 0 && sw.Elapsed.TotalMilliseconds < 2)
            {
                CharacterBody b = workQ.Dequeue();
                bool full;
                workFull.TryGetValue(b, out full);
                workFull.Remove(b);
                if (!b) continue;
                if (full)
                {
                    ApplyBody(b);
                    if (IsEnemy(b)) bodyDone.Add(b);
                }
                else if (IsEnemy(b)) b.RecalculateStats();
            }
        }

        /// <summary>
        /// Rewrites the prefab components first, without rage, so new spawns start from current
        /// settings; then queues every live body for a full apply, sets the monster cap and updates
        /// the directors. Cap example: original 40 with ×0.1 gives 4, never below 1.
        /// </summary>
        static void ApplyAll()
        {
            if (!ready) return;
            foreach (KeyValuePair<BodyIndex, Snap> kv in snaps)
            {
                CharacterBody b = BodyCatalog.GetBodyPrefabBodyComponent(kv.Key);
                if (!b) continue;
                bool skip = survivors.Contains(kv.Key) && !affectSurvivors.Value;
                Set(b, kv.Value, skip, null);
            }
            CharacterBody[] bodies = Bodies();
            for (int i = 0; i < bodies.Length; i++) Enqueue(bodies[i], true);
            TeamDef td = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            if (td != null && origMonsterCap > 0)
                td.softCharacterLimit = Mathf.Max(1, Mathf.RoundToInt(origMonsterCap * (modEnabled ? capMult.Value : 1f)));
            ApplyDirectors();
        }

        /// <summary>
        /// Remembers the game's own value. When the current value differs from the last one written
        /// (first call, or the game changed it), it becomes the new original; the result is always
        /// f(original), so repeated checks never compound. Example: original 1, ×2 writes 2; the
        /// next call sees 2, keeps 1 and writes 2 again. A game value that approximately equals the
        /// last written one counts as unchanged.
        /// </summary>
        class Tracked
        {
            float orig = 0f;
            float last = float.NaN;
            public float Get(float current, Func<float, float> f)
            {
                if (float.IsNaN(last) || !Mathf.Approximately(current, last)) orig = current;
                last = f(orig);
                return last;
            }
        }
        /// <summary>
        /// One Tracked per director field, so each field keeps its own original.
        /// </summary>
        class DirState
        {
            public Tracked credit = new Tracked(), minS = new Tracked(), maxS = new Tracked(),
                minR = new Tracked(), maxR = new Tracked(), skip = new Tracked(), elite = new Tracked(), dist = new Tracked();
        }
        /// <summary>
        /// Keyed by the director's instance id.
        /// </summary>
        static readonly Dictionary<int, DirState> dirStates = new Dictionary<int, DirState>();

        // ---------------------------------------------------------------
        // Boss spawn weight: champion cards in the stage's monster pool get
        // their weight multiplied. Neutral while the setting is 1.
        // ---------------------------------------------------------------
        static readonly Dictionary<DirectorCard, Tracked> bossWeights = new Dictionary<DirectorCard, Tracked>();
        /// <summary>
        /// Champion test result per card, so prefab lookups run once per card.
        /// </summary>
        static readonly Dictionary<DirectorCard, bool> bossCardCache = new Dictionary<DirectorCard, bool>();

        static bool IsBossCard(DirectorCard dc)
        {
            if (dc == null) return false;
            bool cached;
            if (bossCardCache.TryGetValue(dc, out cached)) return cached;
            return bossCardCache[dc] = IsBossCardUncached(dc);
        }
        /// <summary>
        /// Follows the card's prefab to its master, then to the body prefab, and reads isChampion;
        /// any missing link means not a boss.
        /// </summary>
        static bool IsBossCardUncached(DirectorCard dc)
        {
            if (dc == null || !dc.spawnCard || !dc.spawnCard.prefab) return false;
            CharacterMaster m = dc.spawnCard.prefab.GetComponent<CharacterMaster>();
            CharacterBody b = m && m.bodyPrefab ? m.bodyPrefab.GetComponent<CharacterBody>() : null;
            return b && b.isChampion;
        }
        /// <summary>
        /// Multiplies the weight of each champion card in the stage's monster pool from its tracked
        /// original, so with a setting of 2 a weight of 1 becomes 2 on every check, not 4. With the
        /// mod off the multiplier is 1, which restores the original. Only changed weights are
        /// written.
        /// </summary>
        static void ApplyBossWeight()
        {
            ClassicStageInfo si = ClassicStageInfo.instance;
            WeightedSelection<DirectorCard> pool = si != null ? si.monsterSelection : null;
            if (pool == null) return;
            float mult = modEnabled ? Mathf.Max(0f, bossWeight.Value) : 1f;
            for (int i = 0; i < pool.Count; i++)
            {
                WeightedSelection<DirectorCard>.ChoiceInfo c = pool.GetChoice(i);
                if (!IsBossCard(c.value)) continue;
                Tracked t;
                if (!bossWeights.TryGetValue(c.value, out t)) bossWeights[c.value] = t = new Tracked();
                float w = t.Get(c.weight, o => o * mult);
                if (!Mathf.Approximately(w, c.weight)) pool.ModifyChoiceWeight(i, w);
            }
        }

        /// <summary>
        /// Boss weight errors are logged and do not stop the director updates. The floors keep the
        /// divisions finite: spawn speed 0.01, elite 0.01, distance 0.05. Example: interval 10 with
        /// speed 2 becomes 5; a series limit of 6 with ×0.5 becomes 3, never below 1.
        /// </summary>
        static void ApplyDirectors()
        {
            try { ApplyBossWeight(); }
            catch (Exception e) { LogWarn("Boss weight failed: " + e.Message); }
            // Credits combine the spawn credit setting with the stage credit rule: ×2 at a stage
            // with 1.5 gives 3.
            float cm = modEnabled ? creditMult.Value * StageCredit() : 1f;
            float sp = modEnabled ? Mathf.Max(spawnSpeed.Value, 0.01f) : 1f;
            float dist = modEnabled ? Mathf.Max(distMult.Value, 0.05f) : 1f;
            float ps = modEnabled ? perSeries.Value : 1f;
            float el = modEnabled ? Mathf.Max(eliteMult.Value, 0.01f) : 1f;
            CombatDirector[] dirs = Directors();
            for (int i = 0; i < dirs.Length; i++)
            {
                CombatDirector d = dirs[i];
                if (!d) continue;
                int id = d.GetInstanceID();
                DirState st;
                if (!dirStates.TryGetValue(id, out st)) dirStates[id] = st = new DirState();
                d.creditMultiplier = st.credit.Get(d.creditMultiplier, o => o * cm);
                d.minSeriesSpawnInterval = st.minS.Get(d.minSeriesSpawnInterval, o => o / sp);
                d.maxSeriesSpawnInterval = st.maxS.Get(d.maxSeriesSpawnInterval, o => o / sp);
                d.minRerollSpawnInterval = st.minR.Get(d.minRerollSpawnInterval, o => o / sp);
                d.maxRerollSpawnInterval = st.maxR.Get(d.maxRerollSpawnInterval, o => o / sp);
                // Rounded inside, so the tracked value is the one written and the next check knows it.
                d.maximumNumberToSpawnBeforeSkipping = Mathf.RoundToInt(st.skip.Get(d.maximumNumberToSpawnBeforeSkipping, o => Mathf.Max(1, Mathf.RoundToInt(o * ps))));
                d.eliteBias = st.elite.Get(d.eliteBias, o => o / el);
                d.spawnDistanceMultiplier = st.dist.Get(d.spawnDistanceMultiplier, o => o * dist);
            }
        }

        /// <summary>
        /// Each new body is applied 0.25 s after it starts, from a coroutine on the plugin
        /// instance.
        /// </summary>
        static void OnBodyStart(CharacterBody body)
        {
            if (!ready || !body || I == null) return;
            I.StartCoroutine(Delayed(body));
        }

        static System.Collections.IEnumerator Delayed(CharacterBody body)
        {
            yield return new WaitForSeconds(0.25f);
            // The body may be destroyed or may not be an enemy once the wait ends.
            if (body && IsEnemy(body)) ApplyBody(body);
        }


        // ---------------------------------------------------------------
        // Rewards and drops on enemy kills
        // ---------------------------------------------------------------
        static void OnDeath(DamageReport r)
        {
            // Rewards and drops are given only on the host and only while the mod is on.
            if (!NetworkServer.active || !ready || !modEnabled || r == null) return;
            CharacterBody victim = r.victimBody;
            if (!victim || !IsEnemy(victim)) return;
            // An expired rage body gives no reward or drop and is only counted.
            if (expired.Remove(victim)) { rages.Remove(victim); stats.expired++; return; }

            stats.kills++;
            Rage rg;
            bool isRage = rages.TryGetValue(victim, out rg);
            bool isBoss = victim.isChampion;
            // Factors multiply: gold 2 on a rage mob with rage gold 3 gives 6.
            float gm = goldMult.Value * (isRage ? rageGold.Value : 1f) * (isBoss ? bossGold.Value : 1f);
            float xm = xpMult.Value * (isRage ? rageXp.Value : 1f) * (isBoss ? bossXp.Value : 1f);
            // Rewards are only touched when a multiplier is meaningfully above 1.
            if (gm > 1.001f || xm > 1.001f)
            {
                DeathRewards dr = victim.GetComponent<DeathRewards>();
                if (dr)
                {
                    // Extra = reward × (multiplier − 1), so 6 pays five more copies of the body's
                    // gold reward on top of the game's payout.
                    float ge = gm > 1f ? dr.goldReward * (gm - 1f) : 0f;
                    float xe = xm > 1f ? dr.expReward * (xm - 1f) : 0f;
                    if (goldCap.Value > 0f) ge = Mathf.Min(ge, goldCap.Value);
                    if (xpCap.Value > 0f) xe = Mathf.Min(xe, xpCap.Value);
                    // Gold needs an attacking master; the cast drops the fraction and sums under 1
                    // are not paid.
                    if (ge >= 1f && r.attackerMaster) { r.attackerMaster.GiveMoney((uint)ge); stats.gold += ge; }
                    if (xe >= 1f)
                    {
                        stats.xp += xe;
                        // XP goes to the attacker's body when there is one; otherwise the whole
                        // player team gets it.
                        if (r.attackerBody && ExperienceManager.instance) ExperienceManager.instance.AwardExperience(victim.corePosition, r.attackerBody, (ulong)xe);
                        else if (TeamManager.instance) TeamManager.instance.GiveTeamExperience(TeamIndex.Player, (ulong)xe);
                    }
                }
            }
            // A rage kill rolls the rage drop table once for all its items and is removed from
            // rages; it never rolls the boss, elite or normal tables.
            if (isRage)
            {
                stats.ragesKilled++;
                if (UnityEngine.Random.value * 100f < rageDropChance.Value)
                {
                    for (int i = 0; i < Mathf.RoundToInt(rageDropCount.Value); i++) DropOne(victim.corePosition, rageW1.Value, rageW2.Value, rageW3.Value);
                }
                rages.Remove(victim);
            }
            else
            {
                // Bosses and elites roll their own tables, and an elite boss rolls both; normal
                // mobs roll the general chance once for one item.
                if (isBoss || victim.isElite)
                {
                    if (isBoss) RollDrop(bossDrop, victim.corePosition);
                    if (victim.isElite) RollDrop(eliteDrop, victim.corePosition);
                }
                else if (dropChance.Value > 0f && UnityEngine.Random.value * 100f < dropChance.Value)
                {
                    DropOne(victim.corePosition, dropW1.Value, dropW2.Value, dropW3.Value);
                }
            }
        }

        /// <summary>
        /// Picks a tier by weight and a random item from the run's available list for that tier,
        /// then launches a droplet upward with random sideways speed. Example with 80/18/2: r = 85
        /// falls after 80 and before 98, so green. Zero total weight or an empty list drops
        /// nothing.
        /// </summary>
        static void DropOne(Vector3 pos, float w1, float w2, float w3)
        {
            Run run = Run.instance;
            if (!run) return;
            float total = w1 + w2 + w3;
            if (total <= 0f) return;
            float r = UnityEngine.Random.value * total;
            List<PickupIndex> list = r < w1 ? run.availableTier1DropList : r < w1 + w2 ? run.availableTier2DropList : run.availableTier3DropList;
            if (list == null || list.Count == 0) return;
            PickupIndex pi = list[UnityEngine.Random.Range(0, list.Count)];
            Vector3 vel = Vector3.up * 20f + new Vector3(UnityEngine.Random.Range(-5f, 5f), 0f, UnityEngine.Random.Range(-5f, 5f));
            PickupDropletController.CreatePickupDroplet(pi, pos + Vector3.up * 1.5f, vel);
            stats.items++;
        }

        void Update()
        {
            if (!ready) return;
            // Network handling runs every frame, even outside a run, so connections and
            // disconnects are noticed at once.
            CheckNet();

            // Toggling reapplies everything, because Set, ApplyScale and ApplyDirectors read
            // modEnabled.
            if (toggleKey.Value.IsDown())
            {
                modEnabled = !modEnabled;
                ApplyAll();
                Say(modEnabled ? "Mod ENABLED" : "Mod DISABLED");
            }

            // Outside a run all run state is reset and queued work is discarded.
            if (Run.instance == null) { timeFactor = 1f; lastStage = -1; hostState = false; workQ.Clear(); workFull.Clear(); return; }
            PumpWork();

            // Unscaled time, so slow motion or pauses do not slow the checks.
            dirTimer += Time.unscaledDeltaTime;
            if (dirTimer >= Mathf.Max(0.1f, checkInterval.Value))
            {
                dirTimer = 0f;
                ApplyDirectors();
                // logTimer adds one interval per check and logs once 5 s have built up.
                if (debugLog.Value && (logTimer += Mathf.Max(0.1f, checkInterval.Value)) >= 5f) { logTimer = 0f; LogDebug(); }

                // Run time in minutes times the percent: 10% at 15 minutes gives 2.5.
                float raw = 1f + timeScale.Value / 100f * (Run.instance.GetRunStopwatch() / 60f);
                // Grow in coarse 5% steps so stats are not mass-recalculated
                // every second. Clients follow the host.
                float tf = Mathf.Round(raw * 20f) / 20f;
                // Rounding example: raw 1.234 → 24.68 → 25 → 1.25. A client with host state uses
                // the host's factor instead.
                if (!NetworkServer.active && hostState) tf = hostTimeFactor;
                if (NetworkServer.active)
                {
                    // The host sends its factor and stage on every check; send errors are ignored.
                    try { NetworkServer.SendToAll(MsgState, new StateMsg { timeFactor = tf, stage = StageNumber() }); } catch { }
                }
                // Stats are only reapplied when the factor or the stage actually changes.
                if (!Mathf.Approximately(tf, timeFactor)) { timeFactor = tf; ApplyAll(); }
                int st = StageNumber();
                if (st != lastStage) { lastStage = st; ApplyAll(); }
                // Clients prune rage entries here; the host does so in TryRage and OnDeath.
                if (!NetworkServer.active) CleanupRages();
                // Model scales of destroyed bodies are dropped on host and client alike.
                foreach (CharacterBody dead in origScale.Keys.Where(k => !k).ToList()) origScale.Remove(dead);
                // Both run on host and client, so clients also reapply new enemies and elites
                // locally.
                RefreshOnLevelUp();
                CheckElites();
                // Only the host kills expired rage mobs.
                if (NetworkServer.active && modEnabled) CheckRageLifetime();
            }

            // The rage timer uses scaled time, unlike the check timer.
            if (rageOn.Value && modEnabled && NetworkServer.active)
            {
                rageTimer += Time.deltaTime;
                float iv = Mathf.Max(1f, rageInterval.Value);
                // TryRage returns true when the cap is reached or the chance roll fails, so those
                // cases wait a full interval; only a lack of candidates leads to the short retry.
                if (rageTimer >= iv)
                {
                    // No candidate this time: retry in half a second, not a whole interval later
                    rageTimer = TryRage() ? 0f : Mathf.Max(0f, iv - 0.5f);
                }
            }
        }
    
        // ---------------------------------------------------------------
        // Debug log
        // ---------------------------------------------------------------
        void LogDebug()
        {
            // Debug output: monster count and cap, sync and scaling state, the stats of each
            // living boss or elite, and every director's values.
            CombatDirector[] dirs = Directors();
            int mon = TeamComponent.GetTeamMembers(TeamIndex.Monster).Count;
            TeamDef td = TeamCatalog.GetTeamDef(TeamIndex.Monster);
            Logger.LogInfo("[MobStatsUI] directors=" + dirs.Length + " monstersAlive=" + mon + " cap=" + (td != null ? td.softCharacterLimit : -1));
            Logger.LogInfo("[MobStatsUI] v" + Version + " host=" + NetworkServer.active + " synced=" + syncedActive + " enabled=" + modEnabled + " stage=" + StageNumber() + " timeFactor=" + timeFactor + " teamLevel=" + lastTeamLevel + " healthX=" + health.Value + " stageHpX=" + StageHp() + " bossHpX=" + bossG.hp.Value + " eliteHpX=" + eliteG.hp.Value);
            CharacterBody[] bodies = Bodies();
            for (int i = 0; i < bodies.Length; i++)
            {
                CharacterBody b = bodies[i];
                if (!b || !IsEnemy(b) || (!b.isChampion && !b.isElite) || !b.healthComponent) continue;
                Logger.LogInfo("  " + b.name + ": maxHealth=" + b.maxHealth.ToString("0") + " health=" + b.healthComponent.health.ToString("0") + " champion=" + b.isChampion + " elite=" + b.isElite + " level=" + b.level);
            }
            foreach (CombatDirector d in dirs)
                Logger.LogInfo("  " + d.name + ": credit=" + d.monsterCredit.ToString("0") + " mult=" + d.creditMultiplier + " series=" + d.minSeriesSpawnInterval + "-" + d.maxSeriesSpawnInterval + " skip=" + d.maximumNumberToSpawnBeforeSkipping + " elite=" + d.eliteBias + " dist=" + d.spawnDistanceMultiplier);
        }

        // ---------------------------------------------------------------
        // Stage scaling: stages before the first upgrade stage are unchanged
        // ---------------------------------------------------------------
        static int StageNumber()
        {
            // A client with host state uses the host's stage; otherwise it is stages cleared + 1,
            // and 1 outside a run.
            if (!NetworkServer.active && hostState) return hostStage;
            return Run.instance ? Run.instance.stageClearCount + 1 : 1;
        }

        /// <summary>
        /// Stages before first give 1. Then steps = 1 + (stage − first) / every in whole numbers,
        /// capped by max when max &gt; 0, and the result is mult to the power of steps. With first
        /// 5, every 5 and mult 1.5, stage 12 gives 1 + 7/5 = 2 steps, so 2.25. A negative mult
        /// counts as 0.
        /// </summary>
        static float StageMul(StageRule r)
        {
            int s = StageNumber();
            int first = Mathf.Max(1, Mathf.RoundToInt(r.first.Value));
            if (s < first) return 1f;
            int steps = 1 + (s - first) / Mathf.Max(1, Mathf.RoundToInt(r.every.Value));
            int cap = Mathf.RoundToInt(r.max.Value);
            if (cap > 0) steps = Mathf.Min(steps, cap);
            return Mathf.Pow(Mathf.Max(0f, r.mult.Value), steps);
        }

        static float StageHp() { return StageMul(stHp); }
        static float StageDmg() { return StageMul(stDmg); }
        static float StageCredit() { return StageMul(stCredit); }

        // When the monster team levels up, refresh the mobs' stats for a few passes.
        static void RefreshOnLevelUp()
        {
            // On a monster level change, the next three checks each queue a light recalculation of
            // every enemy.
            if (!modEnabled || !TeamManager.instance) return;
            long tl = TeamManager.instance.GetTeamLevel(TeamIndex.Monster);
            if (tl != lastTeamLevel) { lastTeamLevel = tl; levelPasses = 3; }
            if (levelPasses <= 0) return;
            levelPasses--;
            CharacterBody[] bodies = Bodies();
            for (int i = 0; i < bodies.Length; i++)
                if (bodies[i] && IsEnemy(bodies[i])) Enqueue(bodies[i], false);
        }

        // New enemy bodies are applied once; elites are applied once more and
        // topped off to full health if they were full.
        static void CheckElites()
        {
            // Each new enemy gets one full apply through bodyDone. Each elite is applied once more
            // through eliteDone, and if it was above 99% health beforehand the host heals it to
            // full, so the raised maximum does not leave it partly damaged.
            if (!modEnabled) return;
            eliteDone.RemoveWhere(b => !b);
            bodyDone.RemoveWhere(b => !b);
            CharacterBody[] bodies = Bodies();
            for (int i = 0; i < bodies.Length; i++)
            {
                CharacterBody b = bodies[i];
                if (b && IsEnemy(b) && bodyDone.Add(b)) ApplyBody(b);
                if (!(b && IsEnemy(b) && b.isElite) || eliteDone.Contains(b)) continue;
                eliteDone.Add(b);
                HealthComponent hc = b.healthComponent;
                bool topOff = hc && hc.fullHealth > 0f && hc.health / hc.fullHealth > 0.99f;
                ApplyBody(b);
                if (topOff && NetworkServer.active && hc.alive) hc.HealFraction(1f, default(ProcChainMask));
            }
        }

        /// <summary>
        /// Rage mobs older than the lifetime in scaled seconds are marked expired and killed, which
        /// makes OnDeath skip their rewards.
        /// </summary>
        static void CheckRageLifetime()
        {
            if (rageLifetime.Value <= 0f) return;
            float now = Time.time;
            foreach (KeyValuePair<CharacterBody, Rage> kv in rages.ToList())
            {
                CharacterBody b = kv.Key;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                if (now - kv.Value.born < rageLifetime.Value) continue;
                expired.Add(b);
                b.healthComponent.Suicide();
            }
        }

        /// <summary>
        /// Host only, so the summary is printed once for the whole lobby.
        /// </summary>
        static void PrintStats()
        {
            if (!statsOn.Value || !NetworkServer.active) return;
            Broadcast("<color=#80d0ff>=== MobStatsUI run summary ===</color>");
            Broadcast("Kills: " + stats.kills + " | Rage mobs: " + stats.ragesSpawned + " spawned, " + stats.ragesKilled + " killed, " + stats.expired + " expired");
            Broadcast("Bonus: " + stats.gold.ToString("0") + " gold, " + stats.xp.ToString("0") + " XP, " + stats.items + " items");
        }

        // ---------------------------------------------------------------
        // Rage mob
        // ---------------------------------------------------------------
        static float Rnd(float a, float b) { return UnityEngine.Random.Range(Mathf.Min(a, b), Mathf.Max(a, b)); }

        /// <summary>
        /// Returns true when the attempt counts (cap reached, chance failed, or a mob was chosen)
        /// and false only when no candidate exists. Candidates are alive enemies with a snapshot
        /// that are not champions, not already rage, and elite when Only elites is on. The chosen
        /// body is healed to full after its stats change and is sent to clients.
        /// </summary>
        static bool TryRage()
        {
            foreach (CharacterBody dead in rages.Keys.Where(k => !k || !k.healthComponent || !k.healthComponent.alive).ToList()) rages.Remove(dead);
            foreach (CharacterBody dead in origScale.Keys.Where(k => !k).ToList()) origScale.Remove(dead);
            if (rages.Count >= Mathf.RoundToInt(rageMax.Value)) return true;
            if (UnityEngine.Random.value * 100f >= rageChance.Value) return true;
            List<CharacterBody> cands = Bodies().Where(x => x && IsEnemy(x) && x.healthComponent && x.healthComponent.alive
                && !rages.ContainsKey(x) && snaps.ContainsKey(x.bodyIndex) && !x.isChampion && (!rageElite.Value || x.isElite)).ToList();
            if (cands.Count == 0) return false;
            CharacterBody b = cands[UnityEngine.Random.Range(0, cands.Count)];
            Rage rg = new Rage { size = Rnd(rageSMin.Value, rageSMax.Value), ms = Rnd(rageMMin.Value, rageMMax.Value),
                atk = Rnd(rageAMin.Value, rageAMax.Value), hp = rageHp.Value, dmg = rageDmg.Value, born = Time.time };
            rages[b] = rg;
            ApplyBody(b);
            b.healthComponent.HealFraction(1f, default(ProcChainMask));
            stats.ragesSpawned++;
            if (rageAnnounce.Value) Broadcast("<color=#ff3030>A RAGE MOB has appeared!</color>");
            SendRage(b, rg);
            return true;
        }

        // ---------------------------------------------------------------
        // Host sync. When connected to a host, the host's shared settings
        // replace yours. After disconnect your own settings come back.
        // ---------------------------------------------------------------
        static void CheckNet()
        {
            // The hello handler is registered once per hosting session; a host that still holds
            // another host's values restores its own first.
            if (NetworkServer.active)
            {
                if (!serverHandlers) { NetworkServer.RegisterHandler(MsgHello, OnHello); serverHandlers = true; }
                if (syncedActive) RestoreLocal();
                // Config is sent to all clients 0.75 s after the last change.
                if (cfgDirty && Time.unscaledTime - cfgDirtyAt > 0.75f) { cfgDirty = false; SendConfig(null); }
            }
            else serverHandlers = false;
            // Without a client, all client state is cleared and the player's own settings come
            // back.
            if (!NetworkClient.active) { registeredClient = null; hostState = false; helloPending = false; if (syncedActive) RestoreLocal(); return; }
            if (NetworkClient.allClients.Count == 0) return;
            NetworkClient cli = NetworkClient.allClients[0];
            if (cli == null) return;
            // A new client object needs its own handler registration and a new hello sequence.
            if (cli != registeredClient)
            {
                cli.RegisterHandler(MsgRage, OnRageMsg);
                cli.RegisterHandler(MsgCfg, OnCfgMsg);
                cli.RegisterHandler(MsgState, OnStateMsg);
                registeredClient = cli;
                helloPending = true;
                helloSent = 0;
                helloAt = 0f;
            }
            // Hello goes out 3 s after connecting and once more 6 s later
            if (helloPending && cli.isConnected)
            {
                // The first pass only schedules the hello; later passes send it when due.
                if (helloAt <= 0f) helloAt = Time.unscaledTime + 3f;
                else if (Time.unscaledTime >= helloAt)
                {
                    cli.Send(MsgHello, new HelloMsg());
                    helloSent++;
                    if (helloSent >= 2) helloPending = false; else helloAt = Time.unscaledTime + 6f;
                }
            }
        }

        static void OnStateMsg(NetworkMessage netMsg)
        {
            // The message is read before the checks, and the host ignores its own state messages.
            StateMsg msg = netMsg.ReadMessage<StateMsg>();
            if (NetworkServer.active || !ready) return;
            hostState = true;
            hostTimeFactor = msg.timeFactor;
            hostStage = msg.stage;
        }

        /// <summary>
        /// Replies to the sender only with the full config and every live rage mob, so a late
        /// joiner catches up.
        /// </summary>
        static void OnHello(NetworkMessage netMsg)
        {
            if (netMsg == null || netMsg.conn == null) return;
            SendConfig(netMsg.conn);
            SendAllRages(netMsg.conn);
        }

        static void SendAllRages(NetworkConnection conn)
        {
            foreach (KeyValuePair<CharacterBody, Rage> kv in rages.ToList())
                if (kv.Key && kv.Key.healthComponent && kv.Key.healthComponent.alive) SendRage(kv.Key, kv.Value, conn);
        }

        /// <summary>
        /// Each shared entry becomes escaped "Section/Key=value", joined with '|'; PasteCode and
        /// ApplySynced parse this format.
        /// </summary>
        static string SerializeSynced()
        {
            return string.Join("|", all.Where(e => !localOnly.Contains(e))
                .Select(e => Uri.EscapeDataString(e.Definition.Section + "/" + e.Definition.Key) + "=" + Uri.EscapeDataString(e.GetSerializedValue())));
        }

        /// <summary>
        /// Splits the text into 600-character chunks under a new version number: 1500 characters
        /// give 3 chunks (0–599, 600–1199, 1200–1499). Empty text still sends one empty chunk. A
        /// null conn sends to all clients.
        /// </summary>
        static void SendConfig(NetworkConnection conn)
        {
            if (!NetworkServer.active) return;
            string data = SerializeSynced();
            int total = Mathf.Max(1, (data.Length + 600 - 1) / 600);
            int ver = ++syncVersion;
            for (int i = 0; i < total; i++)
            {
                int st = i * 600;
                ConfigChunkMsg m = new ConfigChunkMsg { ver = ver, idx = i, total = total, part = st < data.Length ? data.Substring(st, Mathf.Min(600, data.Length - st)) : "" };
                if (conn != null) conn.Send(MsgCfg, m); else NetworkServer.SendToAll(MsgCfg, m);
            }
        }

        /// <summary>
        /// A new version or a different chunk count starts a fresh buffer; duplicate or
        /// out-of-range chunks are ignored, and once every chunk is in, they are joined in order
        /// and applied.
        /// </summary>
        static void OnCfgMsg(NetworkMessage netMsg)
        {
            ConfigChunkMsg m = netMsg.ReadMessage<ConfigChunkMsg>();
            if (NetworkServer.active || !ready) return;
            if (m.ver != cfgVer || cfgParts == null || cfgParts.Length != m.total) { cfgVer = m.ver; cfgParts = new string[Mathf.Max(1, m.total)]; cfgGot = 0; }
            if (m.idx < 0 || m.idx >= cfgParts.Length) return;
            if (cfgParts[m.idx] == null) { cfgParts[m.idx] = m.part ?? ""; cfgGot++; }
            if (cfgGot < cfgParts.Length) return;
            string data = string.Concat(cfgParts);
            cfgParts = null;
            ApplySynced(data);
        }

        /// <summary>
        /// On the first host config the player's values are backed up and save-on-set is turned
        /// off, so host values never reach the player's file. Entries missing from the host text
        /// keep their values; values that do not parse are skipped.
        /// </summary>
        static void ApplySynced(string data)
        {
            if (I == null) return;
            List<ConfigEntryBase> synced = all.Where(e => !localOnly.Contains(e)).ToList();
            if (!syncedActive)
            {
                localBackup.Clear();
                foreach (ConfigEntryBase e in synced) localBackup[e] = e.GetSerializedValue();
                I.Config.SaveOnConfigSet = false;
                syncedActive = true;
                Say("Settings are now taken from the host");
            }
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (string p in data.Split('|'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2) map[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
            }
            suppress = true;
            foreach (ConfigEntryBase e in synced)
            {
                string v;
                if (!map.TryGetValue(e.Definition.Section + "/" + e.Definition.Key, out v)) continue;
                try { e.SetSerializedValue(v); } catch { }
            }
            suppress = false;
            ApplyAll();
        }

        /// <summary>
        /// Writes the backup back under suppress, turns save-on-set on again, saves, and reapplies
        /// if the game is loaded.
        /// </summary>
        static void RestoreLocal()
        {
            if (!syncedActive || I == null) return;
            suppress = true;
            foreach (KeyValuePair<ConfigEntryBase, string> kv in localBackup) { try { kv.Key.SetSerializedValue(kv.Value); } catch { } }
            suppress = false;
            localBackup.Clear();
            syncedActive = false;
            I.Config.SaveOnConfigSet = true;
            try { I.Config.Save(); } catch { }
            if (ready) ApplyAll();
        }

        /// <summary>
        /// The rage body is identified by its network id; conn sends to one client, null to all.
        /// </summary>
        static void SendRage(CharacterBody b, Rage rg, NetworkConnection conn = null)
        {
            if (!NetworkServer.active || !b) return;
            NetworkIdentity ni = b.GetComponent<NetworkIdentity>();
            if (!ni) return;
            RageNetMsg msg = new RageNetMsg { id = ni.netId, size = rg.size, ms = rg.ms, atk = rg.atk, hp = rg.hp, dmg = rg.dmg };
            if (conn != null) conn.Send(MsgRage, msg); else NetworkServer.SendToAll(MsgRage, msg);
        }

        /// <summary>
        /// Finds the local copy by network id and stores the host's values with the local time as
        /// born; lifetime checks run only on the host.
        /// </summary>
        static void OnRageMsg(NetworkMessage netMsg)
        {
            RageNetMsg msg = netMsg.ReadMessage<RageNetMsg>();
            if (NetworkServer.active || !ready) return;
            GameObject go = ClientScene.FindLocalObject(msg.id);
            if (!go) return;
            CharacterBody b = go.GetComponent<CharacterBody>();
            if (!b) return;
            rages[b] = new Rage { size = msg.size, ms = msg.ms, atk = msg.atk, hp = msg.hp, dmg = msg.dmg, born = Time.time };
            ApplyBody(b);
        }

        /// <summary>
        /// Drops rage entries whose bodies are destroyed, have no health component or are dead.
        /// </summary>
        static void CleanupRages()
        {
            foreach (CharacterBody dead in rages.Keys.Where(k => !k || !k.healthComponent || !k.healthComponent.alive).ToList()) rages.Remove(dead);
        }
    }
}
