// Stand-in for Unity's Object: names, hide flags, Instantiate, Destroy and the rule that a destroyed object equals null.
using System;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool Destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && Destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) => Lifecycle.QueueDestroy(obj);

        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);

        /// <summary>
        /// This does nothing here, while Unity keeps the target's root object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Clone(original, null, true, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, (position, rotation));

        // The live components of the type on active objects.
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Lifecycle.Components.FindAll(component => component is T && !component.Destroyed && component.gameObject.activeInHierarchy).ConvertAll(component => (T)component).ToArray();

        private static bool IsNull(Object obj) => (object)obj == null || obj.Destroyed;
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
