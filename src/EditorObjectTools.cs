using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Rewired;
using UnityEngine;

namespace MegabonkLevels;

/// Places, moves, rotates and removes objects in the live editor with the Select and Place tools.
/// Works both on a baked grid and on a terrain map, where there are no tiles. On the grid, world
/// positions come from the cell under the pointer; on terrain from where the ray meets the ground.
/// Edits are handed to EditorTileTools, which stages them.
public static class EditorObjectTools
{
    private static readonly Color SelectionColor = new(1f, 0.15f, 0.15f, 1f);
    private static readonly Color GridColor = new(1f, 1f, 1f, 0.6f);
    private static readonly Color MarkerColor = new(1f, 0.4f, 0.2f, 1f);

    /// How see-through the ghost of the thing you are about to place is. Blocked goes red, where a
    /// click would refuse because the same thing already stands there.
    private static readonly Color PreviewColor = new(0.4f, 1f, 0.5f, 0.45f);
    private static readonly Color PreviewBlockedColor = new(1f, 0.4f, 0.4f, 0.45f);

    // Drawn after the scene geometry, so the selection ring shows over the object rather than
    // under it.
    private const int OnTopRenderQueue = 4000;

    private const float MarkerRadius = 1.5f;
    private const int RingSegments = 48;
    private const float GridWidth = 0.25f;
    private const float MarkerWidth = 0.6f;
    private const float OutlineWidth = 0.8f;
    private const float OutlineLift = 0.5f;
    private const float RayLength = 5000f;

    // Renderer bounds no taller than this count as a flat decal quad.
    private const float FlatDecalEpsilon = 0.01f;

    // How close, in tiles, an object has to stand to the ground point under the pointer to be
    // picked when the ray hit no object of its own.
    private const float NearestPickTiles = 1f / 8f;

    // The same reach on a terrain map, which has no tile spacing to measure by.
    private const float TerrainPickRadius = 2f;

    // A surface counts as a floor when its normal points mostly up, roughly 45 degrees of slope at
    // most.
    private const float HorizontalNormalY = 0.7f;

    // On terrain the ground is probed from this far above the point, so relief between the point
    // and the ground does not put the ray start below the surface.
    private const float TerrainProbeHeight = 1000f;

    private const string CloneSuffix = "(Clone)";

    private static ModLogger? _logger;
    private static LineRenderer? _selectionOutline;
    /// The outline of the cell under the pointer on a grid map.
    private static LineRenderer? _gridLines;
    private static LineRenderer? _placeMarker;

    private static ObjectTarget? _selected;
    private static ObjectTarget? _hovered;

    private static ObjectTarget? _dragging;
    private static TransformData _dragOrigin;
    /// How far the object's base stood above the floor it moves along, so a drag keeps that lift
    /// over whatever surface it crosses.
    private static float _dragLift;
    private static float _dragY;
    private static float _dragMouseY;
    private static bool _dragFloating;
    private static (float X, float Z) _dragPlaneGrab;
    private static bool _dragActive;
    private static float _dragPressedAt;
    private static (float X, float Z) _dragGrab;
    /// Whether the ray at the pointer reached the terrain this frame. Moves there follow the ground
    /// the ray meets instead of a grid cell.
    private static bool _onTerrain;

    /// The object the Select tool currently holds.
    public static ObjectTarget? Selected => _selected;

    public static void OnEditorEntered(ModLogger logger)
    {
        _logger = logger;
        _selected = null;
        _hovered = null;
        _previewRotation = null;
        DestroyPreview();
        // The ring lines start with RingSegments positions because SetRing writes positions
        // without resizing. Grid lines start empty and are resized in RefreshGrid.
        _selectionOutline = BuildOutline(SelectionColor, OutlineWidth, positionCount: RingSegments, loop: true, onTop: true);
        _gridLines = BuildOutline(GridColor, GridWidth, 0);
        _placeMarker = BuildOutline(MarkerColor, MarkerWidth, RingSegments, loop: true);
    }

    public static void OnEditorExited()
    {
        // The drag is cancelled first, so a held object returns to where it was before the
        // overlays go.
        CancelDrag();
        DestroyLine(ref _selectionOutline);
        DestroyLine(ref _gridLines);
        DestroyLine(ref _placeMarker);
        DestroyPreview();
        _previewRotation = null;
        _selected = null;
        _hovered = null;
    }

    public static void OnToolChanged(EditorTool tool)
    {
        // Changing tool mid-drag puts the held object back and stages nothing.
        CancelDrag();
        DestroyPreview();
        _previewRotation = null;
        _selected = null;
        _hovered = null;
    }

    /// Runs once per frame while an editor map is up. Returns the tool to switch to: a middle-button
    /// press copies the block under the pointer into the palette and switches to Place. Nothing is
    /// picked or clicked while the pointer is over a panel (PointerOverPanel), so hovering a panel
    /// does not outline or pick the object behind it.
    public static EditorTool? Tick(EditorTool tool, (int X, int Z, TileState State)? target, bool terrainHit, Vector3 point)
    {
        _onTerrain = terrainHit;
        EditorTool? picked = null;
        var pointerFree = !EditorPalette.PointerOverPanel && !EditorTileTools.PointerOverEditorOverlay;
        // Hovering is tracked only for the Select tool, and never while the pointer is over a
        // panel or overlay.
        _hovered = tool != EditorTool.Select || !pointerFree ? null : PickAt()?.Item1;

        if (pointerFree && EditorInput.GetMouseButtonDown(2))
        {
            picked = PickBlock();
        }
        // BeginDrag runs before the drag block below in the same frame. The drag check then sees a
        // hold of almost no time, and only later frames can pass the threshold.
        if (pointerFree && EditorInput.GetMouseButtonDown(0))
        {
            if (tool == EditorTool.Place) { Place(target, point); }
            else if (tool == EditorTool.Select) { BeginDrag(target, point); }
        }

        if (_dragging != null)
        {
            if (EditorInput.GetMouseButtonUp(0))
            {
                EndDrag(target, point, pointerFree);
            }
            else if (EditorInput.GetMouseButton(0))
            {
                // Once the hold has lasted long enough to count as a drag, the flag stays set
                // until release or cancel, so a drag does not stop and start as the timing is
                // checked again.
                _dragActive = _dragActive || ObjectTools.DragStarted(Time.unscaledTime - _dragPressedAt);
                if (_dragActive) { UpdateDrag(target, point); }
            }
        }

        if (tool == EditorTool.Select && _selected != null)
        {
            HandleSelectionKeys();
        }

        RefreshOutline(tool);
        RefreshGrid(tool, target, point);
        RefreshPreview(tool, pointerFree, target, point);
        return picked;
    }

