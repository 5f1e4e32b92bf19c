using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace XPlanner.Model
{
    public static class CurveAnalyzer
    {
        /// <summary>
        /// Validates the input curve and determines its overall health.
        /// </summary>
        /// <param name="curve">The curve to validate.</param>
        /// <param name="tolerance">Minimum allowed curve length.</param>
        /// <returns>
        /// Healthy if the curve is valid and sufficiently long. ShortCurve if the curve
        /// is valid but shorter than the tolerance. Unrecoverable cases: InvalidCurve
        /// if the curve object is not valid, NullCurve if the reference is null.
        /// </returns>
        public static CurveHealthResult ValidateCurve(Curve curve, double tolerance)
        {
            // Null is tested first so IsValid and IsShort are never called on a null reference,
            // and IsShort only runs on a valid curve.
            if (curve == null) return CurveHealthResult.NullCurve;
            if (!curve.IsValid) return CurveHealthResult.InvalidCurve;
            if (curve.IsShort(tolerance)) return CurveHealthResult.ShortCurve;

            return CurveHealthResult.Healthy;
        }

        /// <summary>
        /// Determines the geometric type of a curve.
        /// </summary>
        /// <param name="curve">The curve to analyze.</param>
        /// <returns>
        /// The detected <see cref="CurveType"/> such as Line, Polyline,
        /// Degree2Curve, NurbsCurve, or PolyCurve.
        /// </returns>
        public static CurveType GetCurveType(Curve curve)
        {
            // PolyCurve is tested before Degree so a polycurve is never classified by degree. A
            // null curve throws here because it is dereferenced.
            if (curve is PolyCurve) return CurveType.PolyCurve;
            // Degree 1 with exactly one span is a Line; every other span count counts as a
            // Polyline.
            if (curve.Degree == 1) return curve.SpanCount != 1 ? CurveType.Polyline : CurveType.Line;
            if (curve.Degree == 2) return CurveType.Degree2Curve;
            return CurveType.NurbsCurve;  // Degree 3+
        }

        /// <summary>
        /// Determines the geometric type of the curve segment located at a specific
        /// parameter on a polycurve.
        /// </summary>
        /// <param name="curve">The polycurve containing nested curve segments.</param>
        /// <param name="parameter">The curve parameter used to identify the segment.</param>
        /// <returns>
        /// The <see cref="CurveType"/> of the segment at the specified parameter.
        /// If the curve is not a polycurve, returns the type of the entire curve.
        /// </returns>
        public static CurveType GetPolyCurveSegmentType(Curve curve, double parameter)
        {
            if (curve is PolyCurve pl)
            {
                // Work on a duplicate so RemoveNesting never alters the caller's curve.
                var plCopy = pl.DuplicateCurve() as PolyCurve;
                // Flattening makes SegmentIndex and SegmentCurve address leaf segments rather than
                // nested polycurves.
                plCopy.RemoveNesting();
                var segmentIndex = plCopy.SegmentIndex(parameter);
                var trimmedSegment = plCopy.SegmentCurve(segmentIndex);
                plCopy.Dispose();
                return GetCurveType(trimmedSegment);
            }
            return GetCurveType(curve);
        }
    }
}
