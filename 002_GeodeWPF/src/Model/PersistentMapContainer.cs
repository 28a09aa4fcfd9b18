/*
 * Data shape for storing map containers with XmlSerializer: title, container type and protocol, a
 * flat list of named string parameters, nested children, and expanded, favorite and predefined
 * flags. Typed readers and writers convert parameter strings with the invariant culture. The
 * extension class adds helpers for optional values, bounds, versions and space-separated lists. A
 * name may repeat in the list; the Single-based readers throw on a repeated name, while
 * GetParameterCollection and AddParameterCollection handle one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace GeodeWPF.Model
{
	// this is the implentation class used for serialization, but 
	// it should not be used directly by consumers of this class.
	public class PersistentMapContainer
	{
		/// <summary>
		/// XmlSerializer needs this parameterless constructor and the public fields to create and
		/// fill the object.
		/// </summary>
		public PersistentMapContainer()
		{ }

		/// <summary>
		/// Written as an element, while ContainerType and Protocol are written as attributes.
		/// </summary>
		public string Title;

		[XmlAttribute]
		public MapContainerType ContainerType;

		[XmlAttribute]
		public string Protocol;
		
		/// <summary>
		/// Each entry is serialized as a Param element inside the Parameters element.
		/// </summary>
		[XmlArrayItem(typeof(PersistentMapParam), ElementName = "Param")]
		public List<PersistentMapParam> Parameters = new List<PersistentMapParam>();

		[XmlArrayItem(typeof(PersistentMapContainer), ElementName = "MapContainer")]
		public List<PersistentMapContainer> Children = new List<PersistentMapContainer>();

		public bool IsExpanded;

		public bool IsFavorite;

		public bool IsPredefined;

		/// <summary>
		/// Throws InvalidOperationException when the name is missing or repeated. Conversion
		/// ignores the user's locale, so "2.5" always becomes 2.5 as a double.
		/// </summary>
		public T GetParameterValue<T>(string name) where T : IConvertible
		{
			PersistentMapParam param = Parameters.Single(i => i.Name == name);
			return (T)Convert.ChangeType(param.Value, typeof(T), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Same lookup rules, but conversion is left to convertFunc, for types that do not
		/// implement IConvertible.
		/// </summary>
		public T GetParameterValueAs<T>(string name, Func<string, T> convertFunc)
		{
			PersistentMapParam param = Parameters.Single(i => i.Name == name);
			return convertFunc(param.Value);
		}

		/// <summary>
		/// A missing name gives defVal, but a repeated name still throws.
		/// </summary>
		public T GetParameterValue<T>(string name, T defVal) where T : IConvertible
		{
			PersistentMapParam param = Parameters.SingleOrDefault(i => i.Name == name);
			if (param == null)
			{
				return defVal;
			}
			return (T)Convert.ChangeType(param.Value, typeof(T), CultureInfo.InvariantCulture);
		}

		public T GetParameterValueAs<T>(string name, Func<string, T> convertFunc, T defVal)
		{
			PersistentMapParam param = Parameters.SingleOrDefault(i => i.Name == name);
			if (param == null)
			{
				return defVal;
			}
			return convertFunc(param.Value);
		}

		/// <summary>
		/// Returns every value stored under the name, in list order, each converted. A name with no
		/// entries yields an empty list.
		/// </summary>
		public ICollection<T> GetParameterCollection<T>(string name) where T : IConvertible
		{
			IEnumerable<PersistentMapParam> m = Parameters.Where(i => i.Name == name);
			if (m == null)
			{
				return new T[0];
			}

			List<T> list = new List<T>();
			foreach (var d in m)
			{
				list.Add((T)Convert.ChangeType(d.Value, typeof(T), CultureInfo.InvariantCulture));
			}
			return list;
		}

		/// <summary>
		/// A missing name sets val to default(T) and returns false. A value that fails conversion
		/// still throws rather than returning false.
		/// </summary>
		public bool TryGetParameterValue<T>(string name, out T val) where T : IConvertible
		{
			PersistentMapParam param = Parameters.SingleOrDefault(i => i.Name == name);
			if (param == null)
			{
				val = default(T);
				return false;
			}

			val = (T)Convert.ChangeType(param.Value, typeof(T), CultureInfo.InvariantCulture);
			return true;
		}

		/// <summary>
		/// Always appends, so writing one name twice creates a duplicate that the Single-based
		/// readers reject.
		/// </summary>
		public void AddParameterValue<T>(string name, T value) where T : IConvertible
		{
			string valStr = value.ToString(CultureInfo.InvariantCulture);
			Parameters.Add(new PersistentMapParam(name, valStr));
		}

		public void AddParameterCollection<T>(string name, IEnumerable<T> values) where T : IConvertible
		{
			foreach (T i in values)
			{
				AddParameterValue(name, i);
			}
		}

		/// <summary>
		/// Replaces the value when exactly one entry exists, appends when none does, and throws
		/// when the name already repeats.
		/// </summary>
		public void SetParameterValue<T>(string name, T value) where T : IConvertible
		{
			PersistentMapParam param = Parameters.SingleOrDefault(p => p.Name == name);

			string sVal = value.ToString(CultureInfo.InvariantCulture);

			if (param != null)
			{
				param.Value = sVal;
			}
			else
			{
				Parameters.Add(new PersistentMapParam(name, sVal));
			}
		}
	}

	public class PersistentMapParam
	{
		/// <summary>
		/// Both fields start as empty strings, and XmlSerializer then fills them from the document.
		/// </summary>
		public PersistentMapParam()
		{
			Name = String.Empty;
			Value = String.Empty;
		}

		public PersistentMapParam(string key, string value)
		{
			Name = key;
			Value = value;
		}

		[XmlAttribute]
		public string Name;

		public string Value;
	}

	public static class PersistentMapContainerExtensions
	{
		public static void AddParam(this ICollection<PersistentMapParam> c, string key, string value)
		{
			c.Add(new PersistentMapParam(key, value));
		}

		/// <summary>
		/// A null value writes no parameter, so the value later reads back as missing.
		/// </summary>
		public static void AddOptionalParam(this ICollection<PersistentMapParam> c, string key, string value)
		{
			if (value != null)
			{
				c.AddParam(key, value);
			}
		}

		// The readers below give null when the parameter is absent; they read what the
		// invariant-culture ToString of each type wrote.

		public static MMRVersion GetMMRVersion(this PersistentMapContainer pmc, string key)
		{
			string value = pmc.GetParameterValue<string>(key, null);
			return value == null ? null : new MMRVersion(value);
		}

		public static LatLonBounds GetLatLonBounds(this PersistentMapContainer pmc, string key)
		{
			// The TryParse result is ignored and the out value is returned either way.
			LatLonBounds.TryParse(CultureInfo.InvariantCulture, pmc.GetParameterValue<string>(key, null), out LatLonBounds bounds);
			return bounds;
		}

		public static MapCRSBounds GetCRSBounds(this PersistentMapContainer pmc, string key)
		{
			// TryParse sets bounds to null first, so a missing or malformed value returns null.
			MapCRSBounds.TryParse(CultureInfo.InvariantCulture, pmc.GetParameterValue<string>(key, null), out MapCRSBounds bounds);
			return bounds;
		}

		/// <summary>The words of a value written as a space-separated list.</summary>
		public static string[] GetWordArray(this PersistentMapContainer pmc, string key)
		{
			return pmc.GetParameterValue<string>(key, null)?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		}

		public static double[] GetDoubleArray(this PersistentMapContainer pmc, string key)
		{
			// A word that is not an invariant-culture number throws FormatException. An empty
			// value gives an empty array.
			return pmc.GetWordArray(key)?.Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
		}

		public static int[] GetIntArray(this PersistentMapContainer pmc, string key)
		{
			return pmc.GetWordArray(key)?.Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToArray();
		}
	}
}
