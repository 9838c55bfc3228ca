// Stand-in for OpenBodyCams (plugin "Zaggy1024.OpenBodyCams"): around each body cam render it switches
// the sun's direct and indirect lights together to suit its target and back, checking only the direct one.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace OpenBodyCams
{
    [BepInPlugin("Zaggy1024.OpenBodyCams", "OpenBodyCams", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public class BodyCamComponent : MonoBehaviour
    {
        /// <summary>Whether the cam's target is outside, under the sun.</summary>
        public bool targetOutside = true;
        private bool directWasEnabled, indirectWasEnabled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyCullingOverrides()
        {
            var time = TimeOfDay.Instance;
            if (time == null || time.sunDirect == null) return;
            directWasEnabled = time.sunDirect.enabled;
            indirectWasEnabled = time.sunIndirect.enabled;
            time.sunDirect.enabled = time.sunIndirect.enabled = targetOutside;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RevertCullingOverrides()
        {
            var time = TimeOfDay.Instance;
            if (time == null || time.sunDirect == null) return;
            time.sunDirect.enabled = directWasEnabled;
            time.sunIndirect.enabled = indirectWasEnabled;
        }
    }
}
