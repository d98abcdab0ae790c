/*
 * Tests the path from instance modifiers to masked materials, and the picker and state cache
 * beside it. In the first test, a modifier's visibility and highlight requests become an index
 * mask texture that is set on each material of a shown render object, and the generator's colour
 * array records one state per instance. Main-thread work is driven by Run, which sets the
 * streaming synchronization context and pumps its steps until the task ends. Swap runs one mask
 * batch, preparing the masks and then swapping them in, in that order. Every render object comes
 * from CreateRenderObject, whose index texture points pixels at positions in the instance array.
 */
using System.Diagnostics;
using System.Reflection;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Tests.Streaming;

[Collection("Engine")]
public sealed class FilteringPickingTests
{
    /// <summary>
    /// Instance ids in a fixed order; CreateRenderObject stores the array order, so k_A, k_B and
    /// k_C map to index 0, 1 and 2.
    /// </summary>
    static readonly InstanceId k_A = new("a");
    static readonly InstanceId k_B = new("b");
    static readonly InstanceId k_C = new("c");
    /// <summary>
    /// Property id of the colour array on the mask generator's material, where the tests read one
    /// colour per instance index.
    /// </summary>
    static readonly int k_MaskValues = Shader.PropertyToID("_MaskValues");
    static readonly Color32 k_Red = new(255, 0, 0, 200);

    /// <summary>Hides one instance and highlights another as they load, and records its calls.</summary>
    sealed class HideAndHighlightModifier : InstanceModifier
    {
        /// <summary>
        /// One entry per recorded call, such as "load a@2,b@2,c@2"; ids are sorted, so the text
        /// does not depend on the order the updater enumerates them.
        /// </summary>
        public readonly List<string> Calls = new();

        public override Task LoadAsync(ModelStreamId modelStreamId, IEnumerable<InstanceGeometricErrorState> states)
        {
            var ids = Record("load", states);
            // Only k_A is hidden and only k_B is highlighted, so the three instances end up with
            // three different mask states.
            InstanceUpdater.SetVisibility(modelStreamId, ids.Where(id => id == k_A), false);
            InstanceUpdater.SetHighlight(modelStreamId, ids.Where(id => id == k_B), k_Red);
            return Task.CompletedTask;
        }

        public override Task UnloadAsync(ModelStreamId modelStreamId, IEnumerable<InstanceGeometricErrorState> states)
        {
            Record("unload", states);
            return Task.CompletedTask;
        }

        public override Task UpdateAsync(ModelStreamId modelStreamId, IEnumerable<InstanceGeometricErrorState> states)
        {
            Record("update", states);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sorts the states by id string and returns the sorted ids even when nothing was recorded,
        /// so the Where filters in LoadAsync always get a list.
        /// </summary>
        List<InstanceId> Record(string call, IEnumerable<InstanceGeometricErrorState> states)
        {
            // The updater passes empty lists too; only calls with instances are recorded.
            var list = states.OrderBy(s => s.InstanceId.ToString()).ToList();
            if (list.Count > 0)
            {
                // Each state becomes "id@error", for example "b@2" for instance b at geometric
                // error 2.
                Calls.Add($"{call} {string.Join(",", list.Select(s => $"{s.InstanceId}@{s.GeometricError}"))}");
            }

            return list.Select(s => s.InstanceId).ToList();
        }
    }

    /// <summary>Builds SimpleMaterials with a mask texture slot; its special materials are plain ones.</summary>
    sealed class TestMaterialFactory : StreamingMaterialFactory
    {
        /// <summary>
        /// Builds one special material per SpecialMaterialType value, with a shader of the same
        /// name. The settings are registered under the resource path only while
        /// InstantiateSpecialMaterials runs, and the finally block removes them even if it throws,
        /// so later tests do not find them.
        /// </summary>
        public TestMaterialFactory()
        {
            var settings = ScriptableObject.CreateInstance<SpecialMaterialSettings>();
            settings.SpecialMaterialObjectList = Enum.GetValues<SpecialMaterialType>()
                .Select(type => new SpecialMaterialSettings.SpecialMaterialObject { MaterialType = type, Material = new Material(Shader.Find(type.ToString())) })
                .ToList();
            Resources.Register("DataStreaming/SpecialMaterialSettings", settings);
            try
            {
                InstantiateSpecialMaterials();
            }
            finally
            {
                Resources.Register("DataStreaming/SpecialMaterialSettings", null);
            }
        }

