/*
 * Tests two geometry helpers. One is a builder that merges parts into a single faceted solid by
 * shifting each later part's vertex indices. The other is a principal-component oriented box that
 * must follow the points' largest spread and enclose every point. The results for empty and null
 * input are pinned as well.
 */
using System;
using System.Linq;
using WELROVO.BIM.Core.Geometry;
using Xunit;

namespace WELROVO.BIM.Tests.Core
{
    public class GeometryTests
    {
        /// <summary>
        /// One triangular face over vertices 0 to 2, with one hole listed in reverse order. Both
        /// parts reuse this face, so any change in the second part's indices comes from the builder
        /// alone.
        /// </summary>
        private static readonly FacetedFace Triangle = new(new[] { 0, 1, 2 }, new[] { new[] { 2, 1, 0 } });

        [Fact]
        public void BuilderOffsetsTheSecondPartsFaceAndHoleIndices()
        {
            var builder = new FacetedSolidBuilder();
            builder.AddPart(new[] { Vec3.Zero, Vec3.BasisX, Vec3.BasisY, Vec3.BasisZ }, new[] { Triangle });
            builder.AddPart(new[] { Vec3.Zero, Vec3.BasisX, Vec3.BasisY }, new[] { Triangle });

            var solid = builder.Build();

            // The first part brings 4 vertices and the second 3, for 7 in all. The second part's
            // indices shift by 4, which turns 0,1,2 into 4,5,6 and the hole 2,1,0 into 6,5,4.
            Assert.Equal(7, solid.Vertices.Count);
            Assert.Equal(new[] { 0, 1, 2 }, solid.Faces[0].Outer);
            Assert.Equal(new[] { 4, 5, 6 }, solid.Faces[1].Outer);
            Assert.Equal(new[] { 6, 5, 4 }, solid.Faces[1].Holes[0]);
        }

        [Fact]
        public void BuilderRejectsNullArguments()
        {
            var builder = new FacetedSolidBuilder();
            // Each argument is checked on its own, so a null in either place throws.
            Assert.Throws<ArgumentNullException>(() => builder.AddPart(null, new[] { Triangle }));
            Assert.Throws<ArgumentNullException>(() => builder.AddPart(new[] { Vec3.Zero }, null));
        }

        [Fact]
        public void PcaBoxLiesAlongTheLargestSpreadAndEnclosesEveryPoint()
        {
            // A tilted 10 x 2 x 1 slab: the length runs along (1, 1, 0).
            var along = new Vec3(1, 1, 0).Normalize();
            var across = new Vec3(-1, 1, 0).Normalize();
            // Eight corners around a base at (10, 20, 0): ±5 along the diagonal, ±1 across it, and
            // 2.5 to 3.5 in height. The expected half-extents are therefore 5, 1 and 0.5, and the
            // centre's Z is 3.
            var points = (from l in new[] { -5.0, 5.0 }
                          from w in new[] { -1.0, 1.0 }
                          from h in new[] { 2.5, 3.5 }
                          select new Vec3(10, 20, 0) + l * along + w * across + h * Vec3.BasisZ).ToList();

            var box = JoistGeometryMath.ComputePcaOrientedBox(points);

            // Axes are compared by absolute dot product because a principal axis may point either
            // way.
            Assert.Equal(1.0, Math.Abs(box.AxisLength.Dot(along)), 6);
            Assert.Equal(1.0, Math.Abs(box.AxisHeight.Dot(Vec3.BasisZ)), 6);
            Assert.Equal(5.0, box.HalfLength, 6);
            Assert.Equal(1.0, box.HalfWidth, 6);
            Assert.Equal(0.5, box.HalfHeight, 6);
            Assert.Equal(3.0, box.Center.Z, 6);
            // Every corner must fall within the half-extent on all three axes, with 1e-9 slack for
            // rounding.
            foreach (var p in points)
            {
                var d = p - box.Center;
                Assert.True(Math.Abs(d.Dot(box.AxisLength)) <= box.HalfLength + 1e-9);
                Assert.True(Math.Abs(d.Dot(box.AxisWidth)) <= box.HalfWidth + 1e-9);
                Assert.True(Math.Abs(d.Dot(box.AxisHeight)) <= box.HalfHeight + 1e-9);
            }
        }

        [Fact]
        public void PcaBoxOfNoPointsIsTheZeroBoxAndNullThrows()
        {
            var box = JoistGeometryMath.ComputePcaOrientedBox(Array.Empty<Vec3>());

            // No points give a box at the origin with the standard axes and zero extents rather
            // than an exception; only null throws.
            Assert.Equal(new OrientedBox(Vec3.Zero, Vec3.BasisX, Vec3.BasisY, Vec3.BasisZ, 0, 0, 0), box);
            Assert.Throws<ArgumentNullException>(() => JoistGeometryMath.ComputePcaOrientedBox(null));
        }
    }
}
