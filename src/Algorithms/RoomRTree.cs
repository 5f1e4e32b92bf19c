using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using XPlanner.Model;

namespace XPlanner.Algorithms
{
    /// <summary>
    /// Spatial indexing system for efficient room geometry operations.
    /// </summary>
    public class RoomRTree : IDisposable
    {
        #region Private Fields
        
        /// <summary>
        /// The tree holds integer ids only; the dictionaries below map them back to rooms. Removal
        /// never deletes a tree entry. It marks the id in _removedIds and drops the mappings, and
        /// searches skip such ids. The tree therefore grows with every replace or update until
        /// Clear.
        /// </summary>
        private readonly RTree _roomRTree;
        private readonly Dictionary<Guid, Room> _roomLookup;
        private readonly Dictionary<Guid, BoundingBox> _roomBounds;
        /// <summary>
        /// _roomIdMapping and _roomReverseMapping stay inverses of each other for every live room.
        /// _roomBounds keeps the box the room was inserted with, not its current geometry.
        /// </summary>
        private readonly Dictionary<int, Guid> _roomIdMapping;
        private readonly Dictionary<Guid, int> _roomReverseMapping;
        private readonly object _lock = new object();
        private readonly HashSet<int> _removedIds;
        /// <summary>
        /// Ids start at 1 and only grow. A tombstoned id is never handed to a new room until Clear
        /// resets the tree and the counter together.
        /// </summary>
        private int _nextId = 1;
        private bool _disposed = false;
        
        #endregion
        
        #region Properties
        
        /// <summary>
        /// Gets the total number of rooms in the spatial index.
        /// </summary>
        public int Count => _roomLookup.Count;

        /// <summary>
        /// Gets whether the RTree is empty.
        /// </summary>
        public bool IsEmpty => _roomLookup.Count == 0;

        #endregion
        
        #region Constructor
        
        public RoomRTree()
        {
            _roomRTree = new RTree();
            _roomLookup = new Dictionary<Guid, Room>();
            _roomBounds = new Dictionary<Guid, BoundingBox>();
            _roomIdMapping = new Dictionary<int, Guid>();
            _roomReverseMapping = new Dictionary<Guid, int>();
            _removedIds = new HashSet<int>();
        }
        
        #endregion
        
        #region Core Operations
        
        /// <summary>
        /// Inserts a room into the spatial index.
        /// </summary>
        /// <param name="room">The room to insert.</param>
        public void InsertRoom(Room room)
        {
            // Null or invalid rooms are dropped here, and any existing entry with the same Id
            // stays in place.
            if (room == null || !room.IsValid)
                return;
            
            lock (_lock)
            {
                // Replace if already exists
                if (_roomLookup.ContainsKey(room.Id))
                {
                    // Replacing retires the old tree id, and the room gets a fresh one below. If
                    // the new bounds are invalid, the old entry is gone and nothing replaces it.
                    RemoveRoomInternal(room.Id);
                }
                
                var bounds = room.GetBoundingBox();
                if (bounds.IsValid)
                {
                    int rtreeId = _nextId++;
                    _roomRTree.Insert(bounds, rtreeId);
                    
                    _roomIdMapping[rtreeId] = room.Id;
                    _roomReverseMapping[room.Id] = rtreeId;
                    _roomLookup[room.Id] = room;
                    _roomBounds[room.Id] = bounds;
                }
            }
        }
        
        /// <summary>
        /// Inserts multiple rooms efficiently in batch operation.
        /// </summary>
        /// <param name="rooms">Collection of rooms to insert.</param>
        public void InsertRooms(IEnumerable<Room> rooms)
        {
            if (rooms == null) return;
            
            foreach (var room in rooms)
            {
                InsertRoom(room);
            }
        }
        
        /// <summary>
        /// Removes a room from the spatial index.
        /// </summary>
        /// <param name="roomId">ID of the room to remove.</param>
        /// <returns>True if the room was found and removed; otherwise, false.</returns>
        public bool RemoveRoom(Guid roomId)
        {
            lock (_lock)
            {
                return RemoveRoomInternal(roomId);
            }
        }
        
