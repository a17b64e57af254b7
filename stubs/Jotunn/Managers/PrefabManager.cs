// Small working replacement of the Jotunn library for the ChurchGlass mod: cloning and
// registering prefabs, and the event that tells mods the game's prefabs exist.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>
        /// Raised by RaiseVanillaPrefabsAvailable. Handlers may unsubscribe themselves while it
        /// runs.
        /// </summary>
        public static event Action OnVanillaPrefabsAvailable;

        // Prefabs added by mods, by name.
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>
        /// The host calls it once the game's ZNetScene and ObjectDB hold their prefabs, and again
        /// whenever the game makes them anew. Raises OnVanillaPrefabsAvailable, then puts every
        /// added prefab, item, recipe, piece and text into the current ZNetScene, ObjectDB, piece
        /// tables and Localization.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
            LocalizationManager.Instance.Apply();
        }

        /// <summary>
        /// An inactive copy of the prefab named baseName, called name; null (with a warning) when
        /// there is no such prefab. The copy lives under a hidden inactive holder, so none of its
        /// components wake up, and it keeps the base's own active flag for its instances.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                Main.Log.LogWarning("Cannot clone '" + baseName + "' as '" + name + "': no such prefab.");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab, Container.transform, false);
            clone.name = name;
            return clone;
        }

        /// <summary>
        /// The prefab with this name: one added through this library first, then the game's
        /// ZNetScene, then ObjectDB's items; null if none has it.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            return go;
        }

        /// <summary>Makes the prefab known by its name to GetPrefab and to the game's ZNetScene.</summary>
        public bool AddPrefab(CustomPrefab customPrefab)
        {
            Add(customPrefab.Prefab);
            return true;
        }

        internal void Add(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
            AddToScene(prefab);
        }

        /// <summary>Puts every added prefab into the current ZNetScene.</summary>
        internal void RegisterAll()
        {
            foreach (GameObject prefab in _prefabs.Values)
                if (prefab != null) AddToScene(prefab);
        }

        // The game re-creates networked objects by the hash of their prefab's name.
        internal static void AddToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        // Holder of the clones: inactive, so clones placed under it stay asleep, and kept across scenes.
        private GameObject Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("JotunnPrefabs");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container;
            }
        }
    }
}
