// Stand-in for Chameleon, as DraneNex reaches it by name: its door fixer, which gives each door of the
// generated level the interior's door material in place of the stock one, and null-dereferences on a
// door that has no material at all, as it does on some custom interiors.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Chameleon.Overrides
{
    public static class DoorMaterialsFixer
    {
        public const string StockMaterial = "DoorMetal";
        public static readonly Material DoorMaterial = new Material { name = "ChameleonDoor" };

        /// <summary>Runs as the level finishes generating; a door without a material stops it there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Apply()
        {
            foreach (var door in Object.FindObjectsByType<DoorLock>(FindObjectsSortMode.None))
            {
                var mesh = door.GetComponentInChildren<MeshRenderer>();
                if (mesh.sharedMaterial.name == StockMaterial) mesh.sharedMaterial = DoorMaterial;
            }
        }
    }
}