        /// <summary>
        /// The type is ignored and each call returns a new material. The only mask slots declared
        /// are the texture coordinate and "_MaskTex", which the first test reads back from the
        /// Unity material.
        /// </summary>
        public override IStreamingMaterial InstantiateMaterial(MaterialType type) => new SimpleMaterial(
            new Material(Shader.Find("Lit")),
            new[] { new StreamingShaderPropertyRangeAndVector(StreamingMaterialPropertyType.MaskTextureCoord, "_MaskTexCoord") },
            new[] { new StreamingShaderPropertyTexture(StreamingMaterialPropertyType.MaskTexture, "_MaskTex") },
            Array.Empty<StreamingShaderPropertyMode>());
    }

    [Fact]
    public void ModifierHidesAndHighlightsInstancesOfShownRenderObjects()
    {
        // Clears engine state left over from earlier tests before any object is made.
        PlayerLoop.Reset();
        var context = new StreamingSynchronizationContext();
        var runner = new TaskRunner(context);
        var factory = new TestMaterialFactory();
        var maskMaterial = new Material(Shader.Find("Mask"));
        using var maskUpdater = new MaskUpdater(new MaskGenerator(maskMaterial), runner);
        using var picker = new RenderingPicker(factory);
        using var presenter = new DefaultPresenterNode(new DefaultPresenter(), 0, new DataSourceCollection());
        // The lifecycle and the visibility executor share one mask updater, presenter and picker,
        // so a show through one is seen by the other.
        var lifecycle = new RenderObjectLifecycle(maskUpdater, presenter, picker, runner);
        var visibility = new VisibilityExecutor(maskUpdater, presenter, picker, context);
        var model = ModelStreamId.Create();
        // The model's root must exist in the presenter before any of its render objects are shown.
        presenter.CreateRoot(new ModelSource(model, null, null, LightingType.Default, default, 1f));
        var modifier = new HideAndHighlightModifier();
        // Registered before the render object is created, so the modifier receives the load of all
        // three instances.
        maskUpdater.Add(modifier);

        var root = CreateRenderObject(factory, model, 2f, new[] { k_A, k_B, k_C });
        var material = root.Children[0].Materials[0];
        Run(context, () => lifecycle.ExecuteOnRenderObjectCreatedAsync(root, default));
        Run(context, () => visibility.ChangeVisibilityAsync(new List<RenderObjectTransition> { new(root, true) }, default));

        // Geometric error 2 from CreateRenderObject appears as "@2". Showing the object adds no
        // recorded call.
        Assert.Equal(new[] { "load a@2,b@2,c@2" }, modifier.Calls);
        // The same IndexMask object is both what the material reports and the texture bound to its
        // "_MaskTex" slot.
        var mask = Assert.IsType<IndexMask>(material.GetMask());
        Assert.Same(mask, material.Material.UnityMaterial.GetTexture("_MaskTex"));
        var values = maskMaterial.GetColorArray(k_MaskValues);
        // Index 0 is a (hidden), index 1 is b (highlighted; k_Red's alpha of 200 is expected as
        // 100), index 2 is c (no state, default colour).
        Assert.Equal(new Color32(0, 0, 0, 255), (Color32)values[0]);
        Assert.Equal(new Color32(255, 0, 0, 100), (Color32)values[1]);
        Assert.Equal(default(Color32), (Color32)values[2]);

        // Shown again with no state left: the mask is taken off the materials at the swap, and the
        // callback runs then, not before.
        var completed = 0;
        // Queued only: the callback counter stays at 0 until a batch swaps the masks in.
        maskUpdater.SetVisibility(model, new[] { k_A }, true, () => completed++);
        maskUpdater.SetHighlight(model, new[] { k_B }, MaskState.Black);
        Assert.Equal(0, completed);
        // An empty transition list still runs a full batch, and that batch does the swap.
        Run(context, () => visibility.ChangeVisibilityAsync(new List<RenderObjectTransition>(), default));
        Assert.Equal(1, completed);
        Assert.Null(material.GetMask());

        // Hide first, then destroy; the destroy produces the unload of all three instances at the
        // error they were loaded at.
        Run(context, () => visibility.ChangeVisibilityAsync(new List<RenderObjectTransition> { new(root, false) }, default));
        Run(context, () => lifecycle.ExecuteOnRenderObjectDestroyingAsync(root, default));
        Assert.Equal("unload a@2,b@2,c@2", modifier.Calls.Last());
    }

