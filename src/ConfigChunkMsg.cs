/*
 * Sends three integers and one string over UNET. Deserialize reads them back in the same order
 * Serialize writes them, so any new field must go into both at the same position.
 */
using UnityEngine.Networking;

namespace MobStatsUI
{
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
            w.Write(part ?? ""); // prevent null UNET strings (SendAttempt null)
        }

        public override void Deserialize(NetworkReader r)
        {
            ver   = r.ReadInt32();
            idx   = r.ReadInt32();
            total = r.ReadInt32();
            part  = r.ReadString();
        }
    }
}
