using System;
using System.Collections.Generic;
using Melbedor.Shared.Art;

namespace Melbedor.Shared.Maps
{
    /// <summary>
    /// Which cells of a map can be walked, built from its layout: straight-line checks, bounded
    /// path finding and connected regions. Positions are world units, one per cell, with x to the
    /// right and y up, so layout row 0 spans y from Height - 1 to Height.
    /// </summary>
    public sealed class MapGrid
    {
        private static readonly double Diagonal = Math.Sqrt(2d);

        private readonly int _width;
        private readonly int _height;
        private readonly bool[] _open;
        // Region number per cell, from 1; 0 for blocked cells.
        private readonly int[] _region;

        private MapGrid(int width, int height, bool[] open)
        {
            _width = width;
            _height = height;
            _open = open;
            _region = new int[open.Length];
            int next = 0;
            var queue = new Queue<int>();
            for (int seed = 0; seed < open.Length; seed++)
            {
                if (!open[seed] || _region[seed] != 0) continue;
                _region[seed] = ++next;
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    int cell = queue.Dequeue();
                    int cx = cell % width, cy = cell / width;
                    if (cx > 0) Flood(cell - 1, next, queue);
                    if (cx < width - 1) Flood(cell + 1, next, queue);
                    if (cy > 0) Flood(cell - width, next, queue);
                    if (cy < height - 1) Flood(cell + width, next, queue);
                }
            }
        }

        private void Flood(int cell, int region, Queue<int> queue)
        {
            if (!_open[cell] || _region[cell] != 0) return;
            _region[cell] = region;
            queue.Enqueue(cell);
        }

        public static MapGrid From(MapLayout layout)
        {
            var open = new bool[layout.Width * layout.Height];
            for (int i = 0; i < open.Length; i++) open[i] = !layout.Blocked[i];
            return new MapGrid(layout.Width, layout.Height, open);
        }

        // Cells are counted here in world orientation: (cx, cy) covers x cx..cx+1, y cy..cy+1.
        private int Index(int cx, int cy)
        {
            if (cx < 0 || cy < 0 || cx >= _width || cy >= _height) return -1;
            return (_height - 1 - cy) * _width + cx;
        }

        private bool Open(int cx, int cy)
        {
            int i = Index(cx, cy);
            return i >= 0 && _open[i];
        }

        /// <summary>Region of the walkable cell under a point; 0 off the map or on a blocked cell.</summary>
        public int RegionOf(float x, float y)
        {
            int i = Index((int)Math.Floor(x), (int)Math.Floor(y));
            return i < 0 ? 0 : _region[i];
        }

        /// <summary>Whether one point can walk to the other. A point off the map or on a blocked
        /// cell has no region and is not held against the route.</summary>
        public bool Connected(float fromX, float fromY, float toX, float toY)
        {
            int from = RegionOf(fromX, fromY), to = RegionOf(toX, toY);
            return from == 0 || to == 0 || from == to;
        }

        /// <summary>Every cell the segment passes is walkable; passing exactly through a corner
        /// needs both cells beside it.</summary>
        public bool LineWalkable(float fromX, float fromY, float toX, float toY)
        {
            int cx = (int)Math.Floor(fromX), cy = (int)Math.Floor(fromY);
            int ex = (int)Math.Floor(toX), ey = (int)Math.Floor(toY);
            if (!Open(cx, cy)) return false;
            double dx = toX - fromX, dy = toY - fromY;
            int stepX = Math.Sign(dx), stepY = Math.Sign(dy);
            // Amanatides–Woo: how far along the segment the next column and row lines are.
            double deltaX = dx != 0 ? 1d / Math.Abs(dx) : double.PositiveInfinity;
            double deltaY = dy != 0 ? 1d / Math.Abs(dy) : double.PositiveInfinity;
            double nextX = dx != 0 ? (stepX > 0 ? cx + 1 - fromX : fromX - cx) * deltaX : double.PositiveInfinity;
            double nextY = dy != 0 ? (stepY > 0 ? cy + 1 - fromY : fromY - cy) * deltaY : double.PositiveInfinity;
            for (int steps = Math.Abs(ex - cx) + Math.Abs(ey - cy); steps > 0 && (cx != ex || cy != ey); steps--)
            {
                if (nextX < nextY)
                {
                    cx += stepX;
                    nextX += deltaX;
                }
                else if (nextY < nextX)
                {
                    cy += stepY;
                    nextY += deltaY;
                }
                else
                {
                    if (!Open(cx + stepX, cy) || !Open(cx, cy + stepY)) return false;
                    cx += stepX;
                    cy += stepY;
                    nextX += deltaX;
                    nextY += deltaY;
                    steps--;
                }
                if (!Open(cx, cy)) return false;
            }
            return Open(ex, ey);
        }