    /// Header line for the tool: the cell under the pointer when there is one, and the selected
    /// palette item or the selected and hovered objects.
    public static string Detail(EditorTool tool, (int X, int Z, TileState State)? target)
    {
        var cell = target is { } t ? ((int X, int Z)?)(t.X, t.Z) : null;
        return tool == EditorTool.Place
            ? EditorTools.PlaceDetail(cell, SelectedPaletteName())
            : EditorTools.SelectDetail(NameOf(_selected), NameOf(_hovered), cell);
    }

    /// The current palette selection's display name, for the place detail line.
    private static string? SelectedPaletteName()
    {
        var current = EditorPalette.Selection.Current;
        foreach (var entry in EditorPalette.Selection.Entries)
        {
            // With no current selection this returns null.
            if (current != null && entry.Id.Equals(current.Value)) { return entry.DisplayName; }
        }
        return null;
    }

    private static string? NameOf(ObjectTarget? target)
    {
        var go = target is { } t ? LiveEditPatch.ObjectFor(t) : null;
        // Null when nothing is targeted or its object no longer exists.
        return go != null ? PrefabNameOf(go) : null;
    }

    /// A spawned prefab is named `<prefab>(Clone)`, so the clone's name is the prefab name.
    private static string PrefabNameOf(GameObject go)
    {
        var name = go.name;
        // Ordinal comparison, so only an exact "(Clone)" ending is stripped: "Tree(Clone)" gives
        // "Tree", while "Tree (clone)" stays as it is.
        return name.EndsWith(CloneSuffix, StringComparison.Ordinal)
            ? name.Substring(0, name.Length - CloneSuffix.Length)
            : name;
    }

    /// Whether the same prefab already stands at this spot, read off the same pool the pointer picks
    /// from. ObjectTools decides what counts as stacked.
    private static bool IsStacked(string prefabName, Vector3Data position, GameObject? ignore)
    {
        var placed = new List<(string Prefab, Vector3Data Position)>();
        foreach (var (_, go) in LiveEditPatch.PickableObjects())
        {
            // The object being moved is left out, so a move is not refused for standing on itself.
            if (go != ignore) { placed.Add((PrefabNameOf(go), ToData(go.transform.position))); }
        }
        return ObjectTools.IsStacked(prefabName, position, placed);
    }

    private static void Place((int X, int Z, TileState State)? target, Vector3 point)
    {
        // The cursor's position, the same one the ghost preview is drawn at.
        if (CursorPosition(target, point, (0f, 0f)) is not { } pos) { return; }
        if (EditorPalette.Selection.Current is not { } id)
        {
            _logger!.Msg("EditorObjectTools: place ignored, no palette item selected");
            return;
        }
        var prefab = LiveEditPatch.PrefabFor(id);
        var cam = PlayerCamera.Instance?.camera;
        if (prefab == null || cam == null)
        {
            _logger!.Warning($"EditorObjectTools: place ignored, no prefab or camera for '{id.Serialize()}'");
            return;
        }
        // Placing is refused when the same prefab already stands at the spot. The ghost turns red
        // for the same check.
        if (IsStacked(prefab.name, pos, null))
        {
            _logger!.Msg($"EditorObjectTools: place ignored, '{prefab.name}' already stands at ({pos.X:0.##}, {pos.Y:0.##}, {pos.Z:0.##})");
            return;
        }
        var attachments = PackPrefabs.AttachmentsFor(id);
        var scale = ToData(prefab.transform.localScale);
        // A rotation turned on the ghost is placed as it is; otherwise the prefab's own rotation
        // faces the camera.
        var op = _previewRotation is { } rotation
            ? ObjectTools.PlaceWithRotation(id, pos, rotation, scale, attachments)
            : ObjectTools.Place(id, pos, ToData(prefab.transform.eulerAngles), scale,
                cam.transform.eulerAngles.y, attachments);
        // On terrain there is no cell, and the cell part of the text is left empty.
        Apply(op, $"place '{id.Serialize()}' at ({pos.X:0.##}, {pos.Z:0.##}) {(target is { } t ? $" in cell ({t.X},{t.Z})" : "")}");
    }

