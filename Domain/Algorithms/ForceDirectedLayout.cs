/*
 * Computes new item centres by a force simulation and then separates boxes that still overlap.
 * Compute works on a copy of the centres. In each iteration it adds a repulsion for every pair of
 * items and an attraction along every edge into one displacement array. It then moves each item by
 * at most a temperature that falls linearly, and clamps it to a square around the mean of the
 * starting centres. RemoveOverlaps runs last on the same array. Progress is reported from 0 to 90
 * during the iterations and 100 at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Zallatra.Visio.Domain.Algorithms
{
    /// <summary>
    /// Fruchterman–Reingold layout: items repel each other, relations pull their ends together
    /// towards the optimal length, the moves shrink as the layout cools and stay inside a frame of
    /// the items' count times the optimal length squared; then boxes that still overlap are pushed
    /// apart.
    /// </summary>
    public class ForceDirectedLayout
    {
        /// <summary>
        /// Extra gap kept between two boxes beyond touching, in the units of the sizes.
        /// </summary>
        private const double Padding = 10;
        /// <summary>
        /// Bounds the passes, because one push can create a new overlap with a third box; after the
        /// last pass some boxes may still overlap.
        /// </summary>
        private const int MaxOverlapPasses = 1000;

        private readonly double optimalLength;
        private readonly int iterationCount;

        public ForceDirectedLayout(double optimalLength, int iterationCount)
        {
            // Both values are raised to at least 1. A zero length would make the attraction
            // distance²/k infinite, and zero iterations would divide by zero in the temperature
            // and progress formulas.
            this.optimalLength = Math.Max(1, optimalLength);
            this.iterationCount = Math.Max(1, iterationCount);
        }

        /// <summary>
        /// New centres for items at the given centres with the given sizes, joined by edges (pairs
        /// of indexes); progress goes from 0 to 100.
        /// </summary>
        public Point[] Compute(IList<Point> centers, IList<Size> sizes, IList<Tuple<int, int>> edges, Action<int> progress)
        {
            var count = centers.Count;
            var positions = centers.ToArray();
            // Seeded by the item count, so runs over the same number of items draw the same
            // jitter.
            var random = new Random(count);
            var k = optimalLength;
            // For example, k = 100 and 16 items give 400. The same value sizes the clamping
            // square.
            var initialTemperature = k * Math.Sqrt(count);
            var lastPercent = -1;
            var half = initialTemperature / 2;
            // Mean of the starting centres. Math.Max(1, count) avoids 0/0 when there are no items,
            // in which case every loop below does nothing.
            var middle = new Point(positions.Sum(p => p.X) / Math.Max(1, count), positions.Sum(p => p.Y) / Math.Max(1, count));

            for (var iteration = 0; iteration < iterationCount; iteration++)
            {
                var displacement = new Vector[count];
                for (var i = 0; i < count; i++)
                {
                    // Each unordered pair is visited once, and the force is applied equal and
                    // opposite.
                    for (var j = i + 1; j < count; j++)
                    {
                        var delta = positions[i] - positions[j];
                        // Coincident items get a small random direction. Without it delta would be
                        // zero and the force zero, so the two items would never separate.
                        if (delta.Length < 0.01)
                            delta = new Vector(random.NextDouble() - 0.5, random.NextDouble() - 0.5);
                        var distance = Math.Max(delta.Length, 0.01);
                        // Repulsion of magnitude k²/d: with k = 100 it is 200 at d = 50 and 50 at
                        // d = 200.
                        var force = delta / distance * (k * k / distance);
                        displacement[i] += force;
                        displacement[j] -= force;
                    }
                }
                // Self-loops are skipped because their delta is zero. Edge indexes must be valid
                // positions.
                foreach (var edge in edges.Where(e => e.Item1 != e.Item2))
                {
                    var delta = positions[edge.Item1] - positions[edge.Item2];
                    var distance = Math.Max(delta.Length, 0.01);
                    // Attraction of magnitude d²/k: with k = 100 it is 400 at d = 200. For a lone
                    // pair it balances the repulsion exactly at d = k.
                    var force = delta / distance * (distance * distance / k);
                    // delta points from the target to the source, so subtracting it pulls the
                    // source towards the target.
                    displacement[edge.Item1] -= force;
                    displacement[edge.Item2] += force;
                }

                // Linear cooling: with an initial temperature of 400 and 300 iterations it is 200
                // at iteration 150 and 400/300 at the last; it never reaches 0.
                var temperature = initialTemperature * (1 - (double)iteration / iterationCount);
                for (var i = 0; i < count; i++)
                {
                    var length = displacement[i].Length;
                    // A zero displacement is skipped to avoid dividing by zero.
                    if (length > 0)
                        positions[i] += displacement[i] / length * Math.Min(length, temperature);
                    positions[i] = new Point(
                        Math.Max(middle.X - half, Math.Min(middle.X + half, positions[i].X)),
                        Math.Max(middle.Y - half, Math.Min(middle.Y + half, positions[i].Y)));
                }

                // Integer arithmetic: with 300 iterations the first three report 0. A value is
                // sent only when it changes, and 90 is the top so that 100 follows the overlap
                // removal.
                var percent = (iteration + 1) * 90 / iterationCount;
                if (percent != lastPercent)
                    progress?.Invoke(lastPercent = percent);
            }

            // sizes must be in the same order as centers, with at least as many entries.
            RemoveOverlaps(positions, sizes);
            progress?.Invoke(100);
            return positions;
        }

        /// <summary>
        /// Pushes overlapping boxes apart along the axis that needs the shorter move, until none
        /// overlap.
        /// </summary>
        private static void RemoveOverlaps(Point[] positions, IList<Size> sizes)
        {
            for (var pass = 0; pass < MaxOverlapPasses; pass++)
            {
                var moved = false;
                for (var i = 0; i < positions.Length; i++)
                {
                    for (var j = i + 1; j < positions.Length; j++)
                    {
                        var dx = positions[j].X - positions[i].X;
                        var dy = positions[j].Y - positions[i].Y;
                        // Overlap along x including padding. For example, widths 100 and 60 with
                        // dx = 50 give 80 + 10 − 50 = 40. A positive value means the boxes are too
                        // close.
                        var needX = (sizes[i].Width + sizes[j].Width) / 2 + Padding - Math.Abs(dx);
                        var needY = (sizes[i].Height + sizes[j].Height) / 2 + Padding - Math.Abs(dy);
                        // The boxes are far enough apart on at least one axis, so they do not
                        // overlap.
                        if (needX <= 0 || needY <= 0)
                            continue;
                        // Each box moves half the need plus 0.5, so the pair ends 1 beyond the
                        // required gap. With needX = 40 each moves 20.5, dx becomes 91 and needX
                        // becomes −1. Equal centres push j towards positive.
                        var shift = needX <= needY
                            ? new Vector((dx >= 0 ? 1 : -1) * (needX / 2 + 0.5), 0)
                            : new Vector(0, (dy >= 0 ? 1 : -1) * (needY / 2 + 0.5));
                        positions[i] -= shift;
                        positions[j] += shift;
                        moved = true;
                    }
                }
                // Stops at the first pass that moves nothing.
                if (!moved)
                    return;
            }
        }
    }
}
