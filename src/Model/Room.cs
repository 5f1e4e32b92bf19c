/*
 * Models one planned room: a closed outer boundary with optional hole curves, the program it is
 * assigned to, and the hatch, mesh and tag built from them. Each constructor adds the room's Id to
 * the program's RoomIdList, may link the room to its walls, then cleans the region into
 * BoundaryCurves and sets IsValid. GenerateRoomGeometryAsync is the next step: it computes the
 * hatch (or a mesh fallback) and the area on a worker thread, then creates the RoomTag after the
 * await. Tag edits, program changes and point tests all read BoundaryCurves with the outer curve
 * at index 0 and holes after it. Dispose undoes the program and wall registrations and frees the
 * geometry.
 */
using XPlanner.Algorithms;
using XPlanner.Services;
using System.Drawing;
using System.Threading.Tasks;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace XPlanner.Model;

[Serializable]
public class Room : IDisposable
{
    public Guid Id { get; private set; }
    public bool IsValid { get; private set; }
    /// <summary>
    /// Holds the reason whenever IsValid is set to false, and stays empty while the room is valid.
    /// </summary>
    public string IsValidWhyNot { get; private set; } = string.Empty;
    public bool NeedsDeletion { get; set; }

    public SpaceProgram? Program { get; private set; }

    public Hatch? RoomHatch { get; private set; }
    public Mesh? DisplayMesh { get; private set; }
    public List<Hatch>? MultiHatches { get; private set; }

    public RoomTag? RoomTag { get; private set; }
    public TextEntity? Tag => RoomTag?.TextEntity;
    public Point3d OptimalTagPosition
    {
        get => RoomTag?.OptimalPosition ?? Point3d.Unset;
        set { if (RoomTag != null) RoomTag.OptimalPosition = value; }
    }
    public Point3d TagPosition => RoomTag?.Position ?? Point3d.Unset;
    public Vector3d TagTranslation => TagPosition - OptimalTagPosition;
    public Line TagLeader => new(OptimalTagPosition, TagPosition);
    public bool IsTagVisible
    {
        // With no tag or no style the room reports the tag as visible, and the setter then does
        // nothing.
        get => RoomTag?.Style?.IsTagVisible ?? true;
        set { if (RoomTag?.Style != null) RoomTag.Style.IsTagVisible = value; }
    }

    /// <summary>
    /// Index 0 is the simplified outer boundary and later entries are holes; stays null when
    /// validation rejects the region.
    /// </summary>
    public Curve[] BoundaryCurves { get; private set; }
    /// <summary>
    /// Unsimplified copy of the outer curve, kept because SimplifyBoundary may return a different
    /// curve.
    /// </summary>
    public Curve? OriginalOuterBoundary { get; private set; }
    public List<Guid> WallIds { get; private set; }
    public List<(Guid ShellId, bool IsInnerCurve)>? CycleEdges { get; set; }
    public List<Wall>? BoundingWalls { get; private set; }
    /// <summary>
    /// Null until GenerateRoomGeometryAsync computes it; it is then the outer area minus the hole
    /// areas, rounded to a whole number.
    /// </summary>
    public double? Area { get; private set; }
    public Guid DataPointID { get; set; }

    public bool IsProgramChanged { get; private set; }
    public bool IsTagPositionChanged { get; private set; }
    public bool IsTagLeaderVisible
    {
        get => RoomTag?.IsLeaderVisible ?? false;
        private set { if (RoomTag != null) RoomTag.IsLeaderVisible = value; }
    }
    public RoomHatchStyle? HatchStyleOverride { get; set; }

    /// <summary>
    /// BoundingBox.Empty means "not computed"; UpdateBoundaries resets it so GetBoundingBox
    /// recomputes from the new outer curve.
    /// </summary>
    private BoundingBox _cachedBBox = BoundingBox.Empty;
    private bool _disposed = false;
    /// <summary>
    /// Tolerance, plane, unit string and settings are read once from the settings at construction
    /// and used by every later geometry step.
    /// </summary>
    private readonly double _modelTol;
    private readonly Plane _basePlane;
    private readonly string _unitString;
    private readonly PlanningSettings _planningSettings;

    #region Constructors

