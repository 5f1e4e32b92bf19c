/*
 * Maintains a network of wall segments built from source curves, kept in four lookups (walls by
 * source id, by wall id and by spatial-index slot, plus joints by endpoint position) that AddWall
 * and RemoveWall always update together. SanitizeAndSyncWallsAsync is the entry point for document
 * changes. It purges the walls of removed or re-sent sources and merges tangent two-wall joints
 * left behind. It then breaks incoming curves into simple segments, splits existing walls and each
 * new segment where they cross, drops same-source duplicates, and re-sorts connections at flagged
 * joints. ResolveAffectedJointsAsync and ComputeAllWallBoundariesAsync then work on whatever
 * joints and walls the last sync left.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XPlanner.Model;
using XPlanner.Services;

namespace XPlanner.Algorithms
{
    /// <summary>
    /// Engine for generating and managing doubly-linked wall networks.
    /// </summary>
    public class WallGenerator
    {
        private readonly PlanningSettings _settings;
        /// <summary>
        /// Model absolute tolerance. It is used for intersections, the short-curve test,
        /// interior-parameter tests, duplicate detection and, doubled, for search padding and curve
        /// joining.
        /// </summary>
        private readonly double _tolerance;
        /// <summary>
        /// Used only when simplifying a merged line or polyline in HealPassThroughJoints.
        /// </summary>
        private readonly double _angleTolerance;
        
        // Source curve ID -> List of decomposed walls
        private readonly Dictionary<Guid, List<Wall>> _wallsBySourceId;
        
        // Spatial index for fast intersection/proximity checks
        private readonly RTree _wallRTree;
        
        // Map RTree Index -> Wall
        private readonly Dictionary<int, Wall> _wallIndexMap;

        // Map Unique Wall ID -> Wall (for fast lookup)
        private readonly Dictionary<Guid, Wall> _wallsById;

        /// <summary>
        /// Each new wall is built with this value, and AddWall inserts it into the RTree and index
        /// map under the same value before advancing it. It only increases, and Clear leaves it
        /// unchanged, so slot numbers of removed walls are not handed out again.
        /// </summary>
        private int _nextId;
        
        /// <summary>
        /// Walls whose endpoints produce equal PointPositionKey values share one WallJoint, which
        /// is how separate segments become connected.
        /// </summary>
        private readonly Dictionary<PointPositionKey, WallJoint> _jointMap;
        private readonly JointResolver _jointResolver;

        public WallGenerator(PlanningSettings settings)
        {
            _settings = settings;
            _tolerance = settings.DocSettings.ModelAbsTolerance;
            _angleTolerance = settings.DocSettings.ModelAngleToleranceRadians;
            _wallsBySourceId = new Dictionary<Guid, List<Wall>>();
            _wallRTree = new RTree();
            _wallIndexMap = new Dictionary<int, Wall>();
            _wallsById = new Dictionary<Guid, Wall>();
            _jointMap = new Dictionary<PointPositionKey, WallJoint>();
            _jointResolver = new JointResolver(settings);
        }

        /// <summary>
        /// These are live dictionary views, not snapshots, so they reflect every later add, remove
        /// or Clear.
        /// </summary>
        public IEnumerable<WallJoint> AllJoints => _jointMap.Values;
        public IEnumerable<Wall> AllWalls => _wallsById.Values;

        public void Clear()
        {
            // Disposal runs over a snapshot list so the dictionary is not enumerated while walls
            // are being disposed.
            foreach (var wall in _wallsById.Values.ToList())
            {
                wall.Dispose();
            }
            _wallsById.Clear();
            _wallsBySourceId.Clear();
            _wallIndexMap.Clear();
            _jointMap.Clear();
        }

        public Wall GetWallById(Guid id)
        {
            // Null means the id is unknown or the wall has been removed; several methods below use
            // this to detect stale wall references.
            return _wallsById.TryGetValue(id, out var w) ? w : null;
        }

        public IReadOnlyList<Wall> GetWallsBySourceId(Guid sourceId)
        {
            // Returns null only for a source never seen since the last Clear; after all its walls
            // are removed the entry stays as an empty list, because RemoveWall does not delete
            // keys.
            return _wallsBySourceId.TryGetValue(sourceId, out var walls) ? walls : null;
        }

        /// <summary>
        /// Audits and synchronizes the wall network based on document changes.
        /// </summary>
        public async Task<List<Wall>> SanitizeAndSyncWallsAsync(List<(Guid ObjectId, Curve Curve, double Thickness)> addedCurves, List<Guid> removedIds)
        {
            // Any exception is written to the Rhino command line and an empty list is returned;
            // changes already made to the maps before the failure remain.
            try
            {
                // Joints touched by purges, gathered so the healing pass only examines places
                // where walls were just taken away.
                var impactedJoints = new HashSet<WallJoint>();

                // 1. Handle Removals
                foreach (var sourceId in removedIds)
                {
                    var disconnectedJoints = RemoveWallsBySourceId(sourceId);
                    foreach (var j in disconnectedJoints) impactedJoints.Add(j);
                }

                // Seeded with the removed ids so a source listed both as removed and as added is
                // purged only once.
                var updatedSourceIds = new HashSet<Guid>(removedIds);

                // 2. Identify walls that need generation/re-generation
                // Since Rhino's DocObserver can be inconsistent with event args in some versions/contexts,
                // we also do an implicit check: if a GUID is in addedCurves but also still in our map,
                // we MUST purge the old state to prevent duplicates.
                var idsToIngest = addedCurves.Select(x => x.ObjectId).Distinct();
                // Example: a curve id arrives in addedCurves but not in removedIds; its previous
                // walls are purged here, so re-sent geometry replaces its old walls instead of
                // doubling them.
                foreach (var id in idsToIngest)
                {
                    if (!updatedSourceIds.Contains(id))
                    {
                        // Implicit Update: Purge old state before ingestion
                        var disconnectedJoints = RemoveWallsBySourceId(id);
                        foreach (var j in disconnectedJoints) impactedJoints.Add(j);
                    }
                }

                // 3. Ingest ALL Walls (Generation/Update)
                // Heal Pass-Throughs: Merge walls at tangent joints
                await HealPassThroughJoints(impactedJoints);

                // Final filter for empty IDs (e.g. graph generated walls that aren't in RhinoDoc yet)
                addedCurves.RemoveAll(c => c.ObjectId == Guid.Empty);

                // Pass 0: Decompose composite addedCurves (PolyCurves/PolylineCurves) into simple segments
                var decomposedCurves = DecomposeCurves(addedCurves);

                // By here, purging and healing are done and entries with an empty id have been
                // dropped from addedCurves, which is the caller's own list changed in place.
                var newWalls = new List<Wall>();
                // Existing walls are split before the new segment so that, at a crossing, both
                // sides end at the same point and register at the same joint.
                foreach (var item in decomposedCurves)
                {
                    // Split existing walls if new wall intersects them (T-Junction / X-Junction)
                    // This MUST happen before checking intersections for the NEW wall to ensure connectivity
                    var splitWalls = await SplitExistingWallsAtIntersectionsAsync(item.Curve);
                    // A segment handled earlier in this loop can be split by the current one;
                    // those removed walls are dropped here, and their replacement pieces arrive in
                    // splitWalls.
                    newWalls.RemoveAll(w => GetWallById(w.Id) == null);
                    newWalls.AddRange(splitWalls);

                    // Split the new wall itself if it intersects any EXISTING walls
                    var resultCurves = SplitCurveAtExistingWalls(item.Curve);
                    
                    foreach (var curve in resultCurves)
                    {
                        // Every piece keeps the original object id and thickness, so all walls
                        // from one polyline share a source id and are purged together on a later
                        // update.
                        var wall = new Wall(_nextId, item.ObjectId, curve, item.Thickness, _settings);
                        AddWall(wall);
                        newWalls.Add(wall);
                    }
                }

                // 2.5 Deduplicate newly generated walls:
                // If a single addedCurve (e.g. a closed polyline) splits a surface of an existing wall into 2 pieces,
                // AND additional walls from the same addedCurve split it into another set,
                // duplicate Wall objects can be created with identical geometry.
                await DeduplicateSameSourceWalls(newWalls);

                // 3. Global Post-Processing (Sync Phase)
                // Optimized: only process joints that are actually affected
                foreach (var joint in _jointMap.Values.Where(j => j.NeedsUpdate))
                {
                    // Only joints with NeedsUpdate set are re-sorted; within this class that flag
                    // is set by CleanupJoint when a removal leaves a joint with connections.
                    joint.SortConnections(wallId =>
                    {
                        var w = GetWallById(wallId);
                        // An id with no live wall yields Vector3d.Unset instead of throwing.
                        if (w == null) return Vector3d.Unset;
                        
                        // Use positive/negative direction based on connection end to ensure CCW
                        var conn = joint.GetWallCurveEnd(wallId);
                        // The tangent is taken at whichever end of the wall touches this joint.
                        return conn == CurveEnd.Start ? w.SourceCurve.TangentAtStart : w.SourceCurve.TangentAtEnd;
                    });
                }

                // Holds walls created in this call, including replacement pieces of split existing
                // walls, minus removed duplicates and minus pieces later split again; walls merged
                // by the healing pass are not included.
                return newWalls;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] SanitizeAndSyncWallsAsync error: {ex}");
                return new List<Wall>();
            }
        }

        /// <summary>
        /// Runs topological resolution (T, X, and L priority joins) to ensure all wall boundaries are valid.
        /// </summary>
        public async Task ResolveAffectedJointsAsync()
        {
            // The resolver gets the live joint and wall dictionaries on a thread-pool thread, and
            // no lock is taken here.
            await Task.Run(() => _jointResolver.ResolveWallJoints(_jointMap, _wallsById));
        }
        
        /// <summary>
        /// Returns true when every processed wall reports Healthy or ZeroThicknessWall. Walls with
        /// zero thickness or without offset curves are skipped and count as success, and any
        /// exception yields false. Example: three walls, one returning another result, gives false.
        /// </summary>
        public async Task<bool> ComputeAllWallBoundariesAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    int failedCount = 0;
                    foreach (var wall in _wallsById.Values)
                    {
                        if (wall.IsZeroThickness || wall.OffsetCurves == null)
                            continue;

                        var result = wall.ComputeWallBoundary();
                        if (result != CurveHealthResult.Healthy && result != CurveHealthResult.ZeroThicknessWall)
                        {
                            failedCount++;
                        }
                    }
                    return failedCount == 0;
                }
                catch
                {
                    return false;
                }
            });
        }

        #region Private Helpers

        private List<(Guid ObjectId, Curve Curve, double Thickness)> DecomposeCurves(List<(Guid ObjectId, Curve Curve, double Thickness)> inputCurves)
        {
            var result = new List<(Guid ObjectId, Curve Curve, double Thickness)>();
            // Each output entry keeps its input's object id and thickness, so a split-up curve
            // still maps back to one source.
            foreach (var (objId, crv, thick) in inputCurves)
            {
                // Null, invalid and curves shorter than the model tolerance produce no walls at
                // all.
                if (crv == null || !crv.IsValid || crv.IsShort(_tolerance)) continue;

                // The PolyCurve and PolylineCurve checks come before IsClosed, so a closed
                // polyline becomes its line segments rather than two halves.
                if (crv is PolyCurve polyCrv)
                {
                    // PolyCurve -> unpack segments
                    for (int i = 0; i < polyCrv.SegmentCount; i++)
                    {
                        result.Add((objId, polyCrv.SegmentCurve(i), thick));
                    }
                }
                else if (crv is PolylineCurve polyLine)
                {
                    // A polyline with N points has N-1 line segments.
                    for (int i = 0; i < polyLine.PointCount - 1; i++)
                    {
                        // Example: a closed rectangle given as five points (first repeated at the
                        // end) yields four line walls.
                        result.Add((objId, new LineCurve(polyLine.Point(i), polyLine.Point(i + 1)), thick));
                    }
                }
                else if (crv.IsClosed)
                {
                    // Closed curve (circle or closed arc):
                    // split at midpoint into two halves, keeping same source + thickness
                    var a = crv.Trim(crv.Domain.Min, crv.Domain.Mid);
                    // Example: a circle with domain 0 to 2π becomes the halves 0 to π and π to 2π,
                    // giving each half two distinct endpoints for joints.
                    var b = crv.Trim(crv.Domain.Mid, crv.Domain.Max);
                    if (a != null) result.Add((objId, a, thick));
                    if (b != null) result.Add((objId, b, thick));
                }
                else
                {
                    // Any other open curve becomes one wall unchanged.
                    result.Add((objId, crv, thick));
                }
            }
            return result;
        }

        /// <summary>
        /// Proximity-based X/T Junction Splitter for EXISTING walls.
        /// For each new wall, finds all nearby existing walls, computes intersection events,
        /// removes the old wall, and re-adds the split segments.
        /// </summary>
        private async Task<List<Wall>> SplitExistingWallsAtIntersectionsAsync(Curve newCurve)
        {
            var generatedWalls = new List<Wall>();
            try
            {
                var bbox = newCurve.GetBoundingBox(true);
                // Padding by twice the tolerance keeps walls that only touch the new curve within
                // tolerance among the candidates.
                bbox.Inflate(_tolerance * 2);

                // Search R-Tree for potential candidates
                var candidateIndices = new List<int>();
                // The search only collects slot numbers; walls are removed after the search has
                // finished.
                _wallRTree.Search(bbox, (sender, args) => candidateIndices.Add(args.Id));

                // Retrieve actual wall objects directly from the map
                var candidates = new List<Wall>();
                foreach (var idx in candidateIndices)
                {
                    // Slots with no mapped wall are skipped.
                    if (_wallIndexMap.TryGetValue(idx, out var wall))
                    {
                        candidates.Add(wall);
                    }
                }

                // The candidate list is fixed before any removal, so removing walls inside this
                // loop cannot disturb it.
                foreach (var oldWall in candidates)
                {
                    // Compute intersections between new curve and the EXISTING wall curve (SourceCurve)
                    var events = Intersection.CurveCurve(newCurve, oldWall.SourceCurve, _tolerance, _tolerance);
                    if (events == null) continue;

                    var paramList = new List<double>();
                    foreach (var ev in events)
                    {
                        // Overlap and point parameters are read from the B side, which is the
                        // existing wall's curve.
                        if (ev.IsOverlap)
                        {
                            // Overlap: split the old wall at the interior ends of the overlap range
                            if (IsStrictlyInterior(ev.OverlapB.Min, oldWall.SourceCurve.Domain)) paramList.Add(ev.OverlapB.Min);
                            if (IsStrictlyInterior(ev.OverlapB.Max, oldWall.SourceCurve.Domain)) paramList.Add(ev.OverlapB.Max);
                        }
                        else if (ev.IsPoint)
                        {
                            // Point Intersection (T or X)
                            if (IsStrictlyInterior(ev.ParameterB, oldWall.SourceCurve.Domain))
                            {
                                // Parameters within tolerance of either end are excluded, so a new
                                // wall that only touches an old wall's endpoint leaves it whole,
                                // while an interior hit (T or X) splits it.
                                paramList.Add(ev.ParameterB);
                            }
                        }
                    }

                    if (paramList.Count == 0) continue;

                    // Exact duplicates are removed and the rest sorted ascending before splitting.
                    paramList = paramList.Distinct().OrderBy(x => x).ToList();

                    // Capture state
                    var originalCurveForSplit = oldWall.SourceCurve.DuplicateCurve();
                    // The same Properties value is assigned to every piece below, so they share
                    // the old wall's settings and thickness.
                    var props = oldWall.Properties;
                    var srcId = oldWall.SourceCurveId;
                    
                    // An earlier pre-split curve is preferred, so pieces split more than once
                    // still refer to the curve as it was before any splitting;
                    // HealPassThroughJoints trims from it when rejoining.
                    Curve safeOriginal = oldWall.PreSplitCurve?.DuplicateCurve() ?? originalCurveForSplit;

                    // Remove old wall
                    RemoveWall(oldWall);

                    // Split old wall at the collected intersection params
                    var splitOld = originalCurveForSplit.Split(paramList);
                    
                    if (splitOld != null)
                    {
                        foreach (var c in splitOld)
                        {
                            var newSubWall = new Wall(_nextId, srcId, c, props.Thickness, _settings);
                            newSubWall.Properties = props;
                            // Each piece gets its own duplicate, so disposing one wall's copy
                            // leaves the others intact.
                            newSubWall.PreSplitCurve = safeOriginal.DuplicateCurve();
                            // Recompute because we copied properties but constructor's initial boundary might not match thickness/id
                            newSubWall.ComputeOffsetCurves();
                            AddWall(newSubWall);
                            generatedWalls.Add(newSubWall);
                        }
                    }
                    
                    // Reference comparison: only a duplicate made from PreSplitCurve is disposed
                    // here, after every piece has taken its own copy.
                    if (safeOriginal != originalCurveForSplit)
                        safeOriginal.Dispose();
                }
                // Nothing in this method is awaited; it runs synchronously and hands back a
                // completed task.
                await Task.CompletedTask;

                return generatedWalls;
            }
            catch
            {
                // Catch geometry exceptions during massive promote/import operations
                return generatedWalls;
            }
        }

        /// <summary>
        /// Splits the incoming curve at every crossing parameter on its own side (A), including
        /// overlap events, that lies strictly inside its domain. Example: a line crossing an
        /// existing wall's middle; that wall was already split into two, and now the line is split
        /// too, so four walls meet at one joint.
        /// </summary>
        private List<Curve> SplitCurveAtExistingWalls(Curve curve)
        {
            var splitParams = new List<double>();
            var bbox = curve.GetBoundingBox(true);
            bbox.Inflate(_tolerance * 2);

            _wallRTree.Search(bbox, (sender, args) =>
            {
                if (_wallIndexMap.TryGetValue(args.Id, out var other))
                {
                    var events = Intersection.CurveCurve(curve, other.SourceCurve, _tolerance, _tolerance);
                    if (events != null)
                    {
                        foreach (var ev in events)
                        {
                            if (IsStrictlyInterior(ev.ParameterA, curve.Domain))
                            {
                                splitParams.Add(ev.ParameterA);
                            }
                        }
                    }
                }
            });

            if (splitParams.Count > 0)
            {
                splitParams.Sort();
                var parts = curve.Split(splitParams);
                if (parts != null) return parts.ToList();
            }
            // With no interior crossings, or if Split gives null, the curve comes back unchanged
            // as a single item.
            return new List<Curve> { curve };
        }

        private bool IsStrictlyInterior(double t, Interval domain)
        {
            // Example: domain 0 to 10 and tolerance 0.01 give false for 0.005 and 9.995 and true
            // for 5.
            return t > domain.Min + _tolerance && t < domain.Max - _tolerance;
        }

        /// <summary>
        /// Also removes the deleted walls from the caller's list, so the list returned by the sync
        /// excludes them.
        /// </summary>
        private async Task DeduplicateSameSourceWalls(List<Wall> potentialDuplicates)
        {
            foreach (var group in potentialDuplicates.GroupBy(w => w.SourceCurveId))
            {
                // Walls already removed, for example by a later split in the same sync, are
                // ignored.
                var walls = group.Where(w => GetWallById(w.Id) != null).ToList();
                if (walls.Count < 2) continue;

                var toRemove = new HashSet<Wall>();
                // Pairwise comparison within each source keeps the earliest wall and marks later
                // ones whose midpoints lie closer than the tolerance.
                for (int i = 0; i < walls.Count; i++)
                {
                    if (toRemove.Contains(walls[i])) continue;
                    for (int j = i + 1; j < walls.Count; j++)
                    {
                        if (toRemove.Contains(walls[j])) continue;
                        // If midpoint distance is very small, they are the same segment
                        if (walls[i].SourceCurve.PointAtNormalizedLength(0.5).DistanceTo(walls[j].SourceCurve.PointAtNormalizedLength(0.5)) < _tolerance)
                        {
                            toRemove.Add(walls[j]);
                        }
                    }
                }

                foreach (var w in toRemove)
                {
                    RemoveWall(w);
                    potentialDuplicates.Remove(w);
                }
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// At each candidate joint joining exactly two walls from the same source with
        /// near-parallel tangents, both walls are replaced by one merged wall.
        /// </summary>
        private async Task HealPassThroughJoints(HashSet<WallJoint> candidates)
        {
            foreach (var joint in candidates)
            {
                if (joint.ConnectionCount != 2) continue;

                // With the count checked as two, both indexes are present.
                var connectedIds = joint.GetConnectedWallIds().ToList();
                var w1 = GetWallById(connectedIds[0]);
                var w2 = GetWallById(connectedIds[1]);
                if (w1 == null || w2 == null) continue;
                if (w1.SourceCurveId != w2.SourceCurveId) continue;

                // Check for tangency at joint
                if (AreWallsTangent(w1, w2, joint.Position))
                {
                    var props = w1.Properties;
                    var srcId = w1.SourceCurveId;

                    // The smallest start and largest end of the two domains form the span trimmed
                    // from the shared pre-split curve.
                    var tMin = Math.Min(w1.SourceCurve.Domain.Min, w2.SourceCurve.Domain.Min);
                    var tMax = Math.Max(w1.SourceCurve.Domain.Max, w2.SourceCurve.Domain.Max);

                    var sharedPreSplit = FindCoveringPreSplitCurve(w1, w2, tMin, tMax)?.DuplicateCurve();
                    var c1 = w1.SourceCurve.DuplicateCurve();
                    // RemoveWall disposes the walls, so every curve needed later is duplicated
                    // before removal.
                    var c2 = w2.SourceCurve.DuplicateCurve();

                    RemoveWall(w1);
                    RemoveWall(w2);

                    // Trimming the original curve is tried first; joining the two pieces is the
                    // fallback when no covering pre-split curve exists or trimming gives null.
                    Curve mergedCurve = sharedPreSplit?.Trim(tMin, tMax);
                    if (mergedCurve == null)
                    {
                        var joined = Curve.JoinCurves(new[] { c1, c2 }, _tolerance * 2);
                        // Only a join yielding exactly one curve is used.
                        if (joined != null && joined.Length == 1)
                        {
                            mergedCurve = joined[0];
                            if (mergedCurve is LineCurve || mergedCurve is PolylineCurve)
                            {
                                // Lines and polylines are simplified with the model tolerances; if
                                // simplification fails the joined curve is kept.
                                var simplified = mergedCurve.Simplify(CurveSimplifyOptions.All, _tolerance, _angleTolerance);
                                if (simplified != null) mergedCurve = simplified;
                            }
                        }
                    }

                    if (mergedCurve != null)
                    {
                        var wallMerged = new Wall(_nextId, srcId, mergedCurve, props.Thickness, _settings);
                        wallMerged.Properties = props;
                        if (sharedPreSplit != null)
                        {
                            // The pre-split curve is kept only when the merged span is shorter
                            // than it at either end; setting it to null hands ownership to the
                            // wall so the Dispose call below skips it.
                            if (tMin > sharedPreSplit.Domain.Min + _tolerance || tMax < sharedPreSplit.Domain.Max - _tolerance)
                            {
                                wallMerged.PreSplitCurve = sharedPreSplit;
                                sharedPreSplit = null;
                            }
                        }
                        wallMerged.ComputeOffsetCurves();
                        AddWall(wallMerged);
                    }
                    
                    // Disposes the pre-split duplicate when the merged wall did not take it,
                    // including when no merged curve was produced.
                    sharedPreSplit?.Dispose();
                }
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns w1's pre-split curve if its domain covers the span within tolerance, else w2's,
        /// else null; the caller duplicates the result.
        /// </summary>
        private Curve FindCoveringPreSplitCurve(Wall w1, Wall w2, double tMin, double tMax)
        {
            if (w1.PreSplitCurve != null && w1.PreSplitCurve.Domain.Min <= tMin + _tolerance && w1.PreSplitCurve.Domain.Max >= tMax - _tolerance) return w1.PreSplitCurve;
            if (w2.PreSplitCurve != null && w2.PreSplitCurve.Domain.Min <= tMin + _tolerance && w2.PreSplitCurve.Domain.Max >= tMax - _tolerance) return w2.PreSplitCurve;
            return null;
        }

        private bool AreWallsTangent(Wall w1, Wall w2, Point3d jointPt)
        {
            if (!GetTangentAtPoint(w1.SourceCurve, jointPt, out Vector3d t1)) return false;
            if (!GetTangentAtPoint(w2.SourceCurve, jointPt, out Vector3d t2)) return false;
            // RhinoCommon tangents are unit vectors, so this tests the angle between them: above
            // 0.98 means within about 11.5 degrees, and the absolute value also accepts opposite
            // directions.
            return Math.Abs(t1 * t2) > 0.98;
        }

        private static bool GetTangentAtPoint(Curve crv, Point3d pt, out Vector3d tangent)
        {
            tangent = Vector3d.Unset;
            // Fails if the closest-point search fails or the tangent there is invalid.
            if (!crv.ClosestPoint(pt, out var t)) return false;
            tangent = crv.TangentAt(t);
            return tangent.IsValid;
        }

        private void AddWall(Wall wall)
        {
            // Creates the source's list on first use.
            if (!_wallsBySourceId.ContainsKey(wall.SourceCurveId)) _wallsBySourceId[wall.SourceCurveId] = new List<Wall>();
            _wallsBySourceId[wall.SourceCurveId].Add(wall);
            
            var bbox = wall.GetBoundingBox();
            _wallRTree.Insert(bbox, _nextId);
            _wallIndexMap[_nextId] = wall;
            _wallsById[wall.Id] = wall;
            _nextId++;

            // A wall whose ends share a key gets both ends on one joint.
            RegisterJoint(wall, wall.StartPoint, CurveEnd.Start);
            RegisterJoint(wall, wall.EndPoint, CurveEnd.End);
        }


        private void RemoveWall(Wall wall)
        {
            var bbox = wall.GetBoundingBox();
            // Spatial entries are removed only when the bounding box is valid, since removal is
            // matched by box and slot.
            if (bbox.IsValid) { _wallRTree.Remove(bbox, wall.Index); _wallIndexMap.Remove(wall.Index); }
            
            if (_wallsBySourceId.ContainsKey(wall.SourceCurveId)) _wallsBySourceId[wall.SourceCurveId].Remove(wall);
            _wallsById.Remove(wall.Id);

            // Joint references are read before Dispose so the wall is not touched afterwards.
            var start = wall.StartWallJoint;
            var end = wall.EndWallJoint;
            wall.Dispose();
            
            // CleanupJoint drops joints left with no connections and flags the rest for
            // re-sorting.
            CleanupJoint(start);
            CleanupJoint(end);
        }

        private HashSet<WallJoint> RemoveWallsBySourceId(Guid sourceId)
        {
            var disconnectedJoints = new HashSet<WallJoint>();
            if (_wallsBySourceId.TryGetValue(sourceId, out var walls))
            {
                // A snapshot is iterated because RemoveWall removes each wall from this same list.
                foreach (var wall in walls.ToList())
                {
                    // Both end joints are returned, even ones CleanupJoint may then drop from the
                    // map; HealPassThroughJoints skips those by their connection count.
                    if (wall.StartWallJoint != null) disconnectedJoints.Add(wall.StartWallJoint);
                    if (wall.EndWallJoint != null) disconnectedJoints.Add(wall.EndWallJoint);
                    RemoveWall(wall);
                }
            }
            return disconnectedJoints;
        }

        private void RegisterJoint(Wall wall, Point3d pt, CurveEnd end)
        {
            var key = new PointPositionKey(pt);
            // Gets or creates the joint for this position key.
            if (!_jointMap.TryGetValue(key, out var joint))
            {
                joint = new WallJoint(pt);
                _jointMap[key] = joint;
            }
            
            joint.AddWallConnection(wall.Id, end);
            // The back-reference lets RemoveWall find the wall's joints.
            if (end == CurveEnd.Start) wall.StartWallJoint = joint; else wall.EndWallJoint = joint;
        }

        private void CleanupJoint(WallJoint joint)
        {
            if (joint == null) return;
            // Removal uses the joint's own PositionKey; joints that still have connections get
            // NeedsUpdate so the sync re-sorts them.
            if (joint.ConnectionCount == 0) _jointMap.Remove(joint.PositionKey);
            else joint.NeedsUpdate = true;
        }
        #endregion
    }
}
