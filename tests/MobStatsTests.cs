/*
 * Checks how enemy stats are rebuilt from catalog values. Group multipliers stack, and size scales
 * from the first scale. Growth over time, stage upgrades, monster levels and the toggle key also
 * change the stats. Each change is applied again from the catalog snapshot, so it never compounds.
 * Stats are read after wait 1.1, once each body's own apply has run.
 */
using Xunit;
using static Tests.Game;

namespace Tests
{
    /// <summary>Catalog values: Commando 110 health, Beetle 80 (+24 a level), Titan 2100.</summary>
    public class MobStatsTests
    {
        [Fact]
        public void Mobs_multipliers_scale_enemies_and_leave_survivors_alone_unless_asked()
        {
            Fresh("set Mobs/Max Health x 2", "set Mobs/Damage x 3", "set Mobs/Armor + 5");
            int beetle = Spawn("BeetleBody");
            // A new body starts from the scaled prefab, before its own apply.
            Assert.Equal(160f, Body(Do("show"), beetle, "maxHealth"));
            string s = Do("wait 1.1", "show");
            Assert.Equal(160f, Body(s, beetle, "maxHealth"));
            // The Beetle's catalog 12 damage x 3 = 36, and armor is 0 + 5.
            Assert.Equal(36f, Body(s, beetle, "damage"));
            Assert.Equal(5f, Body(s, beetle, "armor"));
            // The player keeps 110 while Also affect survivors is off.
            Assert.Equal(110f, Player(s, "maxHealth"));
            // Another change applies again from the snapshot, so nothing compounds.
            s = Do("set Mobs/Regen x 2", "set Mobs/Also affect survivors true", "wait 1.1", "show");
            Assert.Equal(160f, Body(s, beetle, "maxHealth"));
            // With survivors included, the player gets 110 x 2 = 220, while the Beetle stays at
            // 160 rather than 320.
            Assert.Equal(220f, Player(s, "maxHealth"));
        }

        [Fact]
        public void Boss_and_elite_groups_stack_on_mobs_and_a_new_elite_is_at_full_health()
        {
            Fresh("set Mobs/Max Health x 2", "set Bosses/Boss Health x 3", "set Elites/Elite Health x 2");
            int titan = Spawn("TitanBody"), elite = Spawn("BeetleBody elite"), plain = Spawn("BeetleBody");
            string s = Do("wait 1.1", "show");
            // Titan: 2100 x 2 x 3 = 12600. Elite Beetle: 80 x 2 x 2 = 320. Plain Beetle: 80 x 2 =
            // 160.
            Assert.Equal(12600f, Body(s, titan, "maxHealth"));
            Assert.Equal(320f, Body(s, elite, "maxHealth"));
            // The elite's current health equals its raised maximum, so it starts full.
            Assert.Equal(320f, Body(s, elite, "health"));
            Assert.Equal(160f, Body(s, plain, "maxHealth"));
        }

        [Fact]
        public void Model_size_scales_enemies_from_their_first_scale()
        {
            Fresh("set Mobs/Size x 2", "set Bosses/Boss Size x 1.5");
            int beetle = Spawn("BeetleBody"), titan = Spawn("TitanBody");
            string s = Do("wait 1.1", "set Mobs/Size x 2.5", "wait 1.1", "show");
            // 2.5 is the first scale of 1 times the new 2.5, not 2 x 2.5.
            Assert.Equal(2.5f, Body(s, beetle, "scale"));
            // The Titan gets 2.5 x 1.5 = 3.75, and the player stays at 1.
            Assert.Equal(3.75f, Body(s, titan, "scale"));
            Assert.Equal(1f, Player(s, "scale"));
        }

        [Fact]
        public void Growth_per_minute_grows_health_and_damage_in_five_percent_steps()
        {
            Fresh("set Mobs/Growth per minute (%) 10");
            int beetle = Spawn("BeetleBody");
            // 10% a minute after 0.3 min is 1.03, which rounds to the 1.05 step.
            string s = Do("wait 18", "show");
            Assert.Equal(84f, Body(s, beetle, "maxHealth"), 3);
            // At one minute the factor is 1.10: 80 x 1.1 = 88 health, and 12 x 1.1 = 13.2 damage.
            s = Do("wait 42", "show");
            Assert.Equal(88f, Body(s, beetle, "maxHealth"), 3);
            Assert.Equal(13.2f, Body(s, beetle, "damage"), 3);
        }

        [Fact]
        public void Stage_upgrades_follow_first_every_and_max()
        {
            Fresh("stage", "stage", "stage");
            int beetle = Spawn("BeetleBody");
            // Three stages give no upgrade yet, so the Beetle keeps 80.
            Assert.Equal(80f, Body(Do("wait 1.1", "show"), beetle, "maxHealth"));
            // The fourth stage brings the first upgrade: 80 x 1.5 = 120.
            Assert.Equal(120f, Body(Do("stage", "wait 1.1", "show"), beetle, "maxHealth"));
            Assert.Equal(120f, Body(Do("stage", "stage", "stage", "stage", "wait 1.1", "show"), beetle, "maxHealth"));
            // The ninth stage brings the second upgrade: 80 x 1.5 x 1.5 = 180. The four stages in
            // between added none.
            Assert.Equal(180f, Body(Do("stage", "wait 1.1", "show"), beetle, "maxHealth"));
            // A cap of one upgrade drops the Beetle back to 120.
            Assert.Equal(120f, Body(Do("set Stages/Max upgrades (0 for unlimited) 1", "wait 1.1", "show"), beetle, "maxHealth"));
            // With one upgrade at x2 damage, 12 x 2 = 24.
            Assert.Equal(12f * 2f, Body(Do("set Stages/Damage: x per upgrade 2", "wait 1.1", "show"), beetle, "damage"));
        }

        [Fact]
        public void A_monster_level_up_recalculates_enemies()
        {
            Fresh("set Mobs/Max Health x 2");
            int beetle = Spawn("BeetleBody");
            string s = Do("wait 1.1", "level", "wait 2.1", "show");
            Assert.Equal(2f, Body(s, beetle, "level"));
            // Level 2 gives 80 + 24 = 104, times 2 = 208.
            Assert.Equal(208f, Body(s, beetle, "maxHealth"));
        }

        [Fact]
        public void The_toggle_key_gives_back_the_catalog_values_and_scales()
        {
            Fresh("set Mobs/Max Health x 2", "set Mobs/Size x 2");
            int beetle = Spawn("BeetleBody");
            // F9 turns the mod off, bringing back the catalog 80 health and a scale of 1.
            string s = Do("wait 1.1", "key F9", "wait 0.5", "show");
            Assert.Contains("Mod DISABLED", s);
            Assert.Equal(80f, Body(s, beetle, "maxHealth"));
            Assert.Equal(1f, Body(s, beetle, "scale"));
            s = Do("key F9", "wait 0.5", "show");
            Assert.Contains("Mod ENABLED", s);
            // A second F9 turns it back on with the scaled values again.
            Assert.Equal(160f, Body(s, beetle, "maxHealth"));
            Assert.Equal(2f, Body(s, beetle, "scale"));
        }
    }
}
