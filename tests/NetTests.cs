/*
 * Tests the plugin's networking over loopback. Here it is a client of an Example.dll host process,
 * a client of a fake host that writes raw frames, or a host read by a plain TCP client. Each frame
 * is a 16-bit type, a 32-bit length, then the NetworkWriter bytes of one message. Shows and Then
 * split the output at each show and find the first show where a condition holds. Each search
 * starts where the last one matched, so the expected events must happen in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MobStatsUI;
using UnityEngine.Networking;
using Xunit;
using static Tests.Game;

namespace Tests
{
    /// <summary>This test process is the client, with an example process or the test itself as host, or it hosts a plain loopback client.</summary>
    public class NetTests
    {
        /// <summary>
        /// These type ids must match the ones the plugin registers, or frames sent by hand would
        /// not reach its handlers.
        /// </summary>
        const short MsgRage = 29101, MsgCfg = 29102, MsgState = 29104;

        static int FreePort()
        {
            // Port 0 makes the system pick a free port, which is read back and then released for
            // the listener that starts later.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>What each show printed, in order.</summary>
        static List<string> Shows(string output)
        {
            // Skip(1) drops the text before the first echoed "> show", so element i is what show i
            // printed.
            return output.Split(new[] { "> show" }, StringSplitOptions.None).Skip(1).ToList();
        }

        /// <summary>The index of the first show at or after from that holds.</summary>
        static int Then(List<string> shows, int from, Func<string, bool> holds, string what)
        {
            for (int i = from; i < shows.Count; i++) if (holds(shows[i])) return i;
            // The failure message lists every show from the starting index, to show what was seen
            // instead.
            throw new Xunit.Sdk.XunitException(what + " never seen after show " + from + ":\n" + string.Join("\n----\n", shows.Skip(from)));
        }

        [Fact]
        public void A_client_takes_the_hosts_settings_state_and_rage_mobs_and_gets_its_own_back()
        {
            Fresh("set Mobs/Max Health x 1");
            string folder = Path.Combine(Folder, "host");
            Directory.CreateDirectory(folder);
            int port = FreePort();
            // The host runs in its own folder, so it writes its own config file, which is checked
            // at the end.
            Process host = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
            {
                WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            });
            // The whole script is written and stdin closed, so the host runs it and quits on its
            // own. Its waits add up to 17 seconds.
            host.StandardInput.Write(string.Join("\n", "listen " + port, "set Mobs/Max Health x 3", "set Rage mob/Only elites false",
                "set Rage mob/Interval (seconds) 14", "set Rage mob/Lifetime (seconds, 0 for unlimited) 0", "set Rage mob/Enable rage mob true",
                "run", "spawn BeetleBody", "spawn BeetleBody", "wait 6", "set Mobs/Damage x 2", "wait 3",
                "stage", "stage", "stage", "stage", "wait 8", "quit", ""));
            host.StandardInput.Close();
            // Lines are read until the host echoes "> run", so it is listening before this process
            // connects.
            while (!host.StandardOutput.ReadLine().StartsWith("> run")) { }

            string output = Do("connect " + port, "run", "spawn BeetleBody", "spawn BeetleBody");
            // 24 one-second waits, each with a show, cover the host's script and its exit in
            // order.
            for (int i = 0; i < 24; i++) output += Do("wait 1", "show");
            host.WaitForExit(10000);

            Assert.Contains("Settings are now taken from the host", output);
            List<string> shows = Shows(output);
            // 80 x 3 = 240 from the host, with damage still at the catalog 12.
            int at = Then(shows, 0, s => Body(s, 2, "maxHealth") == 240f && Body(s, 2, "damage") == 12f, "Max Health x 3");
            at = Then(shows, at, s => Body(s, 2, "damage") == 24f, "Damage x 2 sent live");
            // 80 x 3 x 1.5 = 360 after the host's stage upgrade. Either beetle may be checked,
            // since one may already be the rage mob.
            at = Then(shows, at, s => Body(s, 2, "maxHealth") == 360f || Body(s, 3, "maxHealth") == 360f, "the host's stage 5");
            at = Then(shows, at, s => Body(s, 2, "scale") > 1f || Body(s, 3, "scale") > 1f, "the host's rage mob");
            // The rage mob is the beetle with scale above 1, so the other one is used to check the
            // return to own values.
            int plain = Body(shows[at], 2, "scale") > 1f ? 3 : 2;
            Then(shows, at, s => Body(s, plain, "maxHealth") == 80f && Body(s, plain, "damage") == 12f, "own values after the host left");
            // The host's settings never reach this process's file, which keeps its own 1.
            Assert.Contains("\nMax Health x = 1", ConfigText);
            Assert.Contains("\nMax Health x = 3", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "galvarel.MobStatsUI.cfg")));
        }

        static void Send(Stream s, short type, MessageBase m)
        {
            // The frame written here is the layout that ConfigWith reads back.
            NetworkWriter w = new NetworkWriter();
            m.Serialize(w);
            byte[] data = w.ToArray();
            BinaryWriter bw = new BinaryWriter(s);
            bw.Write(type);
            bw.Write(data.Length);
            bw.Write(data);
            bw.Flush();
        }

        [Fact]
        public void Chunks_are_reassembled_in_any_order_once_each_and_a_new_version_restarts()
        {
            TcpListener fake = new TcpListener(IPAddress.Loopback, 0);
            fake.Start();
            // The plugin connects as a client to the fake listener, which accepts it below.
            Fresh("set Mobs/Max Health x 1", "connect " + ((IPEndPoint)fake.LocalEndpoint).Port, "run");
            int beetle = Spawn("BeetleBody");
            // A frame first, in which the plugin registers its client handlers.
            Do("wait 0.1");
            using (TcpClient conn = fake.AcceptTcpClient())
            {
                Stream s = conn.GetStream();
                // Each version is URL-escaped key=value pairs joined by |, split at character 10
                // into two chunks.
                string v1 = "Mobs%2FMax%20Health%20x=7|Mobs%2FDamage%20x=7", v2 = "Mobs%2FMax%20Health%20x=3|Mobs%2FDamage%20x=2";
                // The version 1 chunk must be dropped when version 2 starts. The duplicate idx 1
                // must count once, and nothing may apply until idx 0 of version 2 arrives last.
                Send(s, MsgCfg, new ConfigChunkMsg { ver = 1, idx = 0, total = 2, part = v1.Substring(0, 10) });
                Send(s, MsgCfg, new ConfigChunkMsg { ver = 2, idx = 1, total = 2, part = v2.Substring(10) });
                Send(s, MsgCfg, new ConfigChunkMsg { ver = 2, idx = 1, total = 2, part = v2.Substring(10) });
                Assert.DoesNotContain("Settings are now taken from the host", Do("wait 0.5"));
                Send(s, MsgCfg, new ConfigChunkMsg { ver = 2, idx = 0, total = 2, part = v2.Substring(0, 10) });
                string shown = Do("wait 1.1", "show");
                Assert.Contains("Settings are now taken from the host", shown);
                // 80 x 3 = 240 and 12 x 2 = 24 come from version 2.
                Assert.Equal(240f, Body(shown, beetle, "maxHealth"));
                Assert.Equal(24f, Body(shown, beetle, "damage"));

                // The host's time factor and stage, then a rage mob by its network id.
                Send(s, MsgState, new StateMsg { timeFactor = 2f, stage = 5 });
                // 80 x 3 x time factor 2 x 1.5 for the stage upgrade = 720.
                Assert.Equal(80f * 3 * 2 * 1.5f, Body(Do("wait 1.1", "show"), beetle, "maxHealth"));
                // The beetle's body number is sent as its network id.
                Send(s, MsgRage, new RageNetMsg { id = new NetworkInstanceId((uint)beetle), size = 2f, ms = 1f, atk = 1f, hp = 2f, dmg = 1f });
                shown = Do("wait 0.1", "show");
                // hp 2 doubles 720 to 1440, and size 2 sets scale 2.
                Assert.Equal(80f * 3 * 2 * 1.5f * 2, Body(shown, beetle, "maxHealth"));
                Assert.Equal(2f, Body(shown, beetle, "scale"));
            }
            fake.Stop();
            // After the fake host closes, the test checks that this process's own file still holds
            // its values.
            Do("wait 0.5");
            Assert.Contains("\nMax Health x = 1", ConfigText);
            Assert.Contains("\nDamage x = 1\n", ConfigText.Replace("\r", ""));
        }

        /// <summary>Reads the host's messages until a whole settings send holds text.</summary>
        static void ConfigWith(Stream s, string text)
        {
            BinaryReader r = new BinaryReader(s);
            string data = "";
            while (true)
            {
                short type = r.ReadInt16();
                // The length prefix lets frames of other types be skipped whole.
                NetworkReader m = new NetworkReader(r.ReadBytes(r.ReadInt32()));
                if (type != MsgCfg) continue;
                ConfigChunkMsg c = new ConfigChunkMsg();
                c.Deserialize(m);
                // An idx of 0 restarts the text, so each send is put together on its own. A stuck
                // read ends with the 5000 ms receive timeout.
                data = (c.idx == 0 ? "" : data) + c.part;
                if (c.idx == c.total - 1 && data.Contains(text)) return;
            }
        }

        [Fact]
        public void The_hosts_pasted_code_and_reset_are_sent_to_its_clients()
        {
            // The copied code holds 5 and the live value is 3, so the paste has a change to send.
            Fresh("set Mobs/Max Health x 5", "click Copy settings code", "set Mobs/Max Health x 3");
            int port = FreePort();
            Do("listen " + port, "run");
            try
            {
                using (TcpClient conn = new TcpClient())
                {
                    conn.Connect(IPAddress.Loopback, port);
                    conn.ReceiveTimeout = 5000;
                    // The half second lets the connection be accepted before the paste.
                    Do("wait 0.5", "click Paste settings code", "wait 1");
                    // The trailing | ends the value, so only exactly 5 matches.
                    ConfigWith(conn.GetStream(), "Mobs%2FMax%20Health%20x=5|");
                    Do("click Reset to vanilla", "wait 1");
                    // Reset sends the default 1 in a new full send.
                    ConfigWith(conn.GetStream(), "Mobs%2FMax%20Health%20x=1|");
                }
            }
            finally { NetworkServer.Shutdown(); }
        }

        [Fact]
        public void Messages_read_back_in_the_order_they_are_written()
        {
            // All three messages share one buffer and are read in the same order. If any
            // Deserialize read more or less than its Serialize wrote, the later fields would shift
            // and fail.
            NetworkWriter w = new NetworkWriter();
            new ConfigChunkMsg { ver = 3, idx = 1, total = 4, part = "a=b" }.Serialize(w);
            new RageNetMsg { id = new NetworkInstanceId(9), size = 1.5f, ms = 2f, atk = 2.5f, hp = 3f, dmg = 3.5f }.Serialize(w);
            new StateMsg { timeFactor = 1.25f, stage = 6 }.Serialize(w);
            NetworkReader r = new NetworkReader(w.ToArray());
            ConfigChunkMsg c = new ConfigChunkMsg();
            c.Deserialize(r);
            RageNetMsg g = new RageNetMsg();
            g.Deserialize(r);
            StateMsg st = new StateMsg();
            st.Deserialize(r);
            Assert.Equal(new object[] { 3, 1, 4, "a=b" }, new object[] { c.ver, c.idx, c.total, c.part });
            Assert.Equal(new object[] { 9u, 1.5f, 2f, 2.5f, 3f, 3.5f }, new object[] { g.id.Value, g.size, g.ms, g.atk, g.hp, g.dmg });
            Assert.Equal(new object[] { 1.25f, 6 }, new object[] { st.timeFactor, st.stage });
        }
    }
}
