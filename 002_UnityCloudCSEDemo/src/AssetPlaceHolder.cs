using System;
using Unity.Cloud.Assets;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// The icon shown for assets of one type that have no thumbnail.
    /// </summary>
    [Serializable]
    public class AssetPlaceHolder
    {
        public AssetType assetType;
        public Texture2D assetTypeIcon;
    }
}
