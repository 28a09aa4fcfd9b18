/*
 * Finds visual-tree relatives of a given type, walking upward for a parent and depth-first
 * downward for a child.
 */
using System.Windows;
using System.Windows.Media;

namespace GeodeWPF.Utils
{
  public static class DependencyObjectExtensions
  {
    public static T ParentOfType<T>(this DependencyObject control)
        where T : DependencyObject
    {
      DependencyObject parent = VisualTreeHelper.GetParent(control);
      T parentT = parent as T;
      if (parentT == null)
      {
        if (parent == null) return null;
        // Recursion climbs one level per call until a T is found or the root returns a null
        // parent.
        return parent.ParentOfType<T>();
      }
      return parentT;
    }

    public static T FirstChildOfType<T>(this DependencyObject control)
            where T : DependencyObject
    {
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(control); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(control, i);
        // Each child is tested before its own subtree is searched, so the first match in pre-order
        // wins.
        if ((child != null) && (child is T)) return (T)child;
        T childInChild = child.FirstChildOfType<T>();
        if (childInChild != null) return childInChild;
      }
      return null;
    }
  }
}
