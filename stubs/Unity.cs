// Stand-in for the Unity engine (UnityEngine): not Unity itself. GameObjects hold components,
// behaviours get Awake/Start/Update/LateUpdate/OnDestroy, and Scene.RunFrame (stand-in only) runs a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (a is null || a._destroyed) && (b is null || b._destroyed);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Empty in this stub, which has no scene loads, unlike Unity, where it keeps the object
        /// alive across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj)
        {
            // Destruction is immediate here, and the object compares equal to null at once, unlike
            // Unity, which completes the destruction after the current frame's updates.
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var c in go.Components.ToArray()) Destroy(c);
                Scene.GameObjects.Remove(go);
            }
            else if (obj is Component c && c.gameObject.Components.Remove(c))
            {
                Scene.Invoke(c, "OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : class =>
            Scene.GameObjects.SelectMany(g => g.Components).OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : class => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.GameObjects.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            Scene.Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? Scene.GameObjects.Where(g => g.transform.parent == transform)
                .Select(g => g.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled;
    }

    public class MonoBehaviour : Behaviour { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isVirtual { get; set; }
        public bool isPlaying { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioReverbFilter : Behaviour { }

    public sealed class AudioListener : Behaviour { }

    /// <summary>Stand-in only: the scene's objects and the frame loop that a host drives.</summary>
    public static class Scene
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();

        /// <summary>Advances the clock, runs Start once, then Update and LateUpdate on every enabled behaviour.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // unscaledTime moves only by the deltas given here, unlike Unity, where it follows
            // real time since startup.
            Time.unscaledTime += deltaTime;
            foreach (var phase in new[] { "Start", "Update", "LateUpdate" })
            {
                foreach (var b in Object.FindObjectsOfType<Behaviour>().Where(b => b.enabled))
                {
                    if (phase != "Start") Invoke(b, phase);
                    else if (Started.Add(b)) Invoke(b, phase);
                }
            }
        }

        internal static void Invoke(Component target, string method)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(target, null); }
                    catch (TargetInvocationException ex) { throw ex.InnerException!; }
                    return;
                }
            }
        }
    }
}
