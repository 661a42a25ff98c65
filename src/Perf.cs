using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>This mod's share of the frame and what it draws, gathered over ten-second windows and reported as
///   one line: frame rate both averaged and over the worst 1%, how many stores are loaded and in range or in view,
///   item copies and draw calls per frame, triangles, the cost of live-model checks and rebuilds. The line is
///   logged and/or shown by PerfOverlay.</summary>
internal static class Perf
{
    /// <summary>
    /// All four are Stopwatch ticks. ticks sums the whole window, frameTicks only the frame in
    /// progress, and the two worst values are maxima that are reset with the window.
    /// </summary>
    private static long ticks, frameTicks, worstFrame, worstLive;
    private const float Window = 10f;
    private static float started = -1f;
    /// <summary>
    /// Each frame's length in seconds. The capacity of 4096 covers ten seconds at up to about 409
    /// fps before the list has to grow.
    /// </summary>
    private static readonly List<float> frames = new(4096);
    private static long sumInRange, sumInView, sumCopies, sumDraws, sumInstDraws, sumInstCopies, sumTris;
    private static int drawFrames;
    private static int stores;
    private static string lastRebuild = "none";
    private static double worstRebuild;
    private static string worstRebuildWho = "";
    /// <summary>
    /// Stays null until the first report, and the overlay draws nothing until then.
    /// </summary>
    public static string Line;

    /// <summary>Milliseconds a stopwatch reading (ticks) took.</summary>
    private static double Ms(long t) => t * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// t0 must be a Stopwatch.GetTimestamp reading taken when the measured code began. Call this at
    /// its end; several calls in one frame add up.
    /// </summary>
    public static void Add(long t0)
    {
        long d = Stopwatch.GetTimestamp() - t0;
        ticks += d;        // the total over the window
        frameTicks += d;   // and the share of the current frame
    }

    /// <summary>The slowest live-model check of the window.</summary>
    public static void LiveCheck(long t0)
    {
        worstLive = Math.Max(worstLive, Stopwatch.GetTimestamp() - t0);
    }

    /// <summary>Once a frame: keeps the costliest frame of the window and starts the next one at zero.</summary>
    public static void EndFrame()
    {
        if (frameTicks > worstFrame) worstFrame = frameTicks;
        frameTicks = 0;
    }

    /// <summary>
    /// lastRebuild is never reset with the window, so it can name a rebuild from an earlier window.
    /// The worst rebuild is kept per window only.
    /// </summary>
    public static void Rebuilt(string title, double ms, int copies)
    {
        lastRebuild = $"{title} {ms:F1} ms ({copies} copies)";
        if (ms > worstRebuild) { worstRebuild = ms; worstRebuildWho = title; }
    }

    /// <summary>Once per drawn frame: what is loaded around, what is in view, what is drawn.</summary>
    public static void Drawn(int all, int inRange, int inView, int copies, int draws, int instDraws, int instCopies, long tris)
    {
        // A snapshot, not a sum: the report shows the count from the last drawn frame.
        stores = all;
        drawFrames++;
        sumInRange += inRange; sumInView += inView; sumCopies += copies;
        sumDraws += draws; sumInstDraws += instDraws; sumInstCopies += instCopies; sumTris += tris;
    }

    /// <summary>
    /// Once per frame. The first call only marks the start. A window closes after at least ten
    /// seconds of real time, unaffected by time scale.
    /// </summary>
    public static void Frame()
    {
        float now = Time.realtimeSinceStartup;
        if (started < 0) { started = now; return; }
        frames.Add(Time.unscaledDeltaTime);
        if (now - started < Window) return;
        // Counters are cleared below even when neither output is on, so they never keep growing.
        if (Settings.PerfLog.Value || Settings.PerfOverlay.Value) Report(now - started);
        started = now;
        // stores and lastRebuild survive the reset.
        frames.Clear(); worstLive = worstFrame = ticks = sumTris = sumInstCopies = sumInstDraws = sumDraws = sumCopies = sumInView = sumInRange = 0;
        drawFrames = 0; worstRebuild = 0; worstRebuildWho = "";
    }

    private static void Report(float seconds)
    {
        int n = frames.Count;
        if (n == 0) return;
        float total = 0;
        foreach (float f in frames) total += f;
        frames.Sort((a, b) => b.CompareTo(a));                 // longest first
        // The slowest 1% of frames, at least one. With 600 frames, the six longest count; if they
        // total 0.3 s, the 1% low is 20 fps.
        int low = Math.Max(1, n / 100);
        float slow = 0;
        for (int i = 0; i < low; i++) slow += frames[i];
        // The 1e-4 floor keeps a zero total from dividing by zero.
        double fps = n / Math.Max(1e-4, total);
        double fps1 = low / Math.Max(1e-4, slow);
        // Counts are averaged per drawn frame, not per frame. The floor of one turns a window with
        // no draws into zeros instead of NaN.
        double counted = Math.Max(1, drawFrames);
        Line = $"Storehouse perf {seconds:F0} s: {fps:F1} fps avg, {fps1:F1} fps 1% low ({n} frames) | stores {stores} loaded, "
             + $"{sumInRange / counted:F1} within {Settings.ContentsDistance.Value:F0} m, {sumInView / counted:F1} in view | per frame {sumCopies / counted:F0} item copies, "
             + $"{sumDraws / counted:F0} draws ({sumInstDraws / counted:F0} instanced for {sumInstCopies / counted:F0} part copies), {sumTris / counted / 1000.0:F1}k triangles | "
             + $"Storehouse code {Ms(ticks) / n:F3} ms/frame avg, {Ms(worstFrame):F2} ms worst frame | live-model check {Ms(worstLive):F1} ms worst | "
             + $"rebuild last {lastRebuild}" + (worstRebuild > 0 ? $", worst this window {worstRebuildWho} {worstRebuild:F1} ms" : "")
             + $" | contents {(Settings.ShowContents.Value ? "on" : "OFF")}, shadows {(Settings.ContentsShadows.Value ? "on" : "off")}, instancing {(Settings.Instancing.Value ? "on" : "off")}";
        // Line is built whenever a report runs, so the overlay works without logging.
        if (Settings.PerfLog.Value) Plugin.Log.LogInfo(Line);
    }
}

/// <summary>The perf readout drawn on screen with Unity's immediate GUI, white over a one-pixel black shadow.</summary>
internal sealed class PerfOverlay : MonoBehaviour
{
    private GUIStyle style;

    private void OnGUI()
    {
        if (Perf.Line == null) return;
        // Created lazily here because GUI.skin can only be read inside OnGUI.
        style ??= new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
        Rect box = new(12, 12, Screen.width - 24f, 80f);
        // The black copy goes first, one pixel down and right, so the white text lands on top.
        style.normal.textColor = Color.black;
        GUI.Label(new Rect(box.x + 1, box.y + 1, box.width, box.height), Perf.Line, style);
        style.normal.textColor = Color.white;
        GUI.Label(box, Perf.Line, style);
    }
}
