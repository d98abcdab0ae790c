/*
 * Builds a mask updater by instantiating the mask special material, wrapping it in a mask
 * generator, and pairing that generator with the given task runner.
 */
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;

namespace Unity.Cloud.DataStreaming.Filtering
{
    static class FilteringFactory
    {
        public static IMaskUpdater CreateMaskUpdater(StreamingMaterialFactory materialFactory, ITaskRunner runner)
        {
            return new MaskUpdater(new MaskGenerator(materialFactory.InstantiateSpecialMaterial(SpecialMaterialType.Mask)), runner);
        }
    }
}