    /// The eyedropper: copies the block under the pointer onto the Place tool, so the next placement
    /// uses it. Objects staged by this editor resolve by their catalog id; others fall back to their
    /// prefab name. Logs and returns null when neither resolves.
    private static EditorTool? PickBlock()
    {
        // Nothing under the pointer leaves the tool unchanged.
        if (PickAt() is not { Target: var pickTarget } hit) { return null; }
        var entries = EditorPalette.Selection.Entries;
        // A catalog id is tried first. The prefab-name lookup also depends on the current stage
        // and loaded map.
        var matched = LiveEditPatch.CatalogIdOf(pickTarget) is { } id
            ? PalettePick.FindByCatalogId(entries, id)
            : PalettePick.PrefabNameOf(pickTarget.GenId) is { } prefabName
                ? PalettePick.FindByPrefabName(entries, prefabName, LiveEditPatch.CurrentStageIndex(), EditorPalette.LoadedMap)
                : null;
        if (matched is not { } entry)
        {
            _logger!.Msg($"EditorObjectTools: pick block found no palette entry for {pickTarget.Serialize()} '{hit.Go.name}'");
            return null;
        }
        EditorPalette.Selection.Select(entry.Id);
        _logger!.Msg($"EditorObjectTools: pick block {pickTarget.Serialize()} -> '{entry.Id.Serialize()}' ({entry.DisplayName})");
        return EditorTool.Place;
    }

