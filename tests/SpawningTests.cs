/*
 * Fresh and Do run lists of commands and return the text printed by show, which Stat reads by
 * section and key; Fresh always opens each test. The tests check four things: each multiplier acts
 * once on the game's own values however many waits pass, a value the game writes becomes the new
 * base, wave size never drops below one, and the toggle key gives back the game's values.
 */
using RoR2;
using Xunit;
using static Tests.Game;

namespace Tests
{
    /// <summary>The host's director: credit x1, series 0.1-1, reroll 2.33-4.33, 6 a wave; cap 40.</summary>
    public class SpawningTests
    {
        [Fact]
        public void Director_settings_apply_once_and_never_compound()
        {
            Fresh("set Spawning/Spawn credits x 2", "set Spawning/Spawn speed x 2", "set Spawning/Mobs per wave x 2",
                "set Spawning/Spawn distance x 0.5", "set Elites/Elite chance x 2");
            // Two waits would apply the settings twice if they compounded, so the expected values
            // below come from a single application: series 0.1-1 halved by speed x 2 gives
            // 0.05-0.5, reroll 2.33-4.33 gives 1.165-2.165, and 6 a wave x 2 gives 12.
            string s = Do("wait 2", "wait 2", "show");
            Assert.Equal(2f, Stat(s, "director", "creditMultiplier"));
            Assert.Equal(0.05f, Stat(s, "director", "minSeries"));
            Assert.Equal(0.5f, Stat(s, "director", "maxSeries"));
            Assert.Equal(1.165f, Stat(s, "director", "minReroll"));
            Assert.Equal(2.165f, Stat(s, "director", "maxReroll"));
            Assert.Equal(12f, Stat(s, "director", "perWave"));
            // Elite chance x 2 shows as a bias of 0.5, its reciprocal.
            Assert.Equal(0.5f, Stat(s, "director", "eliteBias"));
            Assert.Equal(0.5f, Stat(s, "director", "distance"));
            // Setting x 1 must give back the base values, not keep the doubled ones.
            s = Do("set Spawning/Spawn credits x 1", "set Spawning/Spawn speed x 1", "wait 1.1", "show");
            Assert.Equal(1f, Stat(s, "director", "creditMultiplier"));
            Assert.Equal(1f, Stat(s, "director", "maxSeries"));
            // 6 x 1.3 = 7.8 is written as 8, and the next check keeps it.
            Assert.Equal(8f, Stat(Do("set Spawning/Mobs per wave x 1.3", "wait 1.1", "wait 1.1", "show"), "director", "perWave"));
        }

        [Fact]
        public void A_value_the_game_changes_becomes_the_new_base_and_wave_size_stays_at_least_one()
        {
            Fresh("set Spawning/Spawn credits x 2", "set Spawning/Mobs per wave x 0.1", "wait 1.1");
            CombatDirector d = CombatDirector.instancesList[0];
            // The game overwrites both values, and the next pass scales the new ones: 1.5 x 2
            // gives 3, while 2 x 0.1 gives 0.2, which is raised to the floor of 1.
            d.creditMultiplier = 1.5f;
            d.maximumNumberToSpawnBeforeSkipping = 2;
            string s = Do("wait 1.1", "show");
            Assert.Equal(3f, Stat(s, "director", "creditMultiplier"));
            Assert.Equal(1f, Stat(s, "director", "perWave"));
        }

        [Fact]
        public void Mob_cap_scales_the_monster_limit_read_at_load()
        {
            Assert.Equal(80f, Stat(Fresh("set Spawning/Mob cap x 2", "show"), "monsters", "cap"));
            // The cap is scaled from the limit of 40 read at load, not from 80, so x 0.1 gives 4.
            Assert.Equal(4f, Stat(Do("set Spawning/Mob cap x 0.1", "show"), "monsters", "cap"));
        }

        [Fact]
        public void Boss_spawn_weight_changes_only_champion_cards()
        {
            string s = Fresh("set Bosses/Boss spawn weight x 2", "wait 1.1", "show");
            // TitanBody starts at weight 2, so x 2 gives 4, while BeetleBody keeps its 10.
            Assert.Equal(4f, Stat(s, "card TitanBody", "weight"));
            Assert.Equal(10f, Stat(s, "card BeetleBody", "weight"));
            Assert.Equal(0f, Stat(Do("set Bosses/Boss spawn weight x 0", "wait 1.1", "show"), "card TitanBody", "weight"));
        }

        [Fact]
        public void The_toggle_key_gives_back_the_games_spawning_values()
        {
            Fresh("set Spawning/Spawn credits x 2", "set Spawning/Mob cap x 2", "set Bosses/Boss spawn weight x 3", "wait 1.1");
            // The first F9 turns the settings off so that show sees the game's values, and the
            // second F9 turns them back on.
            string s = Do("key F9", "wait 1.1", "show", "key F9", "wait 0.1");
            Assert.Equal(1f, Stat(s, "director", "creditMultiplier"));
            Assert.Equal(40f, Stat(s, "monsters", "cap"));
            Assert.Equal(2f, Stat(s, "card TitanBody", "weight"));
        }
    }
}
