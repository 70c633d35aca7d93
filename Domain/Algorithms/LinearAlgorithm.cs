using System.Windows;

namespace Zallatra.Visio.Domain.Algorithms
{
    /// <summary>
    /// Places added items in a row from a starting point.
    /// </summary>
    public class LinearAlgorithm
    {
        public const double Step = 100;

        private Point next;

        public void Init(Point start)
        {
            next = start;
        }

        /// <summary>
        /// The place of the next item; each call moves one step to the right.
        /// </summary>
        public Point GetNextPosition()
        {
            var position = next;
            next = new Point(next.X + Step, next.Y);
            return position;
        }
    }
}
