using System;
using System.Diagnostics;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DraneNex;

/// <summary>
/// Attaches the frame-timing probe when the diagnostic is switched on.
/// </summary>
internal static class FrameProbe
{
    internal static void Apply()
    {
        if (!Cfg.FrameProbe.Value) return;

        try
        {
            // The probe lives on the plugin's own GameObject, so it lasts as long as that object.
            Plugin.Instance.gameObject.AddComponent<FrameProbeBehaviour>();
            Plugin.Log.LogInfo("Frame probe on: a timing line every " + Cfg.FrameProbeInterval.Value.ToString("0.#") + "s. This is a diagnostic - set Diagnostics / FrameProbe = false when the measurement is done.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not start the frame probe: " + ex.Message);
        }
    }
}

// Measures where the frame goes, so a framerate problem can be told from a
// cost problem.
//
// Two things must be read together or they invert the conclusion: a low
// framerate with a short main thread means the machine was idle when the
// frame was due, which looks exactly like being slow.
//
// A line is written every FrameProbeInterval seconds and carries:
//   - fps and the shape of the frame (mean, best, worst)
//   - main thread, the time from the engine's Update to the end of the frame
//   - waiting, which is the rest of the frame
//   - unity cpu and gpu from FrameTimingManager, when statistics are on
//   - garbage collections and managed heap
//
// FrameProbeAblation goes one step further and turns things off one at a
// time to find out what would be gained. That changes behaviour, so it
// writes a warning when it starts and restores each thing after measuring it.
internal sealed class FrameProbeBehaviour : MonoBehaviour
{
    /// <summary>
    /// Prefix shared by every line this behaviour writes, so probe output can be filtered out of
    /// the log.
    /// </summary>
    private const string PREFIX = "[probe] ";

    // Stamped in this behaviour's Update; the time from there to the end of
    // the frame is added up as main thread time.
    private long _updateStamp;
    /// <summary>
    /// Stopwatch ticks summed since the last report. They are converted with Stopwatch.Frequency,
    /// not as TimeSpan ticks.
    /// </summary>
    private long _cpuTicks;

    private double _wall;
    private double _worstFrame;
    private int _frames;
    private int _gcAtStart;
    private double _sinceReport;
    /// <summary>
    /// The last settings line written. It starts null, so the first report always writes it.
    /// </summary>
    private string _settings;

    // A separate window the ablation opens and closes around each phase.
    private double _windowWall;
    private int _windowFrames;

    private void Start()
    {
        // Set only here and never reset, so gc0 in each line counts collections since Start, not
        // since the previous line.
        _gcAtStart = GC.CollectionCount(0);
        StartCoroutine(EndOfFrame());
        // The ablation runs as a coroutine on this behaviour, so it stops if this behaviour is
        // destroyed.
        if (Cfg.FrameProbeAblation.Value) StartCoroutine(new Ablation(this).Run());
    }

    private void Update()
    {
        // Anything that runs earlier in the frame than this Update is counted as waiting, not as
        // main thread.
        _updateStamp = Stopwatch.GetTimestamp();

        // Unscaled so a changed timeScale does not distort fps or frame times.
        float dt = Time.unscaledDeltaTime;
        _frames++;
        _wall += dt;
        _sinceReport += dt;
        _windowFrames++;
        _windowWall += dt;
        if (dt > _worstFrame) _worstFrame = dt;
        if (dt < _bestFrame) _bestFrame = dt;

        // A floor of half a second, so a zero or negative interval in config cannot write a line
        // every frame.
        if (_sinceReport >= Mathf.Max(0.5f, Cfg.FrameProbeInterval.Value)) Report();
    }

    // For the ablation, which measures the mean frame over a window of its own.
    internal void BeginWindow() { _windowFrames = 0; _windowWall = 0; }

    internal double EndWindow()
    {
        // Returns -1 when no frame fell inside the window. For example, 60 frames over 1.0s gives
        // 16.7ms.
        return _windowFrames > 0 ? _windowWall / _windowFrames * 1000.0 : -1;
    }

    /// <summary>
    /// Starts at MaxValue so the first frame always becomes the best. Reset puts it back there.
    /// </summary>
    private double _bestFrame = double.MaxValue;

