// Stand-in for Valheim's Utils and StringExtensionMethods helpers that the mod and the other stand-ins call (not the game's code).
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    // The first descendant (not the root itself) with this exact name, or a plain null.
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.DepthFirst)
        {
            foreach (Transform child in aParent)
            {
                if (child.name == aName) return child;
                Transform deeper = FindChild(child, aName, searchType);
                if (deeper != null) return deeper;
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            foreach (Transform child in t)
            {
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }

    // "Wood(Clone)" and "Wood (1)" give "Wood".
    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int cut = name.IndexOf('(');
        if (cut >= 0) name = name.Substring(0, cut);
        return name.TrimEnd(' ');
    }

    public static string GetPrefabName(GameObject gameObject) => gameObject ? GetPrefabName(gameObject.name) : "";
}

public static class StringExtensionMethods
{
    // A hash that is the same on every run and machine (unlike string.GetHashCode).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
