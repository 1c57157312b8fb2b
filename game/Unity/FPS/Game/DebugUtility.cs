using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Reports a missing scene object or component, naming who looked and for what.</summary>
    public static class DebugUtility
    {
        /// <summary>TO is the type searched for, TS the type of the component that searched.</summary>
        public static void HandleErrorIfNullFindObject<TO, TS>(Object obj, Component source)
        {
            if (obj == null)
            {
                Debug.LogError("Error: Component of type " + typeof(TS) + " on GameObject " + source.gameObject.name +
                               " expected to find an object of type " + typeof(TO) + " in the scene, but none were found.");
            }
        }

        public static void HandleErrorIfNullGetComponent<TO, TS>(Component component, Component source, GameObject onObject)
        {
            if (component == null)
            {
                Debug.LogError("Error: Component of type " + typeof(TS) + " on GameObject " + source.gameObject.name +
                               " expected to find a component of type " + typeof(TO) + " on GameObject " +
                               onObject.name + ", but none were found.");
            }
        }
    }
}