    /// Maps every collider along the ray to the editable object it belongs to, and lets
    /// ObjectPicker choose the hit that counts, preferring hits that also cross the object's model.
    private static (ObjectTarget Target, GameObject Go)? RaycastObject(Ray ray)
    {
        var hits = Physics.RaycastAll(ray, RayLength, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        var rayHits = new List<RayHit>(hits.Length);
        var candidates = new List<(ObjectTarget Target, GameObject Go)?>(hits.Length);
        for (var h = 0; h < hits.Length; h++)
        {
            var hit = hits[h];

            var target = LiveEditPatch.TargetOf(hit.transform);
            // The hit object may select as another object, its parent mount for example. Holding
            // Ctrl picks the hidden attachment itself.
            if (target is { } t) { target = LiveEditPatch.SelectionTarget(t, SelectHiddenAttachment()); }
            var go = target is { } picked ? LiveEditPatch.ObjectFor(picked) : null;
            // A null entry is still added for hits on non-editable colliders, so candidates stays
            // index-aligned with rayHits. The picker's index is read straight from it.
            candidates.Add(go != null && target is { } found ? (found, go) : null);
            rayHits.Add(new RayHit(hit.distance, hit.collider.isTrigger, go != null,
                go != null && CrossesModel(ray, go)));
        }
        var index = ObjectPicker.NearestHit(rayHits);
        // A negative index means no hit qualified.
        return index >= 0 ? candidates[index] : null;
    }

    /// Whether the ray enters the box the object's own renderers draw it at.
    private static bool CrossesModel(Ray ray, GameObject go)
    {
        foreach (var renderer in LiveEditPatch.ModelRenderers(go))
        {
            if (renderer.bounds.IntersectRay(ray)) { return true; }
        }
        return false;
    }

    /// The object under the pointer: the one the ray hits, or else the object standing nearest to
    /// where the ray meets the ground, so a click cannot miss one whose collider the ray passed by.
    private static (ObjectTarget Target, GameObject Go, string How)? PickAt()
    {
        var cam = PlayerCamera.Instance?.camera;
        if (cam == null) { return null; }
        var ray = cam.ScreenPointToRay(EditorInput.MousePosition);
        // A direct ray hit wins. The nearest-to-ground search below runs only when the ray met
        // nothing editable.
        if (RaycastObject(ray) is { } found) { return (found.Target, found.Go, "raycast"); }

        var mesh = LiveEditPatch.GroundCollider();
        if (mesh == null || !mesh.Raycast(ray, out var terrainHit, RayLength)) { return null; }

        var parts = LiveEditPatch.PickableObjects().Where(candidate =>
            LiveEditPatch.SelectionTarget(candidate.Item1, SelectHiddenAttachment()) == candidate.Item1).ToList();
        var points = new List<(float X, float Z)>(parts.Count);
        foreach (var (_, go) in parts)
        {
            var at = go.transform.position;
            points.Add((at.x, at.z));
        }
        // On a grid the reach scales with the tile spacing. A spacing of 8 gives a reach of 1
        // unit.
        var radius = LiveEditPatch.Grid is { } grid ? grid.Spacing * NearestPickTiles : TerrainPickRadius;
        var nearest = ObjectPicker.NearestIndex(points, terrainHit.point.x, terrainHit.point.z, radius);
        return nearest >= 0 ? (parts[nearest].Item1, parts[nearest].Item2, "nearest") : null;
    }

    /// Selects the object under the pointer and starts a possible drag; an empty click deselects.
    /// Records where the grab went down: the grip offset, the mouse y a vertical lift measures from
    /// and the object's lift above its floor.
    private static void BeginDrag((int X, int Z, TileState State)? target, Vector3 point)
    {
        if (PickAt() is not (var picked, var go, var how))
        {
            _selected = null;
            _logger!.Msg("EditorObjectTools: deselected, nothing under the cursor");
            return;
        }
        _selected = picked;
        _dragging = picked;
        _dragOrigin = CurrentTransform(go);
        _dragActive = false;
        _dragPressedAt = Time.unscaledTime;
        // The grip is measured in the plane the object is lifted on, which for a floating one is the
        // height it is held at, so the object does not jump to where the cursor happens to be.
        _dragGrab = target is not null || _onTerrain
            ? (_dragOrigin.Position.X - point.x, _dragOrigin.Position.Z - point.z)
            : (0f, 0f);
        // With no floor beneath the object its lift counts as 0, so it is treated as resting, not
        // floating.
        _dragLift = SurfaceYAt(_dragOrigin.Position) is { } rests ? _dragOrigin.Position.Y - rests : 0f;
        _dragY = _dragOrigin.Position.Y;
        _dragMouseY = EditorInput.MousePosition.y;
        _dragFloating = ObjectTools.IsFloating(_dragLift);
        // For a floating object the grip is taken on the plane of its own height. Taking it on the
        // ground point would make it jump when the drag starts.
        _dragPlaneGrab = _dragFloating && CursorOnPlane(_dragY) is { } start
            ? (_dragOrigin.Position.X - start.X, _dragOrigin.Position.Z - start.Z)
            : (0f, 0f);
        _logger!.Msg($"EditorObjectTools: selected {picked.Serialize()} '{go.name}' via {how}");
    }

    private static void UpdateDrag((int X, int Z, TileState State)? target, Vector3 point)
    {
        if (_dragging is not { } picked || LiveEditPatch.ObjectFor(picked) is not { } go) { return; }
        var mouseY = EditorInput.MousePosition.y;
        // Shift lifts the object by the vertical mouse movement and keeps it in place; from then on
        // it floats and is dragged in the plane of the height it was lifted to.
        var pinned = EditorInput.GetKey(KeyCode.LeftShift) || EditorInput.GetKey(KeyCode.RightShift);
        var current = go.transform.position;
        if (pinned)
        {
            _dragFloating = true;
            // _dragMouseY is updated every frame below, so each frame raises by that frame's
            // vertical mouse movement alone, not by the total since the press.
            _dragY = ObjectTools.RaiseBy(_dragY, mouseY - _dragMouseY);
        }
        _dragMouseY = mouseY;

        Vector3Data position;
        if (pinned)
        {
            // While Shift is held the object keeps its current x/z. Negative infinity stands for
            // no floor below it, and DragY takes that as the surface height.
            position = new Vector3Data(current.x, SurfaceYAt(ToData(current)) ?? float.NegativeInfinity, current.z);
        }
        // A floating object travels in the plane of its held height.
        else if (_dragFloating)
        {
            // With no point on the plane this frame, the object stays where it stood last frame.
            if (CursorOnPlane(_dragY) is not (var floorX, var floorZ)) { return; }
            var x = floorX + _dragPlaneGrab.X;
            var z = floorZ + _dragPlaneGrab.Z;
            position = new Vector3Data(x, SurfaceYAt(new Vector3Data(x, _dragY, z)) ?? float.NegativeInfinity, z);
        }
        else if (CursorPosition(target, point, _dragGrab) is { } stood)
        {
            position = stood;
        }
        else { return; }

        // The height follows the surfaces found near the held height, past the object's own
        // colliders; a floating object keeps its height.
        var lift = _dragFloating ? float.PositiveInfinity : _dragLift;
        // Surfaces are probed at the held height, not at the cursor's height, so a drag over a
        // step or ledge looks for floors near where the object already is.
        var y = ObjectTools.DragY(position.Y, lift, _dragY, SurfacesNear(new Vector3(position.X, _dragY, position.Z), go));
        go.transform.position = new Vector3(position.X, y, position.Z);
    }

    /// The point the ray meets a horizontal plane at, as plan coordinates, or none when the ray runs
    /// parallel to the plane or the plane is behind it.
    private static (float X, float Z)? CursorOnPlane(float planeY)
    {
        var cam = PlayerCamera.Instance?.camera;
        if (cam == null) { return null; }
        var ray = cam.ScreenPointToRay(EditorInput.MousePosition);
        return ObjectTools.RayPlaneXZ(ToData(ray.origin), ToData(ray.direction), planeY);
    }

    /// The heights of the upward-facing surfaces around a point, probed downward from just above it,
    /// skipping triggers and the object's own colliders.
    private static IReadOnlyList<float> SurfacesNear(Vector3 at, GameObject go)
    {
        var parts = go.GetComponentsInChildren<Collider>();
        // The probe starts MarkerRadius above the point and runs 3 units down. A held height of 10
        // therefore finds floors between 11.5 and 8.5.
        var lifted = new Vector3(at.x, at.y + MarkerRadius, at.z);
        var hits = Physics.RaycastAll(lifted, Vector3.down, 3f);
        var surfaces = new List<float>();
        for (var h = 0; h < hits.Length; h++)
        {
            var hit = hits[h];
            // Only surfaces facing up count as floors.
            if (hit.collider.isTrigger || hit.normal.y < HorizontalNormalY) { continue; }
            var ours = false;
            // Every collider of the dragged object is compared, so its own parts never count as a
            // floor to rest on.
            for (var p = 0; p < parts.Length; p++) { ours |= hit.collider == parts[p]; }
            if (!ours) { surfaces.Add(hit.point.y); }
        }
        return surfaces;
    }

    /// Puts the held object back where it was and stages a move to where it was dropped, unless the
    /// drop is over a panel, off the grid and terrain, not a move at all, or onto the same prefab.
    private static void EndDrag((int X, int Z, TileState State)? target, Vector3 point, bool pointerFree)
    {
        var picked = _dragging!.Value;
        _dragging = null;
        // A press and release that never passed the drag threshold is a plain click. It keeps the
        // selection and stages nothing, and the object was never moved.
        if (!_dragActive) { return; }
        _dragActive = false;
        if (LiveEditPatch.ObjectFor(picked) is not { } go) { return; }
        var newData = ToData(go.transform.position);
        go.transform.position = new Vector3(_dragOrigin.Position.X, _dragOrigin.Position.Y, _dragOrigin.Position.Z);
        // The live transform is put back to where the drag began before anything else is decided,
        // so every early return below leaves the object exactly where it was. Only a staged move,
        // through Apply, can shift it for good. A floating drop may land off the grid and off the
        // terrain; a grounded one may not.
        if (!pointerFree || (!_dragFloating && target is null && !_onTerrain) || !ObjectTools.HasMoved(_dragOrigin.Position, newData)) { return; }
        if (IsStacked(PrefabNameOf(go), newData, go))
        {
            _logger!.Msg($"EditorObjectTools: move ignored, '{PrefabNameOf(go)}' already stands at ({newData.X:0.##}, {newData.Y:0.##}, {newData.Z:0.##})");
            return;
        }
        Apply(ObjectTools.Move(picked, _dragOrigin, newData), $"move {picked.Serialize()} to ({newData.X:0.##}, {newData.Z:0.##})");
    }

    private static void CancelDrag()
    {
        if (_dragging is { } picked && LiveEditPatch.ObjectFor(picked) is { } go)
        {
            go.transform.position = new Vector3(_dragOrigin.Position.X, _dragOrigin.Position.Y, _dragOrigin.Position.Z);
        }
        _dragging = null;
        _dragActive = false;
    }

    /// The world position at the cell under the pointer, as ObjectTools places it in that cell. Off a
    /// grid it is where the ray meets the terrain, height included. grab shifts x/z by the point
    /// within the cell grabbed from, so a drag keeps that grip instead of snapping the object's
    /// centre under the cursor.
    private static Vector3Data? CursorPosition((int X, int Z, TileState State)? target, Vector3 point, (float X, float Z) grab)
    {
        // The cell is measured against the live grid's own settings.
        if (LiveEditPatch.Grid is not { } grid)
        {
            // On terrain the height comes from the ground point itself.
            return _onTerrain
                ? new Vector3Data(point.x + grab.X, point.y, point.z + grab.Z)
                : null;
        }
        if (target is not { } t) { return null; }
        return ObjectTools.PositionAt(t.X, t.Z, t.State, grid.Width, grid.Depth,
            grid.Spacing, grid.TileHeight, point.x + grab.X, point.z + grab.Z);
    }

    /// The ground height below a point on a terrain map, through the ground collider, probed from
    /// high above the point. None when there is no collider or the ray reports nothing.
    private static float? TerrainSurfaceY(Vector3Data world)
    {
        var mesh = LiveEditPatch.GroundCollider();
        return mesh != null
            && mesh.Raycast(new Ray(new Vector3(world.X, world.Y + TerrainProbeHeight, world.Z), Vector3.down), out var hit, 2f * TerrainProbeHeight)
            ? hit.point.y
            : null;
    }

    /// The floor an object standing at world position has beneath it: the column's surface on a grid, the
    /// ground the ray meets on terrain. None when nothing there counts as a floor.
    private static float? SurfaceYAt(Vector3Data world)
    {
        if (LiveEditPatch.Grid is not { } grid)
        {
            return LiveEditPatch.IsTerrainMap ? TerrainSurfaceY(world) : null;
        }
        var cell = PositionReadout.CellOf(world.X, world.Z, grid.Width, grid.Depth, grid.Spacing);
        // Outside the grid, or over a cell without a tile, there is no floor.
        if (!cell.InGrid || LiveEditPatch.TileAt(cell.X, cell.Z) is not { } state) { return null; }
        var (originX, originZ) = PositionReadout.CellCentre(cell.X, cell.Z, grid.Width, grid.Depth, grid.Spacing);
        return ObjectTools.SurfaceY(state, world.X - originX, world.Z - originZ, grid.Spacing, grid.TileHeight);
    }

    private static void HandleSelectionKeys()
    {
        if (_selected is not { } picked || LiveEditPatch.ObjectFor(picked) is not { } go)
        {
            // The selection is dropped once its object no longer exists, for example after a
            // removal was staged.
            _selected = null;
            return;
        }
        if (RotationKeyPressed() is { } axis)
        {
            var negative = EditorInput.GetKey(KeyCode.LeftShift) || EditorInput.GetKey(KeyCode.RightShift);
            // Shift reverses the turn direction.
            var op = ObjectTools.Rotate(picked, CurrentTransform(go), axis, !negative);
            Apply(op, $"rotate {picked.Serialize()} {axis} {(negative ? "negative" : "positive")}");
        }
        else if (EditorInput.GetKeyDown(KeyCode.Delete) || EditorInput.GetKeyDown(KeyCode.Backspace))
        {
            Apply(ObjectTools.Remove(picked), $"remove {picked.Serialize()}");
            // After a removal nothing stays selected.
            _selected = null;
        }
    }

    private static RotationAxis? RotationKeyPressed()
    {
        if (EditorInput.GetKeyDown(KeyCode.R)) { return RotationAxis.Yaw; }
        if (EditorInput.GetKeyDown(KeyCode.F)) { return RotationAxis.Pitch; }
        if (EditorInput.GetKeyDown(KeyCode.G)) { return RotationAxis.Roll; }
        return null;
    }

    private static void Apply(EditOp op, string what)
    {
        var applied = EditorTileTools.ApplyFromObjectTools(op, what);
        // The staged objects may have changed, so the cached stacking answer is stale.
        _previewStacked = null;
        _logger!.Msg($"EditorObjectTools: {what} -> {op.OpType}{(applied ? "" : " not applied")}");
    }

    private static TransformData CurrentTransform(GameObject go) =>
        new(ToData(go.transform.position), ToData(go.transform.eulerAngles), ToData(go.transform.localScale));

    private static bool SelectHiddenAttachment() =>
        EditorInput.GetKey(KeyCode.LeftControl) || EditorInput.GetKey(KeyCode.RightControl);

    private static Vector3Data ToData(Vector3 v) => new(v.x, v.y, v.z);

    private static ObjectTarget? _diagLogged;

    private static void RefreshOutline(EditorTool tool)
    {
        if (_selectionOutline == null) { return; }
        var selected = tool == EditorTool.Select && _selected is { } target
            ? LiveEditPatch.ObjectFor(target)
            : null;
        // Clearing this lets the diagnostics log again for the next selection.
        if (selected == null) { _diagLogged = null; }
        Bounds? solid = null;
        Bounds? flat = null;
        foreach (var r in selected != null ? LiveEditPatch.ModelRenderers(selected) : Array.Empty<Renderer>())
        {
            var b = r.bounds;
            // Bounds no taller than FlatDecalEpsilon count as flat and are kept apart, so a decal
            // does not flatten the solid box.
            if (b.size.y > FlatDecalEpsilon) { solid = solid is { } s ? Encapsulate(s, b) : b; }
            else { flat = flat is { } f ? Encapsulate(f, b) : b; }
        }
        // An object made only of flat quads (a decal) is outlined by their union instead.
        solid ??= flat;
        // With no renderers at all the ring is hidden.
        if (solid is not { } box) { _selectionOutline.enabled = false; return; }
        var origin = selected!.transform.position;
        var fp = Footprint(selected, box);
        // The ground under the footprint, the model's base, the pivot height and the floor under the
        // pivot together set the ring's height.
        var ground = GroundYAt(fp.Centre, box.max.y, selected);
        var baseY = ObjectTools.RingBaseY(ground, box.min.y, origin.y, SurfaceYAt(ToData(origin)));
        var radius = ObjectTools.RingRadius(fp.HalfX, fp.HalfZ);
        LogRingDiagnostics(selected, box, origin, fp, ground, baseY, radius);
        SetRing(_selectionOutline, fp.Centre.x, baseY + OutlineLift, fp.Centre.z, radius);
        _selectionOutline.enabled = true;
    }

    /// The footprint's centre and half extents to seat a selection ring by: the union of the
    /// object's enabled solid colliders, else of its trigger colliders, else the given renderer
    /// bounds.
    private static (Vector3 Centre, float HalfX, float HalfZ) Footprint(GameObject go, Bounds fallback)
    {
        Bounds? solid = null;
        Bounds? trigger = null;
        foreach (var c in go.GetComponentsInChildren<Collider>())
        {
            if (!c.enabled) { continue; }
            if (c.isTrigger) { trigger = trigger is { } t ? Encapsulate(t, c.bounds) : c.bounds; }
            else { solid = solid is { } s ? Encapsulate(s, c.bounds) : c.bounds; }
        }
        // Solid colliders are preferred, then triggers, then the renderer box.
        if ((solid ?? trigger) is not { } b) { return (fallback.center, fallback.extents.x, fallback.extents.z); }
        return (b.center, b.extents.x, b.extents.z);
    }

    private static Bounds Encapsulate(Bounds combined, Bounds other)
    {
        combined.Encapsulate(other);
        return combined;
    }

    /// The ground under the footprint: the heights of the non-trigger colliders a downward ray from
    /// above the object's top meets, the object's own colliders excepted, as ObjectTools picks the
    /// supporting one among them.
    private static float? GroundYAt(Vector3 centre, float topY, GameObject go)
    {
        var parts = go.GetComponentsInChildren<Collider>();
        // The ray starts 5 above the object's top and runs topY + 55, so it always ends at world y
        // = -50. A top at 10 probes from 15 down 65 units.
        var origin = new Vector3(centre.x, topY + 5f, centre.z);
        var hits = Physics.RaycastAll(origin, Vector3.down, topY + 55f);
        var surfaces = new List<float>();
        for (var h = 0; h < hits.Length; h++)
        {
            var hit = hits[h];
            if (hit.collider.isTrigger) { continue; }
            var ours = false;
            for (var p = 0; p < parts.Length; p++) { ours |= hit.collider == parts[p]; }
            if (!ours) { surfaces.Add(hit.point.y); }
        }
        // The pivot height is passed so SupportY can choose among the surfaces met. An empty list
        // still goes to it.
        return ObjectTools.SupportY(surfaces.ToArray(), go.transform.position.y);
    }

    /// Logs what the selection ring was placed from, once per selection, when MEGABONK_RING_DIAG is set.
    private static void LogRingDiagnostics(GameObject go, Bounds box, Vector3 origin,
        (Vector3 Centre, float HalfX, float HalfZ) fp,
        float? groundY, float baseY, float radius)
    {
        // Logs once per selected object, and only when the environment flag is set.
        if (!EnvFlag.IsSet("MEGABONK_RING_DIAG") || _selected is not { } selected || _diagLogged == selected) { return; }
        _diagLogged = selected;
        _logger!.Warning($"[ring-diag] name={PrefabNameOf(go)} origin=({origin.x:F2},{origin.y:F2},{origin.z:F2}) " +
            $"bounds=({box.min.x:F2},{box.min.y:F2},{box.max.x:F2},{box.max.y:F2}) " +
            $"footprintCentre=({fp.Centre.x:F2},{fp.Centre.z:F2}) extents=({fp.HalfX:F2},{fp.HalfZ:F2}) " +
            $"groundY={groundY?.ToString("F2") ?? "none"} surfaceY={SurfaceYAt(ToData(origin))?.ToString("F2") ?? "none"} " +
            $"baseY={baseY:F2} radius={radius:F2}");
        foreach (var renderer in go.GetComponentsInChildren<Renderer>())
        {
            var b = renderer.bounds;
            _logger!.Warning($"[ring-diag]   renderer={renderer.name} type={renderer.GetType().Name} enabled={renderer.enabled} " +
                $"min=({b.min.x:F2},{b.min.y:F2},{b.min.z:F2}) max=({b.max.x:F2},{b.max.y:F2},{b.max.z:F2})");
        }
        foreach (var collider in go.GetComponentsInChildren<Collider>())
        {
            var b = collider.bounds;
            _logger!.Warning($"[ring-diag]   collider={collider.name} type={collider.GetType().Name} enabled={collider.enabled} trigger={collider.isTrigger} " +
                $"min=({b.min.x:F2},{b.min.y:F2},{b.min.z:F2}) max=({b.max.x:F2},{b.max.y:F2},{b.max.z:F2})");
        }
        _logger!.Warning($"[ring-diag]   ground-probe y={groundY?.ToString("F2") ?? "none"}");
        _logger!.Warning($"[ring-diag]   shaders Sprites/Default={Shader.Find("Sprites/Default") != null} " +
            $"UI/Default={Shader.Find("UI/Default") != null} Hidden/Internal-Colored={Shader.Find("Hidden/Internal-Colored") != null} " +
            $"material={_selectionOutline!.sharedMaterial?.name} queue={_selectionOutline.sharedMaterial?.renderQueue}");
    }

    private static void DestroyLine(ref LineRenderer? line)
    {
        if (line != null) { UnityEngine.Object.Destroy(line.gameObject); }
        line = null;
    }

    /// The outline of the cell under the pointer, and a marker where a placement would land. On
    /// terrain there is no cell, and the marker follows the ground point instead.
    private static void RefreshGrid(EditorTool tool, (int X, int Z, TileState State)? target, Vector3 point)
    {
        var place = tool == EditorTool.Place || (tool == EditorTool.Select && _selected != null);
        // On terrain there are no cell lines. The marker follows the ground point and shows only
        // for Place, though the branch also runs while Select holds an object.
        if (_gridLines != null && _placeMarker != null && place && _onTerrain)
        {
            SetEnabled(_gridLines, false);
            SetRing(_placeMarker, point.x, point.y + OutlineLift, point.z, MarkerRadius);
            _placeMarker.enabled = tool == EditorTool.Place;
            return;
        }
        if (_gridLines == null || _placeMarker == null || !place || target is not { } t || LiveEditPatch.Grid is not { } grid)
        {
            SetEnabled(_gridLines, false);
            SetEnabled(_placeMarker, false);
            return;
        }
        // The line is resized to the returned point count every frame.
        var points = ObjectTools.GridLines(t.X, t.Z, t.State, grid.Width, grid.Depth, grid.Spacing, grid.TileHeight, OutlineLift);
        _gridLines.positionCount = points.Count;
        for (var i = 0; i < points.Count; i++)
        {
            _gridLines.SetPosition(i, new Vector3(points[i].X, points[i].Y, points[i].Z));
        }
        var at = ObjectTools.PositionAt(t.X, t.Z, t.State, grid.Width, grid.Depth, grid.Spacing, grid.TileHeight, point.x, point.z);
        SetRing(_placeMarker, at.X, at.Y + OutlineLift, at.Z, MarkerRadius);
        _gridLines.enabled = true;
        _placeMarker.enabled = tool == EditorTool.Place;
    }

    private static void SetRing(LineRenderer line, float x, float y, float z, float radius)
    {
        // The line must already hold ring.Count positions. Both ring lines are built with
        // RingSegments for this.
        var ring = ObjectTools.Ring(x, y, z, radius, RingSegments);
        for (var i = 0; i < ring.Count; i++)
        {
            line.SetPosition(i, new Vector3(ring[i].X, ring[i].Y, ring[i].Z));
        }
    }

    private static void SetEnabled(LineRenderer? line, bool enabled)
    {
        if (line != null) { line.enabled = enabled; }
    }

    private static LineRenderer BuildOutline(Color color, float width, int positionCount, bool loop = false, bool onTop = false)
    {
        var go = new GameObject("MegabonkLevelsObjectOverlay");
        // The overlay survives scene loads, so it is destroyed explicitly when the editor exits.
        UnityEngine.Object.DontDestroyOnLoad(go);
        var line = go.AddComponent<LineRenderer>();
        line.loop = loop;
        line.useWorldSpace = true;
        line.positionCount = positionCount;
        line.startWidth = width;
        line.endWidth = width;
        line.startColor = color;
        line.endColor = color;
        line.enabled = false;
        // The selection outline has to show through the geometry it sits on, so it uses UI/Default
        // with its depth test turned off and a late render queue. Grid and marker outlines stay on
        // Sprites/Default, which is depth-tested against the level geometry.
        Shader? shader = null;
        if (onTop) { shader = Shader.Find("UI/Default"); }
        // Falls back in order, and leaves the default material when no shader is found.
        shader ??= Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
        if (shader != null)
        {
            line.material = new Material(shader) { color = color };
            if (onTop)
            {
                // Both the UI shader's depth-test property and the common _ZTest name are set to
                // Always, so the ring draws through geometry whichever one the shader reads.
                line.material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.Always);
                line.material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                line.material.renderQueue = OnTopRenderQueue;
            }
        }
        return line;
    }

