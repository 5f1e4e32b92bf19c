using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using XPlanner.Algorithms;
using XPlanner.Display;
using XPlanner.Events;
using XPlanner.Extensions;
using XPlanner.Model;
using XPlanner.Services;

namespace XPlanner.Core;

/// <summary>
/// Owns the rooms, wall graph and spatial index for one document, rebuilt either in full or
/// incrementally from debounced curve events. Full rebuilds and batch processing are serialized
/// through _regenerationLock.
/// </summary>
public class PlanningEngine : IDisposable
{
    private readonly SettingsManager _settingsManager;
    private readonly Dictionary<Guid, Room> _rooms;
    private readonly WallGenerator _wallGenerator;
    private readonly RegionRoomGenerator _regionRoomGenerator;
    private readonly DocumentWatcher _documentWatcher;
    private readonly XPlannerDisplayConduit _displayConduit;
    private readonly RoomRTree _spatialRTree;
    private bool _disposed;

    /// <summary>
    /// _batchLock guards the pending lists and the timer. It is held only while copying or swapping
    /// them, never across a rebuild.
    /// </summary>
    private readonly object _batchLock = new();
    private readonly List<(Guid Id, Curve Geometry, double Thickness)> _pendingAdditions;
    private readonly List<Guid> _pendingRemovals;
    private Timer? _batchTimer;
    private readonly SemaphoreSlim _regenerationLock = new(1, 1); // one regeneration at a time
    /// <summary>
    /// Debounce window: a burst of changes is processed 30 ms after its last event.
    /// </summary>
    private const int BatchDelayMs = 30;

    public RhinoDoc? CurrentDoc { get; private set; }
    public IReadOnlyDictionary<Guid, Room> Rooms => _rooms;
    public IEnumerable<Wall> Walls => _wallGenerator.AllWalls;
    public bool IsProcessing { get; private set; }

    public XPlannerDisplayConduit DisplayConduit => _displayConduit;
    public RoomRTree SpatialIndex => _spatialRTree;
    public bool IsDisplayingRooms => _displayConduit.Enabled;
    public bool IsDisplayingWalls => _displayConduit.Walls.Count > 0;

    public event EventHandler<RoomChangedEventArgs>? RoomChanged;
    public event EventHandler<WallChangedEventArgs>? WallChanged;
    public event EventHandler<ProcessingStatusChangedEventArgs>? ProcessingStatusChanged;

    public PlanningEngine(SettingsManager settingsManager)
    {
        CurrentDoc = settingsManager.CurrentDoc;
        _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        _rooms = [];
        _pendingAdditions = [];
        _pendingRemovals = [];

        _wallGenerator = new WallGenerator(settingsManager.CurrentSettings);
        _regionRoomGenerator = new RegionRoomGenerator(settingsManager.CurrentSettings);
        _spatialRTree = new RoomRTree();
        _displayConduit = new XPlannerDisplayConduit(CurrentDoc);
        _documentWatcher = new DocumentWatcher();

        // Moves and modifications share one handler, which turns each into a Remove/Add pair.
        _documentWatcher.CurveRemoved += OnCurveRemoved;
        _documentWatcher.CurveAdded += OnCurveAdded;
        _documentWatcher.CurveMoved += OnCurveMovedOrModified;
        _documentWatcher.CurveModified += OnCurveMovedOrModified;
    }

    public void SetCurrentDocument(RhinoDoc document) => CurrentDoc = document;

    /// <summary>
    /// Save a room's data to the Rhino document (tag, boundary, walls, hatch).
    /// </summary>
    public void SaveRoomData(Room room)
    {
        if (room == null || CurrentDoc == null) return;
        RoomDataStore.Save(room, CurrentDoc, _wallGenerator);
    }

    /// <summary>
    /// Remove all room objects from the document.
    /// </summary>
    public void ClearAllData()
    {
        _rooms.Clear();
        _spatialRTree.Clear();
        _displayConduit.ClearAllDisplays();
        ClearFromDocument();
    }

    public void UpdateVisualizationSettings(PlanningSettings settings)
    {
        if (settings?.LabelSettings == null) return;
        try
        {
            _displayConduit.ShowRoomLabels = settings.LabelSettings.TagStylePreset != TagStylePreset.None;
            _displayConduit.LabelTextSize = settings.LabelSettings.DefaultTextSize;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[XPlanner] UpdateVisualizationSettings error: {ex.Message}");
        }
    }

