/*
 * Checks what a kill pays. Gold and XP multipliers add only the part above one, that extra can be
 * capped, and boss gold stacks on top. Items drop by tier weight, with a separate boss table. A
 * rage mob is counted as spawned, killed or expired in the run summary. Money, XP and drops are
 * read from show output.
 */
using Xunit;
using static Tests.Game;

namespace Tests
{
    /// <summary>Catalog rewards: Beetle 20 gold and 10 XP, Titan 300 gold and 150 XP.</summary>
    public class KillTests
    {
        /// <summary>
        /// The section prefix joined to option names in set commands.
        /// </summary>
        const string Drops = "Rewards and drops/";

        [Fact]
        public void Kill_rewards_add_the_part_above_one_stacked_and_capped()
        {
            Fresh("set " + Drops + "Gold from mobs x 3", "set " + Drops + "XP from mobs x 2");
            int beetle = Spawn("BeetleBody");
            string s = Do("kill #" + beetle, "show");
            // Beetle: 20 gold x 3 = 60, and 10 XP x 2 = 20.
            Assert.Equal(60f, Stat(s, "player", "money"));
            Assert.Equal(20f, Stat(s, "team Player", "xp"));
            // Boss gold stacks on Gold from mobs: 300 x 3 x 2.
            Do("set Bosses/Boss gold x 2");
            Assert.Equal(60f + 1800f, Stat(Do("kill #" + Spawn("TitanBody"), "show"), "player", "money"));
            // The caps limit only the extra above the base reward.
            Do("set " + Drops + "Max extra gold per kill (0 for no limit) 5", "set " + Drops + "Max extra XP per kill (0 for no limit) 3");
            s = Do("kill #" + Spawn("BeetleBody"), "show");
            // The Beetle's extra gold of 60 - 20 = 40 is capped at 5, paying 25.
            Assert.Equal(1860f + 25f, Stat(s, "player", "money"));
            // The Titan gave 150 x 2 = 300 XP. The Beetle's extra 10 XP is capped at 3, giving 13.
            Assert.Equal(20f + 300f + 13f, Stat(s, "team Player", "xp"));
        }

        [Fact]
        public void Item_drops_pick_the_tier_by_weight_and_bosses_use_their_own_table()
        {
            Fresh("set " + Drops + "Item drop chance per kill (%) 100", "set " + Drops + "Drop weight: white 0",
                "set " + Drops + "Drop weight: green 0", "set " + Drops + "Drop weight: red 1");
            Do("kill #" + Spawn("BeetleBody"), "kill #" + Spawn("BeetleBody"));
            // With only red weighted, each of the two kills drops 301.
            Assert.Contains("drops=301,301\n", Do("show").Replace("\r", ""));
            Do("set " + Drops + "Drop weight: red 0", "kill #" + Spawn("BeetleBody"));
            // With every weight at zero, the kill adds no drop.
            Assert.Contains("drops=301,301\n", Do("show").Replace("\r", ""));
            // A boss rolls the boss table only; here it gives two greens.
            Do("set Bosses/Boss drop chance (%) 100", "set Bosses/Boss drop count 2", "set Bosses/Boss drop weight: white 0",
                "set Bosses/Boss drop weight: red 0", "kill #" + Spawn("TitanBody"));
            // The boss table leaves only the 201 or 202 tier, rolled twice.
            Assert.Matches("drops=301,301,20[12],20[12]\n", Do("show").Replace("\r", ""));
        }

        [Fact]
        public void A_rage_mob_expires_without_rewards_or_pays_its_rage_gold_when_killed()
        {
            Fresh("set Rage mob/Only elites false", "set Rage mob/Interval (seconds) 3", "set Rage mob/Lifetime (seconds, 0 for unlimited) 2");
            int a = Spawn("BeetleBody"), b = Spawn("BeetleBody");
            string s = Do("set Rage mob/Enable rage mob true", "wait 3.5", "show");
            Assert.Contains("A RAGE MOB has appeared!", s);
            // Which beetle turns rage is random. The rage one has 240 max health, three times the
            // plain 80.
            int rage = Body(s, a, "maxHealth") == 240f ? a : b;
            Assert.Equal(240f, Body(s, rage, "health"));
            Assert.InRange(Body(s, rage, "scale"), 1.5f, 3f);
            Assert.Equal(80f, Body(s, rage == a ? b : a, "maxHealth"));
            // The long interval keeps a second rage mob from appearing while the 2 s lifetime runs
            // out, and end prints the summary.
            s = Do("set Rage mob/Interval (seconds) 100", "wait 3", "show", "end");
            Assert.DoesNotContain("body #" + rage + " ", s);
            Assert.Equal(0f, Stat(s, "player", "money"));
            Assert.Contains("Kills: 0 | Rage mobs: 1 spawned, 0 killed, 1 expired", s);

            // A new run starts the counts at zero.
            Do("set Rage mob/Lifetime (seconds, 0 for unlimited) 0", "set Rage mob/Interval (seconds) 3", "run");
            // Lifetime 0 keeps this rage mob until it dies, and c is the only body it can be.
            int c = Spawn("BeetleBody");
            Assert.Contains("A RAGE MOB has appeared!", Do("wait 3.5"));
            s = Do("kill #" + c, "show", "end");
            // The rage mob pays 60, three times a Beetle's 20 gold, plus one drop.
            Assert.Equal(60f, Stat(s, "player", "money"));
            Assert.Matches("drops=\\d+\n", s.Replace("\r", ""));
            Assert.Contains("Kills: 1 | Rage mobs: 1 spawned, 1 killed, 0 expired", s);
        }

        [Fact]
        public void Debug_log_writes_the_director_and_big_hits()
        {
            Fresh("set General/Debug log true");
            int titan = Spawn("TitanBody");
            // The six seconds give the director time to be written to the log.
            Assert.Contains("directors=1", Do("wait 6"));
            Assert.Contains("Big hit on TitanBody", Do("hit #" + titan + " 600000000"));
        }
    }
}
