/*
 * Predicate-based search and removal helpers for ObservableCollection. A null predicate matches
 * nothing, so each helper then returns 0, false or -1 without touching the collection.
 */
using System.Collections.ObjectModel;

namespace GeodeWPF
{
  public static class ObservableCollectionExtensions
  {
    public static int RemoveAll<T>(this ObservableCollection<T> collection, System.Predicate<T> condition)
    {
      var removed = 0;
      if (condition != null)
      {
        // Walks backwards so a removal does not shift the indices still to be visited. Each
        // RemoveAt raises its own change notification.
        for (var i = collection.Count - 1; i >= 0; i--)
        {
          if (condition(collection[i]))
          {
            collection.RemoveAt(i);
            removed++;
          }
        }
      }

      return removed;
    }

    public static bool RemoveFirst<T>(this ObservableCollection<T> collection, System.Predicate<T> condition)
    {
      if (condition == null)
      {
        return false;
      }

      for (var i = 0; i < collection.Count; i++)
      {
        if (condition(collection[i]))
        {
          collection.RemoveAt(i);
          return true;
        }
      }

      return false;
    }

    public static int IndexOfFirst<T>(this ObservableCollection<T> collection, System.Predicate<T> condition)
    {
      if (condition == null)
      {
        return -1;
      }

      for (var i = 0; i < collection.Count; i++)
      {
        if (condition(collection[i]))
        {
          return i;
        }
      }

      return -1;
    }
  }
}
