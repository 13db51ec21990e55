// Stand-in for the engine's Instantiate copy: the whole hierarchy with its components. Public and [SerializeField]
// fields are copied, arrays, lists and [Serializable] class values deeply; references into the copied hierarchy
// are pointed at the copies. Other fields keep the fresh instance's defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly object Skip = new object();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            GameObject source = original as GameObject ?? (original as Component)?.Owner;
            if (source == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject copy = CopyTree(source, map, pairs);
            foreach ((Component from, Component to) in pairs)
                CopyFields(from, to, map, 0);
            copy.name = source.name + "(Clone)";

            Transform transform = copy.transform;
            transform.Attach(parent);
            if (pose is (Vector3 position, Quaternion rotation))
            {
                transform.rotation = rotation;
                transform.position = position;
            }
            else if (worldPositionStays)
            {
                transform.rotation = source.transform.rotation;
                transform.position = source.transform.position;
            }
            Lifecycle.Awaken(copy);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform);
            copy.ActiveSelf = source.ActiveSelf;
            copy.layer = source.layer;
            copy.tag = source.tag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            for (int i = 1; i < source.Components.Count; i++)
            {
                Component component = copy.Attach(source.Components[i].GetType());
                map[source.Components[i]] = component;
                pairs.Add((source.Components[i], component));
            }
            foreach (Transform child in source.transform.Children)
                CopyTree(child.Owner, map, pairs).transform.Attach(copy.transform);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        continue;
                    object value = CopyValue(field.GetValue(from), map, depth);
                    if (value != Skip)
                        field.SetValue(to, value);
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // Null stays null here, also for a field of a [Serializable] class type; Unity's
                // serializer, which Instantiate goes through, gives such a field a fresh default
                // instance instead.
                case null:
                case string:
                    return value;
                case Object obj:
                    return map.TryGetValue(obj, out Object copy) ? copy : obj;
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        object item = CopyValue(array.GetValue(i), map, depth);
                        if (item == Skip)
                            return Skip;
                        newArray.SetValue(item, i);
                    }
                    return newArray;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
                return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    object itemCopy = CopyValue(item, map, depth);
                    if (itemCopy == Skip)
                        return Skip;
                    list.Add(itemCopy);
                }
                return list;
            }
            if (type.IsValueType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object fieldCopy = field.FieldType.IsPrimitive ? Skip : CopyValue(field.GetValue(value), map, depth);
                    if (fieldCopy != Skip)
                        field.SetValue(value, fieldCopy);
                }
                return value;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || depth > 8 || type.Namespace?.StartsWith("System") == true || value is Delegate)
                return Skip;
            // The copy takes the value's runtime type; Unity's serializer rebuilds a
            // [Serializable] class field from the field's declared type, so there a derived
            // instance comes back as the base type.
            ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            object instance = constructor != null ? constructor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, instance, map, depth + 1);
            return instance;
        }
    }
}
