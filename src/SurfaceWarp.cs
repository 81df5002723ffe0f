using System;

using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Conformal warp behind Conform To Surface and Conform Between Surfaces. A continuous content
    /// field authored in model units is read through curvilinear coordinates of a shell: X is the
    /// arc length along u, Y the arc length along v and Z the depth through the shell, so the
    /// content follows the surface at its real size. The shell is either a one-sided band of a
    /// given thickness on one side of a surface, or the gap between two surfaces sharing one UV
    /// domain.
    /// </summary>
    /// <remarks>
    /// The coordinates are sampled on a grid of shell points and turned into three interpolating
    /// fields; a fourth sampled field, negative inside the shell and positive outside, clips the
    /// remapped content to the shell.
    /// </remarks>
    public static class SurfaceWarp
    {
        /// <summary>
        /// Bounds on the grid nodes across the surface extent. Three nodes in every direction
        /// (through the shell too) leave one inside the shell's faces, where the clip is negative.
        /// </summary>
        private const int MinResolution = 3;
        private const int MaxResolution = 1000;

        /// <summary>
        /// Largest number of shell samples a warp may take, guard ring included.
        /// </summary>
        private const long MaxSamples = 4_000_000;

        /// <summary>
        /// Cells per direction at whose centres <see cref="OffsetFolds"/> measures curvature.
        /// </summary>
        private const int FoldProbeCells = 24;

        /// <summary>
        /// Finite-difference step for curvature, as a fraction of each domain.
        /// </summary>
        private const double FoldProbeStep = 1e-4;

        /// <summary>
        /// Warps the content into the shell and bounds it. With <paramref name="b"/> null the shell
        /// is the band of <paramref name="thickness"/> on the normal side of <paramref name="a"/>
        /// (the other side with <paramref name="flip"/>); otherwise it is the gap from A to B, whose
        /// depth coordinate runs over the local gap, or over the average gap everywhere when
        /// <paramref name="uniformLayers"/> is set. <paramref name="resolution"/> is the number of
        /// grid nodes across the longer surface direction (clamped to 3..1000); the grid keeps the
        /// same spacing along the other direction and through the shell.
        /// </summary>
        /// <returns>The clipped field, and the box that holds every shell sample.</returns>
        public static (Field field, Rhino.Geometry.BoundingBox box) Build(Field content, Surface a, Surface b,
            double thickness, int resolution, bool flip, bool uniformLayers)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));

            Samples samples = Sample(a, b, thickness, resolution, flip, uniformLayers);

            // Beyond two node spacings from every sample the coordinates are not known: there the
            // clip takes a positive value as large as the box, so nothing lies outside the shell.
            float reach = (float)(2.0 * samples.Spacing);
            float outside = (float)samples.Box.Diagonal.Length;

            using (var u = new Field(samples.Points, samples.U, samples.Nearest, reach, 0f, 3))
            using (var v = new Field(samples.Points, samples.V, samples.Nearest, reach, 0f, 3))
            using (var w = new Field(samples.Points, samples.W, samples.Nearest, reach, 0f, 3))
            using (var clip = new Field(samples.Points, samples.Clip, samples.Nearest, reach, outside, 3))
            using (var warped = new Field(content))
            {
                warped.Remap(u, v, w);
                return (Field.Max(warped, clip), samples.Box);
            }
        }

        /// <summary>
        /// True when a one-sided offset of <paramref name="thickness"/> folds somewhere: the shell
        /// side of the surface curves towards the offset with a radius no larger than the
        /// thickness, so neighbouring normals cross inside the shell.
        /// </summary>
        public static bool OffsetFolds(Surface surface, double thickness, bool flip)
        {
            if (surface == null || !(thickness > 0))
            { return false; }

            Interval domainU = surface.Domain(0);
            Interval domainV = surface.Domain(1);
            double stepU = FoldProbeStep * domainU.Length;
            double stepV = FoldProbeStep * domainV.Length;
            double offset = flip ? -thickness : thickness;

            for (int i = 0; i < FoldProbeCells; i++)
            {
                double u = domainU.T0 + (i + 0.5) / FoldProbeCells * domainU.Length;
                for (int j = 0; j < FoldProbeCells; j++)
                {
                    double v = domainV.T0 + (j + 0.5) / FoldProbeCells * domainV.Length;
                    if (FoldsAt(surface, u, v, stepU, stepV, offset))
                    { return true; }
                }
            }
            return false;
        }

        // The offset point p + d·n moves along a principal direction at the rate 1 + d·k, with k
        // the principal curvature taken from the change of the unit normal (k = 1/R on a sphere
        // with outward normals); the offset folds where that rate reaches zero.
        private static bool FoldsAt(Surface surface, double u, double v, double stepU, double stepV, double offset)
        {
            Vector3d pu = Difference(surface.PointAt(u + stepU, v), surface.PointAt(u - stepU, v), 2 * stepU);
            Vector3d pv = Difference(surface.PointAt(u, v + stepV), surface.PointAt(u, v - stepV), 2 * stepV);
            Vector3d nu = Difference(UnitNormal(surface, u + stepU, v), UnitNormal(surface, u - stepU, v), 2 * stepU);
            Vector3d nv = Difference(UnitNormal(surface, u, v + stepV), UnitNormal(surface, u, v - stepV), 2 * stepV);

            double e = Dot(pu, pu), f = Dot(pu, pv), g = Dot(pv, pv);
            double det = e * g - f * f;
            if (!(det > 1e-12 * e * g))
            { return false; }

            double l = Dot(nu, pu), m = 0.5 * (Dot(nu, pv) + Dot(nv, pu)), n = Dot(nv, pv);
            double mean = (l * g - 2 * m * f + n * e) / (2 * det);
            double gauss = (l * n - m * m) / det;
            double root = Math.Sqrt(Math.Max(0.0, mean * mean - gauss));

            return 1 + offset * (mean - root) <= 0 || 1 + offset * (mean + root) <= 0;
        }

        /// <summary>
        /// Shell samples with their curvilinear coordinates, on a grid one node larger than the
        /// shell on every side, so the coordinates and the clip run on past the shell's faces.
        /// </summary>
        internal sealed class Samples
        {
            public Vector3[] Points;
            /// <summary>Arc length along u from the u start edge.</summary>
            public float[] U;
            /// <summary>Arc length along v from the v start edge.</summary>
            public float[] V;
            /// <summary>Depth through the shell from surface A.</summary>
            public float[] W;
            /// <summary>max(-U, U - lengthU, -V, V - lengthV, -W, W - depth): negative inside.</summary>
            public float[] Clip;
            /// <summary>Node spacing across the surface, in model units.</summary>
            public double Spacing;
            /// <summary>
            /// Samples the interpolating fields blend: those of the four grid columns around a
            /// point, down to one node spacing above and below it.
            /// </summary>
            public uint Nearest;
            public Rhino.Geometry.BoundingBox Box;
        }

        internal static Samples Sample(Surface a, Surface b, double thickness, int resolution, bool flip, bool uniformLayers)
        {
            if (a == null) throw new ArgumentNullException(nameof(a));
            if (b == null && !(thickness > 0))
                throw new ArgumentOutOfRangeException(nameof(thickness), "Thickness must be positive.");

            int n = Math.Max(MinResolution, Math.Min(MaxResolution, resolution));
            double offset = flip ? -thickness : thickness;

            // A probe grid measures the arc lengths; the node spacing then follows the longer
            // direction, and the shorter one takes as many nodes as that spacing needs.
            Frames probe = Evaluate(a, b, n, n, offset);
            double lengthU = MeanLength(probe.Reference, true);
            double lengthV = MeanLength(probe.Reference, false);
            double spacing = Math.Max(lengthU, lengthV) / (n - 1);
            if (!(spacing > 0))
                throw new ArgumentException("The surface has no extent to wrap.", nameof(a));

            int nu = Math.Max(MinResolution, Math.Min(n, (int)Math.Round(lengthU / spacing) + 1));
            int nv = Math.Max(MinResolution, Math.Min(n, (int)Math.Round(lengthV / spacing) + 1));
            Frames frames = (nu == n && nv == n) ? probe : Evaluate(a, b, nu, nv, offset);

            // Coordinates on the reference surface, constant through the shell.
            var startX = new double[nu, nv]; var startY = new double[nu, nv]; var startZ = new double[nu, nv];
            var acrossX = new double[nu, nv]; var acrossY = new double[nu, nv]; var acrossZ = new double[nu, nv];
            var arcU = new double[nu, nv]; var arcV = new double[nu, nv];
            var spanU = new double[nu, nv]; var spanV = new double[nu, nv];
            var depth = new double[nu, nv];

            double maxAcross = 0, sumAcross = 0;
            for (int i = 0; i < nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    startX[i, j] = frames.Start[i, j].X; startY[i, j] = frames.Start[i, j].Y; startZ[i, j] = frames.Start[i, j].Z;
                    Vector3d across = frames.Across[i, j];
                    acrossX[i, j] = across.X; acrossY[i, j] = across.Y; acrossZ[i, j] = across.Z;

                    double length = Math.Sqrt(Dot(across, across));
                    depth[i, j] = length;
                    maxAcross = Math.Max(maxAcross, length);
                    sumAcross += length;

                    arcU[i, j] = i == 0 ? 0 : arcU[i - 1, j] + frames.Reference[i, j].DistanceTo(frames.Reference[i - 1, j]);
                    arcV[i, j] = j == 0 ? 0 : arcV[i, j - 1] + frames.Reference[i, j].DistanceTo(frames.Reference[i, j - 1]);
                }
            }
            for (int i = 0; i < nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    spanU[i, j] = arcU[nu - 1, j];
                    spanV[i, j] = arcV[i, nv - 1];
                    // One surface: the depth is the thickness. Two: the local gap, or the average
                    // gap when the layers are uniform.
                    if (b == null) depth[i, j] = thickness;
                    else if (uniformLayers) depth[i, j] = sumAcross / (nu * nv);
                }
            }

            // Layers through the shell at no more than the node spacing.
            int nw = Math.Max(MinResolution, (int)Math.Ceiling(maxAcross / spacing) + 1);
            long total = (long)(nu + 2) * (nv + 2) * (nw + 2);
            if (total > MaxSamples)
                throw new ArgumentException($"The warp would take {total} samples, more than {MaxSamples}: lower Resolution or the shell depth.");

            // Thin shells take layers closer than the node spacing, so more of each column is
            // blended to reach the neighbouring columns.
            double layerSpacing = maxAcross / (nw - 1);
            int layersInReach = layerSpacing > 0 ? 2 * (int)Math.Ceiling(spacing / layerSpacing) + 1 : nw + 2;

            startX = Extend(startX); startY = Extend(startY); startZ = Extend(startZ);
            acrossX = Extend(acrossX); acrossY = Extend(acrossY); acrossZ = Extend(acrossZ);
            arcU = Extend(arcU); arcV = Extend(arcV); spanU = Extend(spanU); spanV = Extend(spanV);
            depth = Extend(depth);

            var samples = new Samples
            {
                Points = new Vector3[total],
                U = new float[total],
                V = new float[total],
                W = new float[total],
                Clip = new float[total],
                Spacing = spacing,
                Nearest = (uint)(4 * Math.Min(nw + 2, layersInReach))
            };

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            long index = 0;
            for (int i = 0; i < nu + 2; i++)
            {
                for (int j = 0; j < nv + 2; j++)
                {
                    for (int k = -1; k <= nw; k++)
                    {
                        double s = (double)k / (nw - 1);
                        double x = startX[i, j] + s * acrossX[i, j];
                        double y = startY[i, j] + s * acrossY[i, j];
                        double z = startZ[i, j] + s * acrossZ[i, j];
                        double w = s * depth[i, j];

                        samples.Points[index] = new Vector3(x, y, z);
                        samples.U[index] = (float)arcU[i, j];
                        samples.V[index] = (float)arcV[i, j];
                        samples.W[index] = (float)w;
                        samples.Clip[index] = (float)Math.Max(
                            Math.Max(-arcU[i, j], arcU[i, j] - spanU[i, j]),
                            Math.Max(Math.Max(-arcV[i, j], arcV[i, j] - spanV[i, j]), Math.Max(-w, w - depth[i, j])));
                        index++;

                        minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
                        maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
                    }
                }
            }

            samples.Box = new Rhino.Geometry.BoundingBox(minX, minY, minZ, maxX, maxY, maxZ);
            return samples;
        }

        // Points of the reference surface (the surface itself, or midway between A and B), the
        // shell's start on A, and the vector across the shell, on an nu x nv parameter grid.
        private sealed class Frames
        {
            public Point3d[,] Reference;
            public Point3d[,] Start;
            public Vector3d[,] Across;
        }

        // B is read at the same normalised parameters as A, so it is sampled inside its own
        // domain even when the two domains differ.
        private static Frames Evaluate(Surface a, Surface b, int nu, int nv, double offset)
        {
            var frames = new Frames
            {
                Reference = new Point3d[nu, nv],
                Start = new Point3d[nu, nv],
                Across = new Vector3d[nu, nv]
            };

            Interval au = a.Domain(0), av = a.Domain(1);
            Interval bu = b != null ? b.Domain(0) : au, bv = b != null ? b.Domain(1) : av;

            for (int i = 0; i < nu; i++)
            {
                double fu = (double)i / (nu - 1);
                for (int j = 0; j < nv; j++)
                {
                    double fv = (double)j / (nv - 1);
                    Point3d pa = a.PointAt(au.T0 + fu * au.Length, av.T0 + fv * av.Length);
                    frames.Start[i, j] = pa;

                    if (b == null)
                    {
                        Vector3d normal = UnitNormal(a, au.T0 + fu * au.Length, av.T0 + fv * av.Length);
                        frames.Reference[i, j] = pa;
                        frames.Across[i, j] = new Vector3d(normal.X * offset, normal.Y * offset, normal.Z * offset);
                    }
                    else
                    {
                        Point3d pb = b.PointAt(bu.T0 + fu * bu.Length, bv.T0 + fv * bv.Length);
                        frames.Reference[i, j] = new Point3d((pa.X + pb.X) / 2, (pa.Y + pb.Y) / 2, (pa.Z + pb.Z) / 2);
                        frames.Across[i, j] = new Vector3d(pb.X - pa.X, pb.Y - pa.Y, pb.Z - pa.Z);
                    }
                }
            }
            return frames;
        }

        // Mean length of the grid lines along u (alongU) or along v.
        private static double MeanLength(Point3d[,] grid, bool alongU)
        {
            int nu = grid.GetLength(0), nv = grid.GetLength(1);
            int lines = alongU ? nv : nu;
            int steps = alongU ? nu : nv;
            double sum = 0;
            for (int line = 0; line < lines; line++)
            {
                for (int step = 1; step < steps; step++)
                {
                    sum += alongU
                        ? grid[step, line].DistanceTo(grid[step - 1, line])
                        : grid[line, step].DistanceTo(grid[line, step - 1]);
                }
            }
            return sum / lines;
        }

        // Adds one node on every side of the grid by linear extrapolation of the border.
        private static double[,] Extend(double[,] grid)
        {
            int nu = grid.GetLength(0), nv = grid.GetLength(1);
            var extended = new double[nu + 2, nv + 2];
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                    extended[i + 1, j + 1] = grid[i, j];

            for (int j = 1; j <= nv; j++)
            {
                extended[0, j] = 2 * extended[1, j] - extended[2, j];
                extended[nu + 1, j] = 2 * extended[nu, j] - extended[nu - 1, j];
            }
            for (int i = 0; i < nu + 2; i++)
            {
                extended[i, 0] = 2 * extended[i, 1] - extended[i, 2];
                extended[i, nv + 1] = 2 * extended[i, nv] - extended[i, nv - 1];
            }
            return extended;
        }

        private static Vector3d UnitNormal(Surface surface, double u, double v)
        {
            Vector3d normal = surface.NormalAt(u, v);
            double length = Math.Sqrt(Dot(normal, normal));
            return length > 0 ? new Vector3d(normal.X / length, normal.Y / length, normal.Z / length) : normal;
        }

        private static Vector3d Difference(Point3d after, Point3d before, double step)
        {
            return new Vector3d((after.X - before.X) / step, (after.Y - before.Y) / step, (after.Z - before.Z) / step);
        }

        private static Vector3d Difference(Vector3d after, Vector3d before, double step)
        {
            return new Vector3d((after.X - before.X) / step, (after.Y - before.Y) / step, (after.Z - before.Z) / step);
        }

        private static double Dot(Vector3d a, Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }
}
