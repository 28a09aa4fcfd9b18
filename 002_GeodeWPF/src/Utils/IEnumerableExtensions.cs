using System;
using System.Collections.Generic;

namespace GeodeWPF.Utils
{
  public static class IEnumerableExtensions
  {
    /// <summary>
    /// Lazily yields every node of a forest, depth-first and parents before children, using an
    /// explicit stack instead of recursion.
    /// </summary>
    public static IEnumerable<T> Flatten<T>(this IEnumerable<T> src, Func<T, IEnumerable<T>> childrenSelector)
    {
      // Stack order reverses siblings: sources [A, B], where A has children [C, D], yield B, A, D,
      // C.
      var stack = new Stack<T>(src);
      while (stack.Count > 0)
      {
        T current = stack.Pop();
        yield return current;

        // A null selector or null child list is treated as no children.
        var children = childrenSelector?.Invoke(current);
        if (children != null)
          foreach (T child in children)
            stack.Push(child);
      }
    }
  }
}
