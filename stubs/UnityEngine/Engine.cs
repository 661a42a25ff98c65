// Stubs-only frame loop standing in for Unity's player loop: Start, Update, LateUpdate, OnGUI, end of frame (not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Engine
{
    public const float Step = 1f / 60f;

    // A dedicated server: no graphics device (SystemInfo.graphicsDeviceType == Null).
    public static bool Headless { get; set; }

    // Per-frame hooks for other stand-ins: before the Update pass, and at the end of the frame before time advances.
    public static event Action BeforeUpdate;
    public static event Action EndOfFrame;
    // Raised by Reset after every object is gone, so stand-ins can clear their statics.
    public static event Action Resetting;

    // Exceptions thrown by messages (logged like Unity, the loop goes on).
    public static readonly List<Exception> Exceptions = new();

    static readonly List<MonoBehaviour> behaviours = new();
    static readonly List<MonoBehaviour> startQueue = new();
    static readonly List<(Object obj, float due)> pendingDestroys = new();
    static readonly List<Pending> invokes = new();
    static bool inFrame;

    sealed class Pending
    {
        public MonoBehaviour mb;
        public string method;
        public float due;
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Frame();
    }

    public static void Frame()
    {
        if (inFrame) throw new InvalidOperationException("Engine.Frame called from inside a frame.");
        inFrame = true;
        try
        {
            RunStarts();
            BeforeUpdate?.Invoke();
            Pass(m => m.msgs.Update);
            RunInvokes();
            Pass(m => m.msgs.LateUpdate);
            GUI.BeginFrame();
            Pass(m => m.msgs.OnGUI);
            // end of frame
            RunDestroys();
            EndOfFrame?.Invoke();
            Input.EndFrame();
            Graphics.EndFrame();
            Time.Advance(Step);
        }
        finally { inFrame = false; }
    }

    static void RunStarts()
    {
        while (startQueue.Count > 0)
        {
            var batch = startQueue.ToArray();
            startQueue.Clear();
            foreach (var mb in batch)
            {
                mb.startQueued = false;
                if (mb.destroyed || mb.started || !mb.enableCalled) continue;
                mb.started = true;
                mb.Call(mb.msgs.Start);
            }
        }
    }

    static void Pass(Func<MonoBehaviour, System.Reflection.MethodInfo> message)
    {
        int dead = 0;
        foreach (var mb in behaviours.ToArray())
        {
            if (mb.destroyed) { dead++; continue; }
            var m = message(mb);
            if (m is not null && mb.started && mb.enableCalled) mb.Call(m);
        }
        if (dead > 64 && dead > behaviours.Count / 4) behaviours.RemoveAll(b => b.destroyed);
    }

    static void RunDestroys()
    {
        // Destroys scheduled while destroying (OnDestroy) run in the same pass.
        for (int guard = 0; guard < 100; guard++)
        {
            var due = pendingDestroys.FindAll(p => p.due <= Time.time + 1e-6f);
            if (due.Count == 0) return;
            pendingDestroys.RemoveAll(p => p.due <= Time.time + 1e-6f);
            foreach (var (obj, _) in due)
                if (obj) obj.DestroyNow();
        }
    }

    static void RunInvokes()
    {
        foreach (var p in invokes.ToArray())
        {
            if (!invokes.Contains(p) || p.due > Time.time + 1e-6f) continue;
            invokes.Remove(p);
            if (p.mb.destroyed || !p.mb.gameObject.IsLive) continue;
            var m = p.mb.msgs.Find(p.method);
            if (m is null) Debug.LogError($"Trying to Invoke method: {p.mb.GetType().Name}.{p.method} couldn't be called.");
            else p.mb.Call(m);
        }
    }

    // ---- used by the object stand-ins ----
    internal static void Track(MonoBehaviour mb) => behaviours.Add(mb);

    internal static void QueueStart(MonoBehaviour mb)
    {
        if (mb.started || mb.startQueued) return;
        mb.startQueued = true;
        startQueue.Add(mb);
    }

    internal static void ScheduleDestroy(Object obj, float t) => pendingDestroys.Add((obj, Time.time + Math.Max(0f, t)));

    internal static void AddInvoke(MonoBehaviour mb, string method, float time)
        => invokes.Add(new Pending { mb = mb, method = method, due = Time.time + Math.Max(0f, time) });

    internal static void CancelInvokes(MonoBehaviour mb, string method)
        => invokes.RemoveAll(p => ReferenceEquals(p.mb, mb) && (method == null || p.method == method));

    internal static bool IsInvoking(MonoBehaviour mb, string method)
        => invokes.Exists(p => ReferenceEquals(p.mb, mb) && (method == null || p.method == method));

    internal static void Report(Exception e)
    {
        Exceptions.Add(e);
        Debug.LogException(e);
    }

    // Marks a GameObject as a prefab asset: its hierarchy gets no messages and FindObjects*/GameObject.Find skip it
    // (Resources.FindObjectsOfTypeAll still sees it). Instantiate copies of it are ordinary scene objects.
    public static void MarkAsset(GameObject go)
    {
        if (go.IsLive) go.DeactivateTree();
        go.assetRoot = true;
    }

    // Destroys every object (with OnDisable/OnDestroy), drops all pending work and zeroes time and input.
    public static void Reset()
    {
        foreach (var o in Object.registry.ToArray())
            if (o is GameObject g && !g.destroyed && g.transform.parentT is null)
            {
                try { g.DestroyNow(); } catch (Exception e) { Report(e); }
            }
        foreach (var o in Object.registry.ToArray())
            if (!o.destroyed)
            {
                try { o.DestroyNow(); } catch (Exception e) { Report(e); }
                o.Discard();
            }
        Object.registry.Clear();
        behaviours.Clear();
        startQueue.Clear();
        pendingDestroys.Clear();
        invokes.Clear();
        Time.Reset();
        Input.Reset();
        Application.Reset();
        Exceptions.Clear();
        Resetting?.Invoke();
    }
}