    [Fact]
    public void RaycastOverShownPickablesMissesUnderTheStandIn()
    {
        PlayerLoop.Reset();
        var factory = new TestMaterialFactory();
        using var picker = new RenderingPicker(factory);
        using var presenter = new DefaultPresenterNode(new DefaultPresenter(), 0, new DataSourceCollection());
        var model = ModelStreamId.Create();
        presenter.CreateRoot(new ModelSource(model, null, null, LightingType.Default, default, 1f));
        var root = CreateRenderObject(factory, model, 1f, new[] { k_A });
        picker.AddPickable(presenter.CreatePresenterObject(root), root);
        picker.SetPickableEnabled(root, true);

        // Starts 5 units behind the origin and points along +z, with a 100-unit limit that covers
        // the render object. CreateRenderObject's mesh is a new Mesh with no vertices set.
        var ray = new DoubleRay(new double3(0, 0, -5), new double3(0, 0, 1));
        var hit = picker.RaycastAsync(ray, 100).Result;
        // The same ray with hidden instances excluded must miss as well.
        var visibleHit = picker.RaycastAsync(ray, 100, RaycastOptions.ExcludeHidden).Result;

        // A miss reports no model, no intersection and no instance.
        Assert.Equal(ModelStreamId.None, hit.ModelId);
        Assert.False(hit.HasIntersected);
        Assert.False(hit.HasInstance);
        Assert.False(visibleHit.HasIntersected);
    }

