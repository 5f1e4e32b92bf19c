namespace XPlanner.Model
{
    /// <summary>
    /// Outcome of checking a wall curve or building its offsets and boundary.
    /// </summary>
    public enum CurveHealthResult
    {
        /// <summary>
        /// Healthy is the only success value. Every other member names a reason a curve or its
        /// boundary was rejected.
        /// </summary>
        Healthy,
        NullCurve,
        InvalidCurve,
        ShortCurve,
        ZeroThicknessWall,
        NullOffset,
        ExcessiveOffsets,
        SelfClosingOffset,
        OffsetBoundFailed,
        WallBoundJoinFailed,
        WallBoundCloseFailed
    }
}
