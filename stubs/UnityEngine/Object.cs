// Stand-in of the Unity engine for the ChurchGlass mod: Object, the base of every engine object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>The mod marks its assets to be kept; nothing is ever unloaded here, so the flag is only carried.</summary>
    public enum HideFlags
    {
        DontUnloadUnusedAsset
    }

    // Equality stays by reference; == and != also count destroyed objects as null.
#pragma warning disable CS0660, CS0661
    public class Object
#pragma warning restore CS0660, CS0661
    {
        private static int s_nextId = 1;

        // Every live object, for Resources.FindObjectsOfTypeAll and FindObjectsOfType.
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();

        private int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyPending;
        // Set while OnDisable/OnDestroy of a dying hierarchy run, so that it is not destroyed twice.
        internal bool m_destroying;

        public HideFlags hideFlags;

        public Object()
        {
            m_instanceId = s_nextId++;
            s_live.Add(this);
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // Hooks for destruction and cloning of non-scene objects (assets).
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.Reinit();
            return copy;
        }

        private void Reinit()
        {
            // MemberwiseClone keeps the id: give the copy its own.
            m_instanceId = s_nextId++;
            m_destroyed = false;
            m_destroyPending = false;
            s_live.Add(this);
        }

        /// <summary>Marks the object for destruction at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            EngineLoop.ScheduleDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            obj.DestroyNow();
        }

        /// <summary>No scene is ever unloaded, so every object already stays.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>A copy of an object: a whole hierarchy (named "(Clone)", Awake if active) or an asset.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        /// <summary>Live objects of the type, oldest first; components and game objects only while active (and enabled).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return s_live.OfType<T>()
                .Where(o => !o.m_destroyed && IsFindable(o))
                .OrderBy(o => o.m_instanceId)
                .ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsOfType<T>();
        }

        internal static bool IsFindable(Object o)
        {
            if (o is Component c)
            {
                if (!c.gameObject.activeInHierarchy)
                {
                    return false;
                }
                return !(c is Behaviour b) || b.enabled;
            }
            if (o is GameObject go)
            {
                return go.activeInHierarchy;
            }
            return true;
        }
    }

    public enum FindObjectsSortMode
    {
        None
    }
}
