/*
 * Pooled renderer that carries a Unity Light and configures it from the punctual light data in its
 * metadata. Every metadata assignment re-reads that data and copies the type, color, intensity,
 * range and cone angles onto the light. Mesh and material members throw, because
 * DefaultPresenterNode only assigns them to renderable items, and those never become lights.
 */
using System;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// A reusable game object for punctual lights.
    /// </summary>
    internal sealed class GOLightRenderer : GOBaseRenderer
    {
        private readonly Light m_Light;

        public GOLightRenderer()
        {
            m_Light = GameObject.AddComponent<Light>();
        }

        /// <summary>
        /// The outer cone angle feeds the light's spot angle and the inner cone angle feeds
        /// innerSpotAngle.
        /// </summary>
        private void SetupLight()
        {
            Metadata.TryGetPunctualLightData(out var punctualLightData);
            m_Light.type = punctualLightData.Type;
            m_Light.color = punctualLightData.Color;
            m_Light.intensity = punctualLightData.Intensity;
            m_Light.range = punctualLightData.Range;
            m_Light.spotAngle = punctualLightData.OuterConeAngle;
            m_Light.innerSpotAngle = punctualLightData.InnerConeAngle;
        }

        public override int UnityLayer
        {
            get => m_GameObject.layer;
            set => m_GameObject.layer = value;
        }

        public override Mesh Mesh
        {
            get => throw new NotImplementedException("GOLightRenderer does not have a Mesh");
            set => throw new NotImplementedException("GOLightRenderer does not have a Mesh");
        }

        public override IStreamingMaterial[] Materials
        {
            get => throw new NotImplementedException("GOLightRenderer does not have IStreamingMaterials");
        }

        public override void SetMaterials(IStreamingMaterial[] materials)
        {
            throw new NotImplementedException("GOLightRenderer does not have IStreamingMaterials");
        }

        public override StreamingMetadata Metadata
        {
            set
            {
                base.Metadata = value;
                // The base setter runs first so that SetupLight reads the new metadata.
                SetupLight();
            }
        }

        /// <summary>
        /// Prepares the renderer for pool reuse by disabling and renaming it. It also removes any
        /// UnityIdComponent, so the next DefaultPresenterObject that wraps it adds a fresh
        /// component; Unity's Object.Destroy takes effect at the end of the frame.
        /// </summary>
        protected override void Release()
        {
            Enabled = false;
            Name = "Available";
            if (GameObject.TryGetComponent<UnityIdComponent>(out var unityIdComponent))
            {
                UnityEngine.Object.Destroy(unityIdComponent);
            }
        }
    }
}
