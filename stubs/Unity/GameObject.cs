// Stand-in for Unity's GameObject: a named node with a Transform, components, a layer, a tag and an active flag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool ActiveSelf = true;
        private Transform _transform;

        public GameObject(string name)
            : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components)
            : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform))
                    AddComponent(type);
            }
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            _transform = rect ? new RectTransform() : new Transform();
            _transform.Owner = this;
            Components.Add(_transform);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and compared here; Unity throws when a tag that is not defined in
        /// the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => ActiveSelf;
        public bool activeInHierarchy => ActiveSelf && (_transform.parent is null || _transform.parent.Owner.activeInHierarchy);

        /// <summary>
        /// Deactivating only clears the flag in this stub; Unity also calls OnDisable on the
        /// enabled behaviours of the object and of its active children.
        /// </summary>
        public void SetActive(bool value)
        {
            if (ActiveSelf == value)
                return;
            bool was = activeInHierarchy;
            ActiveSelf = value;
            if (!was && activeInHierarchy)
                Lifecycle.Awaken(this);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (!(_transform is RectTransform))
                {
                    var rect = new RectTransform();
                    rect.Owner = this;
                    rect.TakeOver(_transform);
                    Components[0] = _transform = rect;
                }
                return _transform;
            }
            Component component = Attach(componentType);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
                Lifecycle.Wake(behaviour);
            return component;
        }

        internal Component Attach(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Owner = this;
            Components.Add(component);
            Lifecycle.Register(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
            {
                if (component is T found)
                    return found;
            }
            return default;
        }

        public Component GetComponent(Type type) => Components.Find(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var results = new List<T>();
            Collect(this, false, false, results);
            return results.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            Collect(this, includeInactive, true, results);
            return results.Count > 0 ? results[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            Collect(this, includeInactive, true, results);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, true, results);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform node = _transform; node is not null; node = node.parent)
            {
                if (!includeInactive && !node.Owner.activeInHierarchy)
                    continue;
                T found = node.Owner.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        private static void Collect<T>(GameObject from, bool includeInactive, bool children, List<T> results)
        {
            if (!includeInactive && children && !from.activeInHierarchy)
                return;
            foreach (Component component in from.Components)
            {
                if (component is T found)
                    results.Add(found);
            }
            if (!children)
                return;
            foreach (Transform child in from._transform.Children)
                Collect(child.Owner, includeInactive, true, results);
        }
    }
}
