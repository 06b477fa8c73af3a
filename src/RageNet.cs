/*
 * Defines two UNET messages. One carries a network object id and five floats, and the other
 * carries a float and an int. Each Deserialize reads its fields in the order its Serialize writes
 * them, so changing the order on one side only would misread every later field.
 */
using UnityEngine.Networking;

namespace MobStatsUI
{
    public class RageNetMsg : MessageBase
    {
        public NetworkInstanceId id;
        public float size, ms, atk, hp, dmg;

        public override void Serialize(NetworkWriter w)
        {
            w.Write(id); w.Write(size); w.Write(ms); w.Write(atk); w.Write(hp); w.Write(dmg);
        }
        public override void Deserialize(NetworkReader r)
        {
            // ReadNetworkId matches the Write(NetworkInstanceId) call, which puts the id first.
            id = r.ReadNetworkId();
            size = r.ReadSingle(); ms = r.ReadSingle(); atk = r.ReadSingle(); hp = r.ReadSingle(); dmg = r.ReadSingle();
        }
    }

    public class StateMsg : MessageBase
    {
        public float timeFactor;
        public int stage;

        public override void Serialize(NetworkWriter w)
        {
            w.Write(timeFactor);
            w.Write(stage);
        }
        public override void Deserialize(NetworkReader r)
        {
            timeFactor = r.ReadSingle();
            stage = r.ReadInt32();
        }
    }
}
