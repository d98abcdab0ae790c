/*
 * Drives the running program through ProgramSession with typed commands and checks scene editing.
 * The areas covered are the hierarchy list, selection, deletion and undo, camera moves, tool tabs,
 * gizmo modes, grid snap, camera settings, metadata, variations and streamed-model placement. Most
 * tests call OpenLayout first. They then compare the printed answers of "show" and "scene" with
 * live objects reached through ProjectContext, the main camera and UIHost. Each session resets the
 * shared player loop and scene, so the tests sit in the Engine collection, where xUnit runs them
 * one after another.
 */
using System.Text.RegularExpressions;
using RuntimeGizmos;
using Unity.Cloud.CSEDemo;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tests.Program;

/// <summary>
/// The scene editing, camera and tool jobs, run from the start program with typed commands in a layout holding the
/// streamed Office Building and two placed chairs.
/// </summary>
[Collection("Engine")]
public sealed class SceneEditingTests
{
    /// <summary>
    /// The layout service of the current project; it holds the current layout and the selected
    /// object.
    /// </summary>
    static LayoutService Layouts => ProjectContext.Instance.LayoutService;

    /// <summary>
    /// The transform gizmo on the main camera, which selection and the move, rotate and scale tools
    /// drive.
    /// </summary>
    static TransformGizmo Gizmo => Camera.main.GetComponent<TransformGizmo>();

    /// <summary>
    /// Finds a placeable's hierarchy row by its GUID and reads its name button's font style; the
    /// tests assert Bold for the selected object and Normal for the others.
    /// </summary>
    static FontStyle NameStyle(PlaceableObject placeable) =>
        UIHost.Find(placeable.GUID).Q<Button>("ItemNameButton").style.unityFontStyleAndWeight.value;

    /// <summary>
    /// Compares positions within a distance of 0.001, because transforms give float results that
    /// need not match exactly.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    [Fact]
    public void HierarchyPanelListsSelectsHidesShowsDuplicatesAndDeletes()
    {
        using var session = new ProgramSession();
        session.OpenLayout();
        var (first, second) = (Layouts.Current.PlaceableObjects[0], Layouts.Current.PlaceableObjects[1]);

        // Splitting on the label gives one more piece than it has matches, so minus one counts the
        // two chairs, each showing variant 1 of 2.
        Assert.Equal(2, session.Run("show HierarchyPanel").Split("text=\"Chair(1/2)\"").Length - 1);
        // With several matching buttons the first row is clicked, and the asserts below show that
        // this selects the first placed chair.
        session.Run("click ItemNameButton");
        Assert.Same(first, Layouts.SelectedObject);
        Assert.Equal((FontStyle.Bold, FontStyle.Normal), (NameStyle(first), NameStyle(second)));

        // Hiding swaps the row's button to Show and disables the chair's renderer; Show swaps it
        // back.
        Assert.Contains("#Show", session.Run("click Hide", $"show {first.GUID}"));
        Assert.False(first.GameObject.GetComponentInChildren<Renderer>().enabled);
        Assert.Contains("#Hide", session.Run("click Show", $"show {first.GUID}"));
        Assert.True(first.GameObject.GetComponentInChildren<Renderer>().enabled);

        // A duplicate sits 0.1 along x from its original and becomes the selection.
        session.Run("click Duplicate");
        // The duplicate is created over frames, so the test waits until the count reaches three
        // and the selection has moved off the original.
        ProgramSession.Until(() => Layouts.Current.PlaceableObjects.Count == 3 && Layouts.SelectedObject != first);
        var duplicate = Layouts.Current.PlaceableObjects[2];
        Assert.Same(duplicate, Layouts.SelectedObject);
        Assert.Contains("Chair(Clone) (0.1, 0, 0)", session.Run("scene"));
        Assert.Equal((FontStyle.Normal, FontStyle.Bold), (NameStyle(first), NameStyle(duplicate)));

        // A deleted object leaves the list and the layout once the dialog is confirmed.
        Assert.Contains(first.GUID, session.Run("click Delete", "show HierarchyPanel"));
        var list = session.Run("click ConfirmButton", "show HierarchyPanel");
        Assert.DoesNotContain(first.GUID, list);
        Assert.Contains(duplicate.GUID, list);
        Assert.Equal(new[] { second, duplicate }, Layouts.Current.PlaceableObjects);
        // Removing the selected object clears the selection.
        Assert.Null(Layouts.SelectedObject);

        // Undo brings the removed object back where it stood.
        Layouts.Current.UndoRemovePlaceableObject();
        Assert.Contains(first, Layouts.Current.PlaceableObjects);
        Near(Vector3.zero, first.Transform.position);
    }

