// Stand-in for Unity's Transform: the hierarchy (parent, ordered children, Find by path) and the local/world pose.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        [SerializeField]
        private Vector3 _localPosition;
        [SerializeField]
        private Quaternion _localRotation = Quaternion.identity;
        [SerializeField]
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;

        internal Transform()
        {
        }

        public Transform parent => _parent;
        public int childCount => Children.Count;

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation, unlike Unity, which derives
        /// lossyScale from the world matrix, so rotated, non-uniformly scaled parents give other
        /// values there.
        /// </summary>
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 local = localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent is null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = _parent is null ? position : _parent.InverseTransformPoint(position);
            Vector3 turned = Quaternion.Inverse(_localRotation) * (inParent - localPosition);
            return new Vector3(turned.x / _localScale.x, turned.y / _localScale.y, turned.z / _localScale.z);
        }

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Enumerates a copy of the children taken at the call, so reparenting inside the loop
        /// doesn't disturb it; Unity's enumerator reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Transform Find(string n) => Find(this, n.Split('/'), 0);

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; node is not null; node = node._parent)
            {
                if (ReferenceEquals(node, parent))
                    return true;
            }
            return false;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent))
                return;
            bool was = Owner.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Attach(parent);
            if (worldPositionStays)
            {
                Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
                rotation = worldRotation;
                position = worldPosition;
            }
            if (!was && Owner.activeInHierarchy)
                Lifecycle.Awaken(Owner);
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent is null)
                return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public int GetSiblingIndex() => _parent is null ? 0 : _parent.Children.IndexOf(this);

        internal virtual Vector3 GetLocalPosition() => _localPosition;

        internal virtual void SetLocalPosition(Vector3 value) => _localPosition = value;

        internal void Attach(Transform parent)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }

        internal void TakeOver(Transform old)
        {
            _parent = old._parent;
            if (_parent is not null)
                _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (Transform child in old.Children)
            {
                child._parent = this;
                Children.Add(child);
            }
            old.Children.Clear();
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            localPosition = old.localPosition;
            old.Destroyed = true;
        }

        private static Transform Find(Transform from, string[] names, int index)
        {
            if (index == names.Length)
                return from;
            foreach (Transform child in from.Children)
            {
                if (child.Owner.name != names[index])
                    continue;
                Transform found = Find(child, names, index + 1);
                if (found is not null)
                    return found;
            }
            return null;
        }
    }
}
