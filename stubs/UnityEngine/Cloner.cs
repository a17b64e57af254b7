// Stand-in of the Unity engine for the ChurchGlass mod: Object.Instantiate, cloning hierarchies and serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Copies a hierarchy. Of each component it copies the public fields (not [NonSerialized], not
    /// readonly, no delegates): arrays and List&lt;T&gt; with their elements, [Serializable] classes
    /// deeply, other classes not at all (the new component keeps its own value). References into the
    /// cloned hierarchy point at the clone; other objects (meshes, materials, prefabs) are shared.
    /// The stand-in's own components have all their fields copied.
    /// </summary>
    internal static class Cloner
    {
        private sealed class RefComparer : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Assembly s_engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original.m_destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<object, object>(new RefComparer());
            GameObject root = CloneTree(srcGo, map);
            foreach (KeyValuePair<object, object> pair in map)
            {
                if (pair.Key is Component src && !(src is Transform))
                {
                    CopyComponent(src, (Component)pair.Value, map);
                }
            }
            root.name = srcGo.name + "(Clone)";

            Transform t = root.transform;
            Transform st = srcGo.transform;
            if (parent != null)
            {
                t.SetParentRaw(parent);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null || worldStays)
            {
                t.position = st.position;
                t.rotation = st.rotation;
                if (parent == null)
                {
                    t.m_localScale = st.lossyScale;
                }
            }

            if (root.activeInHierarchy)
            {
                Lifecycle.Activate(root);
            }
            return (Object)map[original];
        }

        /// <summary>Copies the serialized fields of an object outside the hierarchy (a ScriptableObject).</summary>
        internal static void CopySerialized(Object src, Object dst)
        {
            CopyFields(src, dst, src.GetType(), new Dictionary<object, object>(new RefComparer()), 0);
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform, src.m_activeSelf)
            {
                layer = src.layer,
                tag = src.tag,
                hideFlags = src.hideFlags
            };
            map[src] = go;
            Transform st = src.transform;
            Transform t = go.transform;
            map[st] = t;
            t.m_localPosition = st.m_localPosition;
            t.m_localRotation = st.m_localRotation;
            t.m_localScale = st.m_localScale;
            if (st is RectTransform srt)
            {
                srt.CopyTo((RectTransform)t);
            }
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachRaw(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.SetParentRaw(t);
            }
            return go;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            dst.hideFlags = src.hideFlags;
            if (src is Behaviour sb)
            {
                ((Behaviour)dst).m_enabled = sb.m_enabled;
            }
            CopyFields(src, dst, src.GetType(), map, 0);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fields))
            {
                return fields;
            }
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == s_engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    // Non-public fields of types outside the engine stub are never copied here,
                    // even with [SerializeField], unlike Unity, which copies such fields on
                    // Instantiate.
                    if (!engine && (f.IsInitOnly || !f.IsPublic))
                    {
                        continue;
                    }
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_fields[type] = fields;
            return fields;
        }

        private static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map, int depth)
        {
            bool engine = type.Assembly == s_engine;
            foreach (FieldInfo f in FieldsOf(type))
            {
                object value = f.GetValue(src);
                if (Convert(value, engine || f.DeclaringType.Assembly == s_engine, map, depth, out object copy))
                {
                    f.SetValue(dst, copy);
                }
            }
        }

        // False for a value that is not copied (the clone keeps its own).
        private static bool Convert(object value, bool engineField, Dictionary<object, object> map, int depth, out object result)
        {
            result = value;
            if (value == null)
            {
                return true;
            }
            if (value is Object obj)
            {
                if (map.TryGetValue(obj, out object mapped))
                {
                    result = mapped;
                }
                return true;
            }
            Type type = value.GetType();
            if (type.IsValueType || value is string)
            {
                return true;
            }
            if (value is Array array)
            {
                Type et = type.GetElementType();
                Array copy = Array.CreateInstance(et, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (Convert(array.GetValue(i), engineField, map, depth + 1, out object e))
                    {
                        copy.SetValue(e, i);
                    }
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(Convert(item, engineField, map, depth + 1, out object e) ? e : null);
                }
                result = list;
                return true;
            }
            if (engineField)
            {
                return true;
            }
            if (!type.IsSerializable || depth > 10 || typeof(Delegate).IsAssignableFrom(type) || type.Namespace?.StartsWith("System") == true)
            {
                return false;
            }
            object deep = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : FormatterServices.GetUninitializedObject(type);
            CopyFields(value, deep, type, map, depth + 1);
            result = deep;
            return true;
        }
    }
}