    /// <summary>
    /// Builds a room from wall ids only, so BoundingWalls stays null and wall linking and unlinking
    /// do nothing. The Id is added to the program even when the region is then rejected.
    /// </summary>
    public Room(List<Guid> wallIds, Curve[] region, SpaceProgram program, PlanningSettings settings)
    {
        _modelTol = settings.DocSettings.ModelAbsTolerance;
        _basePlane = settings.DocSettings.BasePlane;
        _unitString = settings.DocSettings.DocUnit;
        _planningSettings = settings;

        Id = Guid.NewGuid();
        WallIds = wallIds;
        Program = program;
        program.RoomIdList.Add(Id);

        ValidateAndFilterRegion(region);
    }

    /// <summary>
    /// Keeps the wall objects and adds this room to each wall's AssociatedRooms before the region
    /// is checked, so an invalid room stays linked until Dispose.
    /// </summary>
    public Room(List<Wall> walls, Curve[] region, SpaceProgram program, PlanningSettings settings)
    {
        _modelTol = settings.DocSettings.ModelAbsTolerance;
        _basePlane = settings.DocSettings.BasePlane;
        _unitString = settings.DocSettings.DocUnit;
        _planningSettings = settings;

        Id = Guid.NewGuid();
        BoundingWalls = walls;
        WallIds = walls.Select(w => w.Id).ToList();
        Program = program;
        program.RoomIdList.Add(Id);
        LinkWalls();

        ValidateAndFilterRegion(region);
    }

    /// <summary>
    /// Rejects the region when it is empty or its first curve is null or open. Later curves are
    /// holes: null ones are skipped, open ones are closed if possible and otherwise dropped, and
    /// every kept curve is simplified.
    /// </summary>
    private bool ValidateAndFilterRegion(Curve[] region)
    {
        if (region == null || region.Length == 0)
        {
            IsValid = false;
            IsValidWhyNot = "Region is null or empty";
            return false;
        }

        if (region[0] == null || !region[0].IsClosed)
        {
            IsValid = false;
            IsValidWhyNot = "Outer boundary is null or unclosed";
            return false;
        }

        var curves = new List<Curve>
        {
            SimplifyBoundary(region[0], _modelTol)
        };

        for (int i = 1; i < region.Length; i++)
        {
            if (region[i] == null) continue;
            if (region[i].IsClosed)
            {
                curves.Add(SimplifyBoundary(region[i], _modelTol));
            }
            else
            {
                var closed = region[i].DuplicateCurve();
                // Open holes are closed with ten times the model tolerance; for a tolerance of
                // 0.01 that allowance is 0.1. A hole that still cannot close is dropped and its
                // duplicate disposed.
                if (closed.MakeClosed(_modelTol * 10))
                    curves.Add(SimplifyBoundary(closed, _modelTol));
                else
                    closed.Dispose();
            }
        }

        IsValid = true;
        BoundaryCurves = curves.ToArray();
        OriginalOuterBoundary = region[0].DuplicateCurve();
        return true;
    }

