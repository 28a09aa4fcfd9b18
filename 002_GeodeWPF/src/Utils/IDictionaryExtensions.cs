using System.Collections.Generic;
using System.Linq;

namespace GeodeWPF.Utils
{
  public static class IDictionaryExtensions
  {
    public static string ToSimpleString<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, string separator=";")
    {
      // Entries come in the dictionary's enumeration order, for example a=1;b=2; a null value
      // gives an empty one.
      return string.Join(separator, dictionary.Select(kv => kv.Key.ToString()+"="+kv.Value?.ToString()));
    }
  }
}
