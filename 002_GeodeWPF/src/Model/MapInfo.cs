/*
 * Serializable value types describing a map: projected bounds in a named CRS, legend images,
 * request parameters and styles. Their properties have private setters and are filled only by
 * constructors. MapCRSBounds also converts to and from a one-line text form, which
 * PersistentMapContainer's GetCRSBounds reads back from a stored parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace GeodeWPF.Model
{
	#region MapCRSBounds

	[Serializable]
	public class MapCRSBounds
	{
		/// <summary>
		/// Arguments are stored as given, with no check that left ≤ right or bottom ≤ top.
		/// </summary>
		public MapCRSBounds(string crs, double left, double right, double bottom, double top)
		{
			CRS = crs;
			MinX = left;
			MaxX = right;
			MinY = bottom;
			MaxY = top;
		}

		/// <summary>
		/// Orders each axis so that Min ≤ Max whatever the rectangle's orientation.
		/// </summary>
		public MapCRSBounds(string crs, Rect rect)
		{
			CRS = crs;
			MinX = Math.Min(rect.Left, rect.Right);
			MaxX = Math.Max(rect.Left, rect.Right);
			MinY = Math.Min(rect.Bottom, rect.Top);
			MaxY = Math.Max(rect.Bottom, rect.Top);
		}

		public string CRS
		{
			get;
			private set;
		}

		public double MinX
		{
			get;
			private set;
		}

		public double MaxX
		{
			get;
			private set;
		}

		public double MinY
		{
			get;
			private set;
		}

		public double MaxY
		{
			get;
			private set;
		}

		/// <summary>
		/// Inclusive on all four edges; the two CRS names are not compared.
		/// </summary>
		public bool Contains(MapCRSBounds other)
		{
			return
				MinX <= other.MinX &&
				MaxX >= other.MaxX &&
				MinY <= other.MinY &&
				MaxY >= other.MaxY;
		}

		/// <summary>
		/// For example, X 10..30 and Y 5..8 give Rect(10, 5, 20, 3).
		/// </summary>
		public Rect ToRect()
		{
			return new Rect(MinX, MinY, MaxX - MinX, MaxY - MinY);
		}

		public override string ToString()
		{
			return ToString(CultureInfo.CurrentCulture);
		}

		public string ToString(IFormatProvider fmt)
		{
			return String.Format(fmt, "MapCRSBounds: CRS:{0}  MinX:{1} MaxX:{2} MinY:{3} MaxY:{4}", CRS, MinX, MaxX, MinY, MaxY);
		}

		public static bool TryParse(IFormatProvider fmt, string valStr, out MapCRSBounds bounds)
		{
			bounds = null;

			if (String.IsNullOrWhiteSpace(valStr))
			{
				return false;
			}

			// the value string is formatted like
			//   CRS:EPSG:3857 MinX:-6679169.447409807 MaxX:-5339859.546461187 MinY:5621521.486192067 MaxY:7361866.113051189

			// so we will split the value string on whitespace and then walk the non-empty elements
			// checking for specific prefixes.

			string[] vals = valStr.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

			// ToString output splits into six tokens because of its leading "MapCRSBounds:" label,
			// while the bare form above has five. Any other count fails.
			if (vals.Length < 5 || vals.Length > 6)
			{
				return false;
			}

			string crsParam = vals.FirstOrDefault(x => x.StartsWith("CRS:"));

			// A length below 5 means nothing follows "CRS:". For "CRS:EPSG:3857" the extracted
			// value is "EPSG:3857".
			if (crsParam == null || crsParam.Length < 5)
			{
				return false;
			}

			string crs = crsParam.Substring("CRS:".Length);

			double minx, maxx, miny, maxy;

			if (!TryParseValue("MinX:", vals, fmt, out minx))
			{
				return false;
			}
			if (!TryParseValue("MaxX:", vals, fmt, out maxx))
			{
				return false;
			}
			if (!TryParseValue("MinY:", vals, fmt, out miny))
			{
				return false;
			}
			if (!TryParseValue("MaxY:", vals, fmt, out maxy))
			{
				return false;
			}

			// The constructor takes left, right, bottom, top, which match MinX, MaxX, MinY, MaxY.
			bounds = new MapCRSBounds(crs, minx, maxx, miny, maxy);
			return true;
		}

		private static bool TryParseValue(string prefix, string[] vals, IFormatProvider fmt, out double value)
		{
			value = Double.NaN;

			// Prefixes are case-sensitive. Only the first matching token is read, so tokens may
			// appear in any order.
			string val = vals.FirstOrDefault(x => x.StartsWith(prefix));
			if (val == null)
			{
				return false;
			}

			// Sign, decimal point, thousands separators and the exponent notation ToString may
			// write are accepted.
			return Double.TryParse(val.Substring(prefix.Length), NumberStyles.Number | NumberStyles.AllowExponent, fmt, out value);
		}
	}

	#endregion

	#region MapLegendInfo

	[Serializable]
	public class MapLegendInfo
	{
		/// <summary>
		/// MapContainer builds its static legends with width and height 0.
		/// </summary>
		public MapLegendInfo(string format, string url, uint width, uint height)
		{
			Format = format;
			URL = url;
			Width = width;
			Height = height;
		}

		public string Format
		{
			get;
			private set;
		}

		public string URL
		{
			get;
			private set;
		}

		public uint Width
		{
			get;
			private set;
		}

		public uint Height
		{
			get;
			private set;
		}
	}

	#endregion

	#region MapParameterInfo

	[Serializable]
	public class MapParameterInfo
	{
		/// <summary>
		/// Short form: no unit symbol, no default value, single-valued and not nearest.
		/// </summary>
		public MapParameterInfo(string name, string units, string extent) : this(name, units, null, null, false, false, extent)
		{ }

		public MapParameterInfo(string name, string units, string usym, string def, bool multiple, bool nearest, string extent)
		{
			Name = name;
			Units = units;
			UnitSymbol = usym;
			DefaultValue = def;
			MultiValueAllowed = multiple;
			WillUseNearest = nearest;
			Extent = extent;
		}

		public string Name
		{
			get;
			private set;
		}

		public string Units
		{
			get;
			private set;
		}

		public string UnitSymbol
		{
			get;
			private set;
		}

		public string DefaultValue
		{
			get;
			private set;
		}

		public bool MultiValueAllowed
		{
			get;
			private set;
		}

		public bool WillUseNearest
		{
			get;
			private set;
		}

		public string Extent
		{
			get;
			private set;
		}
	}

	#endregion

	#region MapStyleInfo

	[Serializable]
	public class MapStyleInfo
	{
		#region Non-Public Members

		private List<MapLegendInfo> legends;

		#endregion

		public MapStyleInfo(string name, string title, string desc, IList<MapLegendInfo> legends)
		{
			Name = name;
			Title = title;
			Description = desc;
			Legends = legends;
		}

		public string Name
		{
			get;
			private set;
		}

		public string Title
		{
			get;
			private set;
		}

		public string Description
		{
			get;
			private set;
		}

		public IList<MapLegendInfo> Legends
		{
			get
			{
				return legends;
			}
			private set
			{
				// Copies into a new list, so later changes to the caller's list are not seen here.
				// A null argument makes the List constructor throw ArgumentNullException.
				legends = new List<MapLegendInfo>(value);
			}
		}
	}

	#endregion
}
