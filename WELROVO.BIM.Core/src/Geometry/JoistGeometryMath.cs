using System;
using System.Collections.Generic;

namespace WELROVO.BIM.Core.Geometry
{
    /// <summary>
    /// Principal-component analysis of a point cloud, used to fit an oriented bounding box
    /// to joist geometry.
    /// </summary>
    public static class JoistGeometryMath
    {
        /// <summary>
        /// PCA bounding box of a point cloud, expressed in world coordinates. An empty cloud
        /// yields a zero-size box at the origin aligned with the world axes.
        /// </summary>
        public static OrientedBox ComputePcaOrientedBox(IReadOnlyList<Vec3> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count == 0)
            {
                return new OrientedBox(Vec3.Zero, Vec3.BasisX, Vec3.BasisY, Vec3.BasisZ, 0, 0, 0);
            }

            double sumX = 0, sumY = 0, sumZ = 0;
            foreach (var p in points) { sumX += p.X; sumY += p.Y; sumZ += p.Z; }
            int n = points.Count;
            // The centroid is the plain mean of the points, for example (0,0,0) and (2,4,6) give
            // (1,2,3).
            var centroid = new Vec3(sumX / n, sumY / n, sumZ / n);

            // Compute covariance
            double xx = 0, yy = 0, zz = 0, xy = 0, xz = 0, yz = 0;
            // The sums are not divided by n; that scales every eigenvalue equally, so the axis
            // order is unchanged.
            foreach (var pt in points)
            {
                var d = pt - centroid;
                xx += d.X * d.X;
                yy += d.Y * d.Y;
                zz += d.Z * d.Z;
                xy += d.X * d.Y;
                xz += d.X * d.Z;
                yz += d.Y * d.Z;
            }

            // Solve the symmetric 3x3 eigenproblem (Jacobi iteration)
            double[,] cov = { { xx, xy, xz }, { xy, yy, yz }, { xz, yz, zz } };
            JacobiEigen(cov, out double[] eigVals, out double[,] eigVecs);

            // Sort eigenvectors by eigenvalue (largest first, defines length then width then height)
            int[] order = { 0, 1, 2 };
            // Sorting an index array keeps eigVals and the columns of eigVecs paired.
            Array.Sort(order, (a, b) => Math.Abs(eigVals[b]).CompareTo(Math.Abs(eigVals[a])));

            Vec3 col(int c)
            {
                var v = new Vec3(eigVecs[0, c], eigVecs[1, c], eigVecs[2, c]);
                // A near-zero column falls back to the X axis so later normalization never divides
                // by zero.
                return v.IsZeroLength(1e-9) ? Vec3.BasisX : v.Normalize();
            }

            var axisLen = col(order[0]);
            var axisWidth = col(order[1]);
            // Orthonormalize width against length and derive height via cross product
            var wAdj = axisWidth - (axisWidth.Dot(axisLen)) * axisLen;
            // Gram-Schmidt step: any part of width along length is removed, so the two axes stay
            // perpendicular even after Jacobi round-off.
            axisWidth = (wAdj.IsZeroLength(1e-9) ? PerpendicularTo(axisLen) : wAdj.Normalize());
            // Taking height from the cross product gives a right-handed frame instead of using the
            // third eigenvector.
            var axisHeight = axisLen.Cross(axisWidth);
            axisHeight = (axisHeight.IsZeroLength(1e-9) ? PerpendicularTo(axisLen) : axisHeight.Normalize());

            // Project points onto axes and find extents
            double minL = double.PositiveInfinity, maxL = double.NegativeInfinity;
            double minW = double.PositiveInfinity, maxW = double.NegativeInfinity;
            double minH = double.PositiveInfinity, maxH = double.NegativeInfinity;

            foreach (var pt in points)
            {
                var d = pt - centroid;
                double l = d.Dot(axisLen);
                double w = d.Dot(axisWidth);
                double h = d.Dot(axisHeight);
                if (l < minL) minL = l; if (l > maxL) maxL = l;
                if (w < minW) minW = w; if (w > maxW) maxW = w;
                if (h < minH) minH = h; if (h > maxH) maxH = h;
            }

            // Half extents come from the projected range; for example, projections from -3 to 5
            // give halfL = 4.
            double halfL = 0.5 * (maxL - minL);
            double halfW = 0.5 * (maxW - minW);
            double halfH = 0.5 * (maxH - minH);

            // The box center shifts from the centroid to the range midpoint on each axis, so
            // asymmetric clouds are enclosed tightly.
            Vec3 center = centroid
                          + (0.5 * (minL + maxL)) * axisLen
                          + (0.5 * (minW + maxW)) * axisWidth
                          + (0.5 * (minH + maxH)) * axisHeight;

            return new OrientedBox(center, axisLen, axisWidth, axisHeight, halfL, halfW, halfH);
        }

        /// <summary>
        /// Returns a unit vector perpendicular to <paramref name="v"/>, built against the
        /// global Z axis unless <paramref name="v"/> is nearly parallel to it.
        /// </summary>
        internal static Vec3 PerpendicularTo(Vec3 v)
        {
            // The 0.9 threshold switches helper axes before the cross product gets too short to
            // normalize accurately.
            var up = Math.Abs(v.Dot(Vec3.BasisZ)) < 0.9 ? Vec3.BasisZ : Vec3.BasisX;
            return v.Cross(up).Normalize();
        }

        // Jacobi iteration for the symmetric 3x3 eigenproblem.
        private static void JacobiEigen(double[,] m, out double[] values, out double[,] vectors)
        {
            var a = (double[,])m.Clone();
            vectors = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

            // At most 50 sweeps are run; if the off-diagonal sum has not dropped below 1e-12 by
            // then, the last values are returned anyway.
            for (int iter = 0; iter < 50; iter++)
            {
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-12) break;

                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        double apq = a[p, q];
                        if (Math.Abs(apq) < 1e-12) continue;
                        double app = a[p, p], aqq = a[q, q];
                        // tau and t pick the smaller rotation angle, which zeroes a[p,q] while
                        // keeping the update numerically stable.
                        double tau = (aqq - app) / (2 * apq);
                        double t = tau >= 0 ? 1.0 / (tau + Math.Sqrt(1 + tau * tau)) : 1.0 / (tau - Math.Sqrt(1 + tau * tau));
                        double c = 1.0 / Math.Sqrt(1 + t * t);
                        double s = t * c;
                        a[p, p] = app - t * apq;
                        a[q, q] = aqq + t * apq;
                        a[p, q] = 0; a[q, p] = 0;

                        for (int r = 0; r < 3; r++)
                        {
                            if (r == p || r == q) continue;
                            double arp = a[r, p], arq = a[r, q];
                            a[r, p] = c * arp - s * arq; a[p, r] = a[r, p];
                            a[r, q] = s * arp + c * arq; a[q, r] = a[r, q];
                        }
                        // The same rotation is applied to the vector columns, so column k stays
                        // the eigenvector for values[k].
                        for (int r = 0; r < 3; r++)
                        {
                            double vp = vectors[r, p], vq = vectors[r, q];
                            vectors[r, p] = c * vp - s * vq;
                            vectors[r, q] = s * vp + c * vq;
                        }
                    }
            }

            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }
    }
}