        /// <summary>
        /// Updates an existing room in the index.
        /// </summary>
        /// <param name="room">The updated room.</param>
        public void UpdateRoom(Room room)
        {
            if (room == null) return;
            
            // Unlike InsertRoom, a room that has become invalid still loses its previous entry
            // here and is not reinserted.
            lock (_lock)
            {
                // Remove old version
                if (_roomLookup.ContainsKey(room.Id))
                {
                    RemoveRoomInternal(room.Id);
                }
                
                // Insert updated version
                if (room.IsValid)
                {
                    var bounds = room.GetBoundingBox();
                    if (bounds.IsValid)
                    {
                        int rtreeId = _nextId++;
                        _roomRTree.Insert(bounds, rtreeId);
                        
                        _roomIdMapping[rtreeId] = room.Id;
                        _roomReverseMapping[room.Id] = rtreeId;
                        _roomLookup[room.Id] = room;
                        _roomBounds[room.Id] = bounds;
                    }
                }
            }
        }
        
        /// <summary>
        /// Clears all rooms from the spatial index.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _roomRTree.Clear();
                _roomLookup.Clear();
                _roomBounds.Clear();
                _roomIdMapping.Clear();
                _roomReverseMapping.Clear();
                _removedIds.Clear();
                // Resetting the counter relies on the tree being cleared in the same lock, so
                // reused ids cannot meet stale tree entries.
                _nextId = 1;
            }
        }
        
        #endregion
        
        #region Query Operations
        
        /// <summary>
        /// Gets a room by its ID.
        /// </summary>
        /// <param name="roomId">Room ID.</param>
        /// <returns>The room if found; otherwise, null.</returns>
        public Room GetRoom(Guid roomId)
        {
            lock (_lock)
            {
                return _roomLookup.TryGetValue(roomId, out var room) ? room : null;
            }
        }
        
        /// <summary>
        /// Gets all rooms in the index.
        /// </summary>
        /// <returns>All rooms in the index.</returns>
        public IEnumerable<Room> GetAllRooms()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while the index keeps changing.
                return _roomLookup.Values.ToList();
            }
        }
        
        /// <summary>
        /// Finds rooms affected by a wall boundary change.
        /// </summary>
        /// <param name="wallBoundary">Boundary curve of the wall.</param>
        /// <returns>Rooms that may be affected by the boundary.</returns>
        public IEnumerable<Room> FindAffectedRoomsByWallBoundary(Curve wallBoundary)
        {
            if (wallBoundary == null) 
                return Enumerable.Empty<Room>();
            
            var results = new List<Room>();
            var boundary = wallBoundary.GetBoundingBox(false);
            
            if (!boundary.IsValid) 
                return results;
            
            // Expand search area slightly to catch boundary interactions
            var searchBounds = boundary;
            // Inflate grows every side by 10 model units, so walls lying along a room's box edge
            // still yield candidates.
            searchBounds.Inflate(10.0); // 10mm tolerance
            
            lock (_lock)
            {
                var candidateIds = new List<Guid>();
                // The callback only collects ids. The exact geometry test runs afterwards over the
                // collected list.
                _roomRTree.Search(searchBounds, (sender, args) =>
                {
                    int rtreeId = args.Id;
                    // Tombstoned ids still come back from the tree and are filtered out here.
                    if (!_removedIds.Contains(rtreeId) && _roomIdMapping.TryGetValue(rtreeId, out Guid roomId))
                    {
                        candidateIds.Add(roomId);
                    }
                });
                
                // Check actual boundary intersection for candidates
                foreach (var roomId in candidateIds)
                {
                    if (_roomLookup.TryGetValue(roomId, out Room room))
                    {
                        if (IsRoomAffectedByWallBoundary(room, wallBoundary))
                        {
                            results.Add(room);
                        }
                    }
                }
            }
            
            return results;
        }
        
        /// <summary>
        /// Finds rooms that intersect with a specific region.
        /// </summary>
        /// <param name="region">Bounding box of the region.</param>
        /// <returns>Rooms intersecting the region.</returns>
        public IEnumerable<Room> FindRoomsInRegion(BoundingBox region)
        {
            var results = new List<Room>();
            
            lock (_lock)
            {
                var candidateIds = new List<Guid>();
                _roomRTree.Search(region, (sender, args) =>
                {
                    int rtreeId = args.Id;
                    if (!_removedIds.Contains(rtreeId) && _roomIdMapping.TryGetValue(rtreeId, out Guid roomId))
                    {
                        candidateIds.Add(roomId);
                    }
                });
                
                // No intersection check needed - the R-Tree search already did bounding box intersection
                foreach (var roomId in candidateIds)
                {
                    if (_roomLookup.TryGetValue(roomId, out Room room))
                    {
                        results.Add(room);
                    }
                }
            }
            
            return results;
        }
        
        /// <summary>
        /// Finds rooms within a specified distance from a point.
        /// </summary>
        /// <param name="point">Reference point.</param>
        /// <param name="radius">Search radius.</param>
        /// <returns>Rooms within the specified radius.</returns>
        public IEnumerable<Room> FindRoomsNearPoint(Point3d point, double radius)
        {
            // R-Tree bounding-box search with false positive rejection
            var searchBounds = new BoundingBox(point - new Vector3d(radius, radius, radius), 
                                             point + new Vector3d(radius, radius, radius));
            // The search box is a cube with half-size radius around the point. The list comes back
            // built under the lock, but the Where below is lazy, so the radius test runs when the
            // caller enumerates, outside the lock.
            var candidate = FindRoomsInRegion(searchBounds);
            
            // Filter out false positives using actual radius check
            return candidate.Where(room => IsRoomNearPoint(room, point, radius));
        }
        
        #endregion
        
        #region Private Helper Methods
        
        private bool RemoveRoomInternal(Guid roomId)
        {
            // Unknown ids return false and change nothing, so a second removal of the same room is
            // a no-op.
            if (!_roomLookup.ContainsKey(roomId))
                return false;
            
            if (_roomReverseMapping.TryGetValue(roomId, out int rtreeId))
            {
                // The tree entry stays. Marking the id removed is what hides it from searches.
                _removedIds.Add(rtreeId);
                _roomIdMapping.Remove(rtreeId);
                _roomReverseMapping.Remove(roomId);
                _roomBounds.Remove(roomId);
            }
            
            _roomLookup.Remove(roomId);
            return true;
        }
        
        /// <summary>
        /// Checks if a room is actually affected by a wall boundary change.
        /// </summary>
        private bool IsRoomAffectedByWallBoundary(Room room, Curve wallBoundary)
        {
            // Any exception from the geometry calls makes the room count as affected, so a failure
            // errs toward including it.
            try
            {
                // Check if wall boundary intersects with any room boundary curve
                foreach (var boundaryCurve in room.BoundaryCurves)
                {
                    // CurveCurve gets 0.01 as both intersection and overlap tolerance.
                    if (boundaryCurve != null)
                    {
                        // First try direct curve intersection
                        var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(
                            wallBoundary, boundaryCurve, 0.01, 0.01);
                        
                        if (intersections != null && intersections.Count > 0)
                        {
                            return true;
                        }
                        
                        // Also check if curves are very close (within 1mm)
                        int sampleCount = Math.Max(5, (int)(boundaryCurve.GetLength() / 10.0));
                        // Samples are about 10 units apart, with at least 5 intervals. A 200-long
                        // curve gives 20 intervals (21 points) and a 30-long one gives 5 (6
                        // points). The loop includes both ends of the domain.
                        var domain = boundaryCurve.Domain;
                        
                        for (int i = 0; i <= sampleCount; i++)
                        {
                            // ParameterAt maps the 0..1 fraction onto the curve's own domain.
                            // Spacing is even in parameter, not necessarily in length.
                            double t = domain.ParameterAt(i / (double)sampleCount);
                            var point = boundaryCurve.PointAt(t);
                            
                            // Check if this boundary curve point is close to wall boundary
                            double wallT;
                            wallBoundary.ClosestPoint(point, out wallT);
                            var wallPoint = wallBoundary.PointAt(wallT);
                            
                            // Coming within 1 unit counts as touching even when no intersection
                            // was reported.
                            if (point.DistanceTo(wallPoint) <= 1.0)
                            {
                                return true;
                            }
                        }
                    }
                }
                
                // Alternative: Check if wall boundary is close to room tag or center
                if (room.TagPosition != Point3d.Unset)
                {
                    // A wall passing within 5 units of the tag also marks the room, even if it
                    // never nears a boundary curve.
                    double tagT;
                    wallBoundary.ClosestPoint(room.TagPosition, out tagT);
                    var wallPoint = wallBoundary.PointAt(tagT);
                    
                    if (room.TagPosition.DistanceTo(wallPoint) <= 5.0) // Within 5mm of tag
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch
            {
                // Fallback: assume intersection if we can't determine properly
                return true;
            }
        }
        
        /// <summary>
        /// Checks if a path is blocked by actual wall geometry.
        /// </summary>
        private bool IsPathBlockedByWalls(Point3d point1, Point3d point2, 
                                        IEnumerable<Rhino.Geometry.Curve> wallBoundaries)
        {
            if (wallBoundaries == null) return false;
            
            // On any exception the path is reported as not blocked.
            try
            {
                // Create line between the points
                var line = new Rhino.Geometry.Line(point1, point2);
                // CurveCurve takes a Curve, so the line is converted first.
                var nurbsCurve = line.ToNurbsCurve();
                
                // Check intersection with each wall boundary
                foreach (var wallBoundary in wallBoundaries)
                {
                    if (wallBoundary != null)
                    {
                        var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(
                            nurbsCurve, wallBoundary, 0.01, 0.01);
                        
                        if (intersections != null && intersections.Count > 0)
                        {
                            // Check if intersections are between the two points (not at endpoints)
                            foreach (var intersection in intersections)
                            {
                                var intersectionPoint = intersection.PointA;
                                double distToPoint1 = intersectionPoint.DistanceTo(point1);
                                double distToPoint2 = intersectionPoint.DistanceTo(point2);
                                // A point on the segment satisfies d1 + d2 = total, and off it the
                                // sum is larger. For points 100 apart with a hit 40 from the
                                // first, 40 + 60 = 100. Sums within 0.1 of the total count as
                                // blocking.
                                double totalDistance = point1.DistanceTo(point2);
                                
                                // If intersection is between the points (within 0.1mm tolerance of being on the line)
                                if (Math.Abs(distToPoint1 + distToPoint2 - totalDistance) < 0.1)
                                {
                                    return true; // Path is blocked
                                }
                            }
                        }
                    }
                }
                
                return false; // Path is not blocked
            }
            catch
            {
                // Fallback: assume not blocked if we can't determine
                return false;
            }
        }

        
        /// <summary>
        /// Checks if a room is actually within a point's radius.
        /// </summary>
        private bool IsRoomNearPoint(Room room, Point3d point, double radius)
        {
            // If curve evaluation throws, the fallback measures to the room's bounding box. That
            // box is never farther than the curves, so it can accept rooms the exact test would
            // reject.
            try
            {
                // Check if any room boundary curve is within radius
                foreach (var boundaryCurve in room.BoundaryCurves)
                {
                    if (boundaryCurve != null)
                    {
                        // Get closest point on curve to search center
                        double t;
                        // Only the nearest point of each curve matters, and one curve within
                        // radius is enough.
                        boundaryCurve.ClosestPoint(point, out t);
                        var closestPoint = boundaryCurve.PointAt(t);
                        
                        // Check if closest point is within radius
                        if (point.DistanceTo(closestPoint) <= radius)
                        {
                            return true;
                        }
                    }
                }
                
                return false;
            }
            catch
            {
                // Fallback to bounding box check
                var bounds = room.GetBoundingBox();
                if (!bounds.IsValid) return false;
                
                var closestPoint = bounds.ClosestPoint(point);
                return point.DistanceTo(closestPoint) <= radius;
            }
        }
        
        #endregion
        
        #region IDisposable Implementation
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // _disposed is set even when disposing is false; only the managed clean-up is skipped
            // then.
            if (!_disposed)
            {
                if (disposing)
                {
                    lock (_lock)
                    {
                        // Clearing under the lock waits for any query in progress to finish first.
                        _roomRTree?.Dispose();
                        _roomLookup?.Clear();
                        _roomBounds?.Clear();
                        _roomIdMapping?.Clear();
                        _roomReverseMapping?.Clear();
                        _removedIds?.Clear();
                    }
                }
                _disposed = true;
            }
        }
        
        #endregion
    }
}
