// Stands in for the network library's PhotonView: only the view ID that names a player.
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
    }
}