    private const string PreviewName = "MegabonkLevelsPlacePreview";

    /// The ghost of the part the next left click would place, held where it would land. Nothing is
    /// staged for it, so it cannot show up in an export or be mistaken for a placed object.
    private static GameObject? _preview;
    private static CatalogId? _previewId;
    private static bool _previewMissing;
    private static UnityEngine.Color? _previewColor;
    private static Material? _previewMaterial;

    /// The orientation the ghost was turned to with the rotation keys, which the next placement uses.
    /// Null until a rotation key is pressed; reset when the palette item changes.
    private static Vector3Data? _previewRotation;
    private static CatalogId? _previewRotatedFor;

    /// The last stacking answer for the ghost, kept with the item and position it was asked for, so
    /// the walk over every editable object runs only when either changes.
    private static (CatalogId Id, Vector3Data Position, bool Stacked)? _previewStacked;

    /// Shows, moves and tints the placement ghost while the Place tool has a palette item and a
    /// position to place at, and hides it otherwise.
    private static void RefreshPreview(EditorTool tool, bool pointerFree, (int X, int Z, TileState State)? target, Vector3 point)
    {
        // Reset before the preview is built, so a freshly selected item starts from its own rotation.
        var current = EditorPalette.Selection.Current;
        // Changing the palette item drops the ghost's rotation, so the new item starts from its
        // own orientation.
        if (_previewRotatedFor != current) { _previewRotatedFor = current; _previewRotation = null; }
        var cam = PlayerCamera.Instance?.camera;
        GameObject? prefab = null;
        Vector3Data? position = null;
        if (tool == EditorTool.Place && pointerFree && current is { } id && cam != null)
        {
            prefab = LiveEditPatch.PrefabFor(id);
            // Without a prefab there is nothing to place, so no ghost is drawn.
            if (prefab != null) { position = CursorPosition(target, point, (0f, 0f)); }
        }
        // Any missing piece hides the ghost. No ghost is drawn where a click would have nothing to
        // place.
        if (!PlacePreview.IsVisible(tool == EditorTool.Place, !pointerFree, current != null, prefab != null, cam != null, position != null))
        {
            HidePlacePreview();
            return;
        }
        ShowPreview(prefab!, current!.Value, position!.Value, StepPreviewRotation(prefab!, current.Value, cam!.transform.eulerAngles.y));
    }