    [Fact]
    public void ALoadedLayoutDeletesAndUndoesAsANewOneDoes()
    {
        using var session = new ProgramSession();
        // Enters as a guest and loads a saved layout instead of placing chairs, with fixed waits
        // for each step.
        session.Run("click GuestButton", "wait 2", "click All Collections", "wait 1", "click GridItem_67c3d4e5f6a7b8c9d0e1f2a3", "wait 1", "click LoadLayoutButton", "wait 10");
        var chair = Assert.Single(Layouts.Current.PlaceableObjects);
        var position = chair.Transform.position;

        session.Run("click ItemNameButton", "press Player/DeleteObject", "click ConfirmButton");
        Assert.Empty(Layouts.Current.PlaceableObjects);
        Assert.DoesNotContain("#ItemNameButton", session.Run("show HierarchyPanel"));
        // The removed chair is no longer a placeable, but its object still appears in the scene at
        // (10000, 10000, 10000).
        Assert.Contains("Chair (10000, 10000, 10000)", session.Run("scene"));

        Layouts.Current.UndoRemovePlaceableObject();
        Assert.Same(chair, Assert.Single(Layouts.Current.PlaceableObjects));
        // Undo makes the same object a placeable again and puts it back at the position read
        // before deletion.
        Near(position, chair.Transform.position);
    }

    [Fact]
    public void ClickingAnObjectSelectsItAndTheDeleteKeyRemovesIt()
    {
        using var session = new ProgramSession();
        session.OpenLayout();

        // The screen point 960, 470 hits a placed chair in the opened layout, so SelectObject
        // selects it, and the gizmo targets its transform.
        session.Run("mouse 960 470", "press Player/SelectObject");
        var selected = Layouts.SelectedObject;
        Assert.Contains(selected, Layouts.Current.PlaceableObjects);
        Assert.Same(selected.Transform, Gizmo.mainTargetRoot);
        Assert.Equal(FontStyle.Bold, NameStyle(selected));
        // A click at 100, 100 hits no object and clears the selection.
        session.Run("mouse 100 100", "press Player/SelectObject");
        Assert.Null(Layouts.SelectedObject);

        session.Run("mouse 960 470", "press Player/SelectObject");
        var dialog = session.Run("press Player/DeleteObject", "show MessageLabel");
        // The dialog text is compared with the locale string, so the test holds in any language.
        Assert.Contains(ProjectContext.Instance.LocaleService.GetString("RemoveAsset"), dialog);
        session.Run("click ConfirmButton");
        Assert.DoesNotContain(selected, Layouts.Current.PlaceableObjects);
        Assert.DoesNotContain(selected.GUID, session.Run("show HierarchyPanel"));
    }

