/*
 * Holds a punctual light's settings as public fields: Unity light type, color, intensity, range,
 * and inner and outer cone angles.
 */
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Shading
{
    internal struct PunctualLightData
    {
        public LightType Type;
        public Color Color;
        public float Intensity;
        public float Range;
        public float InnerConeAngle;
        public float OuterConeAngle;
    }
}
