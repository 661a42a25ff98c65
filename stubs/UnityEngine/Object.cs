// Stand-in for UnityEngine.Object: identity, names, the destroyed-equals-null rule, Destroy/Instantiate/Find (not Unity's code).
#pragma warning disable SYSLIB0050 // NotSerialized/Serializable flags are read as Unity's serialiser does
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
    DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
}

public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public class Object
{
    static int nextId;
    // Every live object, in creation order (ids only grow). Destroyed ones are dropped lazily.
    internal static readonly List<Object> registry = new();
    static int deadInRegistry;
    [ThreadStatic] internal static bool unregistered; // set while building throw-away instances

    int instanceId;
    internal bool destroyed;
    string objectName = "";
    public HideFlags hideFlags;

    public Object()
    {
        if (unregistered) return;
        Register();
    }

    internal void Register()
    {
        instanceId = ++nextId;
        destroyed = false;
        registry.Add(this);
    }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => objectName;
    internal virtual void SetName(string value) => objectName = value ?? "";

    public int GetInstanceID() => instanceId;

    // ---- null rules: a destroyed object equals null and tests false ----
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

    // ---- lifetime ----
    public static void Destroy(Object obj, float t = 0f)
    {
        if (!obj) return;
        Engine.ScheduleDestroy(obj, t);
    }

    /// <summary>
    /// The allowDestroyingAssets argument is ignored in this stub, so assets are destroyed like any
    /// other object; Unity refuses to destroy an asset unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
    {
        if (!obj) return;
        obj.DestroyNow();
    }

    /// <summary>
    /// This does nothing in this stub. In Unity, the object is moved to a scene that is not
    /// unloaded when a new scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    // Runs the destruction: subclasses call messages first, then base.
    internal virtual void DestroyNow()
    {
        if (destroyed) return;
        try { OnDestroyed(); }
        catch (Exception e) { Engine.Report(e); }
        Discard();
    }

    // Marks the object destroyed without any message.
    internal void Discard()
    {
        if (destroyed) return;
        destroyed = true;
        if (++deadInRegistry > 256 && deadInRegistry > registry.Count / 2)
        {
            registry.RemoveAll(o => o.destroyed);
            deadInRegistry = 0;
        }
    }

    // Hook for stand-ins that hold resources (called once, just before the object counts as destroyed).
    protected internal virtual void OnDestroyed() { }

    // Hook for Instantiate: the copy of this object before references are remapped. Assets that own
    // arrays (Mesh, Material...) override it to deep-copy them.
    protected internal virtual Object CloneObject() => (Object)MemberwiseClone();

    // ---- Instantiate ----
    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)Copy(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => (T)Copy(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        => (T)Copy(original, parent, true, position, rotation);
    public static Object Instantiate(Object original) => Copy(original, null, false, null, null);
    public static Object Instantiate(Object original, Transform parent) => Copy(original, parent, false, null, null);
    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        => Copy(original, parent, instantiateInWorldSpace, null, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Copy(original, null, true, position, rotation);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        => Copy(original, parent, true, position, rotation);

    static Object Copy(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo is null)
        {
            Object asset = original.CloneObject();
            asset.Register();
            asset.objectName = original.objectName + "(Clone)";
            // Data assets get their serialised arrays and [Serializable] members copied, as Unity's serialiser does.
            if (asset is ScriptableObject) Remapper.Fix(asset, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance));
            return asset;
        }

        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject copy = CloneTree(srcGo, map);
        copy.SetName(srcGo.name + "(Clone)");
        foreach (var pair in map.ToList())
            if (pair.Value is Component c) Remapper.Fix(c, map);

        Transform src = srcGo.transform, t = copy.transform;
        if (position.HasValue)
        {
            t.AttachQuiet(parent);
            t.position = position.Value;
            t.rotation = rotation.Value;
        }
        else if (parent is not null && worldStays)
        {
            // Starts at the original's world pose, then keeps it under the new parent.
            t.AttachQuiet(null);
            t.localPosition = src.position; t.localRotation = src.rotation; t.localScale = src.lossyScale;
            t.SetParentQuiet(parent, true);
        }
        else t.AttachQuiet(parent);

        if (copy.IsLive) copy.ActivateTree();
        return original is GameObject ? copy : map[original];
    }

    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src, true);
        map[src] = go;
        foreach (var c in src.components)
        {
            if (c.destroyed) continue;
            var cc = (Component)c.CloneObject();
            cc.Register();
            cc.AfterClone(go);
            go.components.Add(cc);
            if (cc is Transform tt) go.transform = tt;
            map[c] = cc;
        }
        foreach (var child in src.transform.children.ToArray())
        {
            var cg = CloneTree(child.gameObject, map);
            cg.transform.parentT = go.transform;
            go.transform.children.Add(cg.transform);
        }
        return go;
    }

    // ---- finding ----
    static IEnumerable<T> Live<T>(bool includeInactive, bool includeAssets)
    {
        foreach (var o in registry.ToArray())
        {
            if (o.destroyed || o is not T t) continue;
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go is not null)
            {
                if (!includeAssets && go.IsAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
            }
            else if (!includeAssets) continue; // loose assets (meshes, materials) only for FindObjectsOfTypeAll
            yield return t;
        }
    }

    static bool SceneType(Type t) => typeof(Component).IsAssignableFrom(t) || typeof(GameObject).IsAssignableFrom(t) || t.IsInterface;
    static IEnumerable<T> Scene<T>(bool includeInactive) where T : Object
        => SceneType(typeof(T)) ? Live<T>(includeInactive, false) : Live<T>(true, true);

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Scene<T>(false).ToArray();
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        => Scene<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    public static T[] FindObjectsOfType<T>() where T : Object => Scene<T>(false).ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scene<T>(includeInactive).ToArray();
    public static T FindObjectOfType<T>() where T : Object => Scene<T>(false).FirstOrDefault();
    public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Scene<T>(includeInactive).FirstOrDefault();
    public static T FindFirstObjectByType<T>() where T : Object => Scene<T>(false).FirstOrDefault();
    public static T FindAnyObjectByType<T>() where T : Object => Scene<T>(false).FirstOrDefault();
    public static Object[] FindObjectsOfType(Type type) => Live<Object>(false, false).Where(type.IsInstanceOfType).ToArray();

    internal static T[] All<T>() => Live<T>(true, true).ToArray();
}

