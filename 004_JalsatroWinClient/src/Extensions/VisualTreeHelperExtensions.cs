/*
 * Walks the WPF visual tree in both directions with VisualTreeHelper. Upward, it finds the nearest
 * ancestor of a given type; downward, it lazily yields every descendant of a given type in
 * depth-first order.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Jalsatro.WinClient.Extensions
{
    public static class VisualTreeHelperExtensions
    {
        public static T FindAncestor<T>(this DependencyObject dependencyObject)
            where T : class
        {
            var target = dependencyObject;
            // The do-while moves to the parent before testing, so the starting element is never
            // returned even if it is a T. The result is null when the root is passed without a
            // match.
            do
            {
                target = VisualTreeHelper.GetParent(target);
            } while (target != null && !(target is T));

            return target as T;
        }

        /// <summary>
        /// Yields in pre-order: a child comes before its own descendants. The recursion also
        /// continues below a match, so nested T instances are all returned. A null source yields
        /// nothing.
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(this DependencyObject source) where T : DependencyObject
        {
            if (source != null)
            {
                var childs = GetChildObjects(source);
                foreach (System.Windows.DependencyObject child in childs)
                {
                    //analyze if children is T
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Yields only the direct visual children, in index order, and nothing for a null parent.
        /// </summary>
        public static IEnumerable<DependencyObject> GetChildObjects(this DependencyObject parent)
        {
            if (parent == null) yield break;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                yield return child;
            }
        }
    }
}
