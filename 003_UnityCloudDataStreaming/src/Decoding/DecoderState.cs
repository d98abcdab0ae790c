/*
 * Tracks whether a decoder has been through an evaluation pass. It subscribes to the decoder's
 * StateChanged event when constructed. Entering Evaluating is recorded, and a later Idle marks the
 * pass as evaluated. Entering Processing clears both flags. Dispose must be called to unsubscribe.
 */
using System;

namespace Unity.Cloud.DataStreaming.Decoding
{
    sealed class DecoderState:IDisposable
    {
        bool m_Disposed;
        readonly DataSourceDecoder m_Decoder;
        bool m_Evaluating;
        bool m_Evaluated;

        public DecoderState(DataSourceDecoder decoder)
        {
            m_Decoder = decoder;
            decoder.StateChanged += OnStateChanged;
        }

        public bool WasEvaluated()
        {
            // True only after Evaluating is followed by Idle with no Processing in between. For
            // example, Evaluating then Idle gives true, while Evaluating, Processing, Idle gives
            // false. Later Idle events keep it true.
            return m_Evaluated && m_Evaluating;
        }

        void OnStateChanged(DataSourceDecoder.State state)
        {
            switch (state)
            {
                case DataSourceDecoder.State.Processing:
                    m_Evaluating = false;
                    m_Evaluated = false;
                    break;
                case DataSourceDecoder.State.Evaluating:
                    m_Evaluating = true;
                    break;
                case DataSourceDecoder.State.Idle:
                    if (m_Evaluating)
                    {
                        m_Evaluated = true;
                    }
                    break;
                // Processed follows Processing, which already cleared the result.
                case DataSourceDecoder.State.Processed:
                    break;
                default:
                    // Only a value outside the enum throws.
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }
        }

        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }

            // The flag makes a second Dispose return early instead of unsubscribing twice.
            m_Disposed = true;
            m_Decoder.StateChanged-= OnStateChanged;
        }
    }
}
