/*
 * Lists the lighting choices: default, lit or unlit.
 */
namespace Unity.Cloud.DataStreaming.Shading
{
    internal enum LightingType
    {
        Default,
        Lit,
        Unlit
    }
}
