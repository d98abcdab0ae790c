/*
 * Throw helpers for argument and state checks. Each method builds one exception type with a fixed
 * message format and always throws it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Utilities
{
    static class ThrowHelper
    {
        /// <summary>
        /// DoesNotReturn tells nullable flow analysis that nothing after the call runs, so a null
        /// check that ends in one of these methods counts as proof of non-null afterwards.
        /// </summary>
        [DoesNotReturn]
        public static void ThrowArgumentNull(string paramName)
        {
            throw new ArgumentNullException(paramName);
        }

        [DoesNotReturn]
        public static void ThrowArgumentNullUnity(string paramName)
        {
            throw new ArgumentNullException(paramName, "The Unity native object has been destroyed.");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_Greater(double actual, double expected, string paramName)
        {
            // The actual value is stored on the exception and appended to its message. The
            // expected bound is formatted with the current culture by the string interpolation.
            throw new ArgumentOutOfRangeException(paramName, actual, $"Must be greater than {expected}.");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_Greater(float actual, float expected, string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName, actual, $"Must be greater than {expected}.");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_Greater(Vector3 actual, Vector3 expected, string paramName)
        {
            // The Vector3 is boxed as the actual value, and the bound is written using Vector3's
            // own ToString formatting.
            throw new ArgumentOutOfRangeException(paramName, actual, $"Must be greater than {expected}.");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_GreaterOrEqual(TimeSpan actual, TimeSpan expected, string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName, actual, $"Must be greater or equal to {expected}.");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_GreaterOrEqual(Vector3 value, Vector3 expected, string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName, value, $"Must be greater than or equal to {expected}.");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_GreaterOrEqual(double3 value, double3 expected, string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName, value, $"Must be greater than or equal to {expected}.");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_BetweenOrEqual(double value, double minimum, double maximum, string paramName)
        {
            // Bounds are shown as inclusive: a value of 11 with minimum 0 and maximum 10 produces
            // "Must be in the range [0, 10]."
            throw new ArgumentOutOfRangeException(paramName, value, $"Must be in the range [{minimum}, {maximum}].");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_BetweenOrEqual(float value, float minimum, float maximum, string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName, value, $"Must be in the range [{minimum}, {maximum}].");
        }

        [DoesNotReturn]
        public static void ThrowArgumentOutOfRange_BetweenOrEqual(int value, int minimum, int maximum, string paramName)
        {
            throw new ArgumentOutOfRangeException(paramName, value, $"Must be in the range [{minimum}, {maximum}].");
        }

        /// <summary>
        /// Takes the message first and the parameter name second, matching the order of
        /// ArgumentException's constructor.
        /// </summary>
        [DoesNotReturn]
        public static void ThrowArgumentException(string message, string paramName)
        {
            throw new ArgumentException(message, paramName);
        }

        /// <summary>
        /// This helper and the next take only a message, with no parameter name.
        /// </summary>
        [DoesNotReturn]
        public static void ThrowInvalidOperationException(string message)
        {
            throw new InvalidOperationException(message);
        }

        [DoesNotReturn]
        public static void ThrowNotSupportedException(string message)
        {
            throw new NotSupportedException(message);
        }
    }
}
