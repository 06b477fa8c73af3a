/*
 * Defines three Unity networking messages: one carrying a network object id and five floats, an
 * empty one whose arrival alone is the content, and one carrying a string segment tagged with
 * version, index and total integers.
 */
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MobStatsUI
{
    // ---- packets ----
    public class RageNetMsg : MessageBase
    {
        public NetworkInstanceId id;
        public float size;
        public float ms;
        public float atk;
        public float hp;
        public float dmg;
        /// <summary>
        /// Fields are written with no tags, so Deserialize must read them in exactly this order and
        /// type; reordering either side shifts every later value.
        /// </summary>
        public override void Serialize(NetworkWriter w)
        {
            w.Write(id);
            w.Write(size);
            w.Write(ms);
            w.Write(atk);
            w.Write(hp);
            w.Write(dmg);
        }
        public override void Deserialize(NetworkReader r)
        {
            id = r.ReadNetworkId();
            size = r.ReadSingle();
            ms = r.ReadSingle();
            atk = r.ReadSingle();
            hp = r.ReadSingle();
            dmg = r.ReadSingle();
        }
    }
    public class HelloMsg : MessageBase
    {
        /// <summary>
        /// Empty bodies put no payload on the wire.
        /// </summary>
        public override void Serialize(NetworkWriter w) { }
        public override void Deserialize(NetworkReader r) { }
    }

    public class ConfigChunkMsg : MessageBase
    {
        public int ver;
        public int idx;
        public int total;
        public string part = "";
        public override void Serialize(NetworkWriter w)
        {
            w.Write(ver);
            w.Write(idx);
            w.Write(total);
            // A null part is written as an empty string, so the receiver reads "" instead of null.
            w.Write(part ?? "");
        }
        public override void Deserialize(NetworkReader r)
        {
            ver = r.ReadInt32();
            idx = r.ReadInt32();
            total = r.ReadInt32();
            part = r.ReadString();
        }
    }
}
