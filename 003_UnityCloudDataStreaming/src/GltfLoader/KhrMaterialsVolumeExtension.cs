/*
 * Serializable volume material values; attenuation distance defaults to infinity and attenuation
 * color to white.
 */
namespace Unity.Cloud.DataStreaming.GltfLoader
{
    [System.Serializable]
    class KhrMaterialsVolumeExtension
    {
        public float thicknessFactor;
        public GLTFast.Schema.TextureInfo thicknessTexture;
        public float attenuationDistance = float.PositiveInfinity;
        public float[] attenuationColor = new[] { 1f, 1f, 1f };
    }
}
