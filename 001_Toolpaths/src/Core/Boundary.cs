using System;

namespace Toolpaths.Core
{
    /// <summary>
    /// Represents the sides of a Rhino boundingbox
    /// </summary>
    [Flags]
    public enum Boundary
    {
        /// <summary>
        /// Nothing
        /// </summary>
        None = 0,

        /// <summary>
        /// The top (Y-max)
        /// </summary>
        North = 1,

        /// <summary>
        /// The right (X-max)
        /// </summary>
        East = 2,

        /// <summary>
        /// The bottom (Y-min)
        /// </summary>
        South = 4,

        /// <summary>
        /// The left (X-min)
        /// </summary>
        West = 8
    }
}
