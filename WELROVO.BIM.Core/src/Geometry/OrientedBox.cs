namespace WELROVO.BIM.Core.Geometry
{
    /// <summary>A box with its own orthonormal axes, given by its centre and half extents.</summary>
    /// <param name="Center">Box centre in world coordinates.</param>
    /// <param name="AxisLength">Unit axis of the largest spread.</param>
    /// <param name="AxisWidth">Unit axis of the middle spread.</param>
    /// <param name="AxisHeight">Unit axis of the smallest spread.</param>
    /// <param name="HalfLength">Half extent along <paramref name="AxisLength"/>.</param>
    /// <param name="HalfWidth">Half extent along <paramref name="AxisWidth"/>.</param>
    /// <param name="HalfHeight">Half extent along <paramref name="AxisHeight"/>.</param>
    public sealed record OrientedBox(
        Vec3 Center,
        Vec3 AxisLength,
        Vec3 AxisWidth,
        Vec3 AxisHeight,
        double HalfLength,
        double HalfWidth,
        double HalfHeight);
}
