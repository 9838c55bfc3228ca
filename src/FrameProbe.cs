using System;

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
