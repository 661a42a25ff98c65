/*
 * A recursive-descent JSON parser that turns a string into nested Dictionary<string, object>,
 * List<object>, string, bool, double or null values. Value and Str share one index by ref, and
 * each leaves it just past what it consumed. The Obj, Bool, Vec3 and Quat accessors read typed
 * values from a parsed object and return null when the key is absent or the value has another
 * shape.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>A small JSON reader - enough for flat objects and [x, y, z] vectors.</summary>
internal static class Json
{
    public static object Parse(string s)
    {
        int i = 0;
        // Value stops after the first complete value, and any text after it is not examined.
        return Value(s, ref i);
    }

    private static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

    private static object Value(string s, ref int i)
    {
        Ws(s, ref i);
        if (i >= s.Length) throw new System.FormatException("unexpected end");
        char c = s[i];
        if (c == '{')
        {
            var d = new Dictionary<string, object>();
            i++;
            Ws(s, ref i);
            // An empty object closes at once; otherwise each pass reads one "key": value pair, and
            // a repeated key overwrites the earlier value.
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                Ws(s, ref i);
                string key = Str(s, ref i);
                Ws(s, ref i);
                // The i++ inside the test consumes the colon, so the nested Value starts right
                // after it.
                if (s[i++] != ':') throw new System.FormatException("expected :");
                d[key] = Value(s, ref i);
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return d; }
                throw new System.FormatException("expected , or }");
            }
        }
        if (c == '[')
        {
            var l = new List<object>();
            i++;
            Ws(s, ref i);
            if (s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(s, ref i));
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return l; }
                throw new System.FormatException("expected , or ]");
            }
        }
        if (c == '"') return Str(s, ref i);
        // The literals are compared ordinally, so they must be lower case.
        if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
        if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
        if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
        // Anything else is read as a number, scanning the longest run of sign, digit, dot and
        // exponent characters; with the invariant culture "-1.5e3" becomes -1500, and an empty or
        // malformed run makes double.Parse throw.
        int start = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        return double.Parse(s.Substring(start, i - start), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static string Str(string s, ref int i)
    {
        if (s[i] != '"') throw new System.FormatException("expected string");
        var b = new StringBuilder();
        i++;
        // The loop runs to the first unescaped quote; the i++ after it steps past the closing
        // quote.
        while (s[i] != '"')
        {
            if (s[i] == '\\')
            {
                i++;
                switch (s[i])
                {
                    case 'n': b.Append('\n'); break;
                    case 't': b.Append('\t'); break;
                    case 'r': b.Append('\r'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': b.Append((char)System.Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
                    // Any other escape, such as \" or \\, appends the escaped character itself.
                    default: b.Append(s[i]); break;
                }
            }
            else b.Append(s[i]);
            i++;
        }
        i++;
        return b.ToString();
    }

    public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) =>
        d != null && d.TryGetValue(key, out object v) ? v as Dictionary<string, object> : null;

    public static bool? Bool(Dictionary<string, object> d, string key) =>
        d != null && d.TryGetValue(key, out object v) && v is bool b ? b : (bool?)null;

    // reads a value given either as a number array or as an object with the named number fields
    private static float[] Floats(Dictionary<string, object> d, string key, params string[] names)
    {
        if (d == null || !d.TryGetValue(key, out object v)) return null;
        // The array form needs at least as many elements as names, all numbers, and uses the first
        // ones: [1, 2, 3, 4] read for x, y, z gives 1, 2, 3.
        if (v is List<object> l && l.Count >= names.Length && l.All(x => x is double))
            return l.Take(names.Length).Select(x => (float)(double)x).ToArray();
        // The object form needs every named field to be a number; any other shape gives null.
        if (v is Dictionary<string, object> o && names.All(n => o.TryGetValue(n, out object x) && x is double))
            return names.Select(n => (float)(double)o[n]).ToArray();
        return null;
    }

    /// <summary>
    /// "p": [1, 2, 3] and "p": {"x": 1, "y": 2, "z": 3} both give Vector3(1, 2, 3).
    /// </summary>
    public static Vector3? Vec3(Dictionary<string, object> d, string key) =>
        Floats(d, key, "x", "y", "z") is { } f ? new Vector3(f[0], f[1], f[2]) : (Vector3?)null;

    public static Quaternion? Quat(Dictionary<string, object> d, string key) =>
        Floats(d, key, "x", "y", "z", "w") is { } f ? new Quaternion(f[0], f[1], f[2], f[3]) : (Quaternion?)null;
}