    private IEnumerator EndOfFrame()
    {
        while (true)
        {
            yield return new WaitForEndOfFrame();
            // Adds this frame's Update-to-end-of-frame span to the interval total.
            _cpuTicks += Stopwatch.GetTimestamp() - _updateStamp;
        }
    }

    private void Report()
    {
        try
        {
            // Guards the divisions below. Reset still runs from finally, so a discarded interval
            // does not carry into the next one.
            if (_frames < 2 || _wall <= 0) return;

            // For example, 120 frames in 2.0s with 0.6s of stamped ticks gives 60 fps, a 16.7ms
            // frame, 5.0ms main thread and 11.7ms waiting, which is 70%.
            double fps = _frames / _wall;
            double frameMs = _wall / _frames * 1000.0;
            double cpuMs = (double)_cpuTicks / Stopwatch.Frequency / _frames * 1000.0;
            // Clamped at zero so waiting and its percentage never go negative.
            double waitMs = Math.Max(0, frameMs - cpuMs);

            Plugin.Log.LogWarning(string.Format(
                PREFIX + "{0} | {1:0.0} fps | frame {2:0.0}ms (best {3:0.0} worst {4:0.0}) | " +
                "main thread {5:0.0}ms | waiting {6:0.0}ms = {7:0}% | gc0 {8} | heap {9:0}MB",
                Where(), fps, frameMs, _bestFrame * 1000.0, _worstFrame * 1000.0, cpuMs, waitMs,
                waitMs / frameMs * 100.0,
                GC.CollectionCount(0) - _gcAtStart, GC.GetTotalMemory(false) / 1048576.0));

            string timers = ProbeTimers.Report(_frames);
            // A null result means there is nothing to add to this report.
            if (timers != null) Plugin.Log.LogWarning(timers);

            // Only when it has changed since the last line. The frame timings that end it differ
            // every frame, so they are left out of the comparison.
            string settings = Describe();
            string compared = settings.Substring(0, settings.LastIndexOf(" | "));
            if (compared != _settings)
            {
                Plugin.Log.LogWarning(PREFIX + settings);
                _settings = compared;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(PREFIX + "failed, switching off: " + ex.Message);
            // Destroying the behaviour ends the reports and any ablation coroutine with it. The
            // finally block below still runs.
            Destroy(this);
        }
        finally
        {
            // Runs on every path, including the early return and a failure, so each line covers
            // one interval only.
            Reset();
        }
    }

    private void Reset()
    {
        _frames = 0;
        _wall = _sinceReport = _worstFrame = 0;
        _bestFrame = double.MaxValue;
        _cpuTicks = 0;
    }

    /// <summary>
    /// Gives the location that each framerate line refers to. Any failure reads as "?" rather than
    /// losing the line.
    /// </summary>
    private static string Where()
    {
        // 'inside' and 'outside' decide what there is to animate, so a
        // framerate figure is given with them.
        try
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return "no round";
            string planet = sor.currentLevel != null ? sor.currentLevel.PlanetName : "?";
            var p = sor.localPlayerController;
            if (p == null) return planet + " (no player)";
            if (p.isInHangarShipRoom) return planet + " ship";
            return planet + (p.isInsideFactory ? " inside" : " outside");
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Built on every report but logged only when the text differs, so any setting that changes
    /// shows up as a new line.
    /// </summary>
    private static string Describe()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("targetFrameRate=").Append(Application.targetFrameRate);
        sb.Append(" vSyncCount=").Append(QualitySettings.vSyncCount);
        sb.Append(" captureFramerate=").Append(Time.captureFramerate);
        sb.Append(" timeScale=").Append(Time.timeScale.ToString("0.##"));
        sb.Append(" maxDeltaTime=").Append(Time.maximumDeltaTime.ToString("0.###"));
        sb.Append(" fixedDeltaTime=").Append(Time.fixedDeltaTime.ToString("0.###"));
        sb.Append(" quality=").Append(QualitySettings.GetQualityLevel());
        try
        {
            Resolution r = Screen.currentResolution;
            sb.Append(" | display ").Append(r.width).Append("x").Append(r.height)
              .Append("@").Append(r.refreshRateRatio.value.ToString("0.##")).Append("Hz");
            sb.Append(" window ").Append(Screen.width).Append("x").Append(Screen.height);
            sb.Append(" ").Append(Screen.fullScreenMode);
        }
        catch (Exception ex) { sb.Append(" | display unreadable: ").Append(ex.Message); }

        // Render resolution is what decides how many pixels the GPU shades,
        // and 'window' above is not it once the hardware scaler is in play.
        try
        {
            StartOfRound sor = StartOfRound.Instance;
            // No camera is shown until a local player exists.
            var cam = sor != null && sor.localPlayerController != null ? sor.localPlayerController.gameplayCamera : null;
            if (cam != null)
            {
                sb.Append(" | camera ").Append(cam.pixelWidth).Append("x").Append(cam.pixelHeight);
                var rt = cam.targetTexture;
                if (rt != null) sb.Append(" -> rt ").Append(rt.width).Append("x").Append(rt.height);
            }
        }
        catch {}

        sb.Append(" | ").Append(GpuTiming());
        return sb.ToString();
    }

    // FrameTiming is what Unity itself measured - cpu and gpu for the frame
    // just submitted.
    //
    // The types are reached by name rather than referenced, so a game that
    // does not have them loses this line instead of failing to load the mod.
    private static string GpuTiming()
    {
        try
        {
            Type manager = Resolve("UnityEngine.FrameTimingManager");
            Type timing = Resolve("UnityEngine.FrameTiming");
            if (manager == null || timing == null) return "frameTimings unavailable";

            // Timings must be captured before they can be read back.
            manager.GetMethod("CaptureFrameTimings").Invoke(null, null);

            // One slot, so only the newest frame's timings are read.
            var buffer = Array.CreateInstance(timing, 1);
            uint got = Convert.ToUInt32(manager.GetMethod("GetLatestTimings")
                                               .Invoke(null, new object[] { (uint)1, buffer }));
            // Zero frames come back when frame timing statistics are off.
            if (got == 0) return "frameTimings empty (stats off)";

            object ft = buffer.GetValue(0);
            return string.Format("unity cpu={0:0.0}ms gpu={1:0.0}ms main={2:0.0}ms render={3:0.0}ms",
                Member(ft, "cpuFrameTime"), Member(ft, "gpuFrameTime"),
                Member(ft, "cpuMainThreadFrameTime"), Member(ft, "cpuRenderThreadFrameTime"));
        }
        catch (Exception e) { return "frameTimings failed: " + e.GetType().Name; }
    }

    private static Type Resolve(string name)
    {
        // Tries the CoreModule-qualified name first, then the bare name.
        return Type.GetType(name + ", UnityEngine.CoreModule") ?? Type.GetType(name);
    }

    /// <summary>
    /// Reads a field or a property of the same name. Returns -1 when there is neither, which prints
    /// as -1.0ms.
    /// </summary>
    private static double Member(object o, string name)
    {
        var f = o.GetType().GetField(name);
        if (f != null) return Convert.ToDouble(f.GetValue(o));
        var p = o.GetType().GetProperty(name);
        return p != null ? Convert.ToDouble(p.GetValue(o, null)) : -1;
    }
}

// Finds out what a frame spends its time on by measuring what is not it.
//
// The way to find a cost without a profiler attached is to take that cost
// away and see what is left. This turns things off one at a time for a few
// seconds and reports what each is worth, so the answer is a number measured
// on this machine rather than a guess.
//
// It changes the world while it runs. Particles stop, traps stop, audio goes
// quiet and things may look wrong for a few seconds. It writes a warning
// when it starts and restores each thing after measuring it.
internal sealed class Ablation
{
    private const string PREFIX = "[ablate] ";

