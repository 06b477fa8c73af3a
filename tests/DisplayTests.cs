/*
 * Checks how very large health is shown in the HUD texts and in the floating numbers for big
 * player hits. Show prints each floating number as a line starting with "number ". LastNumber
 * takes the newest such line, so each check sees the latest hit only.
 */
using System.Linq;
using Xunit;
using static Tests.Game;

namespace Tests
{
    public class DisplayTests
    {
        static string LastNumber(string shown)
        {
            // LastOrDefault gives null when no number is on screen, which the tests use to prove a
            // number faded out or never appeared.
            return shown.Replace("\r", "").Split('\n').LastOrDefault(l => l.StartsWith("number "));
        }

        [Fact]
        public void Short_hp_numbers_replace_the_hud_texts_only_for_huge_health()
        {
            // Through a code, since the menu keeps Max Health x at 100000 or less.
            Fresh("clip " + Code("Mobs/Max Health x=100000000", "Mobs/Also affect survivors=true"), "click Paste settings code");
            // Also affect survivors scales the player too: 110 x 100000000 shows as 11B, and the
            // Titan's 2100 shows as 210B.
            Spawn("TitanBody");
            string s = Do("wait 1.1", "show");
            Assert.Contains("hud boss 210B/210B", s);
            Assert.Contains("hud health 11B / 11B", s);
            s = Do("set Display/Short HP numbers false", "wait 0.6", "show");
            Assert.Contains("hud boss 210000000000/210000000000", s);
            // At Max Health x 1 the values are small, so the plain digits show even with Short HP
            // numbers on.
            s = Do("set Display/Short HP numbers true", "set Mobs/Max Health x 1", "wait 1.1", "show");
            Assert.Contains("hud boss 2100/2100", s);
            Assert.Contains("hud health 110 / 110", s);
        }

        [Fact]
        public void A_big_hit_by_the_player_gets_a_rising_fading_number()
        {
            // The two multipliers stack, giving 2100 x 100000 x 100 = 21B health, so a 2.5B hit
            // does not kill the Titan.
            Fresh("set Mobs/Max Health x 100000", "set Bosses/Boss Health x 100");
            int titan = Spawn("TitanBody");
            string n = LastNumber(Do("hit #" + titan + " 2500000000", "show"));
            Assert.StartsWith("number \"2.5B\" color=RGBA(1.000, 1.000, 1.000, 1.000) size=6 outlines=4 outlineColor=RGBA(0.000, 0.000, 0.000, 1.000) alpha=1 height=3", n);
            // After 0.75 s the number has faded to half alpha and risen from height 3 to just
            // under 4.
            n = LastNumber(Do("wait 0.75", "show"));
            Assert.Equal(0.5f, Stat(n, "number", "alpha"), 2);
            Assert.InRange(Stat(n, "number", "height"), 3.8f, 4f);
            // After 1.25 s in all, the number is gone.
            Assert.Null(LastNumber(Do("wait 0.5", "show")));
            // A 5000 hit is too small to get a number.
            Assert.Null(LastNumber(Do("hit #" + titan + " 5000", "show")));
        }

        [Fact]
        public void Damage_types_pick_their_colours_in_lookup_order_and_numbers_shorten_by_tier()
        {
            // Stacked, the Titan has 2100 x 100000 x 100000 = 21T health, so the 5.23B and 1.3T
            // hits leave it alive.
            Fresh("set Mobs/Max Health x 100000", "set Bosses/Boss Health x 100000");
            int titan = Spawn("TitanBody");
            // A crit uses the Crit type whatever its colour index.
            Assert.Contains("outlineColor=RGBA(1.000, 0.039, 0.000, 1.000)", LastNumber(Do("hit #" + titan + " 5234000000 crit 8", "show")));
            // Index 8 is shown as Bleed (index 2).
            Assert.Contains("\"5.23B\" color=RGBA(0.627, 0.000, 0.031, 1.000)", LastNumber(Do("wait 1.1", "hit #" + titan + " 5234000000 8", "show")));
            // An index without a type of its own falls back to Default.
            Assert.Contains("\"1.3T\" color=RGBA(1.000, 1.000, 1.000, 1.000)", LastNumber(Do("wait 1.1", "hit #" + titan + " 1300000000000 5", "show")));
            // The wait lets the earlier number fade, so only the next hit is the last number.
            Do("wait 1.1", "set Display/One outline for all damage types true", "set Display/All types outline width 0", "set Display/Item damage size x 2");
            // Size 12 is twice the 6 seen for a plain hit, so index 3 takes the item damage size,
            // and the shared outline width of 0 gives no outlines.
            Assert.Contains("size=12 outlines=0", LastNumber(Do("hit #" + titan + " 2500000000 3", "show")));
        }
    }
}
