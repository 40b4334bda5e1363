// Stand-in for the Unity engine (a host, not served): objects, components and their Awake/OnDestroy calls.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            obj.Call("OnDestroy");
        }

        // The engine calls these messages whether they are private or public.
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class Component : Object
    {
        internal bool m_awake;
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name };
            m_components.Add(component);
            WakeAll();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)m_components.Find(c => c is T);
        }

        public void SetActive(bool value)
        {
            m_active = value;
            WakeAll();
        }

        // Awake runs once, and only while the object is active.
        private void WakeAll()
        {
            if (!m_active) return;
            foreach (Component component in m_components.ToArray())
                if (!component.m_awake)
                {
                    component.m_awake = true;
                    component.Call("Awake");
                }
        }
    }
}
