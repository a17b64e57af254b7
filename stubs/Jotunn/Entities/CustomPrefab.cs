// Small working replacement of the Jotunn library for the ChurchGlass mod: a prefab made by a mod
// that the game has to know by name.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>
        /// Whether references to vanilla objects still have to be resolved; clones made here
        /// already hold the real objects, so nothing is done with it.
        /// </summary>
        public bool FixReference { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }
    }
}
