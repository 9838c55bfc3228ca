// Stand-in for Unity's player loop, clock and application settings. There is no real loop:
// the example and the tests call Frames.Step / Frames.Run, and each step advances the clock and
// calls Start, FixedUpdate, Update, coroutines, LateUpdate and end-of-frame coroutines by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int captureFramerate { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Frames
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private sealed class NextFrame { public int frame; }
        private sealed class Until { public float time; }

        internal static void Register(MonoBehaviour mb) => Behaviours.Add(mb);

        /// <summary>Runs frames of dt seconds until the given seconds have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-5f; t += dt) Step(dt);
        }

        /// <summary>One frame of dt unscaled seconds.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;

            Behaviours.RemoveAll(b => b.destroyed);
            var live = Behaviours.ToList();
            foreach (var b in live)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            Each(live, "FixedUpdate");
            Each(live, "Update");
            Resume(live, false);
            Each(live, "LateUpdate");
            Resume(live, true);
        }

        private static void Each(List<MonoBehaviour> live, string method)
        {
            foreach (var b in live)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) b.Call(method);
        }

        private static void Resume(List<MonoBehaviour> live, bool endOfFrame)
        {
            foreach (var b in live)
            {
                if (b.destroyed || !b.gameObject.activeInHierarchy) continue;
                foreach (var co in b.coroutines.ToList())
                    if (Ready(co, endOfFrame)) Advance(co);
                b.coroutines.RemoveAll(c => c.done);
            }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waiting)
            {
                case null: return true;
                case WaitForEndOfFrame _: return endOfFrame;
                case NextFrame n: return !endOfFrame && Time.frameCount > n.frame;
                case Until u: return !endOfFrame && Time.time >= u.time;
                case Coroutine c: return c.done;
                case CustomYieldInstruction y: return !endOfFrame && !y.keepWaiting;
                default: return true;
            }
        }

        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                co.waiting = null;
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case null: co.waiting = new NextFrame { frame = Time.frameCount }; return;
                    case WaitForSeconds w: co.waiting = new Until { time = Time.time + w.seconds }; return;
                    case WaitForEndOfFrame e: co.waiting = e; return;
                    case Coroutine c: if (!c.done) { co.waiting = c; return; } break;
                    case CustomYieldInstruction y: if (y.keepWaiting) { co.waiting = y; return; } break;
                    case IEnumerator inner: co.stack.Push(inner); break;
                    default: co.waiting = new NextFrame { frame = Time.frameCount }; return;
                }
            }
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying => true;
        public static string version => "stand-in";
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        private static int _level = 2;
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index) => _level = index;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution { get; set; } =
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }
}
