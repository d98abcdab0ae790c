// Stand-in for glTFast's schema types: texture references and punctual lights as glTF JSON spells them.
using System;

namespace GLTFast.Schema
{
    /// <summary>A material's reference to a texture: the glTF texture index and the texture coordinate set.</summary>
    [Serializable]
    public class TextureInfo
    {
        /// <summary>-1 when no texture is referenced.</summary>
        public int index = -1;

        public int texCoord;
    }

    /// <summary>A normal texture reference with its scale.</summary>
    [Serializable]
    public class NormalTextureInfo : TextureInfo
    {
        public float scale = 1;
    }

    /// <summary>An occlusion texture reference with its strength.</summary>
    [Serializable]
    public class OcclusionTextureInfo : TextureInfo
    {
        public float strength = 1;
    }

    /// <summary>The cone of a spot light, in radians from the light's axis.</summary>
    [Serializable]
    public class SpotLight
    {
        public float innerConeAngle;

        public float outerConeAngle = (float)(Math.PI / 4);
    }

    /// <summary>
    /// A KHR_lights_punctual light. <see cref="range"/> is 0 when the file leaves it unbounded.
    /// </summary>
    [Serializable]
    public class LightPunctual
    {
        public const string TypeDirectional = "directional";
        public const string TypePoint = "point";
        public const string TypeSpot = "spot";

        public string name;

        public string type = TypePoint;

        /// <summary>Linear RGB.</summary>
        public float[] color = { 1, 1, 1 };

        public float intensity = 1;

        public float range;

        public SpotLight spot;
    }
}