    public async Task<IEnumerable<Room>> GenerateRoomsAsync(IEnumerable<int> layerIndices, PlanningSettings? settings = null)
    {
        // IsProcessing is set only by full rebuilds. A call arriving during an incremental batch
        // passes this check and waits on _regenerationLock instead.
        if (IsProcessing) { RhinoApp.WriteLine("[XPlanner] Already processing — skipping full regeneration."); return Enumerable.Empty<Room>(); }

        await _regenerationLock.WaitAsync();
        try
        {
            SetProcessingStatus(true, "Full room regeneration...");
            settings ??= _settingsManager.CurrentSettings;
            // Pending curve changes are dropped and their timer cancelled, because the rebuild
            // below reads every curve on the layers anyway.
            lock (_batchLock) { _batchTimer?.Dispose(); _batchTimer = null; _pendingAdditions.Clear(); _pendingRemovals.Clear(); }

            // Everything is cleared before curves are read, so an empty result resets the display
            // instead of leaving old rooms shown.
            _rooms.Clear();
            _spatialRTree.Clear();
            _wallGenerator.Clear();
            _displayConduit.ClearAllDisplays();

            var allCurves = GetCurvesFromLayers(layerIndices, CurrentDoc).ToList();
            if (allCurves.Count == 0)
            {
                RhinoApp.WriteLine("[XPlanner] No curves found on monitored layers.");
                _displayConduit.UpdateGraphDisplay(Enumerable.Empty<WallJoint>(), Enumerable.Empty<Wall>(), new List<Room>());
                return Enumerable.Empty<Room>();
            }

            RhinoApp.WriteLine($"[XPlanner] Full rebuild: {allCurves.Count} curves from {layerIndices.Count()} layers.");

            // Curves are duplicated so the wall generator holds copies apart from the document
            // objects. Failed duplicates are dropped.
            var curves = allCurves
                .Select(co => (Id: co.Id, Geometry: co.CurveGeometry.DuplicateCurve(), Thickness: ResolveWallThickness(co)))
                .Where(t => t.Geometry != null)
                .ToList();

            var sw = Stopwatch.StartNew();
            // Full rebuild from the given curves.
            await _wallGenerator.SanitizeAndSyncWallsAsync(curves, new List<Guid>());
            DebugLogger.Log("Perf", $"SanitizeAndSync: {sw.ElapsedMilliseconds}ms");
            sw.Restart();

            await _wallGenerator.ResolveAffectedJointsAsync();
            DebugLogger.Log("Perf", $"ResolveJoints: {sw.ElapsedMilliseconds}ms");
            sw.Restart();

            await _wallGenerator.ComputeAllWallBoundariesAsync();
            DebugLogger.Log("Perf", $"ComputeBoundaries: {sw.ElapsedMilliseconds}ms");
            sw.Restart();

            var newRooms = await _regionRoomGenerator.GenerateRoomsAsync(_wallGenerator.AllWalls.ToList());
            DebugLogger.Log("Perf", $"GenerateRooms: {sw.ElapsedMilliseconds}ms ({newRooms.Count} rooms)");
            sw.Restart();

            DebugLogger.LogSeparator($"Full Rebuild: {newRooms.Count} rooms from {_wallGenerator.AllWalls.Count()} walls");

            int loadHits = 0, loadMisses = 0;
            long geomMs = 0, dataMs = 0;
            // The delegate tells the writer whether a program id still exists. With no resolver
            // set, every id counts as unknown.
            var batch = new RoomDataStore.BatchWriter(CurrentDoc, _wallGenerator,
                pid => ProgramResolver?.Invoke(pid) != null);

            // Generate geometry for each room, then attach data entries and program info
            foreach (var room in newRooms)
            {
                var rsw = Stopwatch.StartNew();
                // Geometry comes before Load and program resolution. This matches the incremental
                // path, where restored properties must land on freshly created tags and hatches.
                await room.GenerateRoomGeometryAsync(_displayConduit.ActiveHatchStyle);
                geomMs += rsw.ElapsedMilliseconds;
                rsw.Restart();

                // A full rebuild has no snapshots, so a room with no stored entry keeps its
                // generated defaults.
                if (batch.Load(room)) loadHits++; else loadMisses++;
                ResolveProgramFromLibrary(room);

                dataMs += rsw.ElapsedMilliseconds;
            }

            // Clear all plug-in data (entries + orphaned user text)
            batch.ClearAllEntries(_wallGenerator.AllWalls);

            // Write all rooms' data to in-memory tables (no I/O yet)
            foreach (var room in newRooms) batch.Save(room);

            // Single commit — writes all tables, commits document once
            var csw = Stopwatch.StartNew();
            batch.Commit();
            DebugLogger.Log("Perf", $"RoomDataStore: {dataMs}ms in-memory + {csw.ElapsedMilliseconds}ms commit (load hits={loadHits}, misses={loadMisses})");
            DebugLogger.Log("Perf", $"RoomGeometry: {geomMs}ms total ({newRooms.Count} rooms, avg {(newRooms.Count > 0 ? geomMs / newRooms.Count : 0)}ms)");

            // Invalid rooms were still loaded and saved above. Only valid ones enter _rooms and
            // the spatial index.
            foreach (var room in newRooms.Where(r => r.IsValid))
            {
                _rooms[room.Id] = room;
                _spatialRTree.InsertRoom(room);
            }

            var validRooms = _rooms.Values.ToList();
            _displayConduit.UpdateGraphDisplay(_wallGenerator.AllJoints, _wallGenerator.AllWalls, validRooms);

            DebugLogger.Log("Engine", $"Final: {validRooms.Count} valid rooms displayed, {newRooms.Count - validRooms.Count} invalid discarded");
            DebugLogger.Flush();

            RhinoApp.WriteLine($"[XPlanner] Full rebuild complete: {validRooms.Count} rooms, {_wallGenerator.AllWalls.Count()} walls.");
            // A null room stands for the whole set here.
            RoomChanged?.Invoke(this, new RoomChangedEventArgs(null, ChangeType.Added));
            return validRooms;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[XPlanner] GenerateRoomsAsync error: {ex}");
            // The error is logged and rethrown, and the finally block still clears the status and
            // releases the lock.
            throw;
        }
        finally { SetProcessingStatus(false); _regenerationLock.Release(); }
    }

