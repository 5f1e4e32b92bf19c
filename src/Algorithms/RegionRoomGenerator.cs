using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using XPlanner.Model;
using XPlanner.Services;

namespace XPlanner.Algorithms
{
    /// <summary>
    /// Generates rooms using planar region decomposition.
    /// Boundary curves are extracted from each Wall's pre-computed closed Boundary,
    /// then Curve.CreateBooleanRegions() computes the union outer boundary and holes.
    /// Since each wall boundary is an independent closed curve, overlapping walls
    /// produce distinct wall-strip regions which are filtered out.
    /// </summary>
    public class RegionRoomGenerator
    {
        private readonly PlanningSettings _settings;

        public RegionRoomGenerator(PlanningSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Generates room regions from walls using planar region decomposition.
        /// </summary>
        /// <param name="walls">All walls in the document.</param>
        /// <param name="survivingRooms">Existing valid rooms that should NOT be overwritten.
        /// Regions whose outer boundary contains a surviving room's label point will be skipped.</param>
        /// <returns>New Room objects for regions that don't overlap surviving rooms.</returns>
        public async Task<List<Room>> GenerateRoomsAsync(IEnumerable<Wall> walls,
            IEnumerable<Room> survivingRooms = null)
        {
            var rooms = new List<Room>();
            double tol = _settings.DocSettings.ModelAbsTolerance;
            var basePlane = _settings.DocSettings.BasePlane;
            var wallList = walls.ToList();
            double defaultThickness = _settings.WallSettings.DefaultThickness;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // === Phase 1: Collect closed wall boundary curves ===
            var boundaryInputs = CollectBoundaryInputs(wallList, tol);
            DebugLogger.Log("Perf", $"  RoomGen Phase1 (collect): {sw.ElapsedMilliseconds}ms");
            sw.Restart();

            // === Phase 1b: Weld shared vertices ===
            int welded = WeldBoundaryVertices(boundaryInputs.Curves, tol);
            DebugLogger.Log("Perf", $"  RoomGen Phase1b (weld): {sw.ElapsedMilliseconds}ms, welded={welded}");
            sw.Restart();

            DebugLogger.Log("RoomGen", $"Phase1: {wallList.Count} walls → {boundaryInputs.Curves.Count} boundary curves, welded={welded} vertices, basePlane=({basePlane.Origin}, z={basePlane.ZAxis})");

            // No usable boundary returns an empty list rather than null.
            if (boundaryInputs.Curves.Count < 1)
                return rooms;

            // === Phase 2: Create boolean regions on background thread ===
            using var regions = await ComputeBooleanRegionsAsync(
                boundaryInputs.Curves, basePlane, tol);
            // regions is null when the boolean failed, so the logged count falls back to 0.
            DebugLogger.Log("Perf", $"  RoomGen Phase2 (boolean): {sw.ElapsedMilliseconds}ms, regions={regions?.RegionCount ?? 0}");
            sw.Restart();

            DebugLogger.Log("RoomGen", $"Phase2: {regions?.RegionCount ?? 0} boolean regions");

            if (regions == null || regions.RegionCount == 0)
                return rooms;

            // === Phase 3: Build surviving room label point list ===
            var survivingLabelPoints = CollectSurvivingLabelPoints(survivingRooms);

            // === Phase 4: Convert boundary regions to Room objects ===
            double minRoomArea = Math.Max(defaultThickness * defaultThickness * 4, 1.0);
            int sNull = 0, sOpen = 0, sSmall = 0, sWallStrip = 0, sOverlap = 0, sInvalid = 0;
            for (int i = 0; i < regions.RegionCount; i++)
            {
                var regionCurves = regions.RegionCurves(i);
                if (regionCurves == null || regionCurves.Length == 0)
                {
                    sNull++;
                    continue;
                }

                // The first curve of a region is its outer boundary and the rest are holes. Area,
                // overlap and orientation all rely on that order.
                var outerBoundary = regionCurves[0];

                // Must have valid closed outer boundary
                if (outerBoundary == null || !outerBoundary.IsClosed)
                {
                    var openAmp = outerBoundary != null ? AreaMassProperties.Compute(outerBoundary) : null;
                    // Open regions of area 100 or less are counted but not logged.
                    if (openAmp != null && openAmp.Area > 100)
                        DebugLogger.Log("RoomGen", $"  OPEN SKIP region[{i}]: area={openAmp.Area:F0}, curves={regionCurves.Length}, closed={outerBoundary?.IsClosed}");
                    sOpen++;
                    continue;
                }

                // Skip small regions (corner artifacts, noise and empty points)
                double regionArea = ComputeRegionArea(regionCurves);
                // NaN means the outer area could not be computed, and such regions are skipped
                // like small ones.
                if (double.IsNaN(regionArea) || regionArea < minRoomArea)
                {
                    sSmall++;
                    continue;
                }

                // Skip wall-strip regions: regions formed by the overlap of two wall
                // boundary curves. These have only 1-2 contributing walls and their
                // area is comparable to a single wall's area (not a space enclosed by
                // many walls). Real rooms bounded by many walls are kept regardless
                // of the adjacency graph.
                if (IsWallStripRegion(regions, i, regionArea, boundaryInputs, out string skipReason))
                {
                    sWallStrip++;
                    continue;
                }

                // Skip regions that overlap with surviving rooms
                if (OverlapsSurvivingRoom(outerBoundary, regionCurves, survivingLabelPoints, basePlane, tol))
                {
                    sOverlap++;
                    continue;
                }

                // Find contributing walls
                var contributingWalls = FindContributingWalls(regions, i, boundaryInputs);

                // Orient boundaries: outer must be CCW, holes CW
                OrientBoundaries(regionCurves, basePlane);

                // Create room
                var room = new Room(contributingWalls, regionCurves,
                    SpaceProgram.Unassigned, _settings);

                // Rooms that fail validation are counted and logged, not returned.
                if (room.IsValid)
                {
                    var bb = regionCurves[0].GetBoundingBox(false);
                    DebugLogger.Log("RoomGen", $"  ROOM region[{i}]: area={regionArea:F0}, center=({bb.Center.X:F0},{bb.Center.Y:F0}), curves={regionCurves.Length}, walls={contributingWalls.Count}");
                    rooms.Add(room);
                }
                else
                {
                    DebugLogger.Log("RoomGen", $"  INVALID region[{i}]: area={regionArea:F0}, reason={room.IsValidWhyNot}");
                    sInvalid++;
                }
            }
            DebugLogger.Log("Perf", $"  RoomGen Phase4 (filter+create): {sw.ElapsedMilliseconds}ms, {regions.RegionCount} regions → {rooms.Count} rooms");

            DebugLogger.Log("RoomGen", $"Phase4: {rooms.Count} rooms created. Filtered: null={sNull}, open={sOpen}, small={sSmall}, wallStrip={sWallStrip}, overlap={sOverlap}, invalid={sInvalid}");

            return rooms;
        }

        /// <summary>
        /// Helper to track wall relationships for collected boundary curves.
        /// </summary>
        private class BoundaryInputs
        {
            /// <summary>
            /// Curves and CurveToWall are parallel lists. A curve's index here is the index
            /// CreateBooleanRegions reports from SegmentDetails. CurveToWall maps that index back
            /// to its wall, or to null for a joined chain of zero-thickness walls.
            /// </summary>
            public List<Curve> Curves { get; } = new List<Curve>();
            public List<Wall> CurveToWall { get; } = new List<Wall>();

            // For synthesized curves not tied to a wall directly, maps to witness wall set
            public Dictionary<int, HashSet<Guid>> ZeroThickContributors { get; } = new Dictionary<int, HashSet<Guid>>();
        }

        /// <summary>
        /// Collects boundary curves from all valid walls.
        /// Thick walls contribute their pre-computed closed Boundary.
        /// Zero-thickness walls contribute their SourceCurve directly —
        /// CreateBooleanRegions expects closed curves or lines/polyline chains.
        /// </summary>
        private BoundaryInputs CollectBoundaryInputs(List<Wall> allWalls, double tol)
        {
            var result = new BoundaryInputs();
            var zeroThick = new List<Curve>();
            var zeroThickWall = new List<Wall>();

            foreach (var wall in allWalls)
            {
                if (wall.IsZeroThickness)
                {
                    // Zero-thickness walls with a missing or invalid source curve are dropped.
                    if (wall.SourceCurve != null && wall.SourceCurve.IsValid)
                    {
                        zeroThick.Add(wall.SourceCurve);
                        zeroThickWall.Add(wall);
                    }
                    continue;
                }

                // A thick wall whose boundary is missing, invalid or open is dropped without a log
                // entry.
                if (wall.Boundary != null && wall.Boundary.IsValid && wall.Boundary.IsClosed)
                {
                    result.Curves.Add(wall.Boundary);
                    result.CurveToWall.Add(wall);
                }
            }

            // Join adjacent zero-thick wall curves into polyline chains.
            // This ensures curves that share endpoints form closed polygons
            // suitable for boundary operations.
            if (zeroThick.Count > 0)
            {
                // Zero-thickness curves that meet within tolerance are joined into chains, and
                // each joined result becomes one boundary curve.
                var joined = Curve.JoinCurves(zeroThick, tol);
                if (joined != null)
                {
                    foreach (var curve in joined)
                    {
                        if (curve == null || !curve.IsValid)
                            continue;

                        // Read before the Add, so idx is the index the new curve gets and the key
                        // used in ZeroThickContributors.
                        int idx = result.Curves.Count;
                        result.Curves.Add(curve);
                        result.CurveToWall.Add(null); // Synthesized curve, no direct Wall link

                        // Determine contributing wall IDs from the joined curve's segments.
                        // Each source curve contributes its midpoint to find which join group
                        // it ended up in.
                        var contributorIds = new HashSet<Guid>();
                        // A source wall counts as part of this chain when its length midpoint lies
                        // within twice the tolerance of the chain. Every source curve is tested
                        // against every chain, so a wall near two chains can be credited to both.
                        for (int j = 0; j < zeroThick.Count; j++)
                        {
                            var pt = zeroThick[j].PointAtNormalizedLength(0.5);
                            if (curve.ClosestPoint(pt, out double t))
                            {
                                if (pt.DistanceTo(curve.PointAt(t)) < tol * 2.0)
                                    contributorIds.Add(zeroThickWall[j].Id);
                            }
                        }
                        result.ZeroThickContributors[idx] = contributorIds;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Merges nearly-coincident endpoints of boundary curves by replacing
        /// each cluster's vertices with their centroid. Curves that touch at
        /// junctions (where the built-in join tolerance failed) now share
        /// identical coordinates. Returns the number of vertices adjusted.
        /// Input curves must be PolylineCurve or convertible to one.
        /// </summary>
        private static int WeldBoundaryVertices(List<Curve> curves, double tol)
        {
            // Collect vertex references: (curve index, vertex index, mutable point)
            var entries = new List<(int curveIdx, int vertIdx, Point3d pt)>();
            // Slots stay null for curves that are neither polylines nor convertible to one; those
            // curves are not welded.
            var polylines = new PolylineCurve[curves.Count];

            for (int i = 0; i < curves.Count; i++)
            {
                var pc = curves[i] as PolylineCurve;
                if (pc == null && curves[i].TryGetPolyline(out var pl))
                    pc = new PolylineCurve(pl);
                polylines[i] = pc;
                if (pc == null)
                    continue;
                var verts = pc.ToPolyline();
                for (int j = 0; j < verts.Count; j++)
                    entries.Add((i, j, verts[j]));
            }

            if (entries.Count == 0)
                return 0;

            // Build R-Tree from all vertices
            var tree = new RTree();
            // Each vertex is stored under its index in entries, which the search callback reads
            // back as args.Id.
            for (int i = 0; i < entries.Count; i++)
                tree.Insert(entries[i].pt, i);

            var welded = new HashSet<(int curveIdx, int vertIdx)>();
            var adjustedCurves = new HashSet<int>();

            int totalAdjusted = 0;

            for (int i = 0; i < entries.Count; i++)
            {
                // A vertex already moved into a cluster is neither a new seed nor a neighbour of a
                // later one, so each vertex moves at most once.
                if (welded.Contains((entries[i].curveIdx, entries[i].vertIdx)))
                    continue;

                // Find all other vertices from DIFFERENT curves within tolerance.
                // Vertices within the same curve are left as-is (intra-polyline
                // welding caused regressions with stair-step walls).
                var neighbors = new List<int>();
                var searchSphere = new Sphere(entries[i].pt, tol);
                tree.Search(searchSphere, (sender, args) =>
                {
                    int ni = args.Id;
                    // Only vertices of other curves are gathered, so the coincident first and last
                    // vertex of a closed polyline are never merged with each other. Closure is
                    // restored when the curve is rebuilt.
                    if (entries[ni].curveIdx != entries[i].curveIdx
                        && !welded.Contains((entries[ni].curveIdx, entries[ni].vertIdx)))
                        neighbors.Add(ni);
                });

                if (neighbors.Count == 0)
                    continue;

                // Compute centroid of the cluster
                var sum = entries[i].pt;
                int count = 1;
                foreach (int ni in neighbors)
                {
                    sum += entries[ni].pt;
                    count++;
                }
                // Clusters form around a single seed and are not chained: a vertex within
                // tolerance of a neighbour but not of the seed stays out. For (0,0,0) and
                // (0.004,0,0) the centre is (0.002,0,0).
                var center = sum / count;

                // Update all vertices in this cluster
                entries[i] = (entries[i].curveIdx, entries[i].vertIdx, center);
                welded.Add((entries[i].curveIdx, entries[i].vertIdx));
                adjustedCurves.Add(entries[i].curveIdx);
                foreach (int ni in neighbors)
                {
                    var old = entries[ni];
                    entries[ni] = (old.curveIdx, old.vertIdx, center);
                    welded.Add((old.curveIdx, old.vertIdx));
                    adjustedCurves.Add(old.curveIdx);
                }

                // Counts the seed and its neighbours, so two touching endpoints add 2.
                totalAdjusted += count;
            }

            // Rebuild all adjusted curves
            foreach (int ci in adjustedCurves)
            {
                var pc = polylines[ci];
                if (pc == null)
                    continue;
                var poly = pc.ToPolyline();
                // Collect all vertex positions for this curve (some may have been modified)
                foreach (var entry in entries)
                {
                    if (entry.curveIdx == ci)
                        poly[entry.vertIdx] = entry.pt;
                }
                // Ensure closed — CreateBooleanRegions requires exact closure
                if (pc.IsClosed && poly.Count > 1)
                    poly[poly.Count - 1] = poly[0];
                // The rebuilt curve replaces the input only when valid; otherwise the unwelded
                // curve stays in the list.
                var rebuilt = poly.ToPolylineCurve();
                if (rebuilt != null && rebuilt.IsValid)
                    curves[ci] = rebuilt;
            }

            return totalAdjusted;
        }

        /// <summary>
        /// Creates boolean regions on a background thread.
        /// </summary>
        private static async Task<CurveBooleanRegions> ComputeBooleanRegionsAsync(
            List<Curve> boundaryCurves, Plane basePlane, double tol)
        {
            // Runs the boolean on a thread-pool thread. Any exception is logged and turned into
            // null, which the caller treats as no regions.
            return await Task.Run(() =>
            {
                try
                {
                    return Curve.CreateBooleanRegions(boundaryCurves, basePlane, false,
                        tol);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine(
                        $"[XPlanner] CreateBooleanRegions failed: {ex.Message}");
                    return null;
                }
            });
        }

        /// <summary>
        /// Collects label points (tag positions) from surviving rooms.
        /// These are used to filter out new regions that overlap existing rooms.
        /// </summary>
        private static List<Point3d> CollectSurvivingLabelPoints(
            IEnumerable<Room> survivingRooms)
        {
            var points = new List<Point3d>();
            if (survivingRooms != null)
            {
                foreach (var room in survivingRooms)
                {
                    // Only valid rooms with a tag protect their area; a surviving room without a
                    // tag does not block a new room over it.
                    if (room.IsValid && room.Tag != null)
                        points.Add(room.Tag.Plane.Origin);
                }
            }
            return points;
        }

        /// <summary>
        /// Computes the total area of a region (outer boundary minus holes).
        /// </summary>
        private static double ComputeRegionArea(Curve[] regionCurves)
        {
            var outerAmp = AreaMassProperties.Compute(regionCurves[0]);
            if (outerAmp == null)
                return double.NaN;
            double area = outerAmp.Area;
            // Holes whose area cannot be computed are not subtracted.
            for (int h = 1; h < regionCurves.Length; h++)
            {
                var holeAmp = AreaMassProperties.Compute(regionCurves[h]);
                if (holeAmp != null)
                    area -= holeAmp.Area;
            }
            return area;
        }

        /// <summary>
        /// Determines if a region is a wall strip — an artifact of the overlap
        /// between two wall boundary curves. Thin wall strips typically have only
        /// 1-2 contributing walls and their area is comparable to a single wall's
        /// area, so we reject those. Real rooms with enclosing walls keep their
        /// regions even when walls aren't in the adjacency graph.
        /// </summary>
        private static bool IsWallStripRegion(CurveBooleanRegions regions, int regionIndex,
            double regionArea, BoundaryInputs inputs, out string skipReason)
        {
            skipReason = null;
            var contributors = new HashSet<Wall>();
            bool hasUntrackedSegment = false;

            try
            {
                for (int b = 0; b < regions.BoundaryCount(regionIndex); b++)
                {
                    for (int seg = 0; seg < regions.SegmentCount(regionIndex, b); seg++)
                    {
                        int curveIdx = regions.SegmentDetails(regionIndex, b, seg,
                            out _, out _);
                        if (curveIdx >= 0 && curveIdx < inputs.CurveToWall.Count)
                        {
                            var w = inputs.CurveToWall[curveIdx];
                            if (w != null)
                                contributors.Add(w);
                            else
                                hasUntrackedSegment = true;
                        }
                        else
                        {
                            hasUntrackedSegment = true;
                        }
                    }
                }
            }
            catch
            {
                // If the segment query throws, the region is treated as a room and kept.
                return false;
            }

            // Regions bounded only by joined zero-thickness chains have no tracked wall and are
            // always kept.
            if (contributors.Count == 0)
                return false;

            // A region counts as a strip only when three things hold: some segment comes from an
            // untracked curve, at most two walls bound it, and its area is at most 110% of one
            // thick wall's boundary area. A wall boundary of 5.0 rejects regions up to 5.5.
            if (hasUntrackedSegment && contributors.Count <= 2)
            {
                foreach (var wall in contributors)
                {
                    if (!wall.IsZeroThickness && wall.Boundary != null)
                    {
                        // A boundary whose area cannot be computed counts as 0, which no region
                        // above the minimum area can match.
                        double wallArea = AreaMassProperties.Compute(wall.Boundary)?.Area ?? 0;
                        if (regionArea <= wallArea * 1.1)
                        {
                            skipReason = $"wall strip (regionArea={regionArea:F0} <= wallArea={wallArea:F0}, walls={contributors.Count})";
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a region overlaps any surviving room by testing whether
        /// any surviving label point falls inside the region's outer boundary.
        /// </summary>
        private static bool OverlapsSurvivingRoom(Curve outerBoundary,
            Curve[] regionCurves, List<Point3d> survivingLabelPoints,
            Plane basePlane, double tol)
        {
            foreach (var pt in survivingLabelPoints)
            {
                // Only points strictly inside count, so a label point on the outer boundary does
                // not mark the region as overlapping.
                if (outerBoundary.Contains(pt, basePlane, tol) == PointContainment.Inside)
                {
                    bool inHole = false;
                    for (int h = 1; h < regionCurves.Length; h++)
                    {
                        // A label point inside a closed hole does not count as overlap for this
                        // region. Open holes are ignored.
                        if (regionCurves[h] != null && regionCurves[h].IsClosed
                            && regionCurves[h].Contains(pt, basePlane, tol) == PointContainment.Inside)
                        {
                            inHole = true;
                            break;
                        }
                    }
                    if (!inHole)
                        return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Finds all Wall GUIDs that contribute to a boundary region
        /// by iterating over the region's boundary segments.
        /// </summary>
        private static List<Guid> FindContributingWalls(CurveBooleanRegions regions,
            int regionIndex, BoundaryInputs inputs)
        {
            var wallIds = new HashSet<Guid>();
            try
            {
                for (int b = 0; b < regions.BoundaryCount(regionIndex); b++)
                {
                    for (int seg = 0; seg < regions.SegmentCount(regionIndex, b); seg++)
                    {
                        int curveIndex = regions.SegmentDetails(
                            regionIndex, b, seg, out _, out _);
                        if (curveIndex >= 0 && curveIndex < inputs.CurveToWall.Count)
                        {
                            if (inputs.CurveToWall[curveIndex] != null)
                            {
                                wallIds.Add(inputs.CurveToWall[curveIndex].Id);
                            }
                            else
                            {
                                // Synthesized curve — get contributing walls from joined group
                                if (inputs.ZeroThickContributors.TryGetValue(curveIndex, out var contributors))
                                {
                                    foreach (var id in contributors)
                                        wallIds.Add(id);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return wallIds.ToList();
        }

        /// <summary>
        /// Orients boundary curves: outer boundary CCW, holes CW.
        /// </summary>
        private static void OrientBoundaries(Curve[] regionCurves, Plane basePlane)
        {
            // Orientation is judged in the base plane, and curves are reversed in place, so the
            // Room receives the reoriented array.
            if (regionCurves[0].ClosedCurveOrientation(basePlane)
                == CurveOrientation.Clockwise)
                regionCurves[0].Reverse();

            for (int h = 1; h < regionCurves.Length; h++)
            {
                if (regionCurves[h].ClosedCurveOrientation(basePlane)
                    == CurveOrientation.CounterClockwise)
                    regionCurves[h].Reverse();
            }
        }
    }
}
