// Stand-in for JLL, as DraneNex reaches it by name: JLL.Components.ItemSpawner, a component an interior places,
// which spawns each item it was built with through its static SpawnItem when it starts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JLL.Components
{
    public class ItemSpawner : MonoBehaviour
    {
        public List<Item> items = new List<Item>();

        private void Start()
        {
            foreach (var item in items) SpawnItem(item, transform.position);
        }

        /// <summary>Places one item at the position and hands back what it placed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GrabbableObject SpawnItem(Item item, Vector3 position)
        {
            var spawned = new GameObject(item.itemName).AddComponent<GrabbableObject>();
            spawned.itemProperties = item;
            spawned.transform.position = position;
            spawned.scrapValue = Random.Range(item.minValue, item.maxValue);
            return spawned;
        }
    }
}
