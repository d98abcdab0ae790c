/*
 * Immutable bundle of texture import choices: whether to build mipmaps, the default filter mode
 * and the anisotropic level, fixed once by the constructor.
 */
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Shading
{
    struct StreamingTextureSettings
    {
        public readonly bool generateMipMaps;
        public readonly FilterMode defaultFilterMode;
        public readonly int anisotropicFilterLevel;
        public StreamingTextureSettings(bool generateMipMaps, FilterMode defaultFilterMode, int anisotropicFilterLevel)
        {
            this.generateMipMaps = generateMipMaps;
            this.defaultFilterMode = defaultFilterMode;
            this.anisotropicFilterLevel = anisotropicFilterLevel;
        }
    }
}
