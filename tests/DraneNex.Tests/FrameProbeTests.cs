/*
 * Checks DraneNex's frame-time diagnostics: the periodic probe line, the settings line, the
 * per-script timers, and the ablation run that switches groups of scene objects off one phase at a
 * time to time each group. Three tests share one run of the example game with every diagnostic
 * option on. That output is captured once through a Lazy field and split into lines. The other two
 * tests add a probe to the plug-in's own object in this process and drive it with stepped frames.
 * Before comparing lines, the tests strip the bracketed prefix and collapse runs of spaces.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace DraneNex.Tests
{
    public class FrameProbeTests
    {
        // The diagnostics read their options at start: one run of the example (lobby, then the landing) with all of them on.
        private static readonly Lazy<string[]> Run = new Lazy<string[]>(() => Game.RunExample("[Diagnostics]\nFrameProbe = true\n"
            + "FrameProbeInterval = 1\nFrameProbeTimers = true\nFrameProbeAblation = true\nFrameProbeAblationDelay = 2\n"
            + "FrameProbeAblationHold = 1\nFrameProbeAblationTypes = DraneNex.Example.HeavyScript\n").Split('\n').Select(l => l.TrimEnd('\r')).ToArray());

        /// <summary>
        /// Removes a leading bracketed tag, keeps the lines that start with prefix, and collapses
        /// runs of spaces, so column padding does not affect the comparison.
        /// </summary>
        private static string[] Lines(string prefix) =>
            Run.Value.Select(l => Regex.Replace(l, @"^\[[^\]]*\] ", "")).Where(l => l.StartsWith(prefix)).Select(l => Regex.Replace(l, " +", " ")).ToArray();

        /// <summary>The plug-in's probe on its own GameObject in this process, as FrameProbe.Apply puts it there at the start.</summary>
        private static Component AddProbe() =>
            Chainloader.PluginInfos[Plugin.Guid].Instance.gameObject.AddComponent(typeof(Plugin).Assembly.GetType("DraneNex.FrameProbeBehaviour"));

        /// <summary>
        /// The example runs at a steady 60 fps, so every probe shows 16.7 ms. The first probe is
        /// taken in the ship and the last one outside, and the settings line appears exactly once.
        /// </summary>
        [Fact]
        public void FrameProbe_LogsTheMoonFpsAndFrameTimesThenTheSettingsOnce()
        {
            Assert.Contains(Run.Value, l => l.EndsWith("Frame probe on: a timing line every 1s. This is a diagnostic - set Diagnostics / FrameProbe = false when the measurement is done."));
            var probes = Lines("[probe] 41 Experimentation");
            // With a 1 s interval, the run must produce at least 25 probe lines for the moon.
            Assert.True(probes.Length >= 25);
            Assert.StartsWith("[probe] 41 Experimentation ship | 60.0 fps | frame 16.7ms (best 16.7 worst 16.7) | main thread ", probes[0]);
            Assert.StartsWith("[probe] 41 Experimentation outside | 60.0 fps | frame 16.7ms (best 16.7 worst 16.7) | main thread ", probes.Last());
            Assert.Equal(new[] { "[probe] targetFrameRate=-1 vSyncCount=1 captureFramerate=0 timeScale=1 maxDeltaTime=0.333 fixedDeltaTime=0.02 quality=2 | "
                + "display 1920x1080@60Hz window 1920x1080 FullScreenWindow | camera 1920x1080 | frameTimings unavailable" }, Lines("[probe] targetFrameRate"));
        }

        /// <summary>
        /// Frames of 0.125, 0.125 and 0.25 s add up to 0.5 s. That gives 3 / 0.5 = 6.0 fps, a mean
        /// of 0.5 / 3 = 166.7 ms, a best of 125 and a worst of 250. Two more 0.25 s frames give 4.0
        /// fps and 250 ms.
        /// </summary>
        [Fact]
        public void FrameProbe_TimesTheSteppedFramesOverAtLeastHalfASecondAndRepeatsTheSettingsOnlyAfterAChange()
        {
            // Saved here so that the change to 30 below can be undone in finally.
            int target = Application.targetFrameRate;
            Game.With("Diagnostics", "FrameProbeInterval", 0f, () =>
            {
                var probe = AddProbe();
                try
                {
                    // The first report also carries the settings line, exactly once.
                    var first = Game.LogOf(() => { foreach (var dt in new[] { 0.125f, 0.125f, 0.25f }) Frames.Step(dt); });
                    Assert.Contains(first, l => l.Contains("| 6.0 fps | frame 166.7ms (best 125.0 worst 250.0) | main thread "));
                    Assert.Single(first, l => l.Contains("[probe] targetFrameRate=-1 "));
                    var same = Game.LogOf(() => Frames.Run(0.5f, 0.25f));
                    Assert.Contains(same, l => l.Contains("| 4.0 fps | frame 250.0ms (best 250.0 worst 250.0) |"));
                    // No setting changed, so the second report leaves the settings line out.
                    Assert.DoesNotContain(same, l => l.Contains("targetFrameRate"));
                    // Changing a setting makes the next report repeat the settings line with the
                    // new value.
                    Application.targetFrameRate = 30;
                    Assert.Single(Game.LogOf(() => Frames.Run(0.5f, 0.25f)), l => l.Contains("[probe] targetFrameRate=30 "));
                }
                finally { Application.targetFrameRate = target; UnityEngine.Object.Destroy(probe); }
            });
        }

        [Fact]
        public void FrameProbeTimers_NameTheHeaviestScriptFirst()
        {
            Assert.Single(Lines("[timers] wrapped "));
            // The last per-frame timer line must start with HeavyScript.Update, at one call per
            // frame.
            var last = Regex.Match(Lines("[timers] ms per frame:").Last(), @"^\[timers\] ms per frame: DraneNex\.Example\.HeavyScript\.Update=([\d.]+)ms/1calls");
            Assert.True(last.Success);
            // The figure is parsed with the invariant culture because it is written with a dot. At
            // least 0.5 ms is expected.
            Assert.True(double.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture) >= 0.5);
        }

        [Fact]
        public void FrameProbeAblation_AfterLandingCountsTheSceneThenTimesEachPhase()
        {
            var lines = Lines("[ablate] ");
            Assert.Equal("[ablate] starting on 41 Experimentation - sound, particles and traps will behave oddly for about a minute. This is the measurement.", lines[0]);
            Assert.Matches(@"^\[ablate\] live scene: \d+ active MonoBehaviours, [1-9]\d* particle systems, [1-9]\d* audio sources, [1-9]\d* LOD groups, [1-9]\d* animators, \d+ lights$", lines[1]);
            Assert.StartsWith("[ablate] most numerous behaviours: ", lines[2]);
            Assert.Equal(14, lines[2].Split(' ').Count(w => w.Contains('=')));
            Assert.Equal(new[] { "nothing (control) 16.7ms (baseline)", "particles paused 16.7ms -0.0ms 0% of frame", "audio sources off 16.7ms -0.0ms 0% of frame",
                "LOD groups off 16.7ms -0.0ms 0% of frame", "animators off 16.7ms -0.0ms 0% of frame", "OccludeAudio off could not be applied: OccludeAudio is not a loaded Behaviour, skipping.",
                "Turret off 16.7ms -0.0ms 0% of frame", "InteractTrigger off 16.7ms -0.0ms 0% of frame",
                "HeavyScript off 16.7ms -0.0ms 0% of frame", "nothing (control again) 16.7ms -0.0ms 0% of frame",
                "done. The line with the largest saving is the cost; a line near 0ms is not the problem however large its count." },
                lines.Skip(3).Select(l => l.Substring("[ablate] ".Length)));
        }

        /// <summary>
        /// Phases start at 2, 4.25, 6.5 and 8.75 s, so particles are paused at 5 s and audio
        /// sources are off at 7.5 s. Clearing shipHasLanded then stops the run before the LOD
        /// phase. Everything the run switched off comes back, and the source that was already
        /// disabled stays off.
        /// </summary>
        [Fact]
        public void FrameProbeAblation_RestoresEachPhaseLeavesWhatWasOffAndStopsWhenThePlayerLeaves()
        {
            _ = Game.Player;
            var round = StartOfRound.Instance;
            bool landed = round.shipHasLanded;
            var scene = new GameObject("Moon");
            var fire = scene.AddComponent<ParticleSystem>();
            var speaker = scene.AddComponent<AudioSource>();
            var quiet = new GameObject("Quiet").AddComponent<AudioSource>();
            // quiet starts disabled, to show that the restore does not switch on what was already
            // off.
            quiet.enabled = false;
            Component probe = null;
            // Zero delay and hold are floored to two seconds and one: phases start 2 s in and every 2.25 s after.
            Game.With("Diagnostics", "FrameProbeAblation", true, () => Game.With("Diagnostics", "FrameProbeAblationDelay", 0f, () =>
                Game.With("Diagnostics", "FrameProbeAblationHold", 0f, () => Game.With("Diagnostics", "FrameProbeAblationTypes", "", () =>
            {
                try
                {
                    // Ablation only runs while the ship has landed. The original value is put back
                    // in finally.
                    round.shipHasLanded = true;
                    probe = AddProbe();
                    var log = Game.LogOf(() =>
                    {
                        Frames.Run(5f);
                        Assert.True(fire.isPaused && speaker.enabled);
                        Frames.Run(2.5f);
                        Assert.True(fire.isPlaying && !speaker.enabled);
                        round.shipHasLanded = false;
                        Frames.Run(3f);
                    });
                    Assert.True(fire.isPlaying && speaker.enabled && !quiet.enabled);
                    Assert.Contains(log, l => Regex.Replace(l, " +", " ").EndsWith("[ablate] audio sources off 16.7ms -0.0ms 0% of frame"));
                    Assert.Contains(log, l => l.EndsWith(" part way through - stopping."));
                    Assert.DoesNotContain(log, l => l.Contains("LOD groups off"));
                }
                finally { round.shipHasLanded = landed; UnityEngine.Object.Destroy(probe); UnityEngine.Object.Destroy(scene); UnityEngine.Object.Destroy(quiet.gameObject); }
            }))));
        }
    }
}
