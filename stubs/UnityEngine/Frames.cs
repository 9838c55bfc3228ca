// Stand-in for Unity's player loop, clock (Time) and settings (Application, QualitySettings, Screen).
// There is no real loop: the example and the tests call Frames.Step / Frames.Run, and each step
// advances the clock and calls Start, FixedUpdate (once), Update, coroutines, LateUpdate and
// end-of-frame coroutines by name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; } = 0.02f;
        public static float maximumDeltaTime { get; } = 1f / 3f;
        public static int captureFramerate { get; }
        public static int frameCount { get; set; }
    }

    public static class Frames
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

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
                    if (!co.done && co.endOfFrame == endOfFrame && Time.frameCount > co.frame && Time.time >= co.time) Advance(co);
                b.coroutines.RemoveAll(c => c.done);
            }
        }

        /// <summary>
        /// Runs a coroutine to its next yield: WaitForEndOfFrame resumes at the end of this frame,
        /// null the next frame, WaitForSeconds the first frame after that many scaled seconds.
        /// </summary>
        internal static void Advance(Coroutine co)
        {
            try { co.done = !co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); co.done = true; }
            if (co.done) return;
            co.endOfFrame = co.routine.Current is WaitForEndOfFrame;
            co.frame = co.endOfFrame ? Time.frameCount - 1 : Time.frameCount;
            co.time = co.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; } = 1;
        public static int GetQualityLevel() => 2;
    }

    public enum FullScreenMode { FullScreenWindow }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
        public static FullScreenMode fullScreenMode { get; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution { get; } =
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }
}
