// Stand-in for Unity's network library (Unity.Netcode): written for this repository. One process,
// no network: every behaviour owns itself, as on the host, unless told to act as a client.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; set; } = true;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private uint GlobalObjectIdHash;
    }
}