    private static Vector3Data StepPreviewRotation(GameObject prefab, CatalogId id, float cameraYaw)
    {
        var axis = RotationKeyPressed();
        var negative = EditorInput.GetKey(KeyCode.LeftShift) || EditorInput.GetKey(KeyCode.RightShift);
        var rotation = PlacePreview.Rotation(_previewRotation, ToData(prefab.transform.eulerAngles), cameraYaw, axis, !negative);
        if (axis is { } pressed)
        {
            _previewRotation = rotation;
            _logger!.Msg($"EditorObjectTools: preview '{id.Serialize()}' {pressed} {(negative ? "negative" : "positive")} to ({rotation.X:0.#}, {rotation.Y:0.#}, {rotation.Z:0.#})");
        }
        return rotation;
    }

    private static void ShowPreview(GameObject prefab, CatalogId id, Vector3Data position, Vector3Data rotation)
    {
        // Rebuilt when the item changes, or when the ghost is gone and the last build had not
        // failed. _previewMissing stops a meshless prefab from being rebuilt and warned about
        // every frame.
        if (_previewId != id || (_preview == null && !_previewMissing))
        {
            DestroyPreview();
            _previewId = id;
            _preview = PrefabThumbnails.BuildProxy(prefab, PrefabThumbnails.SceneLayer);
            if (_preview == null)
            {
                _previewMissing = true;
                _logger!.Warning($"EditorObjectTools: no placement preview for '{id.Serialize()}', the prefab has no mesh");
                return;
            }
            _preview.name = PreviewName;
            // Scale belongs to the prefab, so it is read on every rebuild.
            var scale = prefab.transform.localScale;
            _preview.transform.localScale = new Vector3(scale.x, scale.y, scale.z);
            _previewColor = null;
        }
        // Covers a failed build whose flag was already set.
        if (_preview == null) { return; }

        _preview.transform.position = new Vector3(position.X, position.Y, position.Z);
        _preview.transform.rotation = Quaternion.Euler(rotation.X, rotation.Y, rotation.Z);
        if (!_preview.activeSelf) { _preview.SetActive(true); }
        var color = StandsAt(id, prefab.name, position) ? PreviewBlockedColor : PreviewColor;
        // Materials are reassigned only when the tint changes, not every frame.
        if (_previewColor != color) { PaintPreview(color); _previewColor = color; }
    }

