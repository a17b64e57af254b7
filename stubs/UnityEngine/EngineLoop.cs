// Stand-in of the Unity engine for the ChurchGlass mod: the frame loop the host drives, and the object lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The frame loop. The host calls RunFrame (or RunFrames) to play frames; nothing runs between calls.
    /// Per frame: time advances by FrameStep, pending Start calls, Update, coroutines waiting for the
    /// next frame or for a time, LateUpdate, coroutines waiting for the end of the frame, then the
    /// objects given to Destroy are destroyed.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Simulated seconds per frame.</summary>
        private const float FrameStep = 1f / 60f;

        /// <summary>True while RunFrame runs.</summary>
        internal static bool InFrame { get; private set; }

        internal static bool s_inEndOfFrame;

        private static readonly List<Object> s_pendingDestroy = new List<Object>();

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame();
            }
        }

        public static void RunFrame()
        {
            if (InFrame)
            {
                throw new InvalidOperationException("RunFrame called from inside a frame");
            }
            InFrame = true;
            try
            {
                // Each frame adds a fixed 1/60 second whatever real time passes, and there is no
                // FixedUpdate, physics step or rendering, all of which Unity's own loop also runs.
                Time.Advance(FrameStep);
                List<MonoBehaviour> behaviours = Lifecycle.Snapshot();
                foreach (MonoBehaviour b in behaviours)
                {
                    if (b.isActiveAndEnabled && !b.m_started)
                    {
                        b.m_started = true;
                        Lifecycle.CallStart(b);
                    }
                }
                foreach (MonoBehaviour b in behaviours)
                {
                    if (b.isActiveAndEnabled && b.m_started)
                    {
                        Lifecycle.Call(b, LifecycleMethod.Update);
                    }
                }
                Coroutines.RunUpdatePhase();
                foreach (MonoBehaviour b in behaviours)
                {
                    if (b.isActiveAndEnabled && b.m_started)
                    {
                        Lifecycle.Call(b, LifecycleMethod.LateUpdate);
                    }
                }
                s_inEndOfFrame = true;
                Coroutines.RunEndOfFramePhase();
                s_inEndOfFrame = false;
                // Objects given to Destroy go only after the end-of-frame routines have run. Unity
                // destroys them after the Update loop and before rendering, so its end-of-frame
                // routines no longer see them.
                FlushDestroys();
            }
            finally
            {
                s_inEndOfFrame = false;
                InFrame = false;
            }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj.m_destroyPending)
            {
                return;
            }
            obj.m_destroyPending = true;
            s_pendingDestroy.Add(obj);
        }

        private static void FlushDestroys()
        {
            // Destruction may ask for more destruction (OnDestroy calling Destroy): repeat until done.
            for (int round = 0; round < 100 && s_pendingDestroy.Count > 0; round++)
            {
                // Once 100 rounds have run, whatever is still pending stays in the list and is
                // destroyed by the next frame's flush; a request made outside RunFrame likewise
                // waits for the next frame.
                List<Object> due = new List<Object>(s_pendingDestroy);
                s_pendingDestroy.Clear();
                foreach (Object o in due)
                {
                    if (!o.m_destroyed)
                    {
                        o.DestroyNow();
                    }
                }
            }
        }
    }

    internal enum LifecycleMethod
    {
        Awake,
        Start,
        Update,
        LateUpdate,
        OnEnable,
        OnDisable,
        OnDestroy,
        Count
    }

    /// <summary>Calls the lifecycle methods (private instance methods found by name) and keeps the behaviours.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<Type, MethodInfo[]> s_methods = new Dictionary<Type, MethodInfo[]>();

        // Awoken, not yet destroyed behaviours in the order they woke.
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        internal static List<MonoBehaviour> Snapshot()
        {
            s_behaviours.RemoveAll(b => b.m_destroyed);
            return new List<MonoBehaviour>(s_behaviours);
        }

        private static MethodInfo[] MethodsOf(Type type)
        {
            if (!s_methods.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = new MethodInfo[(int)LifecycleMethod.Count];
                for (int i = 0; i < methods.Length; i++)
                {
                    string name = ((LifecycleMethod)i).ToString();
                    for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                        if (m != null)
                        {
                            methods[i] = m;
                            break;
                        }
                    }
                }
                s_methods[type] = methods;
            }
            return methods;
        }

        internal static object Call(MonoBehaviour b, LifecycleMethod which)
        {
            MethodInfo m = MethodsOf(b.GetType())[(int)which];
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }

        internal static void CallStart(MonoBehaviour b)
        {
            // Start may be a coroutine.
            if (Call(b, LifecycleMethod.Start) is IEnumerator routine && !b.m_destroyed && b.gameObject.activeInHierarchy)
            {
                Coroutines.Start(b, routine);
            }
        }

        /// <summary>Runs Awake/OnEnable for the components of go and its active descendants, in component order.</summary>
        internal static void Activate(GameObject go)
        {
            if (go.m_destroyed || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_components.ToList())
            {
                if (!go.activeInHierarchy)
                {
                    return;
                }
                ActivateComponent(c);
            }
            foreach (Transform child in go.transform.m_children.ToList())
            {
                Activate(child.gameObject);
            }
        }

        internal static void ActivateComponent(Component c)
        {
            if (c.m_destroyed)
            {
                return;
            }
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                if (c is MonoBehaviour mb)
                {
                    s_behaviours.Add(mb);
                    Call(mb, LifecycleMethod.Awake);
                }
            }
            if (c is Behaviour b && b.m_enabled && !c.m_destroyed && c.gameObject.activeInHierarchy)
            {
                Enable(b);
            }
        }

        internal static void Enable(Behaviour b)
        {
            if (b.m_live)
            {
                return;
            }
            b.m_live = true;
            if (b is MonoBehaviour mb)
            {
                Call(mb, LifecycleMethod.OnEnable);
            }
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_live)
            {
                return;
            }
            b.m_live = false;
            if (b is MonoBehaviour mb)
            {
                Call(mb, LifecycleMethod.OnDisable);
            }
        }

        /// <summary>OnDisable for the live behaviours of go and its descendants; their coroutines stop.</summary>
        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_components.ToList())
            {
                if (c is Behaviour b)
                {
                    Disable(b);
                }
                if (c is MonoBehaviour mb)
                {
                    Coroutines.StopAll(mb);
                }
            }
            foreach (Transform child in go.transform.m_children.ToList())
            {
                Deactivate(child.gameObject);
            }
        }

        internal static void DestroyComponent(Component c)
        {
            c.m_destroying = true;
            if (c is Behaviour b)
            {
                Disable(b);
            }
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (c.m_awoken)
                {
                    Call(mb, LifecycleMethod.OnDestroy);
                }
            }
            c.gameObject.m_components.Remove(c);
            c.m_destroyed = true;
            Object.s_live.Remove(c);
            c.OnDestroyed();
        }

        /// <summary>OnDisable then OnDestroy for the whole hierarchy, then it is unlinked and marked destroyed.</summary>
        internal static void DestroyGameObject(GameObject go)
        {
            List<GameObject> all = go.SelfAndDescendants().ToList();
            foreach (GameObject g in all)
            {
                g.m_destroying = true;
            }
            if (go.activeInHierarchy)
            {
                Deactivate(go);
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components.ToList())
                {
                    if (c is MonoBehaviour mb)
                    {
                        Coroutines.StopAll(mb);
                        if (c.m_awoken && !c.m_destroyed)
                        {
                            Call(mb, LifecycleMethod.OnDestroy);
                        }
                    }
                }
            }
            go.transform.SetParentRaw(null);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components)
                {
                    c.m_destroyed = true;
                    Object.s_live.Remove(c);
                    c.OnDestroyed();
                }
                g.m_destroyed = true;
                Object.s_live.Remove(g);
            }
        }
    }
}
