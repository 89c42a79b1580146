using System.Windows;
using System.Windows.Media;

namespace pelnerix.Helper
{
    /// <summary>
    /// Little helper class created to make life easier parsing a UI elements tree
    /// </summary>
    public class VisualTreeHelpers
    {
        /// <summary>
        /// This is a depth-first search in child order, and the first match wins. A null or empty
        /// childName matches the first T of any name. The result is null when parent is null or
        /// nothing matches.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
            where T : DependencyObject
        {
            // Confirm parent and childName are valid. 
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                // A T that is not a FrameworkElement can never match a name, but its subtree is
                // still searched.
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                if (!(child is T))
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    // If the child's name is set for search
                    if (!(child is FrameworkElement frameworkElement) || frameworkElement.Name != childName)
                    {
                        // A child of the type but of another name may hold the named one.
                        foundChild = FindChild<T>(child, childName);
                        if (foundChild != null) break;
                        continue;
                    }

                    // if the child's name is of the request name
                    foundChild = (T)child;
                    // A match ends the search immediately, so a later sibling with the same name
                    // is never seen.
                    break;
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }
    }
}