    /// <summary>
    /// ProcessBatch holds _regenerationLock around its call here. This method takes no lock of its
    /// own and does not set IsProcessing.
    /// </summary>
    public async Task RegenerateRoomsAsync(IEnumerable<Guid> removedIds,
                                           IEnumerable<(Guid Id, Curve Geometry, double Thickness)> addedCurves)
    {
        var removedList = removedIds.ToList();
        var addedList = addedCurves.ToList();
        var basePlane = _settingsManager.CurrentSettings.DocSettings.BasePlane;
        var modelTol = _settingsManager.CurrentSettings.DocSettings.ModelAbsTolerance;
        var sw = Stopwatch.StartNew();

        // === Phase 1: Identify rooms affected by changes ===
        // Removed/modified curves: find rooms touching their walls.
        // New closed curves: find rooms whose tag lies inside them.
        var wallIdToSourceId = _wallGenerator.AllWalls.ToDictionary(w => w.Id, w => w.SourceCurveId);
        // The wall-to-source map is taken before the sync, so walls the sync removes can still be
        // traced to their curve later. A curve both removed and re-added counts once here.
        var changingSourceIds = new HashSet<Guid>(removedList);
        foreach (var t in addedList) changingSourceIds.Add(t.Id);

        var touchingRoomIds = new HashSet<Guid>();
        var impactedSourceCurveIds = new HashSet<Guid>(changingSourceIds);

        // Both searches run against the wall graph and rooms as they were before the sync below.
        FindRoomsTouchingWalls(changingSourceIds, touchingRoomIds, impactedSourceCurveIds);
        FindRoomsEnclosedByNewCurves(addedList, basePlane, modelTol, touchingRoomIds, impactedSourceCurveIds);

        // === Phase 2: Sanitize/sync walls, compute joints and boundaries ===
        // This happens BEFORE snapshot capture so that surviving walls (whose joints
        // changed when other walls were added/removed) have correct SourceCurveIds.
        DebugLogger.Log("Perf", $"Incr Phase1 (identify): {sw.ElapsedMilliseconds}ms");
        sw.Restart();
        var changedWalls = await _wallGenerator.SanitizeAndSyncWallsAsync(addedList, removedList);
        DebugLogger.Log("Perf", $"Incr SanitizeAndSync: {sw.ElapsedMilliseconds}ms");
        sw.Restart();
        await _wallGenerator.ResolveAffectedJointsAsync();
        DebugLogger.Log("Perf", $"Incr ResolveJoints: {sw.ElapsedMilliseconds}ms");
        sw.Restart();
        await _wallGenerator.ComputeAllWallBoundariesAsync();
        DebugLogger.Log("Perf", $"Incr ComputeBoundaries: {sw.ElapsedMilliseconds}ms");
        sw.Restart();

        // === Phase 3: Post-compute impacted detection + snapshot capture + invalidation ===
        // Check rooms for walls whose IDs are NO LONGER in the graph (boundary curves changed).
        // This uses Id-based lookup because the walls may have been modified by the sanitize step.
        foreach (var w in changedWalls) impactedSourceCurveIds.Add(w.SourceCurveId);
        // A room's missing wall ids can only be resolved through the pre-sync map.
        FindRoomsWithMissingWalls(wallIdToSourceId, touchingRoomIds, impactedSourceCurveIds);

        // Find rooms containing midpoints of walls from changing source curves.
        FindRoomsContainingNewWalls(changingSourceIds, basePlane, modelTol, wallIdToSourceId, touchingRoomIds, impactedSourceCurveIds);

        // Build property snapshots from rooms BEFORE invalidation removes them.
        var snapshots = BuildPropertySnapshots(touchingRoomIds, wallIdToSourceId);
        DebugLogger.Log("Perf", $"Incr Phase3 (invalidate+snapshot): {sw.ElapsedMilliseconds}ms");
        sw.Restart();

        // Invalidate all affected rooms at once.
        foreach (var roomId in touchingRoomIds)
        {
            // Rooms are removed only after the snapshots are built, since BuildPropertySnapshots
            // reads them from _rooms.
            _rooms.Remove(roomId);
            _spatialRTree.RemoveRoom(roomId);
        }

        // Update display with current joint/wall graph and all surviving rooms.
        var currentRooms = _rooms.Values.ToList();
        // Refreshing here drops the invalidated rooms from the display before the new ones are
        // generated.
        _displayConduit.UpdateGraphDisplay(_wallGenerator.AllJoints, _wallGenerator.AllWalls, currentRooms);

        // === Phase 4: Detect new rooms ONLY in areas bounded by impacted walls ===
        var impactedWalls = _wallGenerator.AllWalls
            .Where(w => impactedSourceCurveIds.Contains(w.SourceCurveId))
            .ToList();
        // Only walls from impacted source curves are searched, with the surviving rooms passed
        // along. Rooms away from the change stay as they are.
        var newRooms = await _regionRoomGenerator.GenerateRoomsAsync(impactedWalls, currentRooms);
        DebugLogger.Log("Perf", $"Incr GenerateRooms: {sw.ElapsedMilliseconds}ms ({newRooms.Count} rooms from {impactedWalls.Count} walls)");
        sw.Restart();

        DebugLogger.LogSeparator($"Incremental: removed={touchingRoomIds.Count}, impactedWalls={impactedWalls.Count}, newRooms={newRooms.Count}");

        int loadHits = 0, snapHits = 0, loadMisses = 0;
        long geomMs = 0, dataMs = 0;
        var batch = new RoomDataStore.BatchWriter(CurrentDoc, _wallGenerator,
            pid => ProgramResolver?.Invoke(pid) != null);

        // Restore rooms sequentially.
        DebugLogger.Log("Restore", $"Restoring {newRooms.Count} rooms, {snapshots.Count} snapshots available");
        foreach (var room in newRooms)
        {
            var rsw = Stopwatch.StartNew();

            await room.GenerateRoomGeometryAsync(_displayConduit.ActiveHatchStyle);
            geomMs += rsw.ElapsedMilliseconds;
            rsw.Restart();

            // Data fallback chain: RoomDataStore → snapshot from old rooms → unassigned
            var roomCenter = room.BoundaryCurves?[0]?.GetBoundingBox(false) is { } bb && bb.IsValid ? bb.Center : Point3d.Unset;
            // Fallback order is stored data for the room, then the best snapshot of an invalidated
            // room. Otherwise the room keeps its generated defaults and counts as a miss.
            if (batch.Load(room)) loadHits++;
            else
            {
                // Snapshot from the previous version
                var snap = FindBestSnapshot(snapshots, room);
                // A snapshot is not consumed, so when a room splits, every part can inherit its
                // properties.
                if (snap != null) { snap.ApplyTo(room); snapHits++; DebugLogger.Log("Restore", $"  SNAP room center=({roomCenter.X:F0},{roomCenter.Y:F0}), area={room.Area:F0}, pid={room.Program?.UniqueId}, snapSrcIds={snap.SourceCurveIds.Count}, wallIds={room.WallIds?.Count}"); }
                else
                {
                    // Log diagnostic info for missed rooms
                    var srcIds = new HashSet<Guid>();
                    if (room.WallIds != null) foreach (var wid in room.WallIds) { var wa = _wallGenerator.GetWallById(wid); if (wa != null) srcIds.Add(wa.SourceCurveId); }
                    DebugLogger.Log("Restore", $"  MISS room center=({roomCenter.X:F0},{roomCenter.Y:F0}), area={room.Area:F0}, wallIds={room.WallIds?.Count}, srcIds={srcIds.Count}");
                    loadMisses++;
                }
            }

            // Program resolution
            ResolveProgramFromLibrary(room);

            dataMs += rsw.ElapsedMilliseconds;
        }

        // Only the entries of impacted walls are cleared, so data of untouched rooms stays.
        // Nothing reaches the document before the single Commit.
        batch.ClearAllEntries(impactedWalls);
        foreach (var room in newRooms) batch.Save(room);
        var csw = Stopwatch.StartNew();
        batch.Commit();
        DebugLogger.Log("Perf", $"Incr RoomGeometry: {geomMs}ms total ({newRooms.Count} rooms, avg {(newRooms.Count > 0 ? geomMs / newRooms.Count : 0)}ms)");
        DebugLogger.Log("Perf", $"Incr RoomDataStore: {dataMs}ms in-memory + {csw.ElapsedMilliseconds}ms commit (load={loadHits}, snap={snapHits}, miss={loadMisses})");

        // As in the full rebuild, only valid rooms rejoin _rooms and the index.
        foreach (var room in newRooms.Where(r => r.IsValid))
        {
            _rooms[room.Id] = room;
            _spatialRTree.InsertRoom(room);
        }

        _displayConduit.UpdateGraphDisplay(_wallGenerator.AllJoints, _wallGenerator.AllWalls, _rooms.Values.ToList());
        DebugLogger.Flush();
        // Modified with a null room means the set changed in place.
        RoomChanged?.Invoke(this, new RoomChangedEventArgs(null, ChangeType.Modified));
    }

