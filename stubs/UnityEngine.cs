// Stand-in for the Unity engine: game objects with components, a real clock and the maths the plug-in calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public class GameObject
    {
        private const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        // As in the engine, a new component's Awake runs when it is added.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            _components.Add(component);
            typeof(T).GetMethod("Awake", Methods)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : MonoBehaviour
        {
            return (T)_components.Find(c => c is T);
        }

        // Calls the method of that name on every component that has one, as the engine does for Update.
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour component in _components)
            {
                component.GetType().GetMethod(methodName, Methods)?.Invoke(component, null);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Pow(float f, float p) => MathF.Pow(f, p);

        public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }
    }
}
