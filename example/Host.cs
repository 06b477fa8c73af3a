// The example host: registers the game's catalog, loads the plugin as the mod loader does, and
// carries out one command a line as the game, the engine, the menu or the player would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using MobStatsUI;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    /// <summary>
    /// Drives the plugin from text commands. Load fills the body, survivor and team catalogs with
    /// inactive prefabs, makes one director card per monster, attaches the plugin and fires the
    /// load event. Main then passes each input line to Do until input ends or quit is given. Do
    /// parses the line and calls helpers that start and end runs, spawn, hit and kill bodies,
    /// change options, step frames and print state. The fields carry the current run: the monster
    /// cards, every object the run created so EndRun can destroy it, and the player body that acts
    /// as attacker and killer. A run must be started before hit, stage, level or end will work.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Invariant culture, so numbers in commands and in output use '.' whatever the machine's
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// One card per monster prefab. The cards are built once in Load and given to each new
        /// run's stage info.
        /// </summary>
        readonly List<DirectorCard> cards = new List<DirectorCard>();
        /// <summary>
        /// Every top-level object a run creates. EndRun destroys them all and empties the list.
        /// </summary>
        readonly List<GameObject> runObjects = new List<GameObject>();
        /// <summary>
        /// The run's Commando body, null outside a run. It is the attacker in hit and the killer in
        /// kill, so rewards land on its master.
        /// </summary>
        CharacterBody player;

        public static void Main()
        {
            Host host = new Host();
            host.Load();
            string line;
            // The loop ends at end of input, or when Do returns false after quit.
            while ((line = Console.ReadLine()) != null && host.Do(line)) { }
        }

        /// <summary>The catalog, the plugin (Awake runs at once), then the game's load event.</summary>
        public void Load()
        {
            // Arguments follow Prefab's order: name, team, champion, health and per level, regen
            // and per level, damage and per level, speed, attack speed, gold, xp. The Titan, for
            // one, reaches 2100 + 630 × 2 = 3360 max health at level 3 under RecalculateStats.
            GameObject[] prefabs =
            {
                Prefab("CommandoBody", TeamIndex.Player, false, 110, 33, 1, 0.2f, 12, 2.4f, 7, 1, 15, 0),
                Prefab("BeetleBody", TeamIndex.Monster, false, 80, 24, 1, 0.2f, 12, 2.4f, 6, 1, 20, 10),
                Prefab("LemurianBody", TeamIndex.Monster, false, 80, 24, 1, 0.2f, 11, 2.2f, 7, 1, 25, 12),
                Prefab("TitanBody", TeamIndex.Monster, true, 2100, 630, 0, 0, 40, 8, 5, 1, 300, 150),
            };
            // Sets each prefab's bodyIndex to its array slot, so CommandoBody is 0 and TitanBody
            // is 3.
            BodyCatalog.SetBodyPrefabs(prefabs);
            SurvivorCatalog.survivorDefs.Add(new SurvivorDef { bodyPrefab = prefabs[0] });
            TeamCatalog.teamDefs[TeamIndex.Player] = new TeamDef { softCharacterLimit = 20 };
            TeamCatalog.teamDefs[TeamIndex.Monster] = new TeamDef { softCharacterLimit = 40 };
            // Skips CommandoBody, so only monsters get a master prefab and a director card.
            foreach (GameObject body in prefabs.Skip(1))
            {
                // The master is named after its body, BeetleBody giving BeetleMaster, and is kept
                // inactive like the body prefabs.
                GameObject masterPrefab = new GameObject(body.name.Replace("Body", "Master"));
                masterPrefab.SetActive(false);
                masterPrefab.AddComponent<CharacterMaster>().bodyPrefab = body;
                // The card takes the body's name. StartRun checks that name to weight TitanBody
                // lower, and Show prints it.
                cards.Add(new DirectorCard { spawnCard = new SpawnCard { name = body.name, prefab = masterPrefab } });
            }
            // The catalogs are filled first so that the plugin finds them when it starts; the load
            // event follows after.
            new GameObject("BepInEx_Manager").AddComponent<MobStatsUIPlugin>();
            RoR2Application.onLoad();
        }

        static GameObject Prefab(string name, TeamIndex team, bool champion, float hp, float hpLvl, float regen, float regenLvl,
            float dmg, float dmgLvl, float speed, float atk, uint gold, uint xp)
        {
            GameObject go = new GameObject(name);
            // Kept inactive, since Unity runs no Awake or Start on an inactive object. The prefab
            // therefore never joins the body list or counts as a living body.
            go.SetActive(false);
            CharacterBody b = Build(go, team, 1f, gold, xp);
            b.isChampion = champion;
            b.baseMaxHealth = hp; b.levelMaxHealth = hpLvl; b.baseRegen = regen; b.levelRegen = regenLvl;
            b.baseDamage = dmg; b.levelDamage = dmgLvl; b.baseMoveSpeed = speed; b.baseAttackSpeed = atk;
            // These three values are fixed for every body and cannot be set per prefab.
            b.baseCrit = 1; b.baseAcceleration = 80; b.baseJumpPower = 15;
            return go;
        }

        /// <summary>A body with its team, health, model and reward.</summary>
        static CharacterBody Build(GameObject go, TeamIndex team, float scale, uint gold, uint xp)
        {
            CharacterBody b = go.AddComponent<CharacterBody>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HealthComponent>();
            GameObject model = new GameObject(go.name + "Model");
            model.transform.SetParent(go.transform, false);
            // Scale is uniform. The model's x scale is the one size Spawn copies from a prefab.
            model.transform.localScale = Vector3.one * scale;
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            DeathRewards dr = go.AddComponent<DeathRewards>();
            dr.goldReward = gold;
            dr.expReward = xp;
            return b;
        }

        /// <summary>An instance of the prefab as it is now, with the next network id.</summary>
        static CharacterBody Spawn(string name, bool elite)
        {
            // Looks the prefab up by exact name, such as BeetleBody. An unknown name throws, and
            // Do prints the message.
            GameObject prefab = BodyCatalog.FindBodyPrefab(name);
            if (!prefab) throw new ArgumentException("no body " + name);
            DeathRewards dr = prefab.GetComponent<DeathRewards>();
            CharacterBody b = Build(new GameObject(name), prefab.GetComponent<TeamComponent>().teamIndex,
                prefab.GetComponent<ModelLocator>().modelTransform.localScale.x, dr.goldReward, dr.expReward);
            // Copies every public instance field of the prefab's body, including the base stats,
            // bodyIndex, isChampion and master. Level, maxHealth and the other computed stats are
            // properties, so they are not copied; the copied fields produce them when the stats
            // are recalculated.
            foreach (FieldInfo f in typeof(CharacterBody).GetFields(BindingFlags.Public | BindingFlags.Instance))
                f.SetValue(b, f.GetValue(prefab.GetComponent<CharacterBody>()));
            // Set after the copy, which would otherwise bring over the prefab's isElite.
            b.isElite = elite;
            // Gives the netId that spawn prints and that Body looks up.
            b.gameObject.AddComponent<NetworkIdentity>();
            FrameLoop.RunStarts();
            return b;
        }

        /// <summary>Carries out one line; false once the program ends.</summary>
        public bool Do(string line)
        {
            // The line is echoed before comments are stripped, so the output shows it whole.
            Console.WriteLine("> " + line);
            // '#' starts a comment, but '#' and a digit name a body.
            int hash = line.IndexOf('#');
            while (hash >= 0 && hash + 1 < line.Length && char.IsDigit(line[hash + 1])) hash = line.IndexOf('#', hash + 1);
            // A '#' followed by a digit is skipped. In "hit #3 50 # check" the search passes "#3",
            // and the cut falls at the second '#', leaving "hit #3 50 ".
            if (hash >= 0) line = line.Substring(0, hash);
            // Words split on spaces only. A blank or comment-only line does nothing and keeps the
            // loop going.
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            // The text after the command word, with inner spaces kept, for set, click and clip.
            string rest = line.Trim().Substring(w[0].Length).Trim();
            // Any exception from a command, such as a bad number or a missing body, is printed as
            // an error line and the loop goes on.
            try
            {
                switch (w[0])
                {
                    case "quit": Quit(); return false;
                    case "set": Set(rest); break;
                    // Presses the button whose Name is the whole rest. With no match, First throws
                    // and the result shows as an error.
                    case "click": ((GenericButtonOption)ModSettingsManager.Options.First(o => o is GenericButtonOption && o.Name == rest)).Press(); break;
                    case "clip": if (rest.Length > 0) GUIUtility.systemCopyBuffer = rest; else Console.WriteLine(GUIUtility.systemCopyBuffer); break;
                    // wait 0.5 steps 30 frames.
                    case "wait": Wait(float.Parse(w[1], Inv)); break;
                    case "key": FrameLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1])); break;
                    case "run": StartRun(); break;
                    // Prints the id with a leading '#', the same form that hit and kill accept.
                    case "spawn": Console.WriteLine("#" + Spawn(w[1], w.Length > 2 && w[2] == "elite").GetComponent<NetworkIdentity>().netId); break;
                    // crit may appear anywhere. The colour index is the first other word after the
                    // damage, default 0. So "hit #4 40 crit 3" deals 40 as a crit with colour
                    // index 3, Item.
                    case "hit": Hit(Body(w[1]), float.Parse(w[2], Inv), w.Contains("crit"), w.Skip(3).Where(x => x != "crit").Select(int.Parse).FirstOrDefault()); break;
                    // The player is the killer, so the body's gold goes to the player's master.
                    // Outside a run, player is null and no reward is paid.
                    case "kill": Body(w[1]).healthComponent.Die(player); break;
                    case "stage": Run.instance.stageClearCount++; break;
                    // Raises the monster team's level by one. A body's stats change only when its
                    // RecalculateStats next runs.
                    case "level": TeamManager.instance.LevelUp(TeamIndex.Monster); break;
                    // GameOver fires the game-over event first, so listeners see the run before
                    // EndRun destroys it.
                    case "end": Run.instance.GameOver(); EndRun(); break;
                    // Shuts a hidden single-player server first, so a fresh server opens the port.
                    case "listen": EndLocalGame(); NetworkServer.Listen(int.Parse(w[1])); break;
                    // Likewise, any single-player server is closed before joining.
                    case "connect": EndLocalGame(); new NetworkClient().Connect("127.0.0.1", int.Parse(w[1])); break;
                    case "show": Show(); break;
                    default: Console.WriteLine("unknown command: " + w[0]); break;
                }
            }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            return true;
        }

        static void Set(string rest)
        {
            // The section ends at the first '/', and the value starts after the last space, so a
            // key may hold spaces: "Display/Show Numbers true" gives section Display, key Show
            // Numbers and value true.
            int slash = rest.IndexOf('/'), space = rest.LastIndexOf(' ');
            string section = rest.Substring(0, slash), key = rest.Substring(slash + 1, space - slash - 1);
            // Matches on Category and Name, which config options take from their entry's section
            // and key.
            BaseOption opt = ModSettingsManager.Options.FirstOrDefault(o => o.Category == section && o.Name == key);
            if (opt == null) throw new ArgumentException("no option " + section + "/" + key);
            // Each option parses the text its own way; a float field, for example, clamps the
            // value.
            opt.Set(rest.Substring(space + 1));
        }

        /// <summary>Frames of 1/60 s; paced at real time while a game is on the network.</summary>
        public static void Wait(float seconds)
        {
            // n is seconds × 60 rounded, so wait 1 is 60 frames and wait 0.005 rounds 0.3 down to
            // no frame at all.
            for (int i = 0, n = (int)Math.Round(seconds * 60); i < n; i++)
            {
                FrameLoop.Frame(1f / 60f);
                // Sleeps only while a real network game runs. A single-player server, which does
                // not listen, steps as fast as it can.
                if (NetworkClient.active || (NetworkServer.active && !NetworkServer.dontListen)) Thread.Sleep(16);
            }
        }

        static CharacterBody Body(string id)
        {
            // Accepts the id with or without '#'. A non-number throws from uint.Parse.
            GameObject go = ClientScene.FindLocalObject(new NetworkInstanceId(uint.Parse(id.TrimStart('#'))));
            if (!go) throw new ArgumentException("no body " + id);
            return go.GetComponent<CharacterBody>();
        }

        void StartRun()
        {
            // Clears any earlier run first, so giving run twice leaves one fresh run.
            EndRun();
            // A run that joins no game is hosted here, as a single-player game is.
            if (!NetworkServer.active && !NetworkClient.active) { NetworkServer.dontListen = true; NetworkServer.Listen(0); }
            GameObject run = Scene("Run");
            Run r = run.AddComponent<Run>();
            // The drop lists the run offers. Show prints the values of whatever droplets get
            // created.
            r.availableTier1DropList.AddRange(new[] { new PickupIndex(101), new PickupIndex(102), new PickupIndex(103) });
            r.availableTier2DropList.AddRange(new[] { new PickupIndex(201), new PickupIndex(202) });
            r.availableTier3DropList.Add(new PickupIndex(301));
            ClassicStageInfo si = run.AddComponent<ClassicStageInfo>();
            // Weights of 10, 10 and 2 give TitanBody 2 of 22, about 9% of picks.
            foreach (DirectorCard c in cards) si.monsterSelection.AddChoice(c, c.spawnCard.name == "TitanBody" ? 2f : 10f);
            CombatDirector d = run.AddComponent<CombatDirector>();
            d.minSeriesSpawnInterval = 0.1f; d.maxSeriesSpawnInterval = 1f;
            d.minRerollSpawnInterval = 2.33f; d.maxRerollSpawnInterval = 4.33f;
            d.maximumNumberToSpawnBeforeSkipping = 6;
            run.AddComponent<TeamManager>();
            run.AddComponent<ExperienceManager>();

            // The master is a run object, so EndRun destroys it. The player body is tied to it so
            // that money has somewhere to go.
            CharacterMaster master = Scene("CommandoMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
            // Spawned from the prefab like any other body, so it gets its own netId and appears in
            // Show.
            player = Spawn("CommandoBody", false);
            player.master = master;
            runObjects.Add(player.gameObject);
            // Makes the player's body the local user's body.
            LocalUserManager.localUsers.Add(new LocalUser { cachedBody = player });

            GameObject hud = Scene("HUD");
            hud.AddComponent<HUD>();
            HealthBar bar = Child(hud, "HealthBar").AddComponent<HealthBar>();
            // The bar reads the player's health. Its text objects are children, so they go with
            // the HUD.
            bar._source = player.healthComponent;
            bar.currentHealthText = Child(bar.gameObject, "CurrentHealth").AddComponent<TextMeshPro>();
            bar.fullHealthText = Child(bar.gameObject, "FullHealth").AddComponent<TextMeshPro>();
            HUDBossHealthBarController boss = Child(hud, "BossHealthBar").AddComponent<HUDBossHealthBarController>();
            // The boss bar watches a BossGroup made for this run.
            boss.currentBossGroup = Scene("BossGroup").AddComponent<BossGroup>();
            boss.healthLabel = Child(boss.gameObject, "HealthLabel").AddComponent<TextMeshPro>();
            FrameLoop.RunStarts();
        }

        GameObject Scene(string name)
        {
            GameObject go = new GameObject(name);
            // Registering the object here is what lets EndRun destroy it.
            runObjects.Add(go);
            return go;
        }

        static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            // Children need no registering, since Unity destroys them along with their registered
            // parent.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>A single-player game ends with its run.</summary>
        static void EndLocalGame()
        {
            // Only the hidden server made for a single-player run is closed. A hosted or joined
            // game stays up across runs.
            if (!NetworkServer.dontListen) return;
            NetworkServer.Shutdown();
            // Reset so that a later listen opens a real port.
            NetworkServer.dontListen = false;
        }

        void EndRun()
        {
            EndLocalGame();
            // Walks a copy because a destroyed body leaves the instance list. Spawned monsters are
            // destroyed too, although they are not in runObjects.
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList.ToArray()) UnityEngine.Object.Destroy(b.gameObject);
            foreach (GameObject go in runObjects) UnityEngine.Object.Destroy(go);
            runObjects.Clear();
            LocalUserManager.localUsers.Clear();
            // Forgets the droplets from this run.
            PickupDropletController.created.Clear();
            player = null;
        }

        /// <summary>The server's damage event, then the local client's damage notification.</summary>
        void Hit(CharacterBody target, float damage, bool crit, int colorIndex)
        {
            // Built before the hit, because a killing blow destroys the target and its position
            // would be gone.
            DamageDealtMessage msg = new DamageDealtMessage
            {
                damage = damage, attacker = player.gameObject, position = target.corePosition,
                crit = crit, damageColorIndex = (DamageColorIndex)colorIndex,
            };
            // Only a server changes health. A connected client only shows the number.
            if (NetworkServer.active)
                target.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = player.gameObject });
            // Fires on server and client alike, after the server's damage and any death.
            GlobalEventManager.ClientDamageNotified(msg);
        }

        void Quit()
        {
            Application.Quit();
            // The client list is copied before each client is disconnected.
            foreach (NetworkClient c in NetworkClient.allClients.ToArray()) c.Disconnect();
            NetworkServer.Shutdown();
        }

        /// <summary>
        /// Invariant, up to three decimals with no trailing zeros: 12.5 prints 12.5, 1/3 prints
        /// 0.333 and 2 prints 2.
        /// </summary>
        static string F(float v) { return v.ToString("0.###", Inv); }

        void Show()
        {
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                HealthComponent hc = b.healthComponent;
                // One line per living body with its computed stats. Scale is the model's x scale.
                Console.WriteLine("body #" + b.GetComponent<NetworkIdentity>().netId + " " + b.name + (b.isElite ? " elite" : "") + " level=" + F(b.level)
                    + " maxHealth=" + F(b.maxHealth) + " health=" + F(hc.health) + " regen=" + F(b.regen) + " maxShield=" + F(b.maxShield)
                    + " moveSpeed=" + F(b.moveSpeed) + " attackSpeed=" + F(b.attackSpeed) + " damage=" + F(b.damage) + " armor=" + F(b.armor)
                    + " crit=" + F(b.crit) + " acceleration=" + F(b.acceleration) + " jumpPower=" + F(b.jumpPower)
                    + " scale=" + F(b.modelLocator.modelTransform.localScale.x));
            }
            foreach (CombatDirector d in CombatDirector.instancesList)
                Console.WriteLine("director creditMultiplier=" + F(d.creditMultiplier) + " minSeries=" + F(d.minSeriesSpawnInterval)
                    + " maxSeries=" + F(d.maxSeriesSpawnInterval) + " minReroll=" + F(d.minRerollSpawnInterval) + " maxReroll=" + F(d.maxRerollSpawnInterval)
                    + " perWave=" + d.maximumNumberToSpawnBeforeSkipping + " eliteBias=" + F(d.eliteBias) + " distance=" + F(d.spawnDistanceMultiplier));
            // The monster soft limit set in Load, 40 unless something changed it since.
            Console.WriteLine("monsters cap=" + TeamCatalog.GetTeamDef(TeamIndex.Monster).softCharacterLimit);
            if (ClassicStageInfo.instance)
            {
                WeightedSelection<DirectorCard> sel = ClassicStageInfo.instance.monsterSelection;
                for (int i = 0; i < sel.Count; i++) Console.WriteLine("card " + sel.GetChoice(i).value.spawnCard.name + " weight=" + F(sel.GetChoice(i).weight));
            }
            // Money is shown only during a run. Kills by the player raise it.
            if (player) Console.WriteLine("player money=" + player.master.money);
            if (TeamManager.instance)
                foreach (TeamIndex t in new[] { TeamIndex.Player, TeamIndex.Monster })
                    Console.WriteLine("team " + t + " xp=" + TeamManager.instance.GetTeamExperience(t) + " level=" + TeamManager.instance.GetTeamLevel(t));
            Console.WriteLine("drops=" + string.Join(",", PickupDropletController.created.Select(p => p.value)));
            // The HUD text is what the bars wrote in their last Update.
            foreach (HUD h in HUD.readOnlyInstanceList)
            {
                foreach (HealthBar bar in h.GetComponentsInChildren(typeof(HealthBar), true))
                    Console.WriteLine("hud health " + bar.currentHealthText.text + " / " + bar.fullHealthText.text);
                foreach (HUDBossHealthBarController boss in h.GetComponentsInChildren(typeof(HUDBossHealthBarController), true))
                    Console.WriteLine("hud boss " + boss.healthLabel.text);
            }
            foreach (BigDamageFloat f in FrameLoop.Find<BigDamageFloat>())
                Console.WriteLine("number \"" + f.front.text + "\" color=" + f.front.color + " size=" + F(f.front.fontSize)
                    + " outlines=" + f.backs.Count + (f.backs.Count > 0 ? " outlineColor=" + f.backs[0].color : "") + " alpha=" + F(f.front.color.a)
                    + " height=" + F(f.transform.position.y));
        }
    }
}