    // ── RegenerateRoomsAsync helpers ──

    /// <summary>
    /// Find rooms whose boundary walls overlap with any changing/removed/pending source curve.
    /// </summary>
    private void FindRoomsTouchingWalls(HashSet<Guid> changingSourceIds,
                                        HashSet<Guid> touchingRoomIds,
                                        HashSet<Guid> impactedSourceCurveIds)
    {
        // Wall ids of the changing curves are gathered once, so each room is tested by set
        // lookups.
        var changingWallIds = new HashSet<Guid>();
        foreach (var sid in changingSourceIds)
        {
            var ws = _wallGenerator.GetWallsBySourceId(sid)?.Select(w => w.Id);
            if (ws != null) foreach (var wid in ws) changingWallIds.Add(wid);
        }

        foreach (var room in _rooms.Values)
        {
            if (room.WallIds != null && room.WallIds.Any(wid => changingWallIds.Contains(wid)))
            {
                // Every source curve of a touching room becomes impacted, not just the changed
                // one, so its whole boundary is re-detected.
                touchingRoomIds.Add(room.Id);
                foreach (var wid in room.WallIds)
                {
                    var wa = _wallGenerator.GetWallById(wid);
                    if (wa != null) impactedSourceCurveIds.Add(wa.SourceCurveId);
                }
            }
        }
    }

