// Stand-in of the Unity engine for the ChurchGlass mod: GameObject with components, active state, layer and tag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Cube
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private Transform m_transform;

        public int layer;
        /// <summary>
        /// New objects start with an empty tag here; Unity gives them the tag Untagged.
        /// </summary>
        public string tag = "";

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        /// <summary>Creates an active root object with the given components (Awake runs for each).</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t) || NeedsRectTransform(t));
            m_transform = rect ? new RectTransform() : new Transform();
            AttachRaw(m_transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (!typeof(Transform).IsAssignableFrom(t))
                    {
                        AddComponent(t);
                    }
                }
            }
        }

        // Used by the cloner: no components, no lifecycle calls.
        internal GameObject(string name, bool rect, bool activeSelf)
        {
            this.name = name;
            m_activeSelf = activeSelf;
            m_transform = rect ? new RectTransform() : new Transform();
            AttachRaw(m_transform);
        }

        internal void AttachRaw(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf)
                {
                    return false;
                }
                Transform p = m_transform.m_parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>Sets the own active state; the first activation runs Awake, then OnEnable/OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now)
            {
                Lifecycle.Activate(this);
            }
            else if (was && !now)
            {
                Lifecycle.Deactivate(this);
            }
        }

        private static bool NeedsRectTransform(Type t)
        {
            return typeof(UI.Graphic).IsAssignableFrom(t);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || NeedsRectTransform(componentType))
            {
                UseRectTransform();
                if (componentType == typeof(RectTransform))
                {
                    return m_transform;
                }
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                return m_transform;
            }
            // RequireComponent and DisallowMultipleComponent are not looked at here. Unity adds
            // the required components first and refuses a second instance, while this stub simply
            // creates and attaches the type.
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachRaw(c);
            if (activeInHierarchy)
            {
                Lifecycle.ActivateComponent(c);
            }
            return c;
        }

        // UI components need a RectTransform: it takes the plain Transform's place.
        private void UseRectTransform()
        {
            if (m_transform is RectTransform)
            {
                return;
            }
            var old = m_transform;
            var rt = new RectTransform();
            rt.m_gameObject = this;
            rt.TakeOver(old);
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_destroyed = true;
            s_live.Remove(old);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    return t;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            return m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        }

        /// <summary>Components of this object and its descendants, depth first; inactive ones only if asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    list.Add(t);
                }
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                CollectInChildren(child.gameObject, includeInactive, list);
            }
        }

        /// <summary>First component of the type on this object or its active ancestors.</summary>
        internal T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.gameObject;
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                T c = go.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default(T);
        }

        /// <summary>A unit cube with a shared mesh, a renderer and a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying)
            {
                return;
            }
            Lifecycle.DestroyGameObject(this);
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in m_transform.m_children.ToList())
            {
                foreach (GameObject g in child.gameObject.SelfAndDescendants())
                {
                    yield return g;
                }
            }
        }
    }
}