    [Fact]
    public void CameraZoomsOrbitsWithAltPansFliesAndFocusesTheSelection()
    {
        using var session = new ProgramSession();
        session.OpenLayout();

        // Zoom 1 leaves the camera at z = -11, and a plain Orbit leaves it there too; the camera
        // only orbits while AltModifier is held.
        Assert.Contains("Main Camera (0, 0, -11)", session.Run("press Player/Zoom 1", "scene"));
        Assert.Contains("Main Camera (0, 0, -11)", session.Run("press Player/Orbit 90 0", "scene"));
        // A quarter turn with Alt held moves the camera round the target at the origin from (0, 0,
        // -11) to (-11, 0, 0), keeping the distance 11.
        Assert.Contains("Main Camera (-11, 0, 0)", session.Run("press Player/AltModifier+Player/Orbit 90 0", "scene"));
        // 64 pixels of a 1920-pixel screen pan one unit; camera and target go together.
        var pan = session.Run("press Player/Pan 64 0", "scene");
        Assert.Contains("Main Camera (-11, 0, 1)", pan);
        Assert.Contains("CameraTarget (0, 0, 1)", pan);
        // FlyMove moves the camera one unit along its facing direction, +x here, and FlyUpDown one
        // unit up.
        Assert.Contains("Main Camera (-10, 0, 1)", session.Run("press Player/FlyMove 0 10", "scene"));
        Assert.Contains("Main Camera (-10, 1, 1)", session.Run("press Player/FlyUpDown 0 10", "scene"));

        var focus = session.Run("click ItemNameButton", "press Player/Focus", "scene");
        // Focus centres the target on the selected chair at height 0.25, the centre of its bounds
        // shown by the metadata test, and puts the camera 1.26 away along -x.
        Assert.Contains("CameraTarget (0, 0.25, 0)", focus);
        Assert.Contains("Main Camera (-1.26, 0.25, 0)", focus);

        // The pan left the orbit angles as they were: a quarter turn more faces along -z.
        Assert.Contains("Main Camera (0, 0.25, 1.26)", session.Run("press Player/AltModifier+Player/Orbit 90 0", "scene"));
    }

    [Fact]
    public void ToolButtonsOpenAndCloseToolsAndTabsSwitchTheirPanels()
    {
        using var session = new ProgramSession();
        session.OpenLayout();

        // Seven tool buttons are checked by tooltip.
        var toolbar = session.Run("show StreamToolsUI-container");
        foreach (var tool in new[] { "Move", "Rotate", "Scale", "Grid Snap", "Camera Settings", "Metadata", "Variations" })
            Assert.Contains($"tooltip=\"{tool}\"", toolbar);

        // Each opened tool adds a tab. The first tab stays selected, so only the Grid Snap panel
        // is built, while the Metadata tool's controller already exists.
        var panel = session.Run("click Grid Snap", "click Metadata", "show ToolPanel");
        Assert.Contains("TabItem label=\"Grid Snap\"", panel);
        Assert.Contains("TabItem label=\"Metadata\"", panel);
        Assert.Contains("#GridSizeSlider", panel);
        Assert.DoesNotContain("#MetadataContainer", panel);
        Assert.NotNull(GameObject.FindAnyObjectByType<MetadataToolController>());

        // Selecting tab index 1 swaps the panel to Metadata and removes the grid slider.
        panel = session.Run("set ToolTabs 1", "show ToolPanel");
        Assert.Contains("#MetadataContainer", panel);
        Assert.DoesNotContain("#GridSizeSlider", panel);

        // Closing the selected last tab leaves the other tool's tab and panel, and its panel's subscriptions.
        var metadata = GameObject.FindAnyObjectByType<MetadataToolController>();
        panel = session.Run("click Metadata", "show ToolPanel");
        // Closing the Metadata tool clears the onToolOpened event on the controller read before
        // the click and destroys that controller.
        Assert.Null(metadata.onToolOpened);
        Assert.DoesNotContain("Metadata", panel);
        Assert.Contains("#GridSizeSlider", panel);
        Assert.Null(GameObject.FindAnyObjectByType<MetadataToolController>());
        // Closing the last open tool removes the tool panel altogether.
        Assert.DoesNotContain("#ToolPanel", session.Run("click Grid Snap", "show ToolPanel"));
    }

    [Fact]
    public void MoveRotateAndScaleToolsSetTheGizmo()
    {
        using var session = new ProgramSession();
        session.OpenLayout();

        // Each of the three transform tools sets the gizmo's transform type.
        foreach (var (tool, type) in new[] { ("Rotate", TransformType.Rotate), ("Scale", TransformType.Scale), ("Move", TransformType.Move) })
        {
            session.Run($"click {tool}");
            Assert.Equal(type, Gizmo.transformType);
        }

        // These tools open no panel, so "show ToolPanel" prints nothing.
        Assert.Empty(session.Run("show ToolPanel"));
    }

