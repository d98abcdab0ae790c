/*
 * Identifies a material by its lighting and alpha mode, with equality over both fields.
 */
using System;

namespace Unity.Cloud.DataStreaming.Runtime
{
    public readonly struct MaterialType : IEquatable<MaterialType>
    {
        public readonly MaterialLighting Lighting;
        public readonly MaterialAlphaMode AlphaMode;

        internal MaterialType(MaterialLighting lighting, MaterialAlphaMode alphaMode)
        {
            Lighting = lighting;
            AlphaMode = alphaMode;
        }

        public override bool Equals(object obj) => obj is MaterialType other && Equals(other);

        public bool Equals(MaterialType other) => Lighting == other.Lighting && AlphaMode == other.AlphaMode;

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplication binds before XOR, so this is Lighting ^ (397 * AlphaMode); with
                // hashes 1 and 2 that is 1 ^ 794 = 795. Unchecked lets the product wrap instead of
                // throwing.
                return Lighting.GetHashCode() ^ 397 * AlphaMode.GetHashCode();
            }
        }
    }
}
