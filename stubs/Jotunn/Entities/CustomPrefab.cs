// Small working replacement of the Jotunn library for the ChurchGlass mod: a prefab made by a mod
// that the game has to know by name.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        /// <summary>fixReference is not used: the mod's clones already hold the game's own objects.</summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }
    }
}
