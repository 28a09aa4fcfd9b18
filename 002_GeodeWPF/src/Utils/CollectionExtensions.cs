using System.Collections.Generic;

namespace GeodeWPF.Utils
{
  public static class CollectionExtensions
  {
    // AddRange to ICollection to avoid converting to List
    public static void AddRange<T>(this ICollection<T> destination, IEnumerable<T> source)
    {
      // A List takes the whole source in one AddRange call; other collections get the items one at
      // a time.
      List<T> list = destination as List<T>;

      if (list != null) {
        list.AddRange(source);
      } else {
        foreach (T item in source)
          destination.Add(item);
      }
    }
        
    // Conditional addition. Avoids creation of an intermediate list
    public static void AddIfNotNull<T>(this ICollection<T> destination, T item)
    {
      if (item != null)
        destination.Add(item);
    }
  }
}
