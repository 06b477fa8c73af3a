/*
 * Checks the load log line, that the config file has exactly the nine sections, that a menu value
 * is written under its section, and that typed values are clamped.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_writes_every_section_and_a_menu_value_reaches_the_file()
        {
            Assert.Contains("[MobStatsUI] v5.9.6 loaded, damage types in Display tab: 4", Game.LoadLog);
            Game.Fresh("set Mobs/Max Health x 2");
            string cfg = Game.ConfigText;
            string[] sections = Regex.Matches(cfg, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            // Both sides are sorted, so only the set of section names matters, not their order in
            // the file.
            Assert.Equal(new[] { "Mobs", "Bosses", "Elites", "Spawning", "Rewards and drops", "Rage mob", "Stages", "General", "Display" }.OrderBy(s => s), sections.OrderBy(s => s));
            // [^\[]* cannot cross another header, so the line must lie inside [Mobs].
            Assert.Matches(@"\[Mobs\][^\[]*\nMax Health x = 2\r?\n", cfg);
            // The menu keeps a typed value within the option's range.
            Game.Do("set Mobs/Max Health x -5");
            // The typed -5 is clamped to the lower bound of 0.
            Assert.Matches(@"\nMax Health x = 0\r?\n", Game.ConfigText);
        }
    }
}
