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