    /// <summary>
    /// Find rooms whose tag point falls within a new closed curve.
    /// Surviving walls whose midpoints fall inside a new curve become impacted
    /// because their boundary may have shifted due to the new wall splitting them.
    /// </summary>
    private void FindRoomsEnclosedByNewCurves(List<(Guid Id, Curve Geometry, double Thickness)> addedList,
                                               Plane basePlane, double modelTol,
                                               HashSet<Guid> touchingRoomIds,
                                               HashSet<Guid> impactedSourceCurveIds)
    {
        foreach (var (_, addedCurve, _) in addedList)
        {
            // Only closed curves can enclose an existing room; open ones are covered by the
            // wall-based searches.
            if (addedCurve == null || !addedCurve.IsClosed) continue;

            // Check rooms by their tag point
            foreach (var room in _rooms.Values)
            {
                // Rooms already flagged are skipped to avoid repeated containment tests.
                if (touchingRoomIds.Contains(room.Id)) continue;
                // A room without a tag cannot be found by this test.
                if (room.Tag is null) continue;
                var tagPt = room.Tag.Plane.Origin;
                if (addedCurve.Contains(tagPt, basePlane, modelTol) == PointContainment.Inside)
                {
                    touchingRoomIds.Add(room.Id);
                    CollectRoomSourceIds(room, impactedSourceCurveIds);
                }
            }

            // Check surviving walls: if a wall's midpoint falls inside the new curve,
            // it may need endpoint adjustment at the new curve's intersection points.
            foreach (var wall in _wallGenerator.AllWalls)
            {
                if (wall.SourceCurve is null) continue;
                if (impactedSourceCurveIds.Contains(wall.SourceCurveId)) continue; // already impacted
                // Half of the arc length, so a curved wall is tested at its true middle.
                var mid = wall.SourceCurve.PointAtNormalizedLength(0.5);
                if (addedCurve.Contains(mid, basePlane, modelTol) == PointContainment.Inside)
                    impactedSourceCurveIds.Add(wall.SourceCurveId);
            }
        }
    }

    /// <summary>
    /// Find rooms with any wall ID that is gone from the wall list (boundary walls changed).
    /// </summary>
    private void FindRoomsWithMissingWalls(Dictionary<Guid, Guid> wallIdToSourceId,
                                           HashSet<Guid> touchingRoomIds,
                                           HashSet<Guid> impactedSourceCurveIds)
    {
        foreach (var room in _rooms.Values)
        {
            if (touchingRoomIds.Contains(room.Id)) continue;
            if (room.WallIds == null) continue;
            // A wall id the graph no longer knows marks the room as changed.
            if (room.WallIds.Any(wid => _wallGenerator.GetWallById(wid) == null))
            {
                touchingRoomIds.Add(room.Id);
                foreach (var wid in room.WallIds)
                {
                    var wa = _wallGenerator.GetWallById(wid);
                    // A wall that is gone falls back to the pre-sync map. Ids unknown to both are
                    // skipped.
                    if (wa != null) impactedSourceCurveIds.Add(wa.SourceCurveId);
                    else if (wallIdToSourceId.TryGetValue(wid, out var sid))
                        impactedSourceCurveIds.Add(sid);
                }
            }
        }
    }

