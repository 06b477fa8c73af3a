/*
 * Checks the settings code that the menu copies and pastes. A code is the text MSUI1: followed by
 * base64. A paste brings back the shared settings, skips local Display settings and bad pairs, and
 * leaves the config untouched when it fails. Reset to vanilla sets every entry to the default
 * written above it in the file.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Tests.Game;

namespace Tests
{
    public class CodeTests
    {
        [Fact]
        public void A_copied_code_pasted_back_restores_shared_settings_but_not_local_ones()
        {
            // The bare clip at the end puts the clipboard text into the output, so the code's
            // format can be matched.
            string s = Fresh("set Mobs/Max Health x 5", "set Display/Number height 7", "click Copy settings code", "clip");
            Assert.Contains("Settings code copied. Send it to a friend", s);
            // Multiline lets ^ and $ match the code on its own line inside the longer output.
            Assert.Matches(new Regex("^MSUI1:[A-Za-z0-9+/=]+$", RegexOptions.Multiline), s);
            // Both values change before the paste, so the result shows which setting the code
            // restored and which it left alone.
            s = Do("set Mobs/Max Health x 1", "set Display/Number height 2", "click Paste settings code");
            Assert.Matches(@"Settings code applied \(\d+ settings\)", s);
            Assert.Contains("\nMax Health x = 5", ConfigText);
            Assert.Contains("\nNumber height = 2", ConfigText);
            int beetle = Spawn("BeetleBody");
            // The Beetle's catalog 80 health times the pasted 5 gives 400.
            Assert.Equal(400f, Body(Do("wait 1.1", "show"), beetle, "maxHealth"));
        }

        [Fact]
        public void Paste_skips_malformed_pairs_unparsable_values_and_local_settings()
        {
            // Only Damage x=2 counts. abc does not parse, 2=3 has a second equals sign, and Number
            // height is a local setting.
            Fresh("clip " + Code("Mobs/Max Health x=abc", "Mobs/Regen x=2=3", "Mobs/Damage x=2", "Display/Number height=9"));
            Assert.Contains("Settings code applied (1 settings)", Do("click Paste settings code"));
            string cfg = ConfigText;
            Assert.Contains("\nDamage x = 2", cfg);
            // Dropping \r lets the trailing \n match on either line ending, so the untouched 1 is
            // matched as the whole value.
            Assert.Contains("\nMax Health x = 1\n", cfg.Replace("\r", ""));
            Assert.Contains("\nRegen x = 1\n", cfg.Replace("\r", ""));
            Assert.Contains("\nNumber height = 3", cfg);
        }

        [Fact]
        public void A_paste_that_fails_changes_nothing_and_later_changes_still_apply()
        {
            Fresh("set Mobs/Damage x 3");
            Assert.Contains("The clipboard does not contain a settings code", Do("clip hello", "click Paste settings code"));
            Assert.Contains("Could not read the code: ", Do("clip MSUI1:abc", "click Paste settings code"));
            Assert.Contains("Could not read the code: ", Do("clip MSUI1:aGVsbG8=", "click Paste settings code"));
            Assert.Contains("\nDamage x = 3", ConfigText);
            int beetle = Spawn("BeetleBody");
            // The Beetle's catalog 12 damage times 2 gives 24, so the failed pastes did not block
            // a later change.
            Assert.Equal(24f, Body(Do("set Mobs/Damage x 2", "wait 1.1", "show"), beetle, "damage"));
        }

        [Fact]
        public void Reset_to_vanilla_gives_every_setting_its_default()
        {
            Fresh("set Mobs/Max Health x 5", "set Display/Number height 7", "set General/Toggle key F10", "set Rage mob/Enable rage mob true");
            Do("click Reset to vanilla");
            string cfg = ConfigText.Replace("\r", "");
            // Each entry follows a "# Default value:" line. The regex pairs that default with the
            // entry's name and value, and the failure message names the setting.
            foreach (Match m in Regex.Matches(cfg, @"# Default value: (.*)\n(.*) = (.*)\n"))
                Assert.True(m.Groups[1].Value == m.Groups[3].Value, m.Groups[2].Value + " is " + m.Groups[3].Value);
            Assert.Contains("\nToggle key = F9\n", cfg);
        }
    }
}
