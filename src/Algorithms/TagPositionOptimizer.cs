using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace XPlanner.Algorithms
{
    /// <summary>
    /// Finds where a room's tag reads best: the pole of inaccessibility, the point inside the outer
    /// boundary and outside every hole that lies farthest from all of them (polylabel).
    /// </summary>
    public static class TagPositionOptimizer
    {
        /// <summary>
        /// The pole of the region, found to within <paramref name="tolerance"/>, or
        /// <see cref="Point3d.Unset"/> when the boundaries are not polylines.
        /// </summary>
        /// <param name="boundaries">Outer boundary first, then the holes.</param>
        public static Point3d FindOptimalPosition(Curve[] boundaries, float tolerance)
        {
            if (boundaries == null || boundaries.Length == 0) return Point3d.Unset;
            var rings = new List<Polyline>();
            foreach (var curve in boundaries)
            {
                // A ring needs at least 4 points because a closed polyline repeats its first
                // point, so 4 is the smallest triangle. Any curve that is not a polyline aborts
                // the whole search.
                if (curve == null || !curve.TryGetPolyline(out Polyline ring) || ring.Count < 4) return Point3d.Unset;
                rings.Add(ring);
            }

            var box = boundaries[0].GetBoundingBox(false);
            double width = box.Max.X - box.Min.X, height = box.Max.Y - box.Min.Y;
            // Cells are squares sized to the shorter side. A 10 x 4 box gives three cells of 4 at
            // x = 0, 4, 8, and the last one overhangs the box.
            double cellSize = Math.Min(width, height);
            if (cellSize <= 0) return Point3d.Unset;

            // Cover the outer boundary with square cells; visit the most promising first.
            var queue = new PriorityQueue<Cell, double>();
            for (double x = box.Min.X; x < box.Max.X; x += cellSize)
                for (double y = box.Min.Y; y < box.Max.Y; y += cellSize)
                    Enqueue(queue, new Cell(x + cellSize / 2, y + cellSize / 2, cellSize / 2, rings));

            // The box centre with zero size gives a first candidate before any cell is dequeued.
            var best = new Cell(box.Center.X, box.Center.Y, 0, rings);
            while (queue.TryDequeue(out var cell, out _))
            {
                if (cell.Distance > best.Distance) best = cell;
                // No point in this cell can beat the best by more than the tolerance.
                if (cell.MaxDistance - best.Distance <= tolerance) continue;

                double h = cell.HalfSize / 2;
                Enqueue(queue, new Cell(cell.X - h, cell.Y - h, h, rings));
                Enqueue(queue, new Cell(cell.X + h, cell.Y - h, h, rings));
                Enqueue(queue, new Cell(cell.X - h, cell.Y + h, h, rings));
                Enqueue(queue, new Cell(cell.X + h, cell.Y + h, h, rings));
            }

            // Only X and Y are searched; Z is taken from the outer ring's first point.
            return new Point3d(best.X, best.Y, rings[0][0].Z);
        }

        /// <summary>
        /// PriorityQueue dequeues the smallest priority, so negating the bound brings out first the
        /// cell whose points could lie farthest inside.
        /// </summary>
        private static void Enqueue(PriorityQueue<Cell, double> queue, Cell cell) => queue.Enqueue(cell, -cell.MaxDistance);

        /// <summary>
        /// Distance from a point to the nearest ring; positive inside the region (inside the outer
        /// boundary and outside the holes), negative outside.
        /// </summary>
        private static double SignedDistance(double x, double y, List<Polyline> rings)
        {
            bool inside = false;
            double minDistSq = double.MaxValue;
            foreach (var ring in rings)
            {
                // This is an even-odd ray cast over all rings together. A point inside a hole
                // crosses both the outer ring and the hole, so it ends up outside. The repeated
                // closing point forms a zero-length segment, which SegmentDistanceSquared measures
                // as a point.
                for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                {
                    var a = ring[i];
                    var b = ring[j];
                    if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                    minDistSq = Math.Min(minDistSq, SegmentDistanceSquared(x, y, a, b));
                }
            }
            return (inside ? 1 : -1) * Math.Sqrt(minDistSq);
        }

        private static double SegmentDistanceSquared(double px, double py, Point3d a, Point3d b)
        {
            double x = a.X, y = a.Y, dx = b.X - x, dy = b.Y - y;
            // A zero-length segment skips the projection and measures to a.
            if (dx != 0 || dy != 0)
            {
                double t = ((px - x) * dx + (py - y) * dy) / (dx * dx + dy * dy);
                // t is clamped to the segment: beyond b it uses b, and before a it stays at a.
                if (t > 1) { x = b.X; y = b.Y; }
                else if (t > 0) { x += dx * t; y += dy * t; }
            }
            dx = px - x;
            dy = py - y;
            return dx * dx + dy * dy;
        }

        private readonly struct Cell
        {
            public Cell(double x, double y, double halfSize, List<Polyline> rings)
            {
                X = x;
                Y = y;
                HalfSize = halfSize;
                Distance = SignedDistance(x, y, rings);
                // Half the cell's diagonal is the farthest any point lies from the centre, so
                // Distance plus it bounds every point in the cell.
                MaxDistance = Distance + halfSize * Math.Sqrt(2);
            }

            public double X { get; }
            public double Y { get; }
            public double HalfSize { get; }
            /// <summary>Signed distance from the cell's centre to the region's boundary.</summary>
            public double Distance { get; }
            /// <summary>Largest distance any point of the cell can have.</summary>
            public double MaxDistance { get; }
        }
    }
}