    /// <summary>
    /// Find rooms containing the midpoint of any wall built from a changing source curve.
    /// Also marks the source curves of all walls of such a room as impacted.
    /// </summary>
    private void FindRoomsContainingNewWalls(HashSet<Guid> changingSourceIds,
                                              Plane basePlane, double modelTol,
                                              Dictionary<Guid, Guid> wallIdToSourceId,
                                              HashSet<Guid> touchingRoomIds,
                                              HashSet<Guid> impactedSourceCurveIds)
    {
        foreach (var srcId in changingSourceIds)
        {
            var walls = _wallGenerator.GetWallsBySourceId(srcId);
            if (walls == null) continue;
            foreach (var wall in walls)
            {
                if (wall.SourceCurve == null) continue;
                var mid = wall.SourceCurve.PointAtNormalizedLength(0.5);
                foreach (var room in _rooms.Values)
                {
                    if (touchingRoomIds.Contains(room.Id) || room.BoundaryCurves is null) continue;
                    // This catches new walls drawn through a room without touching its boundary.
                    if (room.Contains(mid))
                    {
                        touchingRoomIds.Add(room.Id);
                        if (room.WallIds != null)
                            foreach (var wid in room.WallIds)
                            {
                                var wa = _wallGenerator.GetWallById(wid);
                                if (wa != null) impactedSourceCurveIds.Add(wa.SourceCurveId);
                                else if (wallIdToSourceId.TryGetValue(wid, out var sid))
                                    impactedSourceCurveIds.Add(sid);
                            }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Append source curve IDs from a room's wall IDs into the target hash set.
    /// </summary>
    private void CollectRoomSourceIds(Room room, HashSet<Guid> target)
    {
        if (room.WallIds == null) return;
        foreach (var wid in room.WallIds)
        {
            var wa = _wallGenerator.GetWallById(wid);
            if (wa != null) target.Add(wa.SourceCurveId);
        }
    }

    /// <summary>
    /// Collect property snapshots from all rooms flagged as touching (BEFORE they are invalidated).
    /// </summary>
    private List<RoomPropertySnapshot> BuildPropertySnapshots(HashSet<Guid> touchingRoomIds,
                                                               Dictionary<Guid, Guid> wallIdToSourceId)
    {
        var snapshots = new List<RoomPropertySnapshot>();
        foreach (var roomId in touchingRoomIds)
        {
            if (!_rooms.TryGetValue(roomId, out var room)) continue;
            var sourceIds = new HashSet<Guid>();
            if (room.WallIds != null)
                foreach (var wid in room.WallIds)
                {
                    // Walls that no longer exist are resolved through the
                    // pre-change wall-to-source map; unknown ones are skipped.
                    var wa = _wallGenerator.GetWallById(wid);
                    if (wa != null) sourceIds.Add(wa.SourceCurveId);
                    else if (wallIdToSourceId.TryGetValue(wid, out var src) && src != Guid.Empty)
                        sourceIds.Add(src);
                }
            // A room whose walls resolve to no source id gets no snapshot, so its properties
            // cannot be restored.
            if (sourceIds.Count > 0) snapshots.Add(new RoomPropertySnapshot(room, sourceIds));
        }
        return snapshots;
    }

    /// <summary>
    /// Find the snapshot from a previous room that overlaps most with the new room's wall list.
    /// </summary>
    private RoomPropertySnapshot? FindBestSnapshot(List<RoomPropertySnapshot> snapshots, Room room)
    {
        var newIds = new HashSet<Guid>();
        if (room.WallIds != null)
            foreach (var wid in room.WallIds)
            {
                var wa = _wallGenerator.GetWallById(wid);
                // Empty source ids are left out so they cannot count as overlap.
                if (wa != null && wa.SourceCurveId != Guid.Empty) newIds.Add(wa.SourceCurveId);
            }
        // A room with no known source curve gets no snapshot.
        if (newIds.Count == 0) return null;

        RoomPropertySnapshot? best = null;
        int bestOverlap = 0;
        foreach (var snap in snapshots)
        {
            // Skip unassigned entries — they carry no program data worth restoring.
            if (snap.ProgramId == SpaceProgram.UnassignedId) continue;
            int overlap = snap.SourceCurveIds.Count(id => newIds.Contains(id));
            int minCount = Math.Min(snap.SourceCurveIds.Count, newIds.Count);
            // A match must share at least half of the smaller id set, and ties keep the earlier
            // snapshot. Snapshot {A,B,C,D} against new {A,B,E} gives overlap 2 and smaller set 3,
            // and 4 >= 3 accepts it. With only A shared, 2 >= 3 fails.
            if (overlap > bestOverlap && overlap * 2 >= minCount)
            { bestOverlap = overlap; best = snap; }
        }
        return best;
    }

    /// <summary>
    /// Resolve a room's program ID against the library, updating display properties.
    /// </summary>
    private void ResolveProgramFromLibrary(Room room)
    {
        if (ProgramResolver == null) return;
        var pid = room.Program?.UniqueId;
        // Empty and unassigned ids are left as they are, without a lookup.
        if (string.IsNullOrEmpty(pid) || pid == SpaceProgram.UnassignedId) return;
        var program = ProgramResolver(pid);
        if (program == null)
        {
            DebugLogger.Log("Restore", $"  STALE pid={pid} not in library, resetting to unassigned");
            // A program id the library no longer has is reset to unassigned instead of being kept.
            room.Program.UniqueId = SpaceProgram.UnassignedId;
            room.Program.Name = "Unassigned";
            return;
        }
        room.Program.Name = program.Name;
        room.Program.Color = program.Color;
        room.Program.Department = program.Department;
        room.Program.SubDepartment = program.SubDepartment;
        room.Program.Remarks = program.Remarks;
        room.Program.NetArea = program.NetArea;
        room.RefreshTag();
    }

    /// <summary>
    /// A null result means the id is not in the library. With no resolver set, program data is left
    /// as loaded.
    /// </summary>
    public Func<string, SpaceProgram?>? ProgramResolver { get; set; }

    private void AddToBatch(Guid id, Curve? geometry, CurveChangeType changeType, double thickness = 0)
    {
        lock (_batchLock)
        {
            switch (changeType)
            {
                // An Added with null geometry matches no case and queues nothing, but it still
                // restarts the timer.
                case CurveChangeType.Added when geometry != null:
                    _pendingAdditions.Add((id, geometry, thickness));
                    break;

                case CurveChangeType.Removed:
                    _pendingRemovals.Add(id);
                    break;
            }

            // Each call replaces the timer, so a burst of events collapses into one batch 30 ms
            // after the last. Timeout.Infinite makes it fire once.
            _batchTimer?.Dispose();
            _batchTimer = new Timer(ProcessBatch, null, BatchDelayMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// This is an async void timer callback, so no caller can observe an exception; the catch below
    /// logs it.
    /// </summary>
    private async void ProcessBatch(object? state)
    {
        List<(Guid Id, Curve Geometry, double Thickness)> additions;
        List<Guid> removals;

        lock (_batchLock)
        {
            // Deduplicate: keep only the LATEST version of each objectId added in this batch.
            // Without this, a move that fires several additions would hand the sanitizer
            // multiple versions of the same curve.
            additions = [.. _pendingAdditions];
            // Removals are not deduplicated, so a curve moved several times in one burst is
            // removed once per event.
            removals = [.. _pendingRemovals];
            _pendingAdditions.Clear();
            _pendingRemovals.Clear();
            // The timer is dropped under the lock, so an event arriving now starts a fresh batch
            // instead of joining this one.
            _batchTimer?.Dispose();
            _batchTimer = null;

            if (additions.Count > 0)
            {
                var latest = new Dictionary<Guid, (Guid Id, Curve Geometry, double Thickness)>();
                foreach (var item in additions)
                    latest[item.Id] = item; // last write wins (same objectId)
                additions = latest.Values.ToList();
            }
        }

        // Waits for any full rebuild or earlier batch to finish. A batch formed meanwhile waits
        // here in turn.
        await _regenerationLock.WaitAsync();
        try
        {
            if (removals.Count + additions.Count > 0)
                await RegenerateRoomsAsync(removals, additions);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[XPlanner] Batch processing error: {ex}");
        }
        finally { _regenerationLock.Release(); }
    }

    private void SetProcessingStatus(bool isProcessing, string? message = null)
    {
        IsProcessing = isProcessing;
        ProcessingStatusChanged?.Invoke(this, new ProcessingStatusChangedEventArgs(isProcessing, message));
    }

    /// <summary>
    /// Check if a curve's layer is in the user's MonitoredLayers list.
    /// </summary>
    private bool IsOnMonitoredLayer(CurveObject curveObj)
    {
        var monitoredLayers = _settingsManager.CurrentSettings.MonitoredLayers;
        // A missing or empty list monitors nothing.
        return monitoredLayers != null && monitoredLayers.Count > 0
               && monitoredLayers.Contains(curveObj.Attributes.LayerIndex);
    }

    /// <summary>
    /// Check if a curve was previously tracked as part of a wall's SourceCurve.
    /// Allows "dead" walls (from removed/invalid layers) to leave their display
    /// when their source curve is deleted.
    /// </summary>
    private bool IsTrackedCurve(Guid curveId)
    {
        // Any non-null result counts as tracked, even an empty one.
        return _wallGenerator.GetWallsBySourceId(curveId) != null;
    }

    private void OnCurveAdded(object? sender, CurveEventArgs e)
    {
        if (!IsOnMonitoredLayer(e.CurveObject)) return;
        // The geometry is copied at event time, because the batch runs later on a timer thread.
        if (e.CurveObject.Geometry is Curve curve)
            AddToBatch(e.CurveObject.Id, curve.DuplicateCurve(), CurveChangeType.Added,
                ResolveWallThickness(e.CurveObject));
    }

    private void OnCurveRemoved(object? sender, CurveEventArgs e)
    {
        // Only respond to removals for curves on monitored layers or curves we're tracking.
        // Tracked curves on removed/invalid layers still need regeneration
        // to clean up orphaned rooms and joints.
        if (!IsOnMonitoredLayer(e.CurveObject) && !IsTrackedCurve(e.CurveObject.Id)) return;
        AddToBatch(e.CurveObject.Id, null, CurveChangeType.Removed);
    }

    private void OnCurveMovedOrModified(object? sender, CurveEventArgs e)
    {
        bool wasMonitored = IsOnMonitoredLayer(e.CurveObject);
        bool isTracked = IsTrackedCurve(e.CurveObject.Id);

        // Respond to events for curves we're tracking or that are on a monitored layer.
        // A curve moved off a monitored layer gets only a Remove, so its walls/rooms are cleaned up.
        if (!wasMonitored && !isTracked) return;

        if (e.CurveObject.Geometry is Curve curve)
        {
            // Copied once and queued right after the removal, so the same batch carries both the
            // removal and the new geometry for this id.
            var geom = curve.DuplicateCurve();

            // Always remove FIRST, but only if tracked.
            if (isTracked) AddToBatch(e.CurveObject.Id, null, CurveChangeType.Removed);

            // THEN add to new location, but ONLY if it's on a monitored layer.
            if (wasMonitored)
                AddToBatch(e.CurveObject.Id, geom, CurveChangeType.Added,
                    ResolveWallThickness(e.CurveObject));
        }
        else if (isTracked)
        {
            // No curve geometry anymore, remove the old one only.
            AddToBatch(e.CurveObject.Id, null, CurveChangeType.Removed);
        }
    }

    /// <summary>
    /// Resolve effective thickness for a curve: parse layer name first, fall back to the default wall thickness.
    /// </summary>
    private double ResolveWallThickness(CurveObject curveObj)
    {
        if (CurrentDoc != null)
        {
            int li = curveObj.Attributes.LayerIndex;
            // A layer index outside the table falls back to the default thickness.
            if (li >= 0 && li < CurrentDoc.Layers.Count)
            {
                var layerName = CurrentDoc.Layers[li].Name;
                // A thickness parsed from the layer name overrides the default.
                if (WallLayerName.TryParse(layerName, out double parsedThickness))
                    return parsedThickness;
            }
        }
        return _settingsManager.CurrentSettings.WallSettings.DefaultThickness;
    }

    private IEnumerable<CurveObject> GetCurvesFromLayers(IEnumerable<int> layerIndices, RhinoDoc? doc)
    {
        if (doc == null) return Enumerable.Empty<CurveObject>();
        var curves = new List<CurveObject>();
        foreach (var li in layerIndices)
        {
            if (li < 0 || li >= doc.Layers.Count) continue;
            // Out-of-range indices are skipped rather than thrown on.
            curves.AddRange(doc.Objects.FindByLayer(doc.Layers[li]!)!.OfType<CurveObject>());
        }
        return curves;
    }

    private void ClearFromDocument()
    {
        if (CurrentDoc == null) return;
        // Only objects on these two layers are deleted; the layers themselves remain.
        string[] layerNames = ["XPlanner_Rooms", "XPlanner_Walls"];
        foreach (var name in layerNames)
        {
            var layer = CurrentDoc.Layers.FindName(name);
            if (layer == null) continue;
            var objects = CurrentDoc.Objects.FindByLayer(layer) ?? Array.Empty<RhinoObject>();
            foreach (var obj in objects)
                CurrentDoc.Objects.Delete(obj, true);
        }
    }

    // ── Snapshot for property remapping after incremental rebuild ──

    /// <summary>
    /// Captures user-assigned properties from a room before it gets invalidated
    /// during boundary change. Used to remap preserved properties to new room(s).
    /// </summary>
    private sealed class RoomPropertySnapshot
    {
        public readonly HashSet<Guid> SourceCurveIds;
        private readonly string _programId;
        private readonly bool _isTagVisible;
        private readonly bool _isTagStyleOverwritten;
        private readonly TagStylePreset _overriddenPreset;
        private readonly RoomHatchStyle? _hatchStyleOverride;

        public string ProgramId => _programId;

        public RoomPropertySnapshot(Room room, HashSet<Guid> sourceIds)
        {
            // The id set is kept by reference, not copied.
            SourceCurveIds = sourceIds;
            _programId = room.Program.UniqueId;
            _isTagVisible = room.IsTagVisible;
            _isTagStyleOverwritten = room.RoomTag?.Style?.IsTagStyleOverwritten ?? false;
            // Without a tag style the preset defaults to NameAndArea, which ApplyTo uses only when
            // the override flag is set.
            _overriddenPreset = room.RoomTag?.Style?.OverriddenPreset ?? TagStylePreset.NameAndArea;
            // Cloned here and again in ApplyTo, so rooms restored from one snapshot never share
            // one override object.
            _hatchStyleOverride = room.HatchStyleOverride?.Clone();
        }

        /// <summary>
        /// Apply preserved properties to a new room. Must be called AFTER
        /// GenerateRoomGeometryAsync has created clean tags and hatches.
        /// </summary>
        public void ApplyTo(Room room)
        {
            // An empty program id keeps the new room's own program.
            if (!string.IsNullOrEmpty(_programId))
                room.Program.UniqueId = _programId;
            room.IsTagVisible = _isTagVisible;
            if (room.RoomTag?.Style != null)
            {
                room.RoomTag.Style.IsTagStyleOverwritten = _isTagStyleOverwritten;
                if (_isTagStyleOverwritten)
                {
                    room.RoomTag.Style.OverriddenPreset = _overriddenPreset;
                    room.RoomTag.Style.ApplyPreset(_overriddenPreset);
                }
            }
            // A null override is copied too, which clears any override the new room had.
            room.HatchStyleOverride = _hatchStyleOverride?.Clone();
            // Apply hatch style override to the hatch object directly
            if (room.RoomHatch != null && room.HatchStyleOverride != null)
            {
                // The hatch already exists from geometry generation, so its pattern is set
                // directly.
                room.RoomHatch.PatternIndex = room.HatchStyleOverride.HatchPatternIndex;
                room.RoomHatch.PatternScale = room.HatchStyleOverride.PatternScale;
                room.RoomHatch.PatternRotation = room.HatchStyleOverride.PatternRotation;
            }
            // Runs last, so the tag reflects the restored program and style.
            room.RefreshTag();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The finalizer path does nothing here; only an explicit Dispose releases resources.
        if (_disposed || !disposing) return;
        // The debounce timer is stopped before the watcher whose events restart it is disposed.
        _batchTimer?.Dispose();
        _documentWatcher?.Dispose();
        _displayConduit?.Dispose();
        _spatialRTree?.Dispose();
        _disposed = true;
    }
}
