using System.Linq;
using Unity.Cloud.Assets;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// ScriptableObject to store asset types and their corresponding icons.
    /// </summary>
    [CreateAssetMenu(menuName = "UC/Assets/AssetPlaceHolderScriptableObject")]
    public class AssetTypeIcons : ScriptableObject
    {
        /// <summary>
        /// Keep one entry with AssetType.Other here, since it is the fallback for every type
        /// without its own icon.
        /// </summary>
        [Tooltip("Array of asset placeholders containing asset types and their corresponding icons.")]
        [SerializeField]
        private AssetPlaceHolder[] assetPlaceHolders;

        /// <summary>
        /// Retrieves the icon corresponding to the specified asset type.
        /// </summary>
        /// <param name="assetType">The type of asset.</param>
        /// <returns>The icon corresponding to the specified asset type, or the default asset type icon if not found.</returns>
        public Texture2D GetAssetTypeIcon(AssetType assetType)
        {
            // Find the icon corresponding to the specified asset type
            var placeHolder = assetPlaceHolders.FirstOrDefault(x => x.assetType == assetType);
            // FirstOrDefault yields null when no placeholder matches, so this falls through to the
            // Other entry; an empty or unassigned array gives null either way, or throws if the
            // array is null.
            if (placeHolder != null)
            {
                // The first matching placeholder wins, so a duplicated asset type is served by
                // whichever entry appears earliest in the array.
                return placeHolder.assetTypeIcon;
            }

            // If the icon for the specified asset type is not found, return the default asset type icon (Other)
            return assetPlaceHolders.FirstOrDefault(x => x.assetType == AssetType.Other)?.assetTypeIcon;
        }
    }
}