    [Fact]
    public void GridSnapSizesSnapsGroundsAndTypesTheSelectedTransform()
    {
        using var session = new ProgramSession();
        session.OpenLayout();
        var first = Layouts.Current.PlaceableObjects[0];

        // Typing into the transform fields moves, turns and scales the selected chair directly,
        // and the ScaleZ field shows the new value.
        var fields = session.Run("click ItemNameButton", "click Grid Snap", "set PosX 1.3", "set RotY 90", "set ScaleZ 2", "show ToolTabsView");
        Assert.Contains("Chair (1.3, 0, 0)", session.Run("scene"));
        Near(new Vector3(0, 90, 0), first.Transform.eulerAngles);
        Assert.Equal(new Vector3(1, 1, 2), first.Transform.localScale);
        Assert.Contains("FloatField #ScaleZ text=\"2\"", fields);

        // Grid size 50 makes 0.5 cells; an object is snapped when it becomes the selection.
        session.Run("set GridSizeSlider 50", "mouse 960 470", "press Player/SelectObject", "click ItemNameButton");
        Assert.Contains("Chair (1.5, 0, 0)", session.Run("scene"));
        // The gizmo's movement snap is asserted as 0.05 to five decimal places.
        Assert.Equal(0.05f, Gizmo.movementSnap, 5);
        // Reset returns the grid size slider to 10.
        Assert.Contains("value=\"10\"", session.Run("click ResetButton", "show GridSizeSlider"));

        // On a miss the bottom of its bounds (0.25 - 0.45 from the pivot) rests on the ground.
        session.Run("click GroundSnapButton");
        ProgramSession.Until(() => first.Transform.position.y > 0);
        Assert.Contains("Chair (1.5, 0.2, 0)", session.Run("scene"));

        // The Local and Global buttons switch the gizmo's transform space.
        session.Run("click LocalButton");
        Assert.Equal(TransformSpace.Local, Gizmo.space);
        session.Run("click GlobalButton");
        Assert.Equal(TransformSpace.Global, Gizmo.space);

        // Snap is turned off, then the tool is closed and opened again, which leaves both the
        // toggle and the gizmo's snap override off.
        session.Run("click SnapToggle", "click Grid Snap", "click Grid Snap");
        Assert.Contains("value=\"False\"", session.Run("show SnapToggle"));
        Assert.False(Gizmo.snapOverride);
    }

    [Fact]
    public void CameraSettingsSetProjectionDirectionsSensitivitiesAndLight()
    {
        // The first session is disposed before the second starts, because each constructor resets
        // the shared player loop and scene.
        using (var session = new ProgramSession())
        {
            session.OpenLayout();
            var camera = Camera.main;

            var panel = session.Run("click Camera Settings", "show ToolTabsView");
            // All four sensitivity fields start at 1.
            foreach (var field in new[] { "Rotation", "Pan", "Zoom", "Fly" })
                Assert.Contains($"#{field}SensitivityField text=\"1\"", panel);

            session.Run("click OrthographicButton", "set OrthoSizeField 8");
            Assert.True(camera.orthographic);
            Assert.Equal(8, camera.orthographicSize);
            session.Run("click PerspectiveButton", "set FovSlider 45");
            Assert.False(camera.orthographic);
            Assert.Equal(45, camera.fieldOfView);

            // Each direction button points the camera along that axis; the last one, ZPositive,
            // leaves it facing +z.
            foreach (var (button, direction) in new[] { ("XNegative", Vector3.left), ("XPositive", Vector3.right), ("YNegative", Vector3.down),
                         ("YPositive", Vector3.up), ("ZNegative", Vector3.back), ("ZPositive", Vector3.forward) })
            {
                session.Run($"click {button}");
                Near(direction, camera.transform.forward);
            }

            // After a direction the pivot is the initial 10 ahead, and zooming continues from there.
            session.Run("press Player/Zoom 1", "click ZNegative");
            var before = camera.transform.position;
            session.Run("press Player/Zoom 1");
            // Zoom 1 moves the camera one unit, to three decimal places, from its position after
            // ZNegative.
            Assert.Equal(1, (camera.transform.position - before).magnitude, 3);

            session.Run("set HorDirectionSlider 90", "set VerDirectionSlider 30", "set ShadowHeightField 12");
            // Horizontal 90 and vertical 30 give the light Euler angles (30, 90, 0).
            Near(new Vector3(30, 90, 0), GameObject.FindAnyObjectByType<Light>().transform.eulerAngles);

            session.Run("set RotationSensitivityField 2", "set PanSensitivityField 3", "set ZoomSensitivityField 4", "set FlySensitivityField 5");
        }

        // keepPlayerPrefs keeps the first session's PlayerPrefs folder. The new session reads back
        // the four sensitivities, the field of view 45 and the orthographic size 8 set before.
        using var next = new ProgramSession(keepPlayerPrefs: true);
        var orbit = Camera.main.GetComponent<OrbitCamera>();
        Assert.Equal((2f, 3f, 4f, 5f), (orbit.OrbitSensitivity, orbit.PanSensitivity, orbit.ZoomSensitivity, orbit.FlySensitivity));
        Assert.Equal((45f, 8f), (Camera.main.fieldOfView, Camera.main.orthographicSize));
    }

