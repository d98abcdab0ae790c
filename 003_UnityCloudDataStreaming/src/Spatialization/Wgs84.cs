using System;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// The WGS 84 ellipsoid: geodetic coordinates, in degrees and metres above the ellipsoid, to
    /// earth-centred, earth-fixed (ECEF) positions, given in the scene's axes like every other
    /// tileset bound.
    /// </summary>
    static class Wgs84
    {
        const double k_SemiMajorAxis = 6378137.0;
        const double k_Flattening = 1.0 / 298.257223563;
        const double k_EccentricitySquared = k_Flattening * (2.0 - k_Flattening);

        /// <summary>
        /// Points sampled along each of latitude and longitude; the curved surface between them
        /// bulges by at most a few centimetres for a tile-sized region.
        /// </summary>
        const int k_SamplesPerAxis = 9;

        /// <summary>
        /// The axis-aligned bounds of a region, in degrees and metres. A west greater than east
        /// crosses the antimeridian. Besides a grid of sample points, the latitude of the equator
        /// and the longitudes of the four principal meridians are sampled when the region spans
        /// them, since the surface reaches its extremes there.
        /// </summary>
        public static DoubleBounds ConvertRegionBoundingVolume(double south, double north, double west, double east, double minHeight, double maxHeight)
        {
            if (east < west)
            {
                east += 360.0;
            }

            var min = new double3(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new double3(double.MinValue, double.MinValue, double.MinValue);

            void Include(double latitude, double longitude)
            {
                var low = ToSceneAxes(ToEcef(new GeodeticCoordinates(latitude, longitude, minHeight)));
                var high = ToSceneAxes(ToEcef(new GeodeticCoordinates(latitude, longitude, maxHeight)));
                min = math.min(min, math.min(low, high));
                max = math.max(max, math.max(low, high));
            }

            void IncludeLongitudes(double latitude)
            {
                for (var j = 0; j < k_SamplesPerAxis; j++)
                {
                    Include(latitude, west + (east - west) * j / (k_SamplesPerAxis - 1));
                }

                for (var meridian = -180.0; meridian <= 540.0; meridian += 90.0)
                {
                    if (meridian > west && meridian < east)
                    {
                        Include(latitude, meridian);
                    }
                }
            }

            for (var i = 0; i < k_SamplesPerAxis; i++)
            {
                IncludeLongitudes(south + (north - south) * i / (k_SamplesPerAxis - 1));
            }

            if (south < 0.0 && north > 0.0)
            {
                IncludeLongitudes(0.0);
            }

            return new DoubleBounds((min + max) * 0.5, max - min);
        }

        /// <summary>
        /// ECEF is right-handed: x towards latitude 0 and longitude 0, y towards longitude 90 east,
        /// z towards the north pole.
        /// </summary>
        static double3 ToEcef(GeodeticCoordinates coordinates)
        {
            var latitude = math.radians(coordinates.Latitude);
            var longitude = math.radians(coordinates.Longitude);
            var sinLatitude = Math.Sin(latitude);
            var cosLatitude = Math.Cos(latitude);
            // The prime vertical radius of curvature at this latitude.
            var radius = k_SemiMajorAxis / Math.Sqrt(1.0 - k_EccentricitySquared * sinLatitude * sinLatitude);
            var height = coordinates.Elevation;

            return new double3(
                (radius + height) * cosLatitude * Math.Cos(longitude),
                (radius + height) * cosLatitude * Math.Sin(longitude),
                (radius * (1.0 - k_EccentricitySquared) + height) * sinLatitude);
        }

        /// <summary>
        /// The same change of axes HlodContentLoader gives tiles: a right-handed, z-up (x, y, z)
        /// becomes the scene's left-handed, y-up (-x, z, -y).
        /// </summary>
        static double3 ToSceneAxes(double3 position)
        {
            return new double3(-position.x, position.z, -position.y);
        }
    }
}
