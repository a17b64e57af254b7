// Stand-in of the Unity engine for the ChurchGlass mod: Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public bool CompareTag(string tag)
        {
            // Only the strings are compared, so any tag is accepted; Unity reports an error when
            // the tag is not defined in the project's tag list.
            return m_gameObject.tag == tag;
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying || (m_gameObject != null && m_gameObject.m_destroying))
            {
                return;
            }
            Lifecycle.DestroyComponent(this);
        }

        // Stand-in components (colliders) drop their registrations here.
        internal virtual void OnDestroyed()
        {
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        // True between OnEnable and OnDisable (awake, enabled, object active).
        internal bool m_live;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (m_destroyed || !m_awoken)
                {
                    return;
                }
                if (value && m_gameObject.activeInHierarchy)
                {
                    Lifecycle.Enable(this);
                }
                else if (!value)
                {
                    Lifecycle.Disable(this);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_live && !m_destroyed; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        /// <summary>Runs the routine at once up to its first yield, then from the frame loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("StartCoroutine: '" + name + "' is not active, so the routine does not run.");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }
}
