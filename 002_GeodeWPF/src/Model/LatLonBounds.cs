/*
 * Immutable longitude/latitude box that is checked on construction and always stores West below
 * East, so a box can cross the antimeridian. When west is greater than east and non-negative it is
 * shifted by -360, e.g. W:170 E:-170 becomes W:-190 E:-170. AreValid applies the same shift before
 * its checks, so validation and storage agree. The class also gives intersection, value equality,
 * and a "W: E: S: N:" text round trip through ToString and TryParse.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace GeodeWPF.Model
{
	[Serializable]
	public class LatLonBounds
	{
		private const double MIN_WEST = -360;
		private const double NORM_MIN_WEST = -180;
		/// <summary>
		/// Used as the 360-degree wrap amount when west is shifted.
		/// </summary>
		private const double MAX_EAST = 360;
		private const double NORM_MAX_EAST = 180;
		private const double MAX_NORTH = 90;
		private const double MIN_SOUTH = -90;

		public LatLonBounds(double w, double e, double n, double s)
		{
			// Invalid input throws ArgumentException carrying the validation message.
			ValidationResult result = AreValid(w, e, n, s);
			if (!result.Successful)
				throw new ArgumentException(result.Error);

			West = w;
			East = e;
			North = n;
			South = s;
			// Repeats on the stored values the shift that AreValid applied only to its own copy.
			Normalize();
		}

		public double West { get; private set; }
		public double North { get; private set; }
		public double South { get; private set; }
		public double East { get; private set; }

		public static LatLonBounds All
		{
			get { return allBounds; }
		}

		/// <summary>
		/// Returns null when the boxes do not overlap, or only touch on an edge.
		/// </summary>
		public LatLonBounds Intersection(LatLonBounds other)
		{
			//no intersection
			if (West >= other.East || East <= other.West)
				return null;

			// Strict comparisons make edge-touching boxes return null; both checks use the stored,
			// shifted longitudes.
			if (South >= other.North || North <= other.South)
				return null;

			// E.g. W:-10 E:10 with W:0 E:20 gives W:0 E:10; latitude is handled the same way.
			double intersectWest = Math.Max(West, other.West);
			double intersectEast = Math.Min(East, other.East);
			double intersectSouth = Math.Max(South, other.South);
			double intersectNorth = Math.Min(North, other.North);

			return new LatLonBounds(intersectWest, intersectEast, intersectNorth, intersectSouth);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			LatLonBounds that = obj as LatLonBounds;
			if ((object) that == null)
				return false;

			// Exact double equality, with no tolerance.
			return (West == that.West && East == that.East && South == that.South && North == that.North);
		}

		public bool Equals(LatLonBounds llb)
		{
			if (llb == null)
				return false;

			return (West == llb.West && East == llb.East && South == llb.South && North == llb.North);
		}

		public override int GetHashCode()
		{
			return 17*(23 + West.GetHashCode())*(23 + East.GetHashCode())*(23 + North.GetHashCode())*
			       (23 + South.GetHashCode());
		}

		private void Normalize()
		{
			// A west below zero is never shifted, so W:-10 E:-20 stays as it is and fails
			// validation.
			if (West > East && West >= 0)
				West = West - MAX_EAST;
		}

		public static ValidationResult AreValid(double w, double e, double n, double s)
		{
			if (w > e && w >= 0)
				w = w - MAX_EAST;

			// After the shift, equal longitudes are rejected, so a zero-width box is invalid.
			if (w >= e)
				return new ValidationResult(false, "West longitude must be less than East longitude.");
			if (s >= n)
				return new ValidationResult(false, "South latitude must be less than North latitude.");

			return new ValidationResult(true, null);
		}

		/// <summary>
		/// The bounds as a Rect of longitude (X) and latitude (Y).
		/// </summary>
		public Rect ToRect()
		{
			// X is longitude and Y is latitude, from the south-west corner to the north-east
			// corner.
			return new Rect(new Point(West, South), new Point(East, North));
		}

		public static bool operator ==(LatLonBounds a, LatLonBounds b)
		{
			if (ReferenceEquals(a, b))
				return true;

			if ((object) a == null || (object) b == null)
				return false;

			return (a.Equals(b));
		}

		public static bool operator !=(LatLonBounds a, LatLonBounds b)
		{
			return !(a == b);
		}

		public override string ToString()
		{
			return ToString(CultureInfo.CurrentCulture);
		}

		public string ToString(IFormatProvider fmt)
		{
			// The output is culture-dependent, so TryParse must be given the same format provider
			// to read it back.
			return string.Format(fmt, "W:{0} E:{1} S:{2} N:{3}", West, East, South, North);
		}

		public static bool TryParse(IFormatProvider fmt, string valStr, out LatLonBounds result)
		{
			result = default(LatLonBounds);
			if (string.IsNullOrWhiteSpace(valStr))
				return false;

			// A null separator splits on any whitespace.
			string[] split = valStr.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
			// Exactly four tokens are required; their order does not matter because each
			// coordinate is found by its prefix.
			if (split.Length != 4)
				return false;

			double w, e, s, n;
			if (!TryParseCoord("W:", split, fmt, out w))
				return false;
			if (!TryParseCoord("E:", split, fmt, out e))
				return false;
			if (!TryParseCoord("S:", split, fmt, out s))
				return false;
			if (!TryParseCoord("N:", split, fmt, out n))
				return false;

			// Checked first so the constructor below cannot throw.
			if (!AreValid(w, e, n, s).Successful)
				return false;

			result = new LatLonBounds(w, e, n, s);
			return true;
		}

		private static bool TryParseCoord(string prefix, string[] vals, IFormatProvider fmt, out double coord)
		{
			coord = double.NaN;
			// Takes the first token with the prefix; with a duplicate such as "W:1 W:2 S:0 N:1"
			// there is no "E:" token, so parsing fails.
			string group = vals.FirstOrDefault(x => x.StartsWith(prefix));
			if (group == null)
				return false;
			// NumberStyles.Number allows a sign, group separators and a decimal point, but not an
			// exponent.
			return double.TryParse(group.Substring(prefix.Length), NumberStyles.Number, fmt, out coord);
		}

		public class ValidationResult
		{
			public ValidationResult(bool s, string err)
			{
				Successful = s;
				Error = err;
			}

			public bool Successful { get; private set; }
			public string Error { get; private set; }

			public static implicit operator bool(ValidationResult r)
			{
				return r.Successful;
			}
		}

		/// <summary>
		/// One shared instance covering the whole globe; sharing it works because the setters are
		/// private.
		/// </summary>
		private static LatLonBounds allBounds = new LatLonBounds(NORM_MIN_WEST, NORM_MAX_EAST, MAX_NORTH, MIN_SOUTH);
	}
}
