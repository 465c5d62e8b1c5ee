// Stand-in for the Photon PUN network: who is the master client and who owns a view, both set by the host's part.
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool IsMasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        public bool IsMine;
    }
}
