using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XPlanner.Model
{
    /// <summary>
    /// Represents the abstract structure of a wall connection point.
    /// Serves as the generative backbone for analyzing topological and geometric relationships between walls. 
    /// A shared joint serves as an identity for face orientation and as a vertex for computing face boundaries. 
    /// </summary>
    /// <remarks>
    /// WallJoint models wall intersections only as abstract structures and their relationships.
    /// Its purpose is to support room and wall generation in the engine. 
    /// Mere visual presentation of joint structures shall not be inferred from these relationships. 
    /// Any visual representation must use a separate presentational mechanism.
    /// </remarks>
    [Serializable]
    public class WallJoint
    {
        // Identity & Persistence
        public Guid Id { get; set; }
        /// <summary> The walls connected to and the side connected </summary>
        public Dictionary<Guid, CurveEnd> ConnectedWalls { get; set; }
        /// <summary> Computed world position of the connection </summary>
        public Point3d Position { get; set; }
        /// <summary> Position as string to be used as a dictionary key </summary>
        public PointPositionKey PositionKey => new PointPositionKey(Position);
        /// <summary> Time of creation </summary>
        public DateTime CreatedDate { get; set; }
        /// <summary> Time of the last change to the connections </summary>
        public DateTime ModifiedDate { get; set; }
        /// <summary> Whether the connections changed since the last update </summary>
        public bool NeedsUpdate { get; set; }
        /// <summary>
        /// Only SortConnections fills this list; adding a connection does not update it, so it lags
        /// until the next sort.
        /// </summary>
        public List<Guid> SortedWallIds { get; private set; } = new List<Guid>();
        /// <summary>
        /// Creates a new WallJoint instance.
        /// </summary>
        public WallJoint()
        {
            Id = Guid.NewGuid();
            ConnectedWalls = new Dictionary<Guid, CurveEnd>();
            Position = Point3d.Unset;
            CreatedDate = DateTime.Now;
            ModifiedDate = DateTime.Now;
        }

        /// <summary>
        /// Creates a new WallJoint instance at a specific position.
        /// </summary>
        public WallJoint(Point3d position) : this()
        {
            Position = position;
        }

        /// <summary>
        /// Adds a wall connection to this joint.
        /// </summary>
        /// <param name="wallId">The ID of the connected wall.</param>
        /// <param name="curveEnd">Connected part of the wall curve relative to this joint's position.</param>
        public void AddWallConnection(Guid wallId, CurveEnd curveEnd)
        {
            // Each wall has at most one entry, so connecting the same wall again replaces its
            // curve end instead of adding a second one.
            if (ConnectedWalls.ContainsKey(wallId))
            {
                // Update existing connection
                ConnectedWalls[wallId] = curveEnd;
            }
            else
            {
                // Add new connection
                ConnectedWalls.Add(wallId, curveEnd);
            }

            ModifiedDate = DateTime.Now;
            // This is set on every add, even when the stored curve end is unchanged.
            NeedsUpdate = true;
        }

        /// <summary>
        /// Removes a wall connection from this joint.
        /// </summary>
        /// <param name="wallId">The ID of the wall to disconnect."/></param>
        public void RemoveWallConnection(Guid wallId)
        {
            // Removing a wall that is not connected does nothing; the timestamp and NeedsUpdate
            // stay unchanged.
            if (ConnectedWalls.ContainsKey(wallId))
            {
                ConnectedWalls.Remove(wallId);
                SortedWallIds.Remove(wallId);
                ModifiedDate = DateTime.Now;
                NeedsUpdate = true;
            }
        }

        /// <summary>
        /// Gets all connected wall IDs.
        /// </summary>
        public IEnumerable<Guid> GetConnectedWallIds()
        {
            return ConnectedWalls.Keys;
        }

        /// <summary>
        /// Gets whether a specific wall is connected to this joint.
        /// </summary>
        public bool IsWallConnected(Guid wallId)
        {
            return ConnectedWalls.ContainsKey(wallId);
        }

        /// <summary>
        /// Gets the wall curve end connected to this joint.
        /// </summary>
        public CurveEnd GetWallCurveEnd(Guid wallId)
        {
            if (ConnectedWalls.TryGetValue(wallId, out var curveEnd))
                return curveEnd;
            return CurveEnd.None;
        }

        public int ConnectionCount => ConnectedWalls.Count;

        public void SortConnections(Func<Guid, Vector3d> getWallDirection)
        {
            // With zero or one connection there is nothing to order, and getWallDirection is never
            // called.
            if (ConnectedWalls.Count <= 1)
            {
                SortedWallIds = ConnectedWalls.Keys.ToList();
                return;
            }

            var anglesAndIds = new List<(Guid wallId, double angle)>();
            foreach (var kvp in ConnectedWalls)
            {
                // The direction is negated at an End connection, so every vector points away from
                // the joint. Only X and Y are used below.
                var direction = getWallDirection(kvp.Key);
                
                // Flip direction if the connection is at the end of the curve
                if (kvp.Value == CurveEnd.End)
                    direction = -direction;

                var angle = Math.Atan2(direction.Y, direction.X);
                // Atan2 returns values in (-π, π]; this shift maps them to [0, 2π). For example,
                // direction (0,-1) gives -π/2, which becomes 3π/2.
                if (angle < 0) angle += 2 * Math.PI;
                anglesAndIds.Add((kvp.Key, angle));
            }

            var sortedByAngle = anglesAndIds.OrderBy(x => x.angle).ToList();
            var uniqueIds = new List<Guid>();

            if (sortedByAngle.Count > 0)
            {
                uniqueIds.Add(sortedByAngle[0].wallId);
                
                // Filter duplicates (extremely close angles, typically parallel overlaps or beam trims)
                for (int i = 1; i < sortedByAngle.Count; i++)
                {
                    // 0.017 rad is about one degree. Each angle is compared with its sorted
                    // neighbour, so a run like 0, 0.01, 0.02 collapses to its first wall.
                    if (Math.Abs(sortedByAngle[i].angle - sortedByAngle[i - 1].angle) > 0.017)
                    {
                        uniqueIds.Add(sortedByAngle[i].wallId);
                    }
                }
                
                // Wrap around check for the ends of the circle
                if (uniqueIds.Count > 1 && (2 * Math.PI - (sortedByAngle.Last().angle - sortedByAngle.First().angle)) < 0.017)
                {
                    uniqueIds.RemoveAt(uniqueIds.Count - 1);
                }
            }

            // The result can hold fewer ids than ConnectedWalls when near-parallel walls were
            // merged.
            SortedWallIds = uniqueIds;
        }
    }

    /// <summary>
    /// Map key for <see cref="WallJoint.PositionKey"/>.
    /// </summary>
    public struct PointPositionKey : IEquatable<PointPositionKey>
    {
        private readonly int _x;
        private readonly int _y;
        private readonly int _z;
        /// <summary>
        /// Coordinates snap to a 0.001 grid, so 1.0004 maps to 1000 and 1.0006 maps to 1001. Two
        /// points 0.0002 apart can still fall into different cells.
        /// </summary>
        private const double GridSize = 0.001;

        public PointPositionKey(Point3d point)
        {
            _x = (int)Math.Round(point.X / GridSize);
            _y = (int)Math.Round(point.Y / GridSize);
            _z = (int)Math.Round(point.Z / GridSize);
        }

        public bool Equals(PointPositionKey other)
        {
            return _x == other._x && _y == other._y && _z == other._z;
        }

        public override bool Equals(object obj)
        {
            if (obj is PointPositionKey other)
                return Equals(other);
            return false;
        }

        public override int GetHashCode()
        {
            // Unchecked lets the 17/23 combination wrap on overflow instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + _x.GetHashCode();
                hash = hash * 23 + _y.GetHashCode();
                hash = hash * 23 + _z.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// The operators delegate to Equals, so == agrees with dictionary lookups.
        /// </summary>
        public static bool operator ==(PointPositionKey left, PointPositionKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PointPositionKey left, PointPositionKey right)
        {
            return !left.Equals(right);
        }
    }
}
