// Stand-in for the game's small helpers: Utils.GetPrefabName and the GetStableHashCode string extension
// (a hash that is the same on every run; the names hashed are remembered so saved data can be printed by name).
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    // "wood_floor(Clone)" and "wood_floor (1)" are both "wood_floor".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int bracket = name.IndexOf('(');
        return (bracket >= 0 ? name.Substring(0, bracket) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261U;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619U;
        }
        s_names[(int)hash] = text;
        return (int)hash;
    }
}
