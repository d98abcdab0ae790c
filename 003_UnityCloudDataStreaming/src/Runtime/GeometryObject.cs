using System;
using System.Threading;
using System.Threading.Tasks;
using GLTFast;
using Unity.Cloud.HighPrecision;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;
using double3 = Unity.Mathematics.double3;
using quaternion = Unity.Mathematics.quaternion;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Represent a gltf geometry object.
    /// </summary>
    public sealed class GeometryObject : IDisposable
    {
        readonly GltfImport m_GltfImport;
        readonly string m_Name;

        internal GeometryObject(GltfImport gltfImport, string name)
        {
            m_GltfImport = gltfImport;
            m_Name = name;
        }

        /// <summary>
        /// Instantiate this geometry into your scene.
        /// </summary>
        /// <param name="transformationMatrix">A TRS that will moved the geometry around the scene.</param>
        public async Task<GameObject> InstantiateAsync(double4x4 transformationMatrix,
            CancellationToken cancellationToken)
        {
            // The root stays inactive, so nothing shows before the transform is applied;
            // activating it is left to the caller.
            var objectRoot = new GameObject(m_Name);
            objectRoot.SetActive(false);
            var gameObjectInstantiator = new GameObjectInstantiator(m_GltfImport, objectRoot.transform, null,
                new InstantiationSettings { SceneObjectCreation = SceneObjectCreation.Never });
            try
            {
                if (!await m_GltfImport.InstantiateMainSceneAsync(gameObjectInstantiator, cancellationToken))
                {
                    throw new InvalidOperationException($"Unable to instantiate {m_Name}");
                }
            }
            catch
            {
                // A failed or cancelled instantiation leaves no root behind.
                UnityEngine.Object.Destroy(objectRoot);
                throw;
            }

            ApplyTransformationMatrix(objectRoot.transform, transformationMatrix);
            return objectRoot;
        }

        /// <inheritdoc cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            m_GltfImport.Dispose();
        }

        /// <summary>
        /// Apply a transformation matrix to a transform, while avoiding scaling issues.
        /// </summary>
        /// <param name="transform">The desired transform.</param>
        /// <param name="matrix">The the desired transformation matrix.</param>
        public static void ApplyTransformationMatrix(Transform transform, double4x4 matrix)
        {
            // An invalid TRS only logs a warning and leaves the transform as it is.
            if (!HPMath.ValidTRS(matrix))
            {
                Debug.LogWarning($"Cannot apply invalid TRS to {transform}", transform);
                return;
            }

            double3 translation = default;
            quaternion rotation = default;
            float3 scale = default;

            HPMath.GetTRS(matrix, ref translation, ref rotation, ref scale);

            // Translation is converted from double to single precision, so very large coordinates
            // lose accuracy.
            transform.localPosition = translation.ToVector3();
            transform.localRotation = rotation;
            transform.localScale = scale;
        }
    }
}
