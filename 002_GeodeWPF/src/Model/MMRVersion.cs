/*
 * Three-part major.minor.revision version with ordering. The string constructor takes two or three
 * dot-separated integers and fills a missing revision with zero, so "2.5" equals "2.5.0". Equality
 * and every comparison operator go through CompareTo. CompareTo orders by major, then minor, then
 * revision, and ranks null below any instance.
 */
using System;

namespace GeodeWPF.Model
{
	[Serializable]
	public sealed class MMRVersion : IComparable<MMRVersion>
	{
		public int Major { get; private set; }
		public int Minor { get; private set; }
		public int Rev { get; private set; }

		public MMRVersion(string version)
		{
			if (version == null)
				throw new ArgumentNullException("version");

			string[] arr = version.Split('.');
			if (arr.Length < 2 || arr.Length > 3)
				throw new ArgumentException("version is not a valid MMR version format.");

			Major = int.Parse(arr[0]);
			Minor = int.Parse(arr[1]);
			Rev = arr.Length == 3 ? int.Parse(arr[2]) : 0;
		}

		public MMRVersion(int major, int minor, int sub)
		{
			Major = major;
			Minor = minor;
			Rev = sub;
		}

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
				return false;
			return Equals(obj as MMRVersion);
		}

		public bool Equals(MMRVersion other)
		{
			// A null argument makes CompareTo return 1, so this returns false.
			return CompareTo(other) == 0;
		}

		public override int GetHashCode()
		{
			// Built from the same three fields that CompareTo uses, so equal versions always get
			// equal hashes.
			return Major.GetHashCode()*17 + Minor.GetHashCode()*17 + Rev.GetHashCode()*17;
		}

		#region Comparable<MGSU>

		public static bool operator ==(MMRVersion left, MMRVersion right)
		{
			// Two nulls are equal, and null never equals an instance.
			if ((object) left == null)
				return (object) right == null;

			return left.Equals(right);
		}

		public static bool operator !=(MMRVersion left, MMRVersion right)
		{
			return !(left == right);
		}

		public static bool operator <(MMRVersion left, MMRVersion right)
		{
			return Compare(left, right) < 0;
		}

		public static bool operator >(MMRVersion left, MMRVersion right)
		{
			return Compare(left, right) > 0;
		}

		public static bool operator <=(MMRVersion left, MMRVersion right)
		{
			return Compare(left, right) <= 0;
		}

		public static bool operator >=(MMRVersion left, MMRVersion right)
		{
			return Compare(left, right) >= 0;
		}

		public override string ToString()
		{
			return string.Format("{0}.{1}.{2}", Major, Minor, Rev);
		}

		public int CompareTo(MMRVersion other)
		{
			// A non-null instance ranks above null.
			if ((object) other == null)
				return 1;
			if (ReferenceEquals(this, other))
				return 0;

			if (Major != other.Major)
				return Major.CompareTo(other.Major);
			if (Minor != other.Minor)
				return Minor.CompareTo(other.Minor);
			return Rev.CompareTo(other.Rev);
		}

		public static int Compare(MMRVersion left, MMRVersion right)
		{
			if (ReferenceEquals(left, right))
				return 0;
			// Puts null first, e.g. Compare(null, v) is -1, so null < v is true; two nulls are
			// handled by the reference check above.
			if ((object) left == null)
				return -1;

			return left.CompareTo(right);
		}

		#endregion
	}
}