    /// Whether the spot already holds the same prefab, the question a placement asks, so the ghost
    /// goes red where a click would refuse. Cached beside the item and position it was asked for.
    private static bool StandsAt(CatalogId id, string prefabName, Vector3Data position)
    {
        // The cache answers only for the same item and exact position. Any other pair walks the
        // objects again.
        if (_previewStacked is (var id_, var position_, var stacked) && id_.Equals(id) && position_.Equals(position)) { return stacked; }
        var answer = IsStacked(prefabName, position, null);
        _previewStacked = (id, position, answer);
        return answer;
    }

    private static void PaintPreview(UnityEngine.Color color)
    {
        var material = PreviewMaterial(color);
        foreach (var renderer in _preview!.GetComponentsInChildren<Renderer>())
        {
            // Without a shader the prefab's own materials stay, but shadows are still turned off.
            if (material != null) { renderer.sharedMaterial = material; }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }

    /// One flat-coloured material for every renderer of the ghost, built with the outline's shader
    /// fallback chain. Null only where no shader can be found at all, which leaves the prefab's own
    /// materials in use.
    private static Material? PreviewMaterial(UnityEngine.Color color)
    {
        var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            _logger!.Warning("EditorObjectTools: no shader found for the placement preview, it shows the prefab's own materials");
            return null;
        }
        // Built once and reused; only its colour changes.
        _previewMaterial ??= new Material(shader)
        {
            name = PreviewName,
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = 3000,
        };
        _previewMaterial.color = color;
        return _previewMaterial;
    }

    /// Hidden rather than destroyed, so the ghost does not have to be rebuilt when it shows again.
    public static void HidePlacePreview()
    {
        // The cached stacking answer is dropped as well, because edits may happen while the ghost
        // is hidden.
        if (_preview != null && _preview.activeSelf) { _preview.SetActive(false); }
        _previewStacked = null;
    }

    private static void DestroyPreview()
    {
        if (_preview != null) { UnityEngine.Object.Destroy(_preview); _preview = null; }
        _previewId = null;
        // Clearing the missing flag lets the next ShowPreview try a build again.
        _previewMissing = false;
        _previewColor = null;
        _previewStacked = null;
    }
}
