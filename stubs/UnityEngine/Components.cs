// Stand-in for the few Unity components and assets the plug-in touches (lights, animators, audio,
// particles, LOD groups, renderers and their materials, cameras and textures, video, TextMeshPro
// colour gradients, input callbacks). They keep their state and do nothing audible or visible.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Light : Behaviour { }

    public class Animator : Behaviour
    {
        private readonly HashSet<string> _triggers = new HashSet<string>();
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private readonly List<(string name, float weight)> _layers = new List<(string, float)> { ("Base Layer", 1f) };

        public void SetTrigger(string name) => _triggers.Add(name);
        public void ResetTrigger(string name) => _triggers.Remove(name);
        /// <summary>Stand-in only: whether a trigger is set and not yet reset.</summary>
        public bool IsTriggerSet(string name) => _triggers.Contains(name);
        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public int GetLayerIndex(string layerName) => _layers.FindIndex(l => l.name == layerName);
        public float GetLayerWeight(int layerIndex) => _layers[layerIndex].weight;
        /// <summary>Stand-in only: gives the controller a layer, as an animator controller asset would.</summary>
        public int AddLayer(string name, float weight) { _layers.Add((name, weight)); return _layers.Count - 1; }
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
    }

    /// <summary>Playing until paused; with no Stop here, a system not playing is a paused one.</summary>
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public bool isPaused => !isPlaying;
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Texture : Object
    {
        public int width { get; }
        public int height { get; }
    }
    public class RenderTexture : Texture { }
    public class Material : Object { }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }
    public class MeshRenderer : Renderer { }

    /// <summary>A camera drawing to the screen: no target texture.</summary>
    public class Camera : Behaviour
    {
        public int pixelWidth { get; } = 1920;
        public int pixelHeight { get; } = 1080;
        public RenderTexture targetTexture { get; }
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public bool waitForFirstFrame { get; set; } = true;
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>Like Unity's, a player set to play on awake starts when its object becomes active.</summary>
        internal override void Activate() { if (playOnAwake && enabled) Play(); }
    }
}

namespace TMPro
{
    public class TMP_ColorGradient : UnityEngine.ScriptableObject
    {
        public UnityEngine.Color topLeft;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public bool performed { get; set; }
        }
    }
}
