/*
 * An immutable triple of latitude, longitude and elevation, stored in one double3 as x, y and z in
 * that order. Equality compares the three doubles exactly.
 */
using System;
using UnityEngine;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    [Serializable]
    struct GeodeticCoordinates : IEquatable<GeodeticCoordinates>
    {
        public readonly double3 value;

        public GeodeticCoordinates(double latitude, double longitude, double elevation)
        {
            value = new double3(latitude, longitude, elevation);
        }

        public double Latitude => value.x;
        public double Longitude => value.y;
        public double Elevation => value.z;

        public override string ToString()
        {
            // Prints longitude before latitude, the reverse of the storage order.
            return $"long: {Longitude}, lat: {Latitude}, elev: {Elevation}";
        }

        public static bool operator==(GeodeticCoordinates lhs, GeodeticCoordinates rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator!=(GeodeticCoordinates lhs, GeodeticCoordinates rhs)
        {
            return !(lhs == rhs);
        }
        
        public override bool Equals(object obj)
        {
            if (obj is GeodeticCoordinates other)
            {
                return Equals(other);
            }
            
            return false;
        }
        
        public bool Equals(GeodeticCoordinates other)
        {
            // An exact comparison: values that differ by any rounding error are unequal, and a NaN
            // component makes a value unequal even to itself.
            return Latitude == other.Latitude &&
                Longitude == other.Longitude &&
                Elevation == other.Elevation;
        }
        
        public override int GetHashCode()
        {
            // Mixes the three component hashes with fixed multipliers. The int arithmetic wraps on
            // overflow in the default unchecked context.
            return (((3079 * 2957 + Latitude.GetHashCode()) * 5003 + Longitude.GetHashCode()) * 1151 +
                    Elevation.GetHashCode());
        }
    }
}
