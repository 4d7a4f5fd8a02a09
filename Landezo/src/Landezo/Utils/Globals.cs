/*
 * Collects static WPF helpers that walk the visual and logical trees and test whether an element
 * shows inside a container, plus console setup: AllocConsole opens a console through Kernel32, and
 * InvalidateOutAndError clears Console's non-public _out and _error fields by reflection and then
 * calls its non-public InitializeStdOutError with true. The methods share no state and can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Landezo.Utils
{
    class Globals
    {
        [DllImport("Kernel32.dll")]
        public static extern bool AllocConsole();

        /// <summary>
        /// Finding a visual child of type T, searching depth first.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                var n = VisualTreeHelper.GetChildrenCount(depObj);
                for (var i = 0; i < n; i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }

                    var childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Return the first visual parent found starting from source
        /// </summary>
        public static DependencyObject FindVisualParent<T>(DependencyObject source) where T : DependencyObject
        {
            // Matches on the exact runtime type, so a subclass of T does not stop the walk; source
            // itself is tested first, and reaching the root yields null.
            while (source != null && source.GetType() != typeof(T))
                source = VisualTreeHelper.GetParent(source);
            return source;
        }


        public static IEnumerable<T> FindLogicalChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                foreach (var child in LogicalTreeHelper.GetChildren(depObj))
                {
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    // Logical children can be plain objects such as strings; as gives null for
                    // them, and the recursive call then yields nothing because of the null check.
                    foreach (var childOfChild in FindLogicalChildren<T>(child as DependencyObject))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        public static bool IsUserVisible(FrameworkElement element, FrameworkElement container)
        {
            if (element == null) return false;

            if (!element.IsVisible)
                return false;

            // Maps the element's own box into container coordinates; container must be a visual
            // ancestor of element, otherwise TransformToAncestor throws.
            var bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            var rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            // Counts as visible when either the top-left or the bottom-right corner lies inside
            // the container. With a 100x100 container, bounds from (90,90) to (150,150) pass by
            // the top-left corner, while bounds from (-10,-10) to (110,110) fail although they
            // cover the whole container.
            return (rect.Contains(bounds.TopLeft) || rect.Contains(bounds.BottomRight));
        }

        public static void InvalidateOutAndError()
        {
            var type = typeof(System.Console);

            var _out = type.GetField("_out", BindingFlags.Static | BindingFlags.NonPublic);
            var _error = type.GetField("_error", BindingFlags.Static | BindingFlags.NonPublic);

            var _InitializeStdOutError = type.GetMethod("InitializeStdOutError", BindingFlags.Static | BindingFlags.NonPublic);

            // Debug.Assert only checks in debug builds; in release a missing member surfaces as a
            // NullReferenceException at SetValue or Invoke.
            Debug.Assert(_out != null);
            Debug.Assert(_error != null);

            Debug.Assert(_InitializeStdOutError != null);

            _out.SetValue(null, null);
            _error.SetValue(null, null);

            _InitializeStdOutError.Invoke(null, new object[] { true });
        }
    }
}
