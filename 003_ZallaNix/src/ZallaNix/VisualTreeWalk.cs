using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ZallaNix
{
    /// <summary>The WPF visual tree around an element: what is below it, depth first in the order it is laid
    /// out, and what holds it, innermost first. Neither includes the element itself.</summary>
    internal static class VisualTreeWalk
    {
        /// <summary>
        /// Lazy: nothing is read until enumerated, and a null root yields nothing. An explicit
        /// stack in place of recursion means a deep tree grows the heap, not the call stack.
        /// </summary>
        public static IEnumerable<DependencyObject> Descendants(this DependencyObject root)
        {
            if (root == null) yield break;
            var stack = new Stack<DependencyObject>();
            PushChildren(stack, root);
            while (stack.Count > 0)
            {
                DependencyObject current = stack.Pop();
                yield return current;
                PushChildren(stack, current);
            }
        }

        /// <summary>
        /// Starts at the parent, so the element itself is never yielded. It ends at the first null
        /// parent.
        /// </summary>
        public static IEnumerable<DependencyObject> Ancestors(this DependencyObject element)
        {
            for (DependencyObject p = Parent(element); p != null; p = Parent(p))
                yield return p;
        }

        // Children last to first, so the first child is taken first.
        private static void PushChildren(Stack<DependencyObject> stack, DependencyObject d)
        {
            // VisualTreeHelper accepts only Visual or Visual3D, so anything else, such as a
            // content element, contributes no children here.
            if (!(d is Visual || d is Visual3D)) return;
            for (int i = VisualTreeHelper.GetChildrenCount(d) - 1; i >= 0; i--)
                stack.Push(VisualTreeHelper.GetChild(d, i));
        }

        // The visual parent; an element outside the visual tree (a content element, a popup's root) has its
        // logical one.
        private static DependencyObject Parent(DependencyObject d)
        {
            if (d == null) return null;
            // The type test comes first because VisualTreeHelper.GetParent rejects a non-visual. A
            // null visual parent falls back to the logical one.
            DependencyObject visual = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : null;
            return visual ?? LogicalTreeHelper.GetParent(d);
        }
    }
}
