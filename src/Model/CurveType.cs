namespace XPlanner.Model
{
    /// <summary>
    /// Geometric kind of a curve, as told by <see cref="CurveAnalyzer"/>.
    /// </summary>
    public enum CurveType
    {
        /// <summary>
        /// Line is 0 by default numbering. Inserting members shifts stored integer values.
        /// </summary>
        Line,
        Polyline,
        Degree2Curve,
        NurbsCurve,
        PolyCurve
    }
}
