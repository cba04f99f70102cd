using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient.Controls
{
    public static class ProjectListExtensions
    {
        /// <summary>
        /// Set on a project list, scrolls it to the item whenever the value changes.
        /// </summary>
        public static readonly DependencyProperty ScrollTargetProperty =
            DependencyProperty.RegisterAttached("ScrollTarget", typeof(object), typeof(ProjectListExtensions),
                new PropertyMetadata(null, (list, e) =>
                {
                    if (e.NewValue != null)
                        (list as ListBox)?.ScrollIntoView(e.NewValue);
                }));

        public static object GetScrollTarget(DependencyObject element)
        {
            return element.GetValue(ScrollTargetProperty);
        }

        public static void SetScrollTarget(DependencyObject element, object value)
        {
            element.SetValue(ScrollTargetProperty, value);
        }

        /// <summary>
        /// Scrolls the project list so the unsynced section's header is in view.
        /// </summary>
        public static void ScrollToUnsyncedSection(this ListBox listBox)
        {
            var header = listBox?.Items.OfType<PlaceholderProjectItemViewModel>().FirstOrDefault(p => p.SortIndex == 2);
            if (header != null)
                listBox.ScrollIntoView(header);
        }

        /// <summary>
        /// The generated containers of the list items of type T that match.
        /// </summary>
        public static IEnumerable<FrameworkElement> GetProjectItemContainer<T>(this ListBox listBox, Func<T, bool> matches)
        {
            return listBox.Items.OfType<T>().Where(matches)
                .Select(item => listBox.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement)
                .Where(container => container != null)
                .ToList();
        }
    }
}
