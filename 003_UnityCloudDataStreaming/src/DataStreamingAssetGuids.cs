/*
 * Holds constant GUID strings for the HDRP, URP and built-in pipeline material factory assets.
 */
namespace Unity.Cloud.DataStreaming
{
    static class DataStreamingAssetGuids
    {
        public const string HDRPMaterialFactory = "ec6a9821a6ae4701a7c8c071a6f9abf9";
        public const string URPMaterialFactory = "f504a269f6ff496a883d399cd665bd87";
        public const string BuiltinMaterialFactory = "ec52402020a7467eb431ae9dbe9e4765";
    }
}
