/*
 * Models a 3D Tiles tileset document as plain classes and adapts its tiles to the streaming
 * hierarchy. Tile implements IHierarchyNode. It turns its bounding volume into axis-aligned double
 * bounds, its column-major transform array into a matrix and its content entries into URIs
 * resolved against a base. It also turns its refine string into a refinement mode. Children are
 * yielded lazily, and each one takes its parent's source/Unity conversion functions as it is
 * visited, so those functions only need to be set on the root. Tileset holds the root tile and the
 * tileset-wide metadata.
 */
using Unity.Cloud.DataStreaming.Spatialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using Math = System.Math;

namespace Unity.Cloud.DataStreaming.HierarchyLoader
{
    // Compliance to CesiumJs and OGC Web Service (OWS) Cesium3dTiles v1.1
    // https://github.com/CesiumGS/3d-tiles/
    // https://github.com/OGCUnapproved/3DTiles_Specs/blob/master/specification/TileFormats/EllipsoidRegion/README.md
    internal static class HlodSchema
    {
        internal class Asset
        {
            public AssetExtras Extras { get; set; }
            public string Version { get; set; }
        }

        internal class AssetExtras
        {
            public string SyncServiceVersion { get; set; }
        }

        internal class BoundingVolume
        {
            public double[] Box { get; set; }
            public double[] Region { get; set; }
            public double[] Sphere { get; set; }

            /// <summary>
            /// Checks Box first, then Sphere, then Region, so when several are present the first
            /// non-null one wins; a volume with none of them throws. Box and Sphere are mapped
            /// through the tile transform, while Region is geographic and ignores it.
            /// </summary>
            public DoubleBounds ToDoubleBounds(double4x4 transform)
            {
                if (Box != null)
                {
                    return ConvertBoxToDoubleBounds(transform);
                }

                if (Sphere != null)
                {
                    return ConvertSphereToDoubleBounds(transform);
                }

                if (Region != null)
                {
                    return ConvertRegionToDoubleBounds();
                }

                throw new InvalidOperationException("No bounding volume has been defined");
            }

            DoubleBounds ConvertBoxToDoubleBounds(double4x4 transform)
            {
                var volume = Box;
                // A box needs exactly 12 values, a center followed by three half-axis vectors; any
                // other length throws and lists the values it got.
                if (volume.Length != 12)
                {
                    throw new InvalidOperationException("Invalid Box Volume: " + string.Join(",", volume));
                }

                var center = new double3(volume[0], volume[1], volume[2]);
                var halfX = new double3(volume[3], volume[4], volume[5]);
                var halfY = new double3(volume[6], volume[7], volume[8]);
                var halfZ = new double3(volume[9], volume[10], volume[11]);
                // Sums the absolute values of the three half-axes per component, giving the
                // axis-aligned extent of the oriented box. For example, half-axes (2,0,0), (0,-3,0),
                // (1,0,4) give half-size (3,3,4), so the size is (6,6,8).
                var halfSize = AbsSum(halfX, halfY, halfZ);
                // The axis-aligned bounds are built in tile space first, then mapped through the
                // tile transform.
                return DoubleBounds.Transform3x4(new DoubleBounds(center, 2 * halfSize), transform);
            }

            DoubleBounds ConvertSphereToDoubleBounds(double4x4 transform)
            {
                var volume = Sphere;
                const int kSphereVolumeLength = 4;
                // The four values are center x, y, z and the radius.
                if (volume.Length != kSphereVolumeLength)
                {
                    throw new InvalidOperationException($"Invalid Sphere Volume: [{volume.Length}] {string.Join(",", volume)}");
                }

                var center = new double3(volume[0], volume[1], volume[2]);
                var radius = volume[3];
                // The size is the sphere's full width, twice its radius.
                return DoubleBounds.Transform3x4(new DoubleBounds(center, 2 * new double3(radius, radius, radius)), transform);
            }

            DoubleBounds ConvertRegionToDoubleBounds()
            {
                var region = Region;
                const int kRegionLength = 6;
                // The six values are west, south, east and north in radians, followed by the
                // minimum and maximum height.
                if (region.Length != kRegionLength)
                {
                    throw new InvalidOperationException("Region bounding volume is expected to have exactly 6 values");
                }

                // The four angles go from radians to degrees while the heights pass through
                // unchanged; for example region[0] = π/2 gives west = 90.
                var west = math.degrees(region[0]);
                var south = math.degrees(region[1]);
                var east = math.degrees(region[2]);
                var north = math.degrees(region[3]);
                var minHeight = region[4];
                var maxHeight = region[5];
                // The arguments are reordered: the converter takes south, north, west, east rather
                // than the array's west, south, east, north order.
                return Wgs84.ConvertRegionBoundingVolume(south, north, west, east, minHeight, maxHeight);
            }

            // Tileset Reference: https://github.com/CesiumGS/3d-tiles/tree/main/specification#bounding-volume
            // Properties:
            // Box is an array of 12 numbers that define an oriented bounding box in right-handed 3-axis (x, y, z) Cartesian coordinate system where the z-axis is up.
            // The first three elements define the x, y, and z values for the center of the box.
            // The next three elements (with indices 3, 4, and 5) define the x-axis direction and half-length.
            // The next three elements (with indices 6, 7, and 8) define the y-axis direction and half-length.
            // The last three elements (indices 9, 10, and 11) define the z-axis direction and half-length.
            // The box is not necessarily axis-aligned.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            static double3 AbsSum(double3 a, double3 b, double3 c)
            {
                // Taking absolute values first means the sign of each half-axis direction does not
                // shrink the extent.
                a = math.abs(a);
                b = math.abs(b);
                c = math.abs(c);
                return a + b + c;
            }
        }

