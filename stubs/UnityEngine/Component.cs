// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour: ownership, enabled state and messages called by name (not Unity's code).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DisallowMultipleComponent : Attribute { }

public class Component : Object
{
    internal GameObject go;

    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public string tag { get => go.tag; set => go.tag = value; }
    public bool CompareTag(string tag) => go.CompareTag(tag);

    internal override string GetName() => go is null ? "" : go.name;
    internal override void SetName(string value) { if (go is not null) go.name = value; }

    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public void GetComponents<T>(List<T> results) => go.GetComponents(results);
    public Component[] GetComponents(Type type) => go.GetComponents(type);
    public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
    public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
    public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(false, results);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
    public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    public Component GetComponentInParent(Type type, bool includeInactive = false) => go.GetComponentInParent(type, includeInactive);
    public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);
    public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => go.GetComponentsInParent(includeInactive, results);

    // Base state of an Instantiate copy (called right after CloneObject).
    internal virtual void AfterClone(GameObject owner) { go = owner; }

    internal override void DestroyNow()
    {
        if (destroyed) return;
        Disable();
        DestroyComponent();
    }

    internal virtual void Disable() { }

    // OnDestroy (when awoken), then out of the GameObject's list.
    internal virtual void DestroyComponent()
    {
        if (destroyed) return;
        go?.components.Remove(this);
        base.DestroyNow();
    }
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;
    internal bool enableCalled; // OnEnable has run and OnDisable not since

    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (destroyed || go is null || !go.IsLive) return;
            if (value) go.Wake(this);
            else Disable();
        }
    }

    public bool isActiveAndEnabled => enableCalled && !destroyed;

    internal override void AfterClone(GameObject owner) { base.AfterClone(owner); enableCalled = false; }

    internal override void Disable()
    {
        if (!enableCalled) return;
        enableCalled = false;
        if (this is MonoBehaviour mb) mb.Call(mb.msgs.OnDisable);
    }
}

public class MonoBehaviour : Behaviour
{
    internal Messages msgs;
    internal bool awoken, started, startQueued;

    /// <summary>
    /// Creating one with new is allowed silently in this stub, while Unity logs a warning that
    /// MonoBehaviours must be added with AddComponent.
    /// </summary>
    public MonoBehaviour() { msgs = Messages.For(GetType()); }

    internal override void AfterClone(GameObject owner)
    {
        base.AfterClone(owner);
        awoken = started = startQueued = false;
        Engine.Track(this);
    }

    internal override void DestroyComponent()
    {
        if (destroyed) return;
        Engine.CancelInvokes(this, null);
        if (awoken) Call(msgs.OnDestroy);
        base.DestroyComponent();
    }

    internal void Call(MethodInfo m)
    {
        if (m is null) return;
        // A message that returns IEnumerator, such as a coroutine Start, is invoked, but its
        // enumerator is never stepped, so none of its body runs. Unity starts such a Start as a
        // coroutine.
        try { m.Invoke(this, null); }
        catch (TargetInvocationException e) { Engine.Report(e.InnerException ?? e); }
    }

    // Invoke: runs a method by name after a delay, on the frame loop.
    public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time);
    public void CancelInvoke() => Engine.CancelInvokes(this, null);
    public void CancelInvoke(string methodName) => Engine.CancelInvokes(this, methodName);
    public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
}

// The messages a MonoBehaviour type answers, found by name like the engine does (any access, inherited too).
internal sealed class Messages
{
    static readonly Dictionary<Type, Messages> cache = new();
    readonly Type type;
    readonly Dictionary<string, MethodInfo> byName = new();
    public readonly MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;

    Messages(Type t)
    {
        type = t;
        Awake = Find("Awake"); OnEnable = Find("OnEnable"); Start = Find("Start"); Update = Find("Update");
        LateUpdate = Find("LateUpdate"); OnGUI = Find("OnGUI"); OnDisable = Find("OnDisable"); OnDestroy = Find("OnDestroy");
    }

    public static Messages For(Type t)
    {
        lock (cache)
        {
            if (!cache.TryGetValue(t, out var m)) cache[t] = m = new Messages(t);
            return m;
        }
    }

    public MethodInfo Find(string name)
    {
        if (byName.TryGetValue(name, out var found)) return found;
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            if (found != null) break;
        }
        return byName[name] = found;
    }
}
