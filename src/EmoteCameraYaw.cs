using System;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DraneNex
{
    /// <summary>
    /// While the player walks in a TooManyEmotes emote, yaw left on the emote
    /// camera pivot by another camera mod turns the character on the spot.
    /// A postfix on <c>PlayerControllerB.PlayerLookInput</c> clears that yaw.
    ///
    /// Only when the character is actually walking, and only while the
    /// rotate-character keybind is not in use: standing still, or rotating on
    /// purpose, the pivot's yaw is left as it is.
    /// </summary>
    internal static class EmoteCameraYaw
    {
        private const string ControllerTypeName = "TooManyEmotes.Patches.ThirdPersonEmoteController";
        private const string KeybindsTypeName = "TooManyEmotes.Input.Keybinds";
        private const string SettingsTypeName = "TooManyEmotes.Config.ConfigSettings";
        private static bool applied;
        private static bool reported;
        private static bool stoodDown;
        private static FieldInfo pivot;
        private static Func<bool> moving;
        private static FieldInfo toggleRotate;
        private static FieldInfo toggledRotating;
        private static FieldInfo holdingRotate;

        internal static void Apply()
        {
            if (applied)
                return;
            // This is set before the setting is read, so Apply acts at most once per session,
            // whatever it finds.
            applied = true;
            if (!Cfg.SteadyEmoteCamera.Value)
                return;

            try
            {
                var controller = AccessTools.TypeByName(ControllerTypeName);
                if (controller == null)
                    return; // TooManyEmotes not installed, or not loaded as a named assembly

                var keybinds = AccessTools.TypeByName(KeybindsTypeName);
                var settings = AccessTools.TypeByName(SettingsTypeName);
                pivot = AccessTools.Field(controller, "emoteCameraPivot");
                var movingGetter = AccessTools.PropertyGetter(controller, "isMovingWhileEmoting");
                toggleRotate = settings == null
                    ? null : AccessTools.Field(settings, "toggleRotateCharacterInEmote");
                toggledRotating = keybinds == null
                    ? null : AccessTools.Field(keybinds, "toggledRotating");
                holdingRotate = keybinds == null
                    ? null : AccessTools.Field(keybinds, "holdingRotatePlayerModifier");

                // All five are required. If any is missing, nothing is patched at all.
                if (pivot == null || movingGetter == null
                    || toggleRotate == null || toggledRotating == null || holdingRotate == null)
                {
                    Plugin.Log.LogWarning("TooManyEmotes is installed but its third-person emote controller"
                        + " no longer has what this reads (emoteCameraPivot, isMovingWhileEmoting, the"
                        + " rotate-character keybind), so an emote you can walk in will still turn you on"
                        + " the spot alongside a camera mod that leans the view. Its code has changed.");
                    return;
                }

                // This binds a static getter. An instance property makes CreateDelegate throw, and
                // the catch below reports it.
                moving = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), movingGetter);

                Plugin.HarmonyInstance.Patch(
                    AccessTools.Method(typeof(PlayerControllerB), "PlayerLookInput"),
                    postfix: new HarmonyMethod(typeof(EmoteCameraYaw), nameof(After)));
                Plugin.Log.LogInfo("An emote you can walk in no longer turns you on the spot.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not hook the emote camera, so an emote you can walk in may"
                    + " turn you on the spot: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void After()
        {
            // After a failure the postfix stays patched but returns at once.
            if (stoodDown)
                return;
            try
            {
                // A static field, so one pivot is shared, not one per player.
                var t = pivot.GetValue(null) as Transform;
                if (t == null || t.Equals(null))
                    return; // no emote pivot, or Unity has destroyed it
                var angles = t.localEulerAngles;
                // Only an exact zero is skipped. Any other yaw, however small, is cleared.
                if (angles.y == 0f)
                    return; // nothing to clear this frame
                if (!Moving())
                    return; // standing still: see the class note
                if (Rotating())
                    return; // the player is rotating the character on purpose

                // Pitch and roll are kept. Only the yaw is reset.
                t.localEulerAngles = new Vector3(angles.x, 0f, angles.z);
                if (!reported)
                {
                    reported = true;
                    Plugin.Log.LogInfo("The emote camera carried " + DegreesOf(angles.y).ToString("0.00")
                        + " degrees of yaw from another camera mod, which would have been added to your"
                        + " facing every frame of the emote. Cleared; said once a session.");
                }
            }
            catch (Exception e)
            {
                stoodDown = true; // one report, then out of the way for the session
                Plugin.Log.LogWarning("The emote camera guard threw and has stood down for this session, so an"
                    + " emote you can walk in may turn you on the spot: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// localEulerAngles reads back as 0..360, so past a half turn this has
        /// to read back negative to be the offset actually left.
        /// </summary>
        private static float DegreesOf(float y)
            => y > 180f ? y - 360f : y;

        private static bool Moving()
        {
            try
            {
                return moving();
            }
            catch
            {
                // A getter that throws counts as standing still, so no yaw is cleared.
                return false;
            }
        }

        /// <summary>
        /// Which keybind state is live mirrors TooManyEmotes' own rule: hold by default,
        /// toggle when the setting says so.
        /// </summary>
        private static bool Rotating()
        {
            // If the setting cannot be read as a bool entry, the hold keybind is used.
            var useToggle = (toggleRotate.GetValue(null) as ConfigEntry<bool>)?.Value == true;
            var keybind = useToggle ? toggledRotating : holdingRotate;
            // A value that is not a bool reads as not rotating, so the yaw is cleared.
            return keybind.GetValue(null) is bool on && on;
        }
    }
}
