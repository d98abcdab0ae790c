/*
 * Asset type, created from the editor's ScriptableObjects menu, that pairs each
 * SpecialMaterialType with the Material to use for it in a serialized list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Shading
{
    [CreateAssetMenu(fileName = "SpecialMaterialSettings", menuName = "ScriptableObjects/SpecialMaterialSettings")]
    class SpecialMaterialSettings : ScriptableObject
    {
        [Serializable]
        public struct SpecialMaterialObject
        {
            public SpecialMaterialType MaterialType;
            public Material Material;
        }
        
        public List<SpecialMaterialObject> SpecialMaterialObjectList;
    }
}