    internal Ablation(FrameProbeBehaviour probe) { _probe = probe; }

    /// <summary>
    /// Runs as a coroutine. It yields between phases and while each phase holds.
    /// </summary>
    internal IEnumerator Run()
    {
        // What is measured in the ship is not what matters on a moon, so
        // wait until landed.
        while (!Landed())
        {
            // Polls every two seconds, for as long as it takes to land.
            yield return new WaitForSeconds(2f);
        }

        // Long enough for the scene to finish building, so the census below
        // is a real level rather than an empty hangar.
        yield return new WaitForSeconds(Mathf.Max(2f, Cfg.FrameProbeAblationDelay.Value));

        string planet = Moon();
        Plugin.Log.LogWarning(PREFIX + "starting on " + planet +
            " - sound, particles and traps will behave oddly for about a minute. This is the measurement.");
        Census();

        List<Phase> phases = Build();
        // -1 means there is no baseline yet. The control phase cannot throw, so it becomes the
        // baseline.
        double baseline = -1;

        foreach (Phase phase in phases)
        {
            // It must still be here and landed. A measurement taken while the
            // player is elsewhere says nothing about this moon and must not be
            // reported as though it did.
            if (!Landed() || Moon() != planet)
            {
                Plugin.Log.LogWarning(PREFIX + "left " + planet + " part way through - stopping.");
                yield break;
            }

            // A null restore is valid. It means the phase changed nothing.
            Action restore = null;
            try { restore = phase.Apply(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(PREFIX + phase.Name + " could not be applied: " + e.Message);
                // A phase that fails to apply is skipped without a measurement, and nothing is
                // restored for it.
                continue;
            }

            // Let the change settle before it counts, or the first long frame
            // after it is blamed on the thing just applied.
            yield return new WaitForSeconds(0.75f);

            _probe.BeginWindow();
            // The hold lasts at least one second.
            yield return new WaitForSeconds(Mathf.Max(1f, Cfg.FrameProbeAblationHold.Value));
            double ms = _probe.EndWindow();

            // The restore runs before the result is logged, so the world comes back even when the
            // line cannot be used.
            try { if (restore != null) restore(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(PREFIX + phase.Name + " could not be restored, so the rest of this run is unreliable: " + e.Message);
            }

            if (baseline < 0)
            {
                baseline = ms;
                Plugin.Log.LogWarning(string.Format(PREFIX + "{0,-26} {1,6:0.0}ms  (baseline)", phase.Name, ms));
            }
            else
            {
                // For example, a 20ms baseline and a 15ms phase print "-5.0ms 25% of frame". A
                // phase that made the frame slower prints "+" and a negative percentage.
                double saving = baseline - ms;
                Plugin.Log.LogWarning(string.Format(PREFIX + "{0,-26} {1,6:0.0}ms  {2}{3:0.0}ms  {4:0}% of frame",
                    phase.Name, ms, saving >= 0 ? "-" : "+", Math.Abs(saving), baseline > 0 ? saving / baseline * 100.0 : 0));
            }

            // A short gap, so the restored state settles before the next phase is applied.
            yield return new WaitForSeconds(0.5f);
        }

        Plugin.Log.LogWarning(PREFIX + "done. The line with the largest saving is the cost; "
            + "a line near 0ms is not the problem however large its count.");
    }

    private static bool Landed()
    {
        try
        {
            StartOfRound sor = StartOfRound.Instance;
            // A dead player counts as not landed, so a death stops the run at the next phase.
            return sor != null && sor.shipHasLanded && sor.localPlayerController != null && !sor.localPlayerController.isPlayerDead;
        }
        catch { return false; }
    }

    private static string Moon()
    {
        try
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && sor.currentLevel != null ? sor.currentLevel.PlanetName : "?";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Apply changes the world and returns the action that undoes it, or null.
    /// </summary>
    private readonly struct Phase
    {
        public Phase(string name, Func<Action> apply) { Name = name; Apply = apply; }
        public readonly string Name;
        public readonly Func<Action> Apply;
    }

    private List<Phase> Build()
    {
        List<Phase> list = new List<Phase>
        {
            new Phase("nothing (control)", () => null),
            new Phase("particles paused", PauseParticles),
            new Phase("audio sources off", () => Disable<AudioSource>()),
            new Phase("LOD groups off", DisableLodGroups),
            new Phase("animators off", () => Disable<Animator>()),
        };

        // Resolved only when the phase is applied. A type that is not loaded is logged and
        // skipped.
        foreach (string type in new[] { "OccludeAudio", "Turret", "InteractTrigger" }) list.Add(ByName(type));

        // Further type names from config.
        foreach (string type in Cfg.Split(Cfg.FrameProbeAblationTypes.Value)) list.Add(ByName(type));

        // The same control again at the end. If the first could be repeated
        // and not the one after it, something this run applies does not wear
        // off and no other number here can be trusted.
        list.Add(new Phase("nothing (control again)", () => null));
        return list;
    }

    private static Phase ByName(string typeName)
    {
        return new Phase(Short(typeName) + " off", () =>
        {
            // Looked up here rather than in Build, so a type that loads late can still be found.
            Type t = AccessTools.TypeByName(typeName);
            if (t == null || !typeof(Behaviour).IsAssignableFrom(t))
            {
                // Run skips a phase whose Apply throws, so nothing is measured for it.
                throw new InvalidOperationException(typeName + " is not a loaded Behaviour, skipping.");
            }
            var turnedOff = new List<Behaviour>();
            // Inactive objects are neither touched nor restored.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(t, FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var b = o as Behaviour;
                // Only components that were enabled are recorded, so the restore never enables one
                // that was already off.
                if (b != null && b.enabled) { b.enabled = false; turnedOff.Add(b); }
            }
            // Anything destroyed during the hold is skipped on restore.
            return () => { foreach (Behaviour b in turnedOff) if (b != null) b.enabled = true; };
        });
    }

    /// <summary>
    /// For example, "A.B.Turret" gives "Turret". A name ending in a dot is kept whole.
    /// </summary>
    private static string Short(string typeName)
    {
        int dot = typeName.LastIndexOf('.');
        return dot >= 0 && dot < typeName.Length - 1 ? typeName.Substring(dot + 1) : typeName;
    }

    // Counting what is in the scene before turning things off, so a phase
    // that measures nothing can be told from one that had nothing to cut.
    private static void Census()
    {
        try
        {
            MonoBehaviour[] all = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            var perType = new Dictionary<string, int>();
            foreach (MonoBehaviour m in all)
            {
                if (m == null) continue;
                string n = m.GetType().FullName;
                int seen;
                // TryGetValue leaves seen at 0 for a type not yet counted.
                perType.TryGetValue(n, out seen);
                perType[n] = seen + 1;
            }
            var ranked = new List<KeyValuePair<string, int>>(perType);
            // Sorted by count, largest first. The order among equal counts is not fixed.
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));

            StringBuilder line = new StringBuilder();
            line.Append(PREFIX).Append("live scene: ").Append(all.Length)
                .Append(" active MonoBehaviours, ").Append(Count<ParticleSystem>())
                .Append(" particle systems, ").Append(Count<AudioSource>())
                .Append(" audio sources, ").Append(Count<LODGroup>())
                .Append(" LOD groups, ").Append(Count<Animator>())
                .Append(" animators, ").Append(Count<Light>()).Append(" lights");
            Plugin.Log.LogWarning(line.ToString());

            StringBuilder top = new StringBuilder(PREFIX + "most numerous behaviours:");
            // Only the 14 most numerous types are listed.
            for (int i = 0; i < ranked.Count && i < 14; i++) top.Append(' ').Append(ranked[i].Key).Append('=').Append(ranked[i].Value);
            Plugin.Log.LogWarning(top.ToString());
        }
        catch (Exception e) { Plugin.Log.LogWarning(PREFIX + "census failed: " + e.Message); }
    }

