/*
 * Searches a WPF visual tree depth first for the first descendant of a given type, going through
 * VisualTreeHelper's children rather than the logical tree.
 */
using System.Windows;
using System.Windows.Media;

namespace Frontend.Services.Extensions
{
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The first visual descendant of type T, searched depth first, or null.
        /// </summary>
        public static T FirstOrDefaultRecursiveVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            // The child count is read again on each pass; a leaf has 0 children, so the loop is
            // skipped and the recursion ends there.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Each child is tested before its own subtree. For children A, which holds a T
                // deep inside, and B, which is itself a T, the T inside A is returned.
                var found = child as T ?? child.FirstOrDefaultRecursiveVisualChild<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
