using Rhino.Geometry;

namespace XPlanner.Model
{
    /// <summary>
    /// Identifies one governed face side of a wall.
    /// </summary>
    public struct DirectedFace
    {
        public Wall Wall;
        public bool IsRightSide;
        /// <summary> The WallJoint connected at the end of this face side </summary>
        public readonly WallJoint NextJoint => IsRightSide? Wall.EndWallJoint : Wall.StartWallJoint;
        /// <summary> The offset curve of the face </summary>
        public readonly Curve GetCurve() => IsRightSide?Wall.OffsetCurves[1]:Wall.OffsetCurves[0];
    }
}
