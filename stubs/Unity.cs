// Stand-in for the Unity engine: only the members the plug-in calls, plus what the host
// (example, tests) needs to drive them. The real game runs on UnityEngine.dll.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity objects in one process: each GameObject keeps its components in a list, and
    /// messages reach them by reflection.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Creates the component and calls its Awake, then its Start, as Unity does.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            component.SendMessage("Awake");
            // Start runs at once in this stub, unlike Unity, which calls it before the component's
            // first frame update.
            component.SendMessage("Start");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        // Calls the named method, public or not, on every component of this object.
        public void SendMessage(string methodName)
        {
            // A message no component handles is skipped silently here, while Unity's SendMessage
            // logs an error by default.
            foreach (Component component in components.ToArray())
            {
                component.SendMessage(methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        // This object first, then its parents.
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        public Transform parent;

        public Transform root => parent != null ? parent.root : this;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collision
    {
        public GameObject gameObject;
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        // Seconds since the start.
        public static float time => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        // The maximum is exclusive.
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);

        public static float value => (float)random.NextDouble();
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    // The renderer's stand-in: a label is written to the console.
    public static class GUI
    {
        public static void Label(Rect position, string text)
        {
            Console.WriteLine(text);
        }
    }
}
