using System;
using System.Collections.Generic;
using System.Windows;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace GeodeWPFInterop.CoordLib
{
    /// <summary>
    /// The transforms, done in managed code with ProjNET; the native transformer stays null.
    /// </summary>
    public partial class CoordConverter
    {
        /// <summary>
        /// Points sampled on each edge of a rectangle, so a curved edge still bounds the result.
        /// </summary>
        private const int EdgeSamples = 8;

        /// <summary>Null passes coordinates through unchanged.</summary>
        private readonly MathTransform transform;

        /// <summary>
        /// A strict converter fails a rectangle if any sampled point of it fails; a lenient one
        /// bounds the points that succeed.
        /// </summary>
        private readonly bool strict;

        private CoordConverter(string srcCRS, string dstCRS, bool strict)
        {
            CoordinateSystem src = Module1.FindCoordinateSystem(srcCRS)
                ?? throw new ArgumentException("Unsupported coordinate system: " + srcCRS, nameof(srcCRS));
            CoordinateSystem dst = Module1.FindCoordinateSystem(dstCRS)
                ?? throw new ArgumentException("Unsupported coordinate system: " + dstCRS, nameof(dstCRS));
            if (!src.EqualParams(dst))
            {
                transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(src, dst).MathTransform;
            }
            this.strict = strict;
        }

        public static bool IsSupportedCRS(string crs)
        {
            initTask.Wait();
            return Module1.FindCoordinateSystem(crs) != null;
        }

        /// <summary>
        /// A point that can't be transformed comes back as (NaN, NaN).
        /// </summary>
        public Point Transform(Point p)
        {
            if (transform == null)
            {
                return p;
            }
            try
            {
                (double x, double y) = transform.Transform(p.X, p.Y);
                return new Point(x, y);
            }
            catch (Exception)
            {
                return new Point(double.NaN, double.NaN);
            }
        }

        /// <summary>
        /// Bounds the transformed points of the rectangle's edges. Returns Rect.Empty when it
        /// fails: an empty input, no point transformed, or, when strict, any point failed.
        /// </summary>
        public Rect Transform(Rect r)
        {
            if (transform == null || r.IsEmpty)
            {
                return r;
            }
            var samples = new List<Point>();
            for (int i = 0; i < EdgeSamples; i++)
            {
                double fx = r.Left + r.Width * i / EdgeSamples;
                double fy = r.Top + r.Height * i / EdgeSamples;
                double bx = r.Right - r.Width * i / EdgeSamples;
                double by = r.Bottom - r.Height * i / EdgeSamples;
                samples.Add(new Point(fx, r.Top));
                samples.Add(new Point(r.Right, fy));
                samples.Add(new Point(bx, r.Bottom));
                samples.Add(new Point(r.Left, by));
            }
            double left = double.PositiveInfinity, top = double.PositiveInfinity;
            double right = double.NegativeInfinity, bottom = double.NegativeInfinity;
            foreach (Point sample in samples)
            {
                Point p = Transform(sample);
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                {
                    if (strict)
                    {
                        return Rect.Empty;
                    }
                    continue;
                }
                left = Math.Min(left, p.X);
                top = Math.Min(top, p.Y);
                right = Math.Max(right, p.X);
                bottom = Math.Max(bottom, p.Y);
            }
            return left > right ? Rect.Empty : new Rect(new Point(left, top), new Point(right, bottom));
        }
    }
}
