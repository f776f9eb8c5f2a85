// Stand-in for URP's per-camera settings (UniversalAdditionalCameraData): a plain holder, only what the game calls.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    [DisallowMultipleComponent]
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>
        /// These values are only stored here; in URP they change how the camera renders.
        /// </summary>
        public bool renderPostProcessing;
        public LayerMask volumeLayerMask = 1;
        public bool renderShadows = true;
        public AntialiasingMode antialiasing = AntialiasingMode.None;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
