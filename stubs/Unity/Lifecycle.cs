// Stand-in for the engine's script lifecycle: the live behaviours and colliders, Awake on activation, the
// end-of-frame destroy queue and OnDestroy. Script methods are found by name (any visibility) and invoked by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly List<Object> Pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Component component)
        {
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
                Behaviours.Add(behaviour);
            else if (component is Collider collider)
                Colliders.Add(collider);
        }

        internal static void Call(MonoBehaviour behaviour, string methodName)
        {
            Type type = behaviour.GetType();
            if (!Methods.TryGetValue((type, methodName), out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                Methods[(type, methodName)] = method;
            }
            if (method == null)
                return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            behaviour.Awoken = true;
            Call(behaviour, "Awake");
        }

        // Runs Awake on every behaviour not yet awake in the active part of the hierarchy under the object.
        internal static void Awaken(GameObject gameObject)
        {
            if (gameObject.Destroyed || !gameObject.activeInHierarchy)
                return;
            foreach (Component component in gameObject.Components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.Awoken && !behaviour.Destroyed)
                    Wake(behaviour);
            }
            foreach (Transform child in gameObject.transform.Children.ToArray())
                Awaken(child.Owner);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null && !Pending.Contains(obj))
                Pending.Add(obj);
        }

        internal static void FlushDestroyed()
        {
            while (Pending.Count > 0)
            {
                Object[] batch = Pending.ToArray();
                Pending.Clear();
                foreach (Object obj in batch)
                    DestroyNow(obj);
            }
            Behaviours.RemoveAll(behaviour => behaviour.Destroyed);
            Colliders.RemoveAll(collider => collider.Destroyed);
            Components.RemoveAll(component => component.Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            // Destroying a Transform is ignored here with no message, while Unity refuses it and
            // logs an error.
            if (obj == null || obj is Transform)
                return;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.Attach(null);
                Kill(gameObject);
            }
            else if (obj is Component component)
            {
                component.Owner.Components.Remove(component);
                Kill(component);
            }
            else
            {
                obj.Destroyed = true;
            }
        }

        private static void Kill(GameObject gameObject)
        {
            foreach (Component component in gameObject.Components.ToArray())
                Kill(component);
            foreach (Transform child in gameObject.transform.Children.ToArray())
                Kill(child.Owner);
            gameObject.Destroyed = true;
        }

        private static void Kill(Component component)
        {
            if (component.Destroyed)
                return;
            // Only OnDestroy is sent here, while Unity first sends OnDisable to a behaviour that
            // is enabled and active.
            if (component is MonoBehaviour behaviour && behaviour.Awoken)
                Call(behaviour, "OnDestroy");
            component.Destroyed = true;
        }
    }
}
