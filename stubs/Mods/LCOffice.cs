// Stand-in for LC Office, as DraneNex reaches it by name: its elevator cabin (ElevatorSystem) and shelf
// (ElevatorStorage), network objects that nothing despawns when the ship leaves, and the office's
// message screen (WeirdScreen); nothing in it tells the elevator or the screen that the apparatus
// was pulled.
using UnityEngine;
using Unity.Netcode;

namespace LCOffice.Components
{
    public class ElevatorSystem : NetworkBehaviour
    {
        public static ElevatorSystem System { get; set; }
        /// <summary>Whether the apparatus still powers the elevator.</summary>
        public bool apparatusDocked = true;

        private void Awake() => System = this;
        public void OnRemoveApparatus() => apparatusDocked = false;
    }

    public class ElevatorStorage : NetworkBehaviour { }

    public class WeirdScreen : MonoBehaviour
    {
        public bool screenOn = true;
        public void DisableScreen() => screenOn = false;
    }
}
