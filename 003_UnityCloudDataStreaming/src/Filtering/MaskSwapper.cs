/*
 * Applies a prepared batch of mask changes: Swap sets each material's new mask and texture
 * coordinate, releases the mask it replaced, then runs the callbacks.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Filtering
{
    internal sealed class MaskSwapper : IMaskSwapper
    {
        private static readonly UCLogger k_Logger = LoggerProvider.GetLogger<MaskSwapper>();
        private readonly List<MaskSwap> m_Swaps;
        private readonly List<Action> m_Callbacks;

        public MaskSwapper(List<MaskSwap> swaps, List<Action> callbacks)
        {
            m_Swaps = swaps;
            m_Callbacks = callbacks;
        }

        /// <summary>
        /// After Swap the list is empty, so Dispose releases only new masks that were never swapped
        /// in.
        /// </summary>
        public void Dispose()
        {
            foreach (var swap in m_Swaps)
            {
                swap.NewMask?.ReleaseMask();
            }
            
            m_Swaps.Clear();
            m_Callbacks.Clear();
        }

        public void Swap()
        {
            foreach (var swap in m_Swaps)
            {
                swap.Material.SetMask(swap.NewMask, swap.NewTextureCoord);
                swap.CurrentMask?.ReleaseMask();
            }

            foreach (var callback in m_Callbacks)
            {
                try
                {
                    // An exception is logged and not rethrown, so one failing callback doesn't
                    // stop the rest.
                    callback();
                }
                catch (Exception e)
                {
                    k_Logger.LogError(e);
                }
            }
            
            // Only the swaps are cleared; the callbacks stay, so a second Swap runs them again.
            m_Swaps.Clear();
        }
    }
}
