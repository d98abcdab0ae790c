// Stand-in for the Cloud SDK's Common library: the error for an argument that cannot be used.
using System;

namespace Unity.Cloud.Common
{
    /// <summary>
    /// An argument's value cannot be used.
    /// </summary>
    public class InvalidArgumentException : Exception
    {
        public InvalidArgumentException(string message) : base(message)
        {
        }
    }
}