    private static int Count<T>() where T : UnityEngine.Component
    {
        return UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Length;
    }

    private readonly FrameProbeBehaviour _probe;

    /// <summary>
    /// Paused rather than stopped, and only systems that were playing, so Play resumes them from
    /// where they were.
    /// </summary>
    private static Action PauseParticles()
    {
        ParticleSystem[] all = UnityEngine.Object.FindObjectsByType<ParticleSystem>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        var paused = new List<ParticleSystem>(all.Length);
        foreach (ParticleSystem ps in all)
        {
            if (ps == null || !ps.isPlaying) continue;
            ps.Pause();
            paused.Add(ps);
        }
        return () => { foreach (ParticleSystem ps in paused) if (ps != null) ps.Play(); };
    }

    private static Action Disable<T>() where T : Behaviour
    {
        T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        var turnedOff = new List<T>(all.Length);
        foreach (T b in all)
        {
            if (b == null || !b.enabled) continue;
            b.enabled = false;
            turnedOff.Add(b);
        }
        return () => { foreach (T b in turnedOff) if (b != null) b.enabled = true; };
    }

    /// <summary>
    /// LODGroup is not a Behaviour, so Disable&lt;T&gt; cannot take it.
    /// </summary>
    private static Action DisableLodGroups()
    {
        LODGroup[] all = UnityEngine.Object.FindObjectsByType<LODGroup>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        var turnedOff = new List<LODGroup>(all.Length);
        foreach (LODGroup g in all)
        {
            if (g == null || !g.enabled) continue;
            g.enabled = false;
            turnedOff.Add(g);
        }
        return () => { foreach (LODGroup g in turnedOff) if (g != null) g.enabled = true; };
    }
}
