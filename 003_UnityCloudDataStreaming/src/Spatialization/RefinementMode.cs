/*
 * Lists the two refinement modes: add and replace.
 */
namespace Unity.Cloud.DataStreaming.Spatialization
{
    enum RefinementMode
    {
        Add,
        Replace
    }
}
