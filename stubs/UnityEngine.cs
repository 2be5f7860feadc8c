// Stand-in for the Unity engine, which can't be had here: plain objects with no audio device,
// and one frame step that a host calls in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable 660, 661 // Equality stays by reference; only the null check differs.
namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// A destroyed object compares equal to null, as the engine's objects do.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull == bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Takes effect at once; a component's OnDestroy runs, and a GameObject takes its components
        /// with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray())
                    Destroy(component);
                GameObject.all.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.SendMessage("OnDestroy");
            }
            obj.destroyed = true;
        }

        public static Object[] FindObjectsOfType(Type type) =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .Where(type.IsInstanceOfType).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        public bool activeInHierarchy => active && !destroyed;

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// Calls a message method by name, private ones included, as the engine does.
        /// </summary>
        internal void SendMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<IEnumerator> routines = new List<IEnumerator>();

        /// <summary>
        /// Runs the routine up to its first yield now; each frame step resumes it once.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                routines.Add(routine);
        }
    }

    public static class Engine
    {
        /// <summary>
        /// One frame: moves the clock on, calls Start once on each new enabled behaviour, resumes
        /// each running coroutine, then calls LateUpdate on each enabled behaviour.
        /// </summary>
        public static void Step(float seconds = 1 / 60f)
        {
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                behaviour.SendMessage("Start");
            }
            foreach (MonoBehaviour behaviour in Live())
                foreach (IEnumerator routine in behaviour.routines.ToArray())
                    if (!routine.MoveNext())
                        behaviour.routines.Remove(routine);
            foreach (MonoBehaviour behaviour in Live())
                if (behaviour.isActiveAndEnabled)
                    behaviour.SendMessage("LateUpdate");
        }

        /// <summary>
        /// A copy, so that a message may add or destroy objects; one destroyed on the way is
        /// skipped.
        /// </summary>
        static IEnumerable<MonoBehaviour> Live() =>
            Object.FindObjectsOfType<MonoBehaviour>().Where(behaviour => behaviour != null);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Clamp01(float value) => Math.Min(1f, Math.Max(0f, value));
    }

    public enum AudioType
    {
        OGGVORBIS
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    /// <summary>
    /// Keeps the state of playback; nothing is heard, and a clip plays until it is stopped.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;
    }
}
