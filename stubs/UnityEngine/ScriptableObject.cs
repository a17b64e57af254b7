// Stand-in of the Unity engine for the ChurchGlass mod: ScriptableObject (data objects outside the hierarchy).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }

        internal override Object CloneAsset()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Cloner.CopySerialized(this, copy);
            return copy;
        }
    }
}
