/*
 * Adapts a getter and setter delegate pair to ITransformValuesAccessor, so callers can read and
 * write transform values without holding the object that stores them. Each call invokes its
 * delegate directly, with no caching.
 */
using System;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Presentation
{
    internal class TransformValuesAccessor : ITransformValuesAccessor
    {
        private readonly Func<TransformValues> m_Getter;
        private readonly Action<TransformValues> m_Setter;

        public TransformValuesAccessor(Func<TransformValues> getter, Action<TransformValues> setter)
        {
            m_Getter = getter;
            m_Setter = setter;
        }

        public TransformValues Get()
        {
            return m_Getter.Invoke();
        }

        public void Set(TransformValues transformValues)
        {
            m_Setter.Invoke(transformValues);
        }
    }
}
