namespace Scribe.Common
{
    using System;
    using Scribe.Common.Models;

    /// <summary>
    /// A capture source is a source of data from which to capture actions. It may be related to a <see cref="T:ApplicationAbstraction"/>, or to the system itself.
    /// </summary>
    public abstract class CaptureSource
    {
        /// <summary>
        /// Gets the bounds of the source.
        /// </summary>
        /// <returns>The source's bounds as a <see cref="T:Rectangle"/>.</returns>
        public abstract Rectangle GetBounds();

        /// <summary>
        /// Gets the name of the source.
        /// </summary>
        /// <returns>The name of the source.</returns>
        public abstract String GetName();

        /// <summary>
        /// Returns whether this source is in-bounds for a <paramref name="point"/>.
        /// </summary>
        /// <param name="point">The point.</param>
        /// <returns><c>true</c> if is in bounds; <c>false</c> otherwise.</returns>
        public abstract Boolean IsInBounds(Point point);
    }
}
