/*
 * Extension that walks the WPF visual tree below an element and lazily yields every descendant of
 * a requested type.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Jaltavia.EditVoicepack.Client.Extensions
{
    public static class DependencyObjectExtensions
    {
        /// <summary>
        /// All visual descendants of type T, depth-first.
        /// </summary>
        public static IEnumerable<T> GetChildrenOfType<T>(this DependencyObject parent) where T : DependencyObject
        {
            // A leaf yields nothing. Each match comes before its own descendants (pre-order), and
            // no work is done until the result is enumerated.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    yield return match;
                }
                foreach (var descendant in child.GetChildrenOfType<T>())
                {
                    yield return descendant;
                }
            }
        }
    }
}