        internal class Content
        {
            /// <summary>
            /// Both property names are accepted for the content location; GetUri chooses between
            /// them.
            /// </summary>
            public string Uri { get; set; }
            public string Url { get; set; }

            public string GetUri()
            {
                // Uri takes precedence and Url is read only when Uri is null; the result is null
                // when both are null.
                return Uri ?? Url;
            }
        }

        internal class Extensions { }

        internal class Properties { }

        /// <summary>
        /// One tile of the tileset seen as an IHierarchyNode; its two Func properties carry the
        /// coordinate conversions down the tree.
        /// </summary>
        internal class Tile : IHierarchyNode
        {
            public BoundingVolume BoundingVolume { get; set; }
            public Tile[] Children { get; set; }
            public Content Content { get; set; }
            public Content[] Contents { get; set; }
            public float GeometricError { get; set; }

            DoubleBounds IHierarchyNode.GetBoundingVolume(double4x4 transform)
            {
                return BoundingVolume.ToDoubleBounds(transform);
            }

            IEnumerable<IHierarchyNode> IHierarchyNode.GetChildren()
            {
                // A leaf tile with no Children array yields nothing.
                if (Children != null)
                {
                    for (var i = 0; i < Children.Length; i++)
                    {
                        var child = Children[i];
                        // Each child gets the parent's conversion functions only when it is
                        // yielded, so a subtree receives them as it is enumerated from the root
                        // down. Reading a child straight from Children skips this step.
                        child.ToUnityFromSource = ToUnityFromSource;
                        child.ToSourceFromUnity = ToSourceFromUnity;
                        yield return child;
                    }
                }
            }

            float IHierarchyNode.GetGeometricError()
            {
                return GeometricError;
            }

            public RefinementMode GetRefinement(RefinementMode inherited)
            {
                // Matching goes through ToUpper, so "add", "Add" and "ADD" all give Add. A missing
                // or empty refine value takes the inherited mode, and any other string throws.
                return Refine?.ToUpper() switch
                {
                    "ADD" => RefinementMode.Add,
                    "REPLACE" => RefinementMode.Replace,
                    null => inherited,
                    "" => inherited,
                    _ => throw new InvalidOperationException("Invalid Refine Mode: " + Refine)
                };
            }

            /// <summary>
            /// Set on the root, and GetChildren copies them to each child. When they are unset, the
            /// IHierarchyNode conversion methods return the matrix unchanged.
            /// </summary>
            public Func<double4x4, double4x4> ToUnityFromSource { get; set; }
            public Func<double4x4, double4x4> ToSourceFromUnity { get; set; }

            double4x4 IHierarchyNode.GetTransform()
            {
                return TransformToDouble4X4();
            }

            IEnumerable<Uri> IHierarchyNode.GetUris(Uri baseUri)
            {
                // The single Content is used only when Contents is null or empty; when both are
                // absent the tile has no URIs.
                if (Contents == null || Contents.Length == 0)
                {
                    return Content != null ? new[] { ToUri(Content.GetUri(), baseUri) } : Array.Empty<Uri>();
                }

                // Entries whose Uri and Url are both null are dropped. The sequence is lazy, so
                // the URIs are rebuilt on each enumeration.
                return Contents.Select(each => each.GetUri()).Where(each => each != null).Select(each => ToUri(each, baseUri));
            }

            double4x4 IHierarchyNode.ToUnityFromSource(double4x4 matrix)
            {
                return ToUnityFromSource?.Invoke(matrix) ?? matrix;
            }

            double4x4 IHierarchyNode.ToSourceFromUnity(double4x4 matrix)
            {
                return ToSourceFromUnity?.Invoke(matrix) ?? matrix;
            }

            static Uri ToUri(string url, Uri baseUri)
            {
                // A relative string is resolved against baseUri, while an absolute string keeps
                // its own location. With no base, the string must be an absolute URI or the Uri
                // constructor throws.
                return baseUri != null ? new Uri(baseUri, url) : new Uri(url);
            }

            // Tileset Reference: https://github.com/CesiumGS/3d-tiles/tree/main/specification#tile-format
            // Property Reference: https://github.com/CesiumGS/3d-tiles/tree/main/specification#tileset-properties
            public string Refine { get; set; }
            public double[] Transform { get; set; }

            /// <summary>
            /// The Transform array is stored column by column, but the double4x4 constructor takes
            /// values row by row, so the array is read with a stride of four. For example, values
            /// 12, 13 and 14 set to 5, 6 and 7 end up in column 3 and translate by (5, 6, 7).
            /// </summary>
            public double4x4 TransformToDouble4X4()
            {
                var v = Transform;
                // A missing or empty transform means the tile adds no transform of its own.
                if (v == null || v.Length == 0)
                {
                    return double4x4.identity;
                }

                // Anything other than the full 16 values of a 4x4 matrix throws.
                if (v.Length != 16)
                {
                    throw new InvalidOperationException("Invalid Transform: " + string.Join(",", v));
                }

                // Right handed column matrix
                return new double4x4(v[0], v[4], v[8], v[12], v[1], v[5], v[9], v[13], v[2], v[6], v[10], v[14], v[3], v[7], v[11], v[15]);
            }
        }

        /// <summary>
        /// The top-level tileset document; GetRoot returns Root, which is null when the document
        /// has no root tile.
        /// </summary>
        internal class Tileset
        {
            public Asset Asset { get; set; }
            public float GeometricError { get; set; }
            public Extensions Extensions { get; set; }
            public string[] ExtensionsUsed { get; set; }
            public string[] ExtensionsRequired { get; set; }
            public Properties Properties { get; set; }
            public Tile Root { get; set; }

            public Tile GetRoot()
            {
                return Root;
            }
        }
    }
}
