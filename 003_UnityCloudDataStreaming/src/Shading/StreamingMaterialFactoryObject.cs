/*
 * Base asset for material factories: subclasses create the factory, and
 * InstantiateWithSpecialMaterials has that factory create its special materials before returning
 * it.
 */
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Shading
{
    abstract class StreamingMaterialFactoryObject : ScriptableObject
    {
        internal const int k_AssetMenuOrder = 101;

        protected abstract StreamingMaterialFactory Instantiate();

        internal StreamingMaterialFactory InstantiateWithSpecialMaterials()
        {
            var instance = Instantiate();
            instance.InstantiateSpecialMaterials();
            return instance;
        }
    }
}
