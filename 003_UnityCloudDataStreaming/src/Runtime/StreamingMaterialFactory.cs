/*
 * The base for material factories. Subclasses create streaming materials by type, and this class
 * hands out copies of special materials. Those templates are loaded lazily from one settings
 * resource on first request and stored in a dictionary keyed by type. A static helper chooses the
 * URP or HDRP factory resource from the active render pipeline and loads it.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Shading;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Factory to create materials.
    /// </summary>
    public abstract class StreamingMaterialFactory
    {
        /// <summary>
        /// These paths are loaded through Resources.Load.
        /// </summary>
        const string k_UrpMaterialFactoryPath = "DataStreaming/URP Material Factory";
        const string k_HdrpMaterialFactoryPath = "DataStreaming/HDRP Material Factory";
        const string k_SpecialMaterialSettingsPath = "DataStreaming/SpecialMaterialSettings";
        
        /// <summary>
        /// Guards InstantiateSpecialMaterials, which must run at most once per instance because
        /// Dictionary.Add throws on a key that is already present.
        /// </summary>
        bool m_SpecialMaterialsInstantiated = false;

        /// <summary>
        /// Create a streaming material with the associated <see cref="MaterialType"/>.
        /// </summary>
        /// <param name="type"> The type of the material to create.</param>
        public abstract IStreamingMaterial InstantiateMaterial(MaterialType type);

        /// <summary>
        /// Create a <see cref="Material"/> instance with the associated <see cref="SpecialMaterialType"/>. 
        /// </summary>
        /// <param name="type">The material type.</param>
        internal UnityEngine.Material InstantiateSpecialMaterial(SpecialMaterialType type)
        {
            if (!m_SpecialMaterialsInstantiated)
            {
                InstantiateSpecialMaterials();
            }
            // Returns a new Material copied from the template, so callers can change or destroy it
            // without affecting the shared one. A type missing from the settings throws
            // KeyNotFoundException.
            return new UnityEngine.Material(m_SpecialMaterialDict[type]);
        }

        internal static StreamingMaterialFactory GetCurrentDefaultMaterialFactory()
        {
            // An unsupported render pipeline throws NotSupportedException before anything is
            // loaded.
            return Resources.Load<StreamingMaterialFactoryObject>(GetCurrentDefaultMaterialFactoryPath()).InstantiateWithSpecialMaterials();
        }

        internal void InstantiateSpecialMaterials()
        {
            foreach (var specialMaterial in Resources
                         .Load<SpecialMaterialSettings>(k_SpecialMaterialSettingsPath).SpecialMaterialObjectList)
            {
                // A settings list that contains the same material type twice throws here.
                m_SpecialMaterialDict.Add(specialMaterial.MaterialType, specialMaterial.Material);
            }

            // Set only after every entry has been added, so a failure partway through leaves it
            // false.
            m_SpecialMaterialsInstantiated = true;
        }

        static string GetCurrentDefaultMaterialFactoryPath()
        {
            // A null default pipeline means Unity's built-in renderer is active, and no factory
            // path exists for it.
            if (GraphicsSettings.defaultRenderPipeline  == null)
            {
                throw new NotSupportedException("DataStreaming package supports only URP and HDRP. Configure one of" +
                                                " these two render pipelines in your project settings for DataStreaming" +
                                                " to work properly.");
            }

            // Matching uses only the pipeline asset's type name, so a subclass of either asset
            // type with a different name falls to the default case and throws.
            string renderPiplineName = GraphicsSettings.defaultRenderPipeline.GetType().Name;
            switch(renderPiplineName)
            {
                case "HDRenderPipelineAsset":
                    return k_HdrpMaterialFactoryPath;
                case "UniversalRenderPipelineAsset":
                    return k_UrpMaterialFactoryPath;
                default:
                    throw new NotSupportedException("DataStreaming package does not support " + renderPiplineName +
                                                    ". You need to provide your custom StreamingMaterialFactory to use DataStreaming" +
                                                    " with a custom render pipeline.");
            }

        }

        /// <summary>
        /// Template materials per special type, filled once; InstantiateSpecialMaterial returns
        /// only copies of them.
        /// </summary>
        readonly Dictionary<SpecialMaterialType, UnityEngine.Material> m_SpecialMaterialDict = new();
    }
}
