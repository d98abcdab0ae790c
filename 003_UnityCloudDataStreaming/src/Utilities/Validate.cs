/*
 * Argument guards that return silently when a value passes and otherwise throw through ThrowHelper
 * with the parameter name and the bounds. Comparisons use plain relational operators, so a NaN
 * double or float fails every comparison and passes the range checks.
 */
using System;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Utilities
{
    static class Validate
    {
        public static void IsNotNull(object value, string paramName)
        {
            if (value == null)
            {
                ThrowHelper.ThrowArgumentNull(paramName);
            }
        }

        /// <summary>
        /// First tests value == null, then the implicit bool conversion of UnityEngine.Object, and
        /// throws the Unity-specific argument-null exception only in that second case.
        /// </summary>
        public static void IsNotNullUnity(UnityEngine.Object value, string paramName)
        {
            if (value == null)
            {
                ThrowHelper.ThrowArgumentNull(paramName);
            }
            else if (!value)
            {
                ThrowHelper.ThrowArgumentNullUnity(paramName);
            }
        }

        public static void IsGreater(double value, double expected, string paramName)
        {
            // Strict check: a value equal to expected throws, e.g. 0 against 0.
            if (value <= expected)
            {
                ThrowHelper.ThrowArgumentOutOfRange_Greater(value, expected, paramName);
            }
        }

        public static void IsGreater(float value, float expected, string paramName)
        {
            if (value <= expected)
            {
                ThrowHelper.ThrowArgumentOutOfRange_Greater(value, expected, paramName);
            }
        }

        public static void IsGreater(Vector3 value, Vector3 expected, string paramName)
        {
            // Every component must be strictly greater; (1, 2, 3) against (0, 2, 0) throws because
            // y is only equal.
            if (value.x <= expected.x || value.y <= expected.y || value.z <= expected.z)
            {
                ThrowHelper.ThrowArgumentOutOfRange_Greater(value, expected, paramName);
            }
        }

        public static void IsGreaterOrEqual(Vector3 value, Vector3 expected, string paramName)
        {
            // Equal components pass; the check fails if any single component is smaller.
            if (value.x < expected.x || value.y < expected.y || value.z < expected.z)
            {
                ThrowHelper.ThrowArgumentOutOfRange_GreaterOrEqual(value, expected, paramName);
            }
        }

        public static void IsGreaterOrEqual(Unity.Mathematics.double3 value, Unity.Mathematics.double3 expected, string paramName)
        {
            if (value.x < expected.x || value.y < expected.y || value.z < expected.z)
            {
                ThrowHelper.ThrowArgumentOutOfRange_GreaterOrEqual(value, expected, paramName);
            }
        }

        public static void IsGreaterOrEqual(System.TimeSpan value, System.TimeSpan expected, string paramName)
        {
            // Equal durations pass; only a shorter TimeSpan throws.
            if (value < expected)
            {
                ThrowHelper.ThrowArgumentOutOfRange_GreaterOrEqual(value, expected, paramName);
            }
        }

        public static void IsBetweenOrEqual(double value, double minimum, double maximum, string paramName)
        {
            // Both bounds are inclusive, so 5 in [0, 5] passes while 5.01 throws. Passing minimum
            // greater than maximum makes every value throw.
            if (value > maximum || value < minimum)
            {
                ThrowHelper.ThrowArgumentOutOfRange_BetweenOrEqual(value, minimum, maximum, paramName);
            }
        }

        public static void IsBetweenOrEqual(float value, float minimum, float maximum, string paramName)
        {
            if (value > maximum || value < minimum)
            {
                ThrowHelper.ThrowArgumentOutOfRange_BetweenOrEqual(value, minimum, maximum, paramName);
            }
        }

        public static void IsBetweenOrEqual(int value, int minimum, int maximum, string paramName)
        {
            if (value > maximum || value < minimum)
            {
                ThrowHelper.ThrowArgumentOutOfRange_BetweenOrEqual(value, minimum, maximum, paramName);
            }
        }
    }
}
