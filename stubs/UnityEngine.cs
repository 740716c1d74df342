/*
 * Stand-in for UnityEngine, the engine the game runs on. Only what Gravegoods and the other
 * stand-ins call: named objects that can be destroyed (a destroyed object compares equal to null,
 * as in Unity), game objects holding components, positions, random numbers and math helpers.
 * AddComponent calls the component's Awake at once and Destroy calls its OnDestroy, as Unity does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        public virtual string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
                foreach (Component component in go.m_components.ToArray())
                    Destroy(component);
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                SendMessage(component, "OnDestroy");
            }
            obj.m_destroyed = true;
        }

        /// <summary>Calls a message method such as Awake by name, whatever its access.</summary>
        internal static void SendMessage(object target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        private static bool IsNull(Object obj) => obj is null || obj.m_destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public sealed class Sprite : Object
    {
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();

        public static void InitState(int seed) => s_random = new System.Random(seed);

        public static float value => (float)s_random.NextDouble();

        /// <summary>A float from min to max, both included.</summary>
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);

        /// <summary>An int from min up to but not including max; min when the range is empty.</summary>
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