    /// <summary>
    /// Removes collinear vertices from a boundary curve.
    /// Iterates all edges — any vertex that is collinear with its neighbors is removed.
    /// </summary>
    public static Curve SimplifyBoundary(Curve crv, double tolerance)
    {
        // Curves that are not polylines come back unchanged as the same instance; so do polylines
        // with fewer than four points.
        if (!crv.TryGetPolyline(out Polyline poly)) return crv;
        if (poly.Count < 4) return crv;

        bool wasClosed = poly.IsClosed;
        // Use angle threshold (~1°) in addition to length tolerance
        double angleTol = Math.PI / 180.0;

        var cleaned = new Polyline();
        cleaned.Add(poly[0]);

        // In a closed polyline the last point repeats the first, so the loop stops before it, and
        // the (i + 1) % Count index reaches that closing point for the last vertex. The first
        // point is always kept.
        for (int i = 1; i < poly.Count - (wasClosed ? 1 : 0); i++)
        {
            // The incoming direction is measured from the last kept vertex, so a run of collinear
            // points collapses. Square (0,0),(5,0),(10,0),(10,10),(0,10),(0,0): at (5,0) both
            // directions point along X, angle 0, dropped; at (10,0) the incoming (10,0) and
            // outgoing (0,10) meet at 90°, kept.
            var dirIn = poly[i] - cleaned[cleaned.Count - 1];
            var dirOut = poly[(i + 1) % poly.Count] - poly[i];

            // Remove vertex if: edge is degenerate OR angle deviation is small
            if (dirIn.Length < tolerance) continue;
            var ang = Vector3d.VectorAngle(dirIn, dirOut);
            // Angles within about 1° of 0 (straight on) or of 180° (a spike doubling back) both
            // drop the vertex.
            if (ang > angleTol && ang < Math.PI - angleTol)
                cleaned.Add(poly[i]);
        }

        // Restores the end point of an open polyline, or closes the cleaned polyline on its first
        // point.
        if (!wasClosed)
            cleaned.Add(poly[poly.Count - 1]);
        else
            cleaned.Add(cleaned[0]); // ensure closed

        // Falls back to the input when too few points remain or the new curve is invalid or lost
        // its closure.
        if (cleaned.Count < 4) return crv;
        var nc = cleaned.ToPolylineCurve();
        if (nc != null && nc.IsValid && (!wasClosed || nc.IsClosed))
            return nc;
        return crv;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Pushes the current program name, program area and actual area into the tag text; does
    /// nothing until GenerateRoomGeometryAsync has created a tag.
    /// </summary>
    public void RefreshTag()
    {
        if (RoomTag == null) return;
        RoomTag.ProgramName = Program?.Name ?? "Unassigned";
        RoomTag.ActualArea = Area ?? 0;
        RoomTag.ProgramArea = Program?.NetArea ?? 0;
        RoomTag.RefreshText();
    }

    /// <summary>
    /// Check if the tag position is inside the room boundary.
    /// </summary>
    private bool IsTagInsideRegion()
    {
        // Inside means strictly inside the outer curve and strictly outside every hole; a point on
        // any boundary counts as outside, which turns the leader on.
        if (BoundaryCurves == null || BoundaryCurves.Length == 0 || Tag == null) return false;
        var pt = TagPosition;
        if (BoundaryCurves[0].Contains(pt, _basePlane, _modelTol) != PointContainment.Inside)
            return false;
        for (int i = 1; i < BoundaryCurves.Length; i++)
            if (BoundaryCurves[i].Contains(pt, _basePlane, _modelTol) != PointContainment.Outside)
                return false;
        return true;
    }

    private void LinkWalls()
    {
        if (BoundingWalls == null) return;
        foreach (var w in BoundingWalls)
            w.AssociatedRooms.Add(this);
    }

    private void UnlinkWalls()
    {
        if (BoundingWalls == null) return;
        foreach (var w in BoundingWalls)
            w.AssociatedRooms.Remove(this);
    }

    /// <summary>
    /// Replaces the curves as given, with no validation or simplification; Area, hatch and tag are
    /// left as they were.
    /// </summary>
    public void UpdateBoundaries(Curve[] newBoundaries)
    {
        BoundaryCurves = newBoundaries;
        _cachedBBox = BoundingBox.Empty; // invalidate cache
    }

    /// <summary>Update the program assignment and refresh the tag.</summary>
    public bool UpdateProgram(SpaceProgram newProgram)
    {
        // Returns false for null or the program already assigned; otherwise moves the Id from the
        // old program's list to the new one and marks the change.
        if (newProgram == null || Program == newProgram) return false;
        Program?.RoomIdList.Remove(Id);
        newProgram.RoomIdList.Add(Id);
        Program = newProgram;
        IsProgramChanged = true;
        RefreshTag();
        return true;
    }

    /// <summary>Drag the tag by a translation vector.</summary>
    public void DragRoomTag(Vector3d vector)
    {
        // Moves the text plane's origin; the leader is shown once the tag leaves the room and
        // hidden again when it returns inside.
        if (Tag == null) return;
        var plane = Tag.Plane;
        plane.Origin += vector;
        Tag.Plane = plane;
        IsTagPositionChanged = true;
        IsTagLeaderVisible = !IsTagInsideRegion();
    }

    /// <summary>
    /// Set the tag to an absolute world position.
    /// Only flags IsTagPositionChanged when checkInside is true (user interaction).
    /// </summary>
    public void SetTagPosition(Point3d newTagPosition, bool checkInside)
    {
        // Ignored for invalid rooms, rooms without a tag, and Unset positions. Without checkInside
        // the move is neither flagged nor re-checked for the leader.
        if (!IsValid || Tag == null || newTagPosition == Point3d.Unset) return;
        var plane = Tag.Plane;
        plane.Origin = newTagPosition;
        Tag.Plane = plane;
        if (checkInside)
        {
            IsTagPositionChanged = true;
            IsTagLeaderVisible = !IsTagInsideRegion();
        }
    }

    /// <summary>Check if a point is inside this room's boundary (outer minus holes).</summary>
    public bool Contains(Point3d point)
    {
        if (BoundaryCurves == null) return false;
        if (BoundaryCurves[0].Contains(point, _basePlane, _modelTol) != PointContainment.Inside)
            return false;
        for (int i = 1; i < BoundaryCurves.Length; i++)
            if (BoundaryCurves[i].Contains(point, _basePlane, _modelTol) != PointContainment.Outside)
                return false;
        return true;
    }

    /// <summary>Cached room bounding box.</summary>
    public BoundingBox GetBoundingBox()
    {
        // Computed lazily from the outer curve only; holes lie within it and do not change the
        // box.
        if (!_cachedBBox.IsValid && BoundaryCurves?.Length > 0)
            _cachedBBox = BoundaryCurves[0].GetBoundingBox(false);
        return _cachedBBox;
    }

    #endregion

    #region Async Geometry Generation (Hybrid Approach)

    /// <summary>
    /// Generate room geometry using async/await pattern.
    /// Heavy calculations run off UI thread, results applied to main thread.
    /// </summary>
    /// <param name="hatchStyle">Optional hatch style override. If null, uses solid fill.</param>
    public async Task GenerateRoomGeometryAsync(RoomHatchStyle? hatchStyle = null)
    {
        // Invalid rooms get no hatch, mesh, area or tag.
        if (!IsValid) return;

        // Store style info before async (thread safety)
        int patternIndex = hatchStyle?.HatchPatternIndex ?? 0; // 0 = Solid
        // Style values are copied to locals before Task.Run so the worker reads no shared style
        // object.
        double patternRotation = hatchStyle?.PatternRotation ?? 0.0;
        // PatternScale is stored as a simple multiplier (1.0 = 100%)
        double patternScale = hatchStyle?.PatternScale ?? 1.0;

        // Background calculations (NO Rhino model modifications!)
        await Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Create hatch using provided style parameters
            if (BoundaryCurves.Length > 1)
            {
                var outerCurve = BoundaryCurves[0];
                var innerCurves = new List<Curve>();
                for (int i = 1; i < BoundaryCurves.Length; i++)
                    if (BoundaryCurves[i] != null && BoundaryCurves[i].IsClosed)
                        innerCurves.Add(BoundaryCurves[i]);

                if (innerCurves.Count > 0)
                {
                    RoomHatch = Hatch.Create(Plane.WorldXY, outerCurve, innerCurves, patternIndex, patternRotation, patternScale);
                }
                else
                {
                    var hatches = Hatch.Create(new[] { outerCurve }, patternIndex, patternRotation, patternScale, _modelTol);
                    if (hatches != null && hatches.Length > 0)
                        RoomHatch = hatches[0];
                }
            }
            else
            {
                // A single boundary uses 1.5 times the tolerance; only the first hatch is kept and
                // any extra hatches are disposed.
                var hatches = Hatch.Create(BoundaryCurves, patternIndex, patternRotation, patternScale, _modelTol * 1.5);
                if (hatches != null && hatches.Length > 0)
                {
                    RoomHatch = hatches[0];
                    for (int i = 1; i < hatches.Length; i++)
                        hatches[i]?.Dispose();
                }
            }

            long hatchMs = sw.ElapsedMilliseconds;
            sw.Restart();

            // Fallback: if hatch failed, create transparent mesh for display
            if (RoomHatch == null || !RoomHatch.IsValid)
            {
                RoomHatch?.Dispose();
                RoomHatch = null;
                try
                {
                    var breps = Brep.CreatePlanarBreps(BoundaryCurves, _modelTol);
                    if (breps != null && breps.Length > 0)
                    {
                        var mp = MeshingParameters.FastRenderMesh;
                        var combined = new Mesh();
                        foreach (var brep in breps)
                        {
                            var meshes = Mesh.CreateFromBrep(brep, mp);
                            if (meshes != null)
                                foreach (var m in meshes) combined.Append(m);
                            brep.Dispose();
                        }
                        if (combined.Vertices.Count > 0)
                        {
                            combined.Normals.ComputeNormals();
                            combined.Compact();
                            DisplayMesh = combined;
                        }
                        else combined.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine("[XPlanner] Mesh fallback failed: " + ex.Message);
                }
                // When both hatch and mesh fail the room becomes invalid and this return leaves
                // only the worker lambda; the IsValid check after the await then skips tag
                // creation.
                if (RoomHatch == null && DisplayMesh == null)
                {
                    IsValid = false;
                    IsValidWhyNot = "Hatch and mesh fallback both failed";
                    return;
                }
            }

            long meshMs = sw.ElapsedMilliseconds;
            sw.Restart();

            // Calculate area (thread-safe)
            var massProps = AreaMassProperties.Compute(BoundaryCurves[0]);
            if (massProps != null)
            {
                double area = massProps.Area;
                for (int i = 1; i < BoundaryCurves.Length; i++)
                {
                    var innerProps = AreaMassProperties.Compute(BoundaryCurves[i]);
                    if (innerProps != null) area -= innerProps.Area;
                }
                Area = Math.Round(area);
            }
            else
                Area = 0;

            long areaMs = sw.ElapsedMilliseconds;
            // Timings are logged only when the three steps together exceed 5 ms.
            if (hatchMs + meshMs + areaMs > 5)
                DebugLogger.Log("Perf", $"  RoomGeom {Id}: hatch={hatchMs}ms, meshFallback={meshMs}ms, area={areaMs}ms, curves={BoundaryCurves.Length}");
        });

        // Apply results on main thread
        if (!IsValid) return;

        var sw2 = System.Diagnostics.Stopwatch.StartNew();
        // Create RoomTag with current project DimStyle
        var dimStyle = DimStyleService.EnsureDimStyle(_planningSettings.CurrentDoc);
        var tagStyle = RoomTagStyle.FromPreset(_planningSettings.LabelSettings.TagStylePreset, dimStyle);

        long dimStyleMs = sw2.ElapsedMilliseconds;
        sw2.Restart();
        var bbox = BoundaryCurves[0].GetBoundingBox(false);
        // Search tolerance is 1% of the bounding box's shorter side, at least 0.1: a 30 by 12 room
        // gives 0.12, a 5 by 8 room gives 0.05 raised to 0.1.
        float tolerance = Math.Max((float)Math.Min(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y) / 100, 0.1f);
        var optimalPos = TagPositionOptimizer.FindOptimalPosition(BoundaryCurves, tolerance);

        long poleMs = sw2.ElapsedMilliseconds;
        sw2.Restart();
        // When the optimizer returns Unset, the tag's optimal position falls back to the base
        // plane origin.
        RoomTag = new RoomTag
        {
            ProgramName = Program?.Name ?? "Unassigned",
            ProgramArea = Program?.NetArea ?? 0,
            ActualArea = Area ?? 0,
            UnitString = _unitString,
            Style = tagStyle,
            OptimalPosition = optimalPos != Point3d.Unset ? optimalPos : _basePlane.Origin,
            TextColor = Program?.TagColor ?? Color.Black
        };

        // Creates the text entity at the optimal position on the base plane, centered on that
        // point.
        RoomTag.UpdateTextEntity(_basePlane);

        long textMs = sw2.ElapsedMilliseconds;
        if (dimStyleMs + poleMs + textMs > 5)
            DebugLogger.Log("Perf", $"  RoomTag {Id}: dimStyle={dimStyleMs}ms, pole={poleMs}ms, text={textMs}ms, curves={BoundaryCurves.Length}");
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs once; it removes the Id from the program, frees hatches, mesh, tag and curves, and
    /// removes the room from its walls. Called with disposing false it does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            Program?.RoomIdList.Remove(Id);

            RoomHatch?.Dispose();
            if (MultiHatches != null)
                foreach (var h in MultiHatches) h?.Dispose();
            DisplayMesh?.Dispose();
            RoomTag?.Dispose();
            OriginalOuterBoundary?.Dispose();
            if (BoundaryCurves != null)
                foreach (var c in BoundaryCurves) c?.Dispose();
            UnlinkWalls();

            _disposed = true;
        }
    }

    #endregion
}
