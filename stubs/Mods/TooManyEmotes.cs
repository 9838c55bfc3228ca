// Stand-in for TooManyEmotes, as DraneNex reaches it by name: the player's emote controller, which
// moves the held item from the first-person arms to the body when an emote starts and copies its own
// skeleton onto the player's bones every frame of the emote, and restores neither when it stops;
// the third-person emote camera's pivot, the rotate-character keybind state and its setting.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace TooManyEmotes
{
    public class UnlockableEmote { }

    public class EmoteController : MonoBehaviour
    {
        /// <summary>Emote skeleton bone -> the player's bone it drives.</summary>
        public Dictionary<Transform, Transform> boneMap = new Dictionary<Transform, Transform>();
        public bool isPerformingEmote;
    }

    public class EmoteControllerPlayer : EmoteController
    {
        public PlayerControllerB playerController;
        public Dictionary<Transform, Transform> boneMapLocalPlayerArms = new Dictionary<Transform, Transform>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformEmote(UnlockableEmote emote, int overrideEmoteId = -1, bool doNotTriggerAudio = false) => Begin();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncWithEmoteController(EmoteController emoteController, int overrideEmoteId = -1) => Begin();

        /// <summary>Ends the emote; the items and the pose are left as the emote had them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopPerformingEmote() => isPerformingEmote = false;

        private void Begin()
        {
            isPerformingEmote = true;
            // The emote is seen from outside, so what the arms held goes to the body's holder.
            foreach (var item in playerController.ItemSlots)
                if (item != null && item.parentObject == playerController.localItemHolder) item.parentObject = playerController.serverItemHolder;
        }

        private void LateUpdate()
        {
            if (!isPerformingEmote) return;
            foreach (var pair in boneMap.Concat(boneMapLocalPlayerArms))
            {
                pair.Value.localPosition = pair.Key.localPosition;
                pair.Value.localRotation = pair.Key.localRotation;
            }
        }
    }
}

namespace TooManyEmotes.Patches
{
    public static class ThirdPersonEmoteController
    {
        public static Transform emoteCameraPivot;
        public static bool isMovingWhileEmoting { get; set; }
    }
}

namespace TooManyEmotes.Input
{
    public static class Keybinds
    {
        public static bool toggledRotating;
        public static bool holdingRotatePlayerModifier;
    }
}

namespace TooManyEmotes.Config
{
    public static class ConfigSettings
    {
        public static ConfigEntry<bool> toggleRotateCharacterInEmote = new ConfigFile(Path.Combine(Paths.ConfigPath, "FlipMods.TooManyEmotes.cfg"), false)
            .Bind("Emote Settings", "Toggle Rotate Character In Emote", false, "Toggle the rotate-character key instead of holding it.");
    }
}
