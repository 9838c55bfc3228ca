namespace DraneNex;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// A per-script tally of what is spending the frame: not which assembly, but which
/// script's Update, LateUpdate or FixedUpdate.
///
/// Diagnostic and off by default: it patches every MonoBehaviour class's own per-frame
/// methods, which is real work.
/// </summary>
internal static class ProbeTimers
{
    /// <summary>True once anything is wrapped; the reporter is a no-op otherwise.</summary>
    private static bool _on;

    internal static void Apply()
    {
        if (!Cfg.FrameProbeTimers.Value) return;
        var clock = Stopwatch.StartNew();
        // Priority keeps other patches inside the measurement: the opening read runs first
        // and the closing one last.
        int n = 0, skipped = 0;
        try
        {
            var pre = new HarmonyMethod(AccessTools.Method(typeof(ProbeTimers), nameof(Pre)))
                { priority = Priority.First };
            var post = new HarmonyMethod(AccessTools.Method(typeof(ProbeTimers), nameof(Post)))
                { priority = Priority.Last };
            foreach (Type t in Candidates())
            {
                foreach (string ev in new[] { "Update", "LateUpdate", "FixedUpdate" })
                {
                    // DeclaredMethod answers for THIS class only, so a shared base class is
                    // not wrapped once per subclass.
                    var m = AccessTools.DeclaredMethod(t, ev, Type.EmptyTypes);
                    // Abstract methods have no body to wrap.
                    if (m == null || m.IsAbstract || m.IsStatic) continue;
                    // A finalizer rather than a postfix, because it also runs when the method
                    // throws. That way every start Pre pushes is popped.
                    try { Plugin.HarmonyInstance.Patch(m, prefix: pre, finalizer: post); n++; }
                    catch { skipped++; }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not install the per-script timers: " + e.Message);
            return;
        }
        // With nothing wrapped, _on stays false, and Pre, Post and Report do nothing.
        _on = n > 0;
        Plugin.Log.LogWarning("[timers] wrapped " + n + " per-frame methods in " + clock.ElapsedMilliseconds + "ms"
            + (skipped > 0 ? " (" + skipped + " could not be wrapped)" : "")
            + ". This is a diagnostic - set Diagnostics / FrameProbeTimers = false when the answer is in.");
    }

    private static IEnumerable<Type> Candidates()
    {
        var list = new List<Type>();
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            string n = a.GetName().Name;
            // Prefix match, so any assembly whose name merely starts with one of these is skipped
            // too.
            if (n.StartsWith("Unity", StringComparison.Ordinal) || n.StartsWith("System", StringComparison.Ordinal)
                || n.StartsWith("Mono.", StringComparison.Ordinal) || n.StartsWith("netstandard", StringComparison.Ordinal)
                || n.StartsWith("mscorlib", StringComparison.Ordinal) || n.StartsWith("0Harmony", StringComparison.Ordinal)
                || n.StartsWith("BepInEx", StringComparison.Ordinal)) continue;
            Type[] ts;
            try { ts = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { ts = Array.FindAll(e.Types, x => x != null); }
            catch { continue; }
            foreach (var t in ts)
            {
                // Open generic definitions have no concrete methods to patch.
                if (t == null || t.IsAbstract || t.IsGenericTypeDefinition) continue;
                if (typeof(MonoBehaviour).IsAssignableFrom(t)) list.Add(t);
            }
        }
        return list;
    }

    private static readonly Dictionary<MethodBase, Tally> Totals = new Dictionary<MethodBase, Tally>();
    /// <summary>
    /// A stack, because one wrapped method can call another. Each finalizer pops the start its own
    /// prefix pushed.
    /// </summary>
    private static readonly Stack<long> Open = new Stack<long>();

    private static void Pre() { if (_on) Open.Push(Stopwatch.GetTimestamp()); }

    private static void Post(MethodBase __originalMethod)
    {
        // An empty stack means Report cleared the start in the meantime, so this call is dropped
        // rather than mismatched.
        if (!_on || Open.Count == 0) return;
        long dt = Stopwatch.GetTimestamp() - Open.Pop();
        Tally t;
        if (!Totals.TryGetValue(__originalMethod, out t)) { t = new Tally(); Totals[__originalMethod] = t; }
        t.Ticks += dt;
        t.Calls++;
    }

    /// <summary>One line: the heaviest scripts, averaged per frame, then reset.</summary>
    internal static string Report(int frames)
    {
        if (!_on || frames <= 0 || Totals.Count == 0) return null;
        var list = new List<KeyValuePair<MethodBase, Tally>>(Totals);
        // Cleared on every report, so each line covers only the frames since the previous one.
        Totals.Clear();
        Open.Clear();
        list.Sort((a, b) => b.Value.Ticks.CompareTo(a.Value.Ticks));
        var sb = new StringBuilder("[timers] ms per frame:");
        // Stopwatch ticks are not 100ns units on Unity's Mono: convert via the frequency.
        double msPer = 1000.0 / Stopwatch.Frequency / frames;
        int rows = 0;
        foreach (var kv in list)
        {
            double ms = kv.Value.Ticks * msPer;
            // The list is sorted heaviest first. The first row always shows, and after that the
            // first script under 0.1 ms ends the list.
            if (ms < 0.1 && rows > 0) break;
            // At least three rows, whatever the option says.
            if (rows >= Mathf.Max(3, Cfg.FrameProbeTimerRows.Value)) break;
            sb.Append(' ').Append(Name(kv.Key)).Append('=').Append(ms.ToString("0.00"))
              .Append("ms/").Append((kv.Value.Calls / (double)frames).ToString("0.#")).Append("calls");
            rows++;
        }
        return rows > 0 ? sb.ToString() : null;
    }

    private static string Name(MethodBase m)
    {
        return (m.DeclaringType != null ? m.DeclaringType.FullName : "?") + "." + m.Name;
    }

    private sealed class Tally { public long Ticks; public int Calls; }
}
