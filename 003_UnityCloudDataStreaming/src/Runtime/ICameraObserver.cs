/*
 * Extends a stage observer with a screen-space error value that can be read and set.
 */
namespace Unity.Cloud.DataStreaming.Runtime
{
    public interface ICameraObserver : IStageObserver
    {
        float ScreenSpaceError { get; set; }
    }
}
