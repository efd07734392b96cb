/*
 * Stand-in for the game engine (UnityEngine): objects with names and a destroyed state, game
 * objects holding components, and the two Mathf helpers the mod calls. AddComponent wakes a
 * component at once on an active game object, or when the object is activated, and Destroy calls
 * OnDestroy, each found by name the way the engine finds them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool m_destroyed;

        public static implicit operator bool(Object value) => value is not null && !value.m_destroyed;

        /// <summary>
        /// Destroying a game object destroys its components too; each component's OnDestroy runs
        /// once.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value)
            {
                return;
            }
            value.m_destroyed = true;
            if (value is GameObject gameObject)
            {
                foreach (Component component in gameObject.m_components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (value is Component component)
            {
                component.gameObject.m_components.Remove(component);
                if (component.m_awake)
                {
                    Message(component, "OnDestroy");
                }
            }
        }

        /// <summary>
        /// Calls the most derived method of that name, of any visibility, as the engine does.
        /// </summary>
        internal static void Message(Component component, string method)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.DeclaredOnly | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        private bool m_active = true;

        public GameObject(string name = "GameObject") => this.name = name;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            m_components.Add(component);
            if (m_active)
            {
                component.Wake();
            }
            return component;
        }

        /// <summary>
        /// Activating an inactive object wakes the components added while it was inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (value)
            {
                foreach (Component component in m_components.ToArray())
                {
                    component.Wake();
                }
            }
        }

        public T GetComponent<T>() => m_components.Find(c => c is T) is T found ? found : default;

        public Component GetComponent(Type type) => m_components.Find(type.IsInstanceOfType);
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool m_awake;

        internal void Wake()
        {
            if (!m_awake)
            {
                m_awake = true;
                Message(this, "Awake");
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
