/*
 * A named node with a settable local transform and a read-only world transform. Its transform can
 * be set from transform values or a matrix, and it creates presenter objects by type.
 */
using Unity.Mathematics;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Presentation
{
    interface IPresenterNode
    {
        string Name { get; set; }
        TransformValues LocalTransform { get; set; }
        double4x4 WorldTransform { get; }

        IPresenterObject CreateObject(PresenterObjectType type);
        void SetTransform(TransformValues transform);
        void SetTransform(double4x4 transform);
    }
}
