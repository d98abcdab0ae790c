using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Controls the stage scale, rotation, and position during a demo session.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class TransformController : MonoBehaviour
    {
        /// <summary>
        /// Callback to add a new model to this <see cref="TransformController"/>'s hierarchy.
        /// </summary>
        public static Action<string, ITransformValuesAccessor> ModelAdded;
        
        /// <summary>
        /// Callback to remove a model from this <see cref="TransformController"/>'s hierarchy.
        /// </summary>
        public static Action<ITransformValuesAccessor> ModelRemoved;

        /// <summary>
        /// Maps each holder child transform to the streamed model whose values it pushes.
        /// </summary>
        readonly Dictionary<Transform, ITransformValuesAccessor> m_Transforms = new();

        IStage m_Stage;

        /// <summary>
        /// Subscribes lifetime callbacks.
        /// </summary>
        void Awake()
        {
            m_Stage = null;
            // PlatformServices must already be created when this runs; the early execution order
            // lets it subscribe before other behaviours' Awake.
            PlatformServices.DataStreamer.StageCreated.Subscribe(OnStageCreated);
            PlatformServices.DataStreamer.StageDestroyed.Subscribe(OnStageDestroyed);

            ModelAdded += AddModelToTransform;
            ModelRemoved += RemoveModelTransform;
        }

        /// <summary>
        /// Unsubscribes lifetime callbacks.
        /// </summary>
        void OnDestroy()
        {
            ModelAdded -= AddModelToTransform;
            ModelRemoved -= RemoveModelTransform;
            PlatformServices.DataStreamer.StageCreated.Unsubscribe(OnStageCreated);
            PlatformServices.DataStreamer.StageDestroyed.Unsubscribe(OnStageDestroyed);
        }

        void Update()
        {
            if (m_Stage == null)
            {
                return;
            }

            // Only direct children are checked, and each one must have been added through
            // ModelAdded, or the dictionary lookup throws.
            foreach (Transform asset in transform)
            {
                if (!asset.hasChanged)
                {
                    continue;
                }

                // Resetting hasChanged means values are sent only when something has moved since
                // the last frame.
                asset.hasChanged = false;
                // Only the x component of scale is sent, so scale is treated as uniform.
                var values = new TransformValues(asset.localPosition, asset.localRotation, asset.localScale.x);
                m_Transforms[asset].Set(values);
            }

            // The stage transform is sent after the models, and only when this root has moved.
            if (!transform.hasChanged)
            {
                return;
            }

            transform.hasChanged = false;

            var transformValues = new TransformValues(transform.localPosition, transform.localRotation, transform.localScale.x);
            m_Stage.Transform.Set(transformValues);
        }

        void RemoveModelTransform(ITransformValuesAccessor accessor)
        {
            // First throws if the accessor was never added; the entry leaves with the destroyed
            // holder.
            var (holder, _) = m_Transforms.First(x => x.Value == accessor);
            m_Transforms.Remove(holder);
            Destroy(holder.gameObject);
        }

        void AddModelToTransform(string id, ITransformValuesAccessor model)
        {
            // The holder is named by the model id and placed under this transform so that Update
            // picks it up.
            var modelHolder = new GameObject(id);
            // Passing false keeps the local transform at its defaults rather than preserving world
            // position.
            modelHolder.transform.SetParent(transform, false);
            m_Transforms.Add(modelHolder.transform, model);
        }

        void OnStageDestroyed()
        {
            // Update does nothing while there is no stage.
            m_Stage = null;
        }

        void OnStageCreated(IStage newStage)
        {
            m_Stage = newStage;
        }
    }
}
