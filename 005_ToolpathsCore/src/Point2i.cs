/*
 * Value-type integer 2D point with field-wise equality and a hash that XORs X times 397 with Y, so
 * (1,2) hashes to 399.
 */
using System;

namespace Toolpaths.Core
{
    // Simple 2D integer point
    public struct Point2i : IEquatable<Point2i>
    {
        public int X;
        public int Y;
        public Point2i(int x, int y) { X = x; Y = y; }
        public bool Equals(Point2i other) => X == other.X && Y == other.Y;
        public override int GetHashCode() => unchecked((X * 397) ^ Y);
        public override bool Equals(object obj) => obj is Point2i p && Equals(p);
    }
}
