/*
 * Lists the special material kinds: index, depth, mask and normal.
 */
namespace Unity.Cloud.DataStreaming.Shading
{
    internal enum SpecialMaterialType
    {
        Index,
        Depth,
        Mask,
        Normal
    }
}
