using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The one example host of this test run, loaded in a folder of its own, with everything it
    /// prints captured.
    /// </summary>
    public static class Game
    {
        static readonly StringWriter output = new StringWriter();
        static readonly Host host = new Host();
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "msui-tests-" + Guid.NewGuid().ToString("N"));

        static Game()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(output);
            host.Load();
        }

        /// <summary>Carries out the lines and returns what they printed.</summary>
        public static string Do(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string l in lines) host.Do(l);
            return output.GetStringBuilder().ToString(start, output.GetStringBuilder().Length - start);
        }

        /// <summary>Every setting back to its default, and a new run.</summary>
        public static string Fresh(params string[] lines)
        {
            Do("click Reset to vanilla", "run");
            return Do(lines);
        }

        public static string LoadLog { get { return output.GetStringBuilder().ToString(); } }

        public static string ConfigText { get { return File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "galvarel.MobStatsUI.cfg")); } }

        /// <summary>A value from the last line that starts with head (a pattern) in what show printed.</summary>
        public static float Stat(string shown, string head, string field)
        {
            MatchCollection ms = Regex.Matches(shown, "^" + head + "\\b.*\\b" + Regex.Escape(field) + "=([-0-9.E+]+)", RegexOptions.Multiline);
            Assert.True(ms.Count > 0, head + " " + field + " not in:\n" + shown);
            return float.Parse(ms[ms.Count - 1].Groups[1].Value, CultureInfo.InvariantCulture);
        }

        public static float Body(string shown, int id, string field) { return Stat(shown, "body #" + id, field); }

        public static float Player(string shown, string field) { return Stat(shown, "body #\\d+ CommandoBody", field); }

        /// <summary>A settings code of "Section/Key=Value" pairs, as the copy button makes one.</summary>
        public static string Code(params string[] pairs)
        {
            string text = string.Join("|", pairs.Select(p => string.Join("=", p.Split('=').Select(Uri.EscapeDataString))));
            byte[] raw = Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(raw, 0, raw.Length);
                return "MSUI1:" + Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>The number that spawn printed.</summary>
        public static int Spawn(string body)
        {
            return int.Parse(Regex.Match(Do("spawn " + body), "^#(\\d+)", RegexOptions.Multiline).Groups[1].Value);
        }
    }
}