    [Fact]
    public void MetadataToolShowsTheSelectedObject()
    {
        using var session = new ProgramSession();
        session.OpenLayout();
        var first = Layouts.Current.PlaceableObjects[0];

        var metadata = session.Run("click Metadata", "click ItemNameButton", "show MetadataContainer");
        // The panel shows the name, the object's GUID, the asset id, the file name, the bounds and
        // the value 2.
        foreach (var text in new[] { "Chair", first.GUID, "66b2c3d4e5f6a7b8c9d0e1f2", "Chair.glb", "Center: (0.00, 0.25, 0.00), Extents: (0.25, 0.45, 0.25)", "2" })
            Assert.Contains($"text=\"{text}\"", metadata);
    }

    [Fact]
    public void VariationToolShowsOneButtonPerVariantAndOnlyTheChosenOne()
    {
        using var session = new ProgramSession();
        session.OpenLayout();
        var first = Layouts.Current.PlaceableObjects[0];

        var buttons = session.Run("click ItemNameButton", "click Variations", "show VariationButtonContainer");
        // Counting ActionButton the same way as the hierarchy count gives two buttons, one per
        // variant.
        Assert.Equal(2, buttons.Split("ActionButton").Length - 1);
        Assert.Contains("label=\"Variation 1\"", buttons);

        session.Run("click Variation 1");
        // Choosing Variation 1 turns off Chair_Variant0 and turns on Chair_Variant1, and the row
        // label becomes Chair(2/2).
        Assert.False(first.Transform.Find("Scene/Chair_Variant0").gameObject.activeSelf);
        Assert.True(first.Transform.Find("Scene/Chair_Variant1").gameObject.activeSelf);
        Assert.Contains("text=\"Chair(2/2)\"", session.Run($"show {first.GUID}"));

        // The NameLabel follows the selection. It shows Chair, then Chair(Clone) once the
        // duplicate is selected, then the empty-selection text after a click on nothing at 10, 10.
        Assert.Contains("text=\"Chair\"", session.Run("show NameLabel"));
        Assert.Contains("text=\"Chair(Clone)\"", session.Run("click Duplicate", "wait 0.1", "show NameLabel"));
        Assert.Contains("text=\"No object selected\"", session.Run("mouse 10 10", "press Player/SelectObject", "wait 0.1", "show NameLabel"));
    }

    [Fact]
    public void StreamedModelFollowsItsTransformControllerHolderAndTheStageItsRoot()
    {
        using var session = new ProgramSession();
        session.OpenLayout();

        var controller = GameObject.FindAnyObjectByType<TransformController>().transform;
        // The model's holder under the TransformController is moved to x = 5, and the stream's
        // printed position follows over frames.
        controller.Find("65a1b2c3d4e5f6a7b8c9d0e1").localPosition = new Vector3(5, 0, 0);
        ProgramSession.Until(() => Regex.IsMatch(session.Run("scene"), @"ModelStreamId: \d+ \(5, 0, 0\)"));
        // Moving the controller itself adds its offset, so the stream ends at (5, 2, 0); \d+
        // accepts any stream id.
        controller.localPosition = new Vector3(0, 2, 0);
        ProgramSession.Until(() => Regex.IsMatch(session.Run("scene"), @"ModelStreamId: \d+ \(5, 2, 0\)"));
    }
}
