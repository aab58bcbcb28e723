// Stand-in for the Unity engine: named objects, game objects with components, and the
// Awake/OnEnable/OnDisable/OnDestroy messages that the engine sends to them. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static void Destroy(Object obj)
        {
            // Removal and OnDestroy happen at once and OnDisable is never sent, whereas Unity
            // defers destruction to the end of the frame and first sends OnDisable to enabled
            // behaviours.
            if (obj is Component c) { c.gameObject.components.Remove(c); Component.Send(c, "OnDestroy"); }
            else if (obj is GameObject g) foreach (Component part in g.components.ToArray()) Destroy(part);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) { this.name = name; }

        public bool activeInHierarchy => active;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Component.Send(component, "Awake");
            if (active) Component.Send(component, "OnEnable");
            return component;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            foreach (Component c in components.ToArray()) Component.Send(c, value ? "OnEnable" : "OnDisable");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>Calls the named message method, public or not, declared on the component's type or a base.</summary>
        internal static void Send(Component c, string message)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }

    public class MonoBehaviour : Component { }
}
