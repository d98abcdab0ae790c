/*
 * A single shared generator that hands out increasing render object ids, starting at 10.
 */
namespace Unity.Cloud.DataStreaming.Decoding
{
    class UUIDGenerator
    {
        static readonly object s_Lock = new();
        long m_Current = 10;

        public static UUIDGenerator Instance { get; } = new();

        UUIDGenerator(){}

        public RenderObjectId GetRenderObjectId()
        {
            lock (s_Lock)
            {
                // The lock makes the read and increment one atomic step across threads.
                return (RenderObjectId)m_Current++;
            }   
        }
    }
}