    [Fact]
    public void RemovedPickablesReleaseTheirMaterials()
    {
        PlayerLoop.Reset();
        var factory = new TestMaterialFactory();
        using var picker = new RenderingPicker(factory);
        var model = ModelStreamId.Create();
        var root = CreateRenderObject(factory, model, 1f, new[] { k_A });
        // Added with no presenter object; the picker entry still gets made.
        picker.AddPickable(null, root);
        // The picker's one entry, read as the raycast reads it.
        var entries = (System.Collections.IDictionary)typeof(RenderingPicker).GetField("m_DataByPickableId", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(picker);
        var entry = entries!.Values.Cast<object>().Single();
        // The pickable is read before removal, because once removed the picker no longer holds the
        // entry.
        var pickable = (IPickable)entry.GetType().GetField("Pickable")!.GetValue(entry);

        picker.RemovePickable(root);
        // One frame runs so that objects queued for destruction are destroyed before the check.
        PlayerLoop.RunFrame();

        // Unity's == is used because a destroyed Unity object compares equal to null while its
        // reference is not null; Assert.Null would fail.
        Assert.True(pickable.GetIndexMaterial() == null);
        Assert.True(pickable.GetNormalMaterial() == null);
    }

    [Fact]
    public void AVisibilityChangeThatThrowsOffTheStreamingContextFaultsItsTask()
    {
        var (context, maskUpdater, _) = CreateMaskUpdater();
        using var presenter = new FailingPresenterNode();
        // The streaming context is never set here, so the work starts off that context and the
        // failing presenter throws inside a main-thread step.
        var visibility = new VisibilityExecutor(maskUpdater, presenter, new RenderingPicker(new TestMaterialFactory()), context);

        var task = visibility.ChangeVisibilityAsync(new List<RenderObjectTransition>(), default);
        var watch = Stopwatch.StartNew();
        // Bounded to 5 seconds so a task that never completes fails the assertion instead of
        // hanging the run.
        while (!task.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(5))
        {
            // As each frame does, a failing step is caught and the next one runs.
            try { context.MainThreadProcess(); } catch (InvalidOperationException) { }
        }

        // Task.Exception is an AggregateException; the presenter's InvalidOperationException must
        // be its inner exception.
        Assert.IsType<InvalidOperationException>(task.Exception?.InnerException);
        maskUpdater.Dispose();
    }

    [Fact]
    public void AnInstanceUnloadedAndLoadedAgainIsAllocatedAtItsNewLevel()
    {
        var factory = new TestMaterialFactory();
        var model = ModelStreamId.Create();
        var cache = new InstanceStateCache();

        cache.Load(new RenderObjectId(1), CreateRenderObject(factory, model, 1f, new[] { k_A }));
        cache.Unload(new RenderObjectId(1));
        // Same model and instance, reloaded under a new render object id at geometric error 4
        // after the first was unloaded.
        cache.Load(new RenderObjectId(2), CreateRenderObject(factory, model, 4f, new[] { k_A }));

        var state = cache.GetState(model, k_A);
        // Expected as a fresh allocation at the new error (4), not an update carried over from the
        // unloaded error 1.
        Assert.Equal(CommandType.Allocate, state.CommandType);
        Assert.Equal(4f, state.GeometricError);
    }

    [Fact]
    public void InstanceMovingFromParentToChildIsUpdatedNotReloaded()
    {
        var (context, maskUpdater, _) = CreateMaskUpdater();
        var factory = new TestMaterialFactory();
        var modifier = new HideAndHighlightModifier();
        maskUpdater.Add(modifier);
        var model = ModelStreamId.Create();
        // The parent holds a and c at error 4; the child holds only a, at error 1.
        var parent = CreateRenderObject(factory, model, 4f, new[] { k_A, k_C });
        var child = CreateRenderObject(factory, model, 1f, new[] { k_A });
        // Both objects are registered with the updater before any batch, so the transitions in
        // Swap refer to known objects.
        maskUpdater.AddRenderObject(parent);
        maskUpdater.AddRenderObject(child);

        Swap(context, maskUpdater, (parent, true));
        // Child shown and parent hidden in one batch: c leaves and is unloaded, while a moves from
        // error 4 to 1 and is updated.
        Swap(context, maskUpdater, (child, true), (parent, false));
        // Removed while shown: its instances are unloaded with the next batch.
        maskUpdater.RemoveRenderObject(child);
        Swap(context, maskUpdater);

        // Four calls, in order: the parent's load, c's unload, a's move to the child's level, and
        // a's unload when the child is removed.
        Assert.Equal(new[] { "load a@4,c@4", "unload c@4", "update a@1", "unload a@1" }, modifier.Calls);
        maskUpdater.Dispose();
    }

    [Fact]
    public void MaskSharedByMaterialsIsReleasedOnce()
    {
        var (context, maskUpdater, _) = CreateMaskUpdater();
        var factory = new TestMaterialFactory();
        var model = ModelStreamId.Create();
        // One mesh with two materials, covering instances a and b; the other object covers only b.
        var twoMaterials = CreateRenderObject(factory, model, 1f, new[] { k_A, k_B }, materials: 2);
        var other = CreateRenderObject(factory, model, 1f, new[] { k_B });
        maskUpdater.AddRenderObject(twoMaterials);
        maskUpdater.AddRenderObject(other);
        Swap(context, maskUpdater, (twoMaterials, true), (other, true));

        // The first mask is set on both materials, and both release it when the second replaces it.
        maskUpdater.SetHighlight(model, new[] { k_A }, new Color32(0, 255, 0, 10));
        Swap(context, maskUpdater);
        // The mask after the first highlight, which both materials of the mesh must share.
        var first = twoMaterials.Children[0].Materials[0].GetMask();
        Assert.All(twoMaterials.Children[0].Materials, m => Assert.Same(first, m.GetMask()));
        maskUpdater.SetHighlight(model, new[] { k_A }, new Color32(0, 255, 0, 20));
        Swap(context, maskUpdater);

        // Returned to the pool once, so the next two masks are not the same texture.
        maskUpdater.SetHighlight(model, new[] { k_B }, k_Red);
        Swap(context, maskUpdater);
        // The texture released from both materials comes back from the pool for this mesh. The
        // other object gets a different IndexMask, which shows the texture was only returned to
        // the pool once.
        Assert.Same(first, twoMaterials.Children[0].Materials[0].GetMask());
        Assert.IsType<IndexMask>(other.Children[0].Materials[0].GetMask());
        Assert.NotSame(first, other.Children[0].Materials[0].GetMask());
        maskUpdater.Dispose();
    }

    sealed class FailingPresenterNode() : DefaultPresenterNode(new DefaultPresenter(), 0, new DataSourceCollection())
    {
        /// <summary>
        /// Every visibility change throws, which the fault-propagation test relies on.
        /// </summary>
        public override void ChangeVisibility(List<RenderObjectTransition> renderObjects) => throw new InvalidOperationException("The presenter failed.");
    }

    /// <summary>
    /// Resets the player loop, then builds a context, a mask material and an updater that runs its
    /// tasks on that context. The material is returned too, though callers here discard it.
    /// </summary>
    static (StreamingSynchronizationContext, MaskUpdater, Material) CreateMaskUpdater()
    {
        PlayerLoop.Reset();
        var context = new StreamingSynchronizationContext();
        var maskMaterial = new Material(Shader.Find("Mask"));
        return (context, new MaskUpdater(new MaskGenerator(maskMaterial), new TaskRunner(context)), maskMaterial);
    }

    /// <summary>A batch as the visibility executor runs it: masks prepared, then swapped in.</summary>
    static void Swap(StreamingSynchronizationContext context, MaskUpdater maskUpdater, params (RenderObjectData, bool)[] transitions)
    {
        var list = transitions.Select(t => new RenderObjectTransition(t.Item1, t.Item2)).ToList();
        // Masks are prepared through Run first; only then does Swap put them on the materials. The
        // swapper is disposed after the swap.
        using var swapper = Run(context, () => maskUpdater.UpdateMasksAsync(list, default));
        swapper.Swap();
    }

    /// <summary>A node root (as the node loader makes them) over one mesh whose index texture maps pixels to the instances.</summary>
    static RenderObjectData CreateRenderObject(StreamingMaterialFactory factory, ModelStreamId model, float geometricError, InstanceId[] instances, int materials = 1)
    {
        // The root carries only the geometric error in its metadata. The mesh data and materials
        // are on its single child.
        var root = new RenderObjectData(model, double4x4.identity);
        root.Metadata.SetGeometricError(geometricError);
        var mesh = new RenderObjectData(model, double4x4.identity, new Mesh(),
            Enumerable.Range(0, materials).Select(_ => factory.InstantiateMaterial(default)).ToArray());
        var indexTexture = new Texture2D(2, 2);
        for (var i = 0; i < 4; i++)
        {
            // Pixel (i % 2, i / 2) stores i % instances.Length in red. With three instances the
            // four pixels hold 0, 1, 2 and 0; with one instance they all hold 0.
            indexTexture.SetPixel(i % 2, i / 2, new Color32((byte)(i % instances.Length), 0, 0, 255));
        }

        // Ties the index texture to the id array, so a red value n means instances[n].
        mesh.UnityIdData = new UnityIdData(indexTexture, instances);
        root.AddChild(mesh);
        return root;
    }

    /// <summary>
    /// Starts the work on the main thread with the streaming context set, and runs the main-thread
    /// steps, as the player loop does, until it is done.
    /// </summary>
    static void Run(StreamingSynchronizationContext context, Func<Task> start) => Run(context, async () => { await start(); return 0; });

    static T Run<T>(StreamingSynchronizationContext context, Func<Task<T>> start)
    {
        var watch = Stopwatch.StartNew();
        // Set before start() runs, so continuations inside the work are posted to this context and
        // run by the pump below.
        context.SetContext();
        try
        {
            var task = start();
            // Pumps main-thread steps until the task ends or 10 seconds pass.
            while (!task.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                context.MainThreadProcess();
            }

            if (!task.IsCompleted)
            {
                throw new TimeoutException("The work did not finish on the main-thread steps.");
            }

            // GetResult rethrows the task's own exception rather than an AggregateException.
            return task.GetAwaiter().GetResult();
        }
        finally
        {
            // Always restored, so a failing test does not leave the context set for the next one.
            context.ResetContext();
        }
    }
}
