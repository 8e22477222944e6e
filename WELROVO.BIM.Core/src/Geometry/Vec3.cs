using System;

namespace WELROVO.BIM.Core.Geometry
{
    /// <summary>A 3-D vector of doubles.</summary>
    /// <param name="X">X component.</param>
    /// <param name="Y">Y component.</param>
    /// <param name="Z">Z component.</param>
    public readonly record struct Vec3(double X, double Y, double Z)
    {
        /// <summary>The zero vector.</summary>
        public static Vec3 Zero { get; } = new(0, 0, 0);

        /// <summary>The unit vector along the world X axis.</summary>
        public static Vec3 BasisX { get; } = new(1, 0, 0);

        /// <summary>The unit vector along the world Y axis.</summary>
        public static Vec3 BasisY { get; } = new(0, 1, 0);

        /// <summary>The unit vector along the world Z axis.</summary>
        public static Vec3 BasisZ { get; } = new(0, 0, 1);

        public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vec3 operator *(double s, Vec3 a) => new(s * a.X, s * a.Y, s * a.Z);

        /// <summary>Scalar product with <paramref name="other"/>.</summary>
        public double Dot(Vec3 other) => X * other.X + Y * other.Y + Z * other.Z;

        /// <summary>Vector product with <paramref name="other"/>, right-handed.</summary>
        public Vec3 Cross(Vec3 other) => new(
            Y * other.Z - Z * other.Y,
            Z * other.X - X * other.Z,
            X * other.Y - Y * other.X);

        /// <summary>
        /// The vector scaled to unit length; a zero vector gives NaN components, so callers test
        /// <see cref="IsZeroLength"/> first.
        /// </summary>
        public Vec3 Normalize() => (1.0 / Math.Sqrt(Dot(this))) * this;

        /// <summary>True where the vector's length is at most <paramref name="tolerance"/>.</summary>
        public bool IsZeroLength(double tolerance) => Math.Sqrt(Dot(this)) <= tolerance;
    }
}
