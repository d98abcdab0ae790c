// Stand-in for glTFast's instantiation: the instantiator interface the importer builds scenes through, mesh results, and the instantiator that makes GameObjects.
using System.Collections.Generic;
using GLTFast.Schema;
using UnityEngine;

namespace GLTFast
{
    /// <summary>
    /// An engine mesh made from glTF mesh <see cref="meshIndex"/>: sub-mesh i is primitive
    /// <c>primitiveIndices[i]</c>, drawn with glTF material <c>materialIndices[i]</c> (-1: the default
    /// material).
    /// </summary>
    public class MeshResult
    {
        public readonly int meshIndex;
        public readonly int[] primitiveIndices;
        public readonly int[] materialIndices;
        public readonly Mesh mesh;

        public MeshResult(int meshIndex, int[] primitiveIndices, int[] materialIndices, Mesh mesh)
        {
            this.meshIndex = meshIndex;
            this.primitiveIndices = primitiveIndices;
            this.materialIndices = materialIndices;
            this.mesh = mesh;
        }
    }

    /// <summary>
    /// Receives a scene from <see cref="GltfImportBase.InstantiateMainSceneAsync"/>: BeginScene, then
    /// each node parent first (CreateNode, SetNodeName, then its mesh and light), then EndScene.
    /// Transforms are local, in the engine's axes.
    /// </summary>
    public interface IInstantiator
    {
        void BeginScene(string name, uint[] rootNodeIndices);

        void CreateNode(uint nodeIndex, uint? parentIndex, Vector3 position, Quaternion rotation, Vector3 scale);

        void SetNodeName(uint nodeIndex, string name);

        /// <summary><paramref name="primitiveNumeration"/> counts the mesh results of one glTF mesh.</summary>
        void AddPrimitive(uint nodeIndex, string meshName, MeshResult meshResult, int primitiveNumeration);

        /// <summary>The light shines along the node's -z, as in glTF.</summary>
        void AddLightPunctual(uint nodeIndex, LightPunctual light);

        void EndScene(uint[] rootNodeIndices);
    }

    /// <summary>
    /// Builds a scene as GameObjects under a parent transform: one per node, with a MeshFilter and
    /// MeshRenderer for its mesh and a child "Light" turned to shine along the node's -z.
    /// </summary>
    public class GameObjectInstantiator : IInstantiator
    {
        readonly GltfImportBase m_Gltf;
        readonly Transform m_Parent;
        readonly InstantiationSettings m_Settings;
        readonly Dictionary<uint, GameObject> m_Nodes = new Dictionary<uint, GameObject>();
        Transform m_SceneTransform;

        public GameObjectInstantiator(GltfImportBase gltf, Transform parent, ICodeLogger logger = null,
            InstantiationSettings settings = null)
        {
            m_Gltf = gltf;
            m_Parent = parent;
            m_Settings = settings ?? new InstantiationSettings();
        }

        /// <summary>The scene's GameObject, or the parent when none was made.</summary>
        public Transform SceneTransform => m_SceneTransform;

        public void BeginScene(string name, uint[] rootNodeIndices)
        {
            m_Nodes.Clear();
            var creation = m_Settings.SceneObjectCreation;
            if (creation == SceneObjectCreation.Always ||
                (creation == SceneObjectCreation.WhenMultipleRootNodes && rootNodeIndices.Length > 1))
            {
                var scene = new GameObject(name ?? "Scene") { layer = m_Settings.Layer };
                scene.transform.SetParent(m_Parent, false);
                m_SceneTransform = scene.transform;
            }
            else
            {
                m_SceneTransform = m_Parent;
            }
        }

        public void CreateNode(uint nodeIndex, uint? parentIndex, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var go = new GameObject { layer = m_Settings.Layer };
            var parent = parentIndex.HasValue && m_Nodes.TryGetValue(parentIndex.Value, out var p) ? p.transform : m_SceneTransform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            go.transform.localScale = scale;
            m_Nodes[nodeIndex] = go;
        }

        public void SetNodeName(uint nodeIndex, string name)
        {
            m_Nodes[nodeIndex].name = name;
        }

        public void AddPrimitive(uint nodeIndex, string meshName, MeshResult meshResult, int primitiveNumeration)
        {
            var go = m_Nodes[nodeIndex];
            if (go.GetComponent<MeshFilter>() != null)
            {
                // A node gets one mesh; a further mesh result goes on a child.
                var child = new GameObject(meshName ?? go.name) { layer = m_Settings.Layer };
                child.transform.SetParent(go.transform, false);
                go = child;
            }

            go.AddComponent<MeshFilter>().sharedMesh = meshResult.mesh;
            var materials = new Material[meshResult.materialIndices.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                var index = meshResult.materialIndices[i];
                materials[i] = index >= 0 ? m_Gltf.GetMaterial(index) : m_Gltf.GetDefaultMaterial();
            }

            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        public void AddLightPunctual(uint nodeIndex, LightPunctual light)
        {
            var go = new GameObject(light.name ?? "Light") { layer = m_Settings.Layer };
            go.transform.SetParent(m_Nodes[nodeIndex].transform, false);
            go.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
            var component = go.AddComponent<Light>();
            component.type = light.type == LightPunctual.TypeDirectional ? LightType.Directional
                : light.type == LightPunctual.TypeSpot ? LightType.Spot : LightType.Point;
            component.color = new Color(light.color[0], light.color[1], light.color[2], 1);
            component.intensity = light.intensity;
            if (light.range > 0)
            {
                component.range = light.range;
            }

            if (light.spot != null)
            {
                component.spotAngle = light.spot.outerConeAngle * 2 * Mathf.Rad2Deg;
                component.innerSpotAngle = light.spot.innerConeAngle * 2 * Mathf.Rad2Deg;
            }
        }

        public void EndScene(uint[] rootNodeIndices)
        {
        }
    }
}