// Fixes the fields of a component copied by Instantiate, the way Unity's serialiser would:
// references to objects inside the copied hierarchy point at their copies; arrays, lists and
// [Serializable] classes in serialised fields (public or [SerializeField]) are copied; other fields
// of script classes (the game's, the mod's) start from their initial values, as after a fresh
// construction. Fields declared by the engine's own classes (UnityEngine.*, TMPro) keep their
// values: they stand for the native state Unity copies.
static class Remapper
{
    static readonly Assembly stubs = typeof(Object).Assembly;
    static readonly HashSet<Type> core = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject) };
    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
    static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    static FieldInfo[] Fields(Type type)
    {
        if (fieldCache.TryGetValue(type, out var fs)) return fs;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(object) && !core.Contains(t); t = t.BaseType)
            list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        return fieldCache[type] = list.ToArray();
    }

    static bool Native(Type t) => t.Assembly == stubs && t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));

    static bool Serialized(FieldInfo f) => (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

    public static void Fix(Object copy, Dictionary<Object, Object> map)
    {
        object fresh = null;
        foreach (var f in Fields(copy.GetType()))
        {
            bool serialized = Serialized(f);
            if (!serialized && !Native(f.DeclaringType))
            {
                fresh ??= Fresh(copy.GetType());
                if (fresh != null) f.SetValue(copy, f.GetValue(fresh));
                continue;
            }
            object v = f.GetValue(copy);
            object nv = Value(v, map, serialized, 0);
            if (!ReferenceEquals(v, nv) || (nv != null && f.FieldType.IsValueType)) f.SetValue(copy, nv);
        }
    }

    // A constructed instance of a mod type, to read the initial values of its fields from.
    static object Fresh(Type type)
    {
        Object.unregistered = true;
        try { return Activator.CreateInstance(type, true); }
        catch { return null; }
        finally { Object.unregistered = false; }
    }

    static object Value(object v, Dictionary<Object, Object> map, bool deep, int depth)
    {
        if (v == null || depth > 10) return v;
        switch (v)
        {
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case string: return v;
            case Delegate: return v;
            case Array a:
            {
                Type et = a.GetType().GetElementType();
                if (et.IsPrimitive || et.IsEnum) return deep ? a.Clone() : a;
                var na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++) na.SetValue(Value(na.GetValue(i), map, deep, depth + 1), i);
                return na;
            }
        }
        Type type = v.GetType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var src = (IList)v;
            var nl = (IList)Activator.CreateInstance(type, src.Count);
            foreach (var e in src) nl.Add(Value(e, map, deep, depth + 1));
            return nl;
        }
        if (type.IsPrimitive || type.IsEnum || type.Namespace == "UnityEngine" && type.IsValueType && type.Assembly == stubs && !HasRefs(type)) return v;
        if (type.IsValueType)
        {
            if (!HasRefs(type)) return v;
            object box = v; // already a boxed copy
            foreach (var f in Fields(type))
                if (!f.IsStatic) f.SetValue(box, Value(f.GetValue(box), map, deep, depth + 1));
            return box;
        }
        if (deep && (type.Attributes & TypeAttributes.Serializable) != 0 && type.Namespace?.StartsWith("System") != true)
        {
            object copy = memberwise.Invoke(v, null);
            foreach (var f in Fields(type))
                if (Serialized(f)) f.SetValue(copy, Value(f.GetValue(copy), map, true, depth + 1));
            return copy;
        }
        return v;
    }

    static readonly Dictionary<Type, bool> refsCache = new();
    static bool HasRefs(Type t)
    {
        if (refsCache.TryGetValue(t, out bool r)) return r;
        refsCache[t] = false;
        r = Fields(t).Any(f => !f.FieldType.IsValueType || (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && HasRefs(f.FieldType)));
        return refsCache[t] = r;
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    public static Object[] FindObjectsOfTypeAll(Type type) => Object.All<Object>().Where(type.IsInstanceOfType).ToArray();
}

// Data assets (Valheim's Recipe, ...). Instantiate copies them memberwise.
public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    /// <summary>
    /// This only constructs the instance, so no Awake or OnEnable runs here. Unity calls both when
    /// it creates a ScriptableObject.
    /// </summary>
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
}
