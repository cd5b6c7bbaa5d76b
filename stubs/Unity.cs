// Stand-in for the Unity engine: objects, components and a frame loop that calls each live MonoBehaviour's Update.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None,
        HideAndDontSave
    }

    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();

        public HideFlags hideFlags { get; set; }

        // There are no scene loads here for an object to outlive.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object { return s_live.OfType<T>().ToArray(); }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            s_live.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }

    public static class Time
    {
        private static int s_frames;

        public static float unscaledTime { get { return s_frames / 60f; } }

        // Stand-in for the engine's player loop: frames of 1/60 s for the given time, each calling
        // every live MonoBehaviour's Update, private ones included.
        public static void RunFrames(float seconds)
        {
            for (var end = s_frames + (int)(seconds * 60f + 0.5f); s_frames < end; s_frames++)
            {
                foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    var update = behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (update != null) update.Invoke(behaviour, null);
                }
            }
        }
    }
}
