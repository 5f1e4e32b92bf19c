/*
 * Builds one wall from a source curve. The full constructor stores the thickness, base plane and
 * tolerance, then offsets the curve by half the thickness to each side. ComputeWallBoundary then
 * caps and joins those two offsets into a closed outline, so it depends on ComputeOffsetCurves
 * having filled OffsetCurves first. Joints, faces and rooms link the wall to its neighbours.
 * Dispose frees the curves the wall holds, detaches the wall from both joints and marks its rooms
 * for deletion.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using XPlanner.Extensions;
using XPlanner.Services;
using Rhino.Collections;
using Rhino.Geometry.Intersect;
using System.Drawing;
using Rhino;
using Rhino.FileIO;

namespace XPlanner.Model
{
    [Serializable]
    public class Wall : IDisposable
    {
        private bool _disposed = false;
        private readonly Plane _basePlane;
        /// <summary>
        /// Only the five-argument constructor sets these readonly fields. A Wall made with the
        /// parameterless constructor keeps their default values, and every offset and join below
        /// uses them.
        /// </summary>
        private readonly double _modelTolerance;

        public int Index { get; private set; }
        public Guid Id { get; set; }
        public Guid SourceCurveId { get; set; }
        public Curve SourceCurve { get; set; }
        public Curve Boundary { get; set; }
        public WallProperties Properties { get; set; }
        public CurveHealthResult HealthResult { get; set; }
        public Curve[] OffsetCurves { get; set; }

        // # Results of analyzing and reducing wall collisions

        /// <summary> Whether the ends touch or overlap the SourceCurve </summary>
        public bool IsStartTrimmedOrExtended { get; set; }
        public bool IsEndTrimmedOrExtended { get; set; }
        /// <summary> Source curve before </summary>
        public Curve PreSplitCurve { get; set; }
        public WallJoint StartWallJoint { get; set; }
        public WallJoint EndWallJoint { get; set; }
        public DirectedFace LeftFace => new DirectedFace { Wall = this, IsRightSide = false };
        public DirectedFace RightFace => new DirectedFace { Wall = this, IsRightSide = true };
        public List<Room> AssociatedRooms { get; set; } = new List<Room>();

        /// <summary>
        /// The thickness is split evenly, so a thickness of 0.5 gives 0.25 on each side. Zero means
        /// exactly 0, not a small value within tolerance.
        /// </summary>
        public bool IsZeroThickness => Properties?.Thickness == 0;
        public double ThicknessRight => IsZeroThickness ? 0 : Properties.Thickness / 2;
        public double ThicknessLeft => IsZeroThickness ? 0 : Properties.Thickness / 2;

        public Point3d StartPoint => SourceCurve?.PointAtStart ?? Point3d.Unset;
        public Point3d EndPoint => SourceCurve?.PointAtEnd ?? Point3d.Unset;

        // Cache for expensive operations
        private BoundingBox _cachedSourceBBox = BoundingBox.Empty;
        private BoundingBox _cachedWallBBox = BoundingBox.Empty;

        /// <summary> Offset master domains </summary>
        public Interval OriginalLeftOffsetDomain { get; set; } = Interval.Unset;
        public Interval OriginalRightOffsetDomain { get; set; } = Interval.Unset;

        public Wall()
        {
            Id = Guid.NewGuid();
            Properties = new WallProperties();
            OffsetCurves = new Curve[2];
        }

        /// <summary>
        /// The offsets are computed right away, and their outcome is kept in HealthResult rather
        /// than thrown.
        /// </summary>
        public Wall(int index, Guid sourceId, Curve sourceCrv, double thickness, PlanningSettings settings) : this()
        {
            Index = index;
            SourceCurveId = sourceId;
            SourceCurve = sourceCrv;
            Properties.Thickness = thickness;
            _basePlane = settings.DocSettings.BasePlane;
            _modelTolerance = settings.DocSettings.ModelAbsTolerance;
            HealthResult = ComputeOffsetCurves();
        }

        /// <summary>
        /// Index 0 is the left offset, made with a negative distance, and index 1 is the right,
        /// made with a positive one; DirectedFace.GetCurve uses the same order. A zero-thickness
        /// wall keeps a copy of the source in slot 0 and null in slot 1, and returns
        /// ZeroThicknessWall instead of Healthy. If either side fails, the whole array becomes
        /// null, even when the left side already worked, so callers must null-check OffsetCurves
        /// itself.
        /// </summary>
        public CurveHealthResult ComputeOffsetCurves()
        {
            if (SourceCurve == null) return CurveHealthResult.NullCurve;
            if (!SourceCurve.IsValid) return CurveHealthResult.InvalidCurve;
            if (SourceCurve.IsShort(_modelTolerance)) return CurveHealthResult.ShortCurve;

            OffsetCurves = new Curve[2];

            if (IsZeroThickness)
            {
                OffsetCurves[0] = SourceCurve.DuplicateCurve();
                OffsetCurves[1] = null;
                return CurveHealthResult.ZeroThicknessWall;
            }

            // Compute left offset
            if (ThicknessLeft != 0)
            {
                var result = ComputeSingleOffset(-ThicknessLeft, out OffsetCurves[0]);
                if (result != CurveHealthResult.Healthy)
                {
                    OffsetCurves = null;
                    return result;
                }
            }
            else
            {
                OffsetCurves[0] = SourceCurve.DuplicateCurve();
            }

            // Compute right offset
            if (ThicknessRight != 0)
            {
                var result = ComputeSingleOffset(+ThicknessRight, out OffsetCurves[1]);
                if (result != CurveHealthResult.Healthy)
                {
                    OffsetCurves = null;
                    return result;
                }
            }
            else
            {
                OffsetCurves[1] = SourceCurve.DuplicateCurve();
            }

            // Save successfully computed original domains
            SaveOriginalOffsetState();

            return CurveHealthResult.Healthy;
        }

        /// <summary>
        /// Offsets in the base plane with sharp corners. The result is accepted only when Rhino
        /// returns exactly one curve that is valid, not short, and not closed when the source is
        /// open. The boundary test runs only when the distance is over five times the tolerance:
        /// with a tolerance of 0.001, only when the distance is above 0.005.
        /// </summary>
        private CurveHealthResult ComputeSingleOffset(double distance, out Curve offsetCurve)
        {
            var offsets = SourceCurve.Offset(
                _basePlane, distance, _modelTolerance, CurveOffsetCornerStyle.Sharp);

            if (offsets == null)
            {
                offsetCurve = null;
                return CurveHealthResult.NullOffset;
            }

            if (offsets.Length != 1)
            {
                offsetCurve = null;
                return CurveHealthResult.ExcessiveOffsets;
            }

            offsetCurve = offsets[0];

            if (!offsetCurve.IsValid)
                return CurveHealthResult.InvalidCurve;

            if (offsetCurve.IsShort(_modelTolerance))
                return CurveHealthResult.ShortCurve;

            if (!SourceCurve.IsClosed && offsetCurve.IsClosed)
            {
                offsetCurve = null;
                return CurveHealthResult.SelfClosingOffset;
            }

            if (Math.Abs(distance) > _modelTolerance * 5 && !ValidateOffsetBoundary(offsetCurve))
            {
                offsetCurve = null;
                return CurveHealthResult.OffsetBoundFailed;
            }

            return CurveHealthResult.Healthy;
        }

        /// <summary>
        /// Makes a loop from the offset start to the source start, along the source, from the
        /// source end to the offset end, and along the offset. It is joined without keeping
        /// directions, so pieces may be reversed. The offset passes only if the loop joins into one
        /// curve that does not cross itself. Any exception is logged and counts as a failure. Only
        /// the two temporary caps are disposed, since the source and offset curves belong
        /// elsewhere.
        /// </summary>
        private bool ValidateOffsetBoundary(Curve offsetCurve)
        {
            LineCurve caplet1 = null;
            LineCurve caplet2 = null;
            try
            {
                caplet1 = new LineCurve(offsetCurve.PointAtStart, this.SourceCurve.PointAtStart);
                caplet2 = new LineCurve(this.SourceCurve.PointAtEnd, offsetCurve.PointAtEnd);

                var joined = Curve.JoinCurves(
                    new[] { caplet1, this.SourceCurve, caplet2, offsetCurve },
                    _modelTolerance,
                    false);

                if (joined == null || joined.Length != 1)
                    return false;

                var selfIntersections = Intersection.CurveSelf(joined[0], _modelTolerance);
                return selfIntersections == null || selfIntersections.Count == 0;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] ValidateOffsetBoundary error: {ex.Message}");
                return false;
            }
            finally
            {
                caplet1?.Dispose();
                caplet2?.Dispose();
            }
        }

        /// <summary>
        /// Records each offset's parameter domain while it is still untrimmed, so the original
        /// extent is known after later trims.
        /// </summary>
        private void SaveOriginalOffsetState()
        {
            // Save original offset domain before any trimming operations
            if (OffsetCurves?[0] != null)
                OriginalLeftOffsetDomain = OffsetCurves[0].Domain;
            if (OffsetCurves?[1] != null)
                OriginalRightOffsetDomain = OffsetCurves[1].Domain;
        }

        /// <summary>
        /// The loop runs: start cap (left start, source start, right start), the right offset
        /// forwards, end cap (right end, source end, left end), then a reversed copy of the left
        /// offset. Directions are kept in the join, so this order matters. For a zero-thickness
        /// wall, Boundary is the same object as OffsetCurves[0]. On a join failure or an open
        /// result, Boundary keeps its previous value.
        /// </summary>
        public CurveHealthResult ComputeWallBoundary()
        {
            if (OffsetCurves?[0] == null || (!IsZeroThickness && OffsetCurves[1] == null))
            {
                Boundary = null;
                return CurveHealthResult.NullOffset;
            }

            if (IsZeroThickness)
            {
                Boundary = OffsetCurves[0];
                return CurveHealthResult.ZeroThicknessWall;
            }

            Curve caplet1 = CreateWallCap(OffsetCurves[0].PointAtStart, SourceCurve.PointAtStart, OffsetCurves[1].PointAtStart);
            Curve caplet2 = CreateWallCap(OffsetCurves[1].PointAtEnd, SourceCurve.PointAtEnd, OffsetCurves[0].PointAtEnd);

            Curve left = OffsetCurves[0].DuplicateCurve();
            left.Reverse();

            var joined = Curve.JoinCurves(
                new[] { caplet1, OffsetCurves[1], caplet2, left },
                _modelTolerance,
                true);

            if (joined == null || joined.Length != 1)
                return CurveHealthResult.WallBoundJoinFailed;

            if (!joined[0].IsClosed)
                return CurveHealthResult.WallBoundCloseFailed;

            Boundary = joined[0];
            return CurveHealthResult.Healthy;
        }

        /// <summary>
        /// Each outer point is kept only when its side has thickness or it lies farther than
        /// tolerance from the centre point. This avoids zero-length segments in the cap.
        /// </summary>
        private Curve CreateWallCap(Point3d pt1, Point3d ptCenter, Point3d pt3)
        {
            var cap = new Polyline();
            if (ThicknessLeft != 0 || pt1.DistanceTo(ptCenter) > _modelTolerance)
                cap.Add(pt1);

            cap.Add(ptCenter);

            if (ThicknessRight != 0 || pt3.DistanceTo(ptCenter) > _modelTolerance)
                cap.Add(pt3);

            return cap.ToPolylineCurve();
        }

        // ## Utilities 
        public BoundingBox GetBoundingBox()
        {
            if (!_cachedWallBBox.IsValid)
            {
                _cachedWallBBox = Boundary != null ?
                    Boundary.GetBoundingBox(false) :
                    SourceCurve != null ? SourceCurve.GetBoundingBox(false) : BoundingBox.Unset;
            }
            return _cachedWallBBox;
        }

        /// <summary>
        /// Needs a non-null SourceCurve, because this method has no fallback.
        /// </summary>
        public BoundingBox GetSourceCurveBoundingBox()
        {
            if (!_cachedSourceBBox.IsValid)
            {
                _cachedSourceBBox = SourceCurve.GetBoundingBox(false);
            }
            return _cachedSourceBBox;
        }
        #region Debug

        /// <summary>
        /// For each valid offset, gives two points set in from the ends by half the thickness in
        /// curve parameter and clamped to the domain. With domain [0,10] and thickness 0.5, the
        /// points are at 0.25 and 9.75. The label is the first eight characters of Id plus L or R.
        /// </summary>
        public IEnumerable<(Point3d Point, string Label)> DebugLabels
        {
            get
            {
                if (OffsetCurves == null) yield break;

                for (int side = 0; side < 2; side++)
                {
                    Curve c = OffsetCurves[side];
                    if (c == null || !c.IsValid) continue;

                    double tStart = Math.Max(
                        c.Domain.Min,
                        c.Domain.Min + Properties.Thickness * 0.5);

                    double tEnd = Math.Min(
                        c.Domain.Max,
                        c.Domain.Max - Properties.Thickness * 0.5);
                    
                    var label = $"{Id.ToString().Substring(0, 8)}_{(side == 0 ? "L" : "R")}";
                    yield return (c.PointAt(tStart), label);
                    yield return (c.PointAt(tEnd), label);
                }
            }
        }
        #endregion
        // IDisposable implementation  
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the disposing path does any work, and the _disposed flag stops a second call from
        /// detaching and disposing again. The wall is removed from each joint by Id, and each
        /// associated room is only marked with NeedsDeletion, not disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (!disposing) return;

            SourceCurve?.Dispose();
            PreSplitCurve?.Dispose();
            if (OffsetCurves != null)
            {
                foreach (var curve in OffsetCurves)
                {
                    curve?.Dispose();
                }
            }
            Boundary?.Dispose();
            StartWallJoint?.RemoveWallConnection(Id);
            EndWallJoint?.RemoveWallConnection(Id);
            foreach (var room in AssociatedRooms) room.NeedsDeletion = true;

            _disposed = true;
        }
    }
}
