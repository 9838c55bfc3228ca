// Stand-in for the few Unity components the plug-in touches (lights, animators, audio, particles,
// LOD groups, cameras, video, TextMeshPro colour gradients, input callbacks). They keep their
// state and do nothing audible or visible.
using System.Collections.Generic;
using UnityEngine.Video;

namespace UnityEngine
{
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public class Animator : Behaviour
    {
        private readonly HashSet<string> _triggers = new HashSet<string>();
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly List<string> _layers = new List<string> { "Base Layer" };
        private readonly List<float> _weights = new List<float> { 1f };

        public void SetTrigger(string name) => _triggers.Add(name);
        public void ResetTrigger(string name) => _triggers.Remove(name);
        /// <summary>Stand-in only: whether a trigger is set and not yet reset.</summary>
        public bool IsTriggerSet(string name) => _triggers.Contains(name);
        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => _floats[name] = value;
        public int GetLayerIndex(string layerName) => _layers.IndexOf(layerName);
        public int layerCount => _layers.Count;
        public float GetLayerWeight(int layerIndex) => _weights[layerIndex];
        public void SetLayerWeight(int layerIndex, float weight) => _weights[layerIndex] = weight;
        /// <summary>Stand-in only: gives the controller a layer, as an animator controller asset would.</summary>
        public int AddLayer(string name, float weight) { _layers.Add(name); _weights.Add(weight); return _layers.Count - 1; }
        public void Play(string stateName) { }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public bool isPaused { get; private set; }
        public void Play() { isPlaying = true; isPaused = false; }
        public void Pause() { isPlaying = false; isPaused = true; }
        public void Stop() { isPlaying = false; isPaused = false; }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }
    public class RenderTexture : Texture { }
    public class Material : Object { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public static Camera main => FindObjectOfType<Camera>();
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
        public void Stop() => isPlaying = false;
        /// <summary>Like Unity's, a player set to play on awake starts when its object becomes active.</summary>
        internal override void Activate() { if (playOnAwake && enabled) Play(); }
    }
}

namespace TMPro
{
    public class TMP_ColorGradient : UnityEngine.ScriptableObject
    {
        public UnityEngine.Color topLeft, topRight, bottomLeft, bottomRight;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public string name { get; set; }
        public struct CallbackContext
        {
            public InputAction action { get; set; }
            public bool performed { get; set; }
            public bool started { get; set; }
            public bool canceled { get; set; }
        }
    }
}
