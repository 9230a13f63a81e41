// Stand-in for the engine's Instantiate copy: the GameObject tree is rebuilt with components of the
// same types, and their fields are copied. References to objects inside the copied tree point at
// their copies, references outside stay; lists, arrays, structs and the engine's serializable
// classes (events among them) get copies of their own, so a clone never shares them with its
// original; delegates and [NonSerialized] fields are not copied. An event keeps its persistent
// listeners and loses the ones added by code, as a copied event does in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

internal static class Cloner
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>The clone is placed (when asked) before its behaviours wake.</summary>
    public static Dictionary<Object, Object> Clone(GameObject source, Transform? parent, Vector3? position = null, Quaternion? rotation = null)
    {
        var map = new Dictionary<Object, Object>();
        var root = Shell(source, map);
        foreach (var pair in map.Where(pair => pair.Key is Component).ToArray())
            CopyFields(pair.Key, pair.Value, typeof(Object), map);
        root.name = source.name + "(Clone)";
        root.transform.m_parent = parent;
        parent?.m_children.Add(root.transform);
        if (position is { } at) root.transform.position = at;
        if (rotation is { } turn) root.transform.rotation = turn;
        root.Refresh();
        return map;
    }

    private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
    {
        var clone = new GameObject(source.name, source.transform.GetType()) { m_activeSelf = source.m_activeSelf, hideFlags = source.hideFlags };
        map[source] = clone;
        map[source.transform] = clone.transform;
        foreach (var component in source.m_components.Skip(1))
        {
            var copy = (Component)Activator.CreateInstance(component.GetType(), true);
            clone.Attach(copy);
            map[component] = copy;
        }
        foreach (var child in source.transform.m_children)
        {
            var childClone = Shell(child.gameObject, map).transform;
            childClone.m_parent = clone.transform;
            clone.transform.m_children.Add(childClone);
        }
        return clone;
    }

    /// <summary>Copies the fields declared from the object's type down to (and with) the last type.</summary>
    private static void CopyFields(object from, object to, Type last, Dictionary<Object, Object> map)
    {
        for (var type = from.GetType(); type != null; type = type == last ? null : type.BaseType)
        {
            foreach (var field in type.GetFields(Fields))
            {
                if (field.IsNotSerialized) continue;
                field.SetValue(to, Copy(field.GetValue(from), map));
            }
        }
    }

    private static object? Copy(object? value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case null:
                return null;
            case Object obj:
                return map.TryGetValue(obj, out var mapped) ? mapped : obj;
            case Delegate:
                return null;
            case string:
                return value;
            case Array array:
                var arrayCopy = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                for (var i = 0; i < array.Length; i++) arrayCopy.SetValue(Copy(array.GetValue(i), map), i);
                return arrayCopy;
        }

        var type = value.GetType();
        if (type.IsPrimitive || type.IsEnum) return value;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var listCopy = (IList)Activator.CreateInstance(type);
            foreach (var item in (IList)value) listCopy.Add(Copy(item, map));
            return listCopy;
        }

        // Types of the system library (dictionaries, decimals...) are shared as they are.
        if (type.Assembly == typeof(object).Assembly) return value;
        if (type.IsValueType)
        {
            var boxed = value;
            foreach (var field in type.GetFields(Fields)) field.SetValue(boxed, Copy(field.GetValue(boxed), map));
            return boxed;
        }
        if (!type.IsSerializable || type.GetConstructor(Fields, null, Type.EmptyTypes, null) == null) return value;

        var copy = Activator.CreateInstance(type, true);
        CopyFields(value, copy, typeof(object), map);
        return copy;
    }
}
