/*
 * Message with no payload: Serialize and Deserialize write and read nothing.
 */
using UnityEngine.Networking;

namespace MobStatsUI
{
    public class HelloMsg : MessageBase
    {
        public override void Serialize(NetworkWriter w) { }
        public override void Deserialize(NetworkReader r) { }
    }
}
