// Stand-in of the Unity engine for the ChurchGlass mod: Object, the base of every engine object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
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
        internal bool m_dontDestroyOnLoad;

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

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (o == null && other != null)
            {
                return false;
            }
            return this == o;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        // A destroyed object compares equal to null, as in the engine.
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

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        /// <summary>Marks the object for destruction at the end of the frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj))
            {
                return;
            }
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target))
            {
                return;
            }
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            }
            else
            {
                target.m_dontDestroyOnLoad = true;
            }
        }

        /// <summary>A copy of an object: a whole hierarchy (named "(Clone)", Awake if active) or an asset.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, true, position, rotation);
        }

        /// <summary>Live objects of the type; components only on active objects (as the engine does).</summary>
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
        None = 0,
        InstanceID = 1
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