        /// <summary>
        /// Where a body moving from one point toward another stops: the target when the way is
        /// clear, else the move along one axis that is, else where it stands. A body already
        /// inside a blocked cell is let out.
        /// </summary>
        public (float x, float z) Resolve(float fromX, float fromZ, float toX, float toZ)
        {
            if (!Open((int)Math.Floor(fromX), (int)Math.Floor(fromZ)) || LineWalkable(fromX, fromZ, toX, toZ)) return (toX, toZ);
            if (LineWalkable(fromX, fromZ, toX, fromZ)) return (toX, fromZ);
            if (LineWalkable(fromX, fromZ, fromX, toZ)) return (fromX, toZ);
            return (fromX, fromZ);
        }

        /// <summary>
        /// Waypoints from one point to another, not counting the start, by A* over the walkable
        /// cells (diagonals only past two open sides), then straightened where the line is
        /// walkable. A target that is blocked, off the map or cut off moves to the nearest cell
        /// the start can reach, and the path ends at that cell's centre. Empty when the start is
        /// off the map, nothing is reachable, or more than budget cells are expanded.
        /// </summary>
        public IEnumerable<(float x, float y)> FindPath(float fromX, float fromY, float toX, float toY, int budget)
        {
            var path = new List<(float x, float y)>();
            int sx = (int)Math.Floor(fromX), sy = (int)Math.Floor(fromY);
            int start = Index(sx, sy);
            if (start < 0) return path;
            int region = _region[start];
            int goal = Index(Math.Clamp((int)Math.Floor(toX), 0, _width - 1), Math.Clamp((int)Math.Floor(toY), 0, _height - 1));
            bool exact = goal == Index((int)Math.Floor(toX), (int)Math.Floor(toY)) && _open[goal]
                && (region == 0 || _region[goal] == region);
            if (!exact)
            {
                goal = NearestReachable(goal, region);
                if (goal < 0) return path;
            }

            // A* over layout indices; cost is the walked length in cells.
            int gx = goal % _width, gyRow = goal / _width;
            var cost = new double[_open.Length];
            var parent = new int[_open.Length];
            var closed = new bool[_open.Length];
            Array.Fill(cost, double.PositiveInfinity);
            var queue = new PriorityQueue<int, double>();
            cost[start] = 0;
            parent[start] = -1;
            queue.Enqueue(start, 0);
            int spent = 0;
            bool reached = false;
            while (queue.TryDequeue(out int cell, out _))
            {
                if (closed[cell]) continue;
                closed[cell] = true;
                if (cell == goal)
                {
                    reached = true;
                    break;
                }
                if (++spent > budget) return path;
                int col = cell % _width, row = cell / _width;
                for (int oy = -1; oy <= 1; oy++)
                {
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int nc = col + ox, nr = row + oy;
                        if (nc < 0 || nr < 0 || nc >= _width || nr >= _height) continue;
                        int next = nr * _width + nc;
                        if (!_open[next] || closed[next]) continue;
                        if (ox != 0 && oy != 0 && (!_open[row * _width + nc] || !_open[nr * _width + col])) continue;
                        double g = cost[cell] + (ox != 0 && oy != 0 ? Diagonal : 1d);
                        if (g >= cost[next]) continue;
                        cost[next] = g;
                        parent[next] = cell;
                        int ax = Math.Abs(nc - gx), ay = Math.Abs(nr - gyRow);
                        // Octile distance: exact on an open floor, never more than the walk.
                        queue.Enqueue(next, g + Math.Max(ax, ay) + (Diagonal - 1d) * Math.Min(ax, ay));
                    }
                }
            }
            if (!reached) return path;

            var cells = new List<int>();
            for (int cell = goal; cell != start; cell = parent[cell]) cells.Add(cell);
            cells.Reverse();
            // Straighten: from where the walk stands, go to the farthest next cell in sight.
            float atX = fromX, atY = fromY;
            for (int i = 0; i < cells.Count; i++)
            {
                while (i + 1 < cells.Count)
                {
                    (float x, float y) ahead = i + 1 == cells.Count - 1 && exact ? (toX, toY) : Centre(cells[i + 1]);
                    if (!LineWalkable(atX, atY, ahead.x, ahead.y)) break;
                    i++;
                }
                (atX, atY) = i == cells.Count - 1 && exact ? (toX, toY) : Centre(cells[i]);
                path.Add((atX, atY));
            }
            if (cells.Count == 0) path.Add(exact ? (toX, toY) : Centre(goal));
            return path;
        }

        private (float x, float y) Centre(int cell)
        {
            return (cell % _width + 0.5f, _height - 1 - cell / _width + 0.5f);
        }

        // The open cell nearest a layout index in the given region, or in any region when it is
        // 0; -1 when there is none.
        private int NearestReachable(int cell, int region)
        {
            int col = cell % _width, row = cell / _width;
            int best = -1, bestDistance = int.MaxValue;
            for (int at = 0; at < _open.Length; at++)
            {
                if (!_open[at] || (region != 0 && _region[at] != region)) continue;
                int dx = at % _width - col, dy = at / _width - row;
                if (dx * dx + dy * dy >= bestDistance) continue;
                best = at;
                bestDistance = dx * dx + dy * dy;
            }
            return best;
        }
    }
}
