/*
 * Code-behind for the projects template, which shows a footer button that jumps to the unsynced
 * projects section of a list box. The list box's Tag holds that button, and the clicked element's
 * Tag points back to the list or to an element inside it. When the list loads, its inner
 * ScrollViewer gets Loaded and ScrollChanged handlers, and each event recomputes whether the
 * button should show. A click scrolls the list to the unsynced section.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jalsatro.WinClient.Controls;
using Jalsatro.WinClient.Extensions;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient.DataTemplates
{
    public partial class ProjectsTemplate
    {
        private void ViewUnsyncedProjectsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag names the target. If that target is not the list itself,
            // the nearest ListBox above it in the visual tree is used.
            var button = (e.Source as FrameworkElement)?.Tag as FrameworkElement;
            var listBox = button is ListBox
              ? (button as ListBox)
              : button.FindAncestor<ListBox>();
            listBox.ScrollToUnsyncedSection();
        }

        private void ScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            SetFooterNavVisibility(e.Source as ScrollViewer);
        }

        private void ScrollViewer_OnLoaded(object sender, RoutedEventArgs e)
        {
            SetFooterNavVisibility(e.Source as ScrollViewer);
        }

        private static void SetFooterNavVisibility(ScrollViewer scrollViewer)
        {
            var parent = scrollViewer?.FindAncestor<ListBox>();
            var button = parent?.Tag as FrameworkElement;
            if (button == null) return;

            // With no unsynced items there is nothing to jump to, so the button hides whatever the
            // scroll position.
            if (!parent.Items.OfType<UnsyncedProjectItemViewModel>().Any())
            {
                button.Visibility = Visibility.Collapsed;
                return;
            }

            // The predicate picks items with a SortIndex of at least 2 or that are unsynced
            // projects. If any of their containers overlaps the visible area, the button hides;
            // otherwise it shows.
            var itemsOnScreen = parent.GetProjectItemContainer<ProjectItemViewModelBase>((s) =>
                    s.SortIndex >= 2 ||
                    s is UnsyncedProjectItemViewModel)
                .Any((c) =>
                {
                    // Maps the container's own bounds into the viewer's coordinates so both
                    // rectangles share one origin. Rect.Intersect returns Rect.Empty when they do
                    // not overlap.
                    var bounds = c.TransformToAncestor(scrollViewer)
                      .TransformBounds(new Rect(new Point(0, 0), c.RenderSize));
                    return Rect.Intersect(new Rect(new Point(0, 0), scrollViewer.RenderSize), bounds) != Rect.Empty;
                });

            button.Visibility = !itemsOnScreen ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AllProjectsList_Loaded(object sender, RoutedEventArgs e)
        {
            var listBox = e.Source as ListBox;
            if (listBox == null)
            {
                return;
            }

            // Removed first so that repeated calls through ListSizeChanged never attach the size
            // handler more than once.
            listBox.SizeChanged -= ListSizeChanged;
            
            var scrollViewer = listBox.FindChildren<ScrollViewer>().FirstOrDefault();
            if (scrollViewer == null)
            {
                // The ScrollViewer may not be generated yet. The next size change calls back into
                // this method to try again.
                listBox.SizeChanged += ListSizeChanged;
                return;
            }

            scrollViewer.Loaded += ScrollViewer_OnLoaded;
            scrollViewer.ScrollChanged += ScrollViewer_OnScrollChanged;
        }

        private void ListSizeChanged(object sender, SizeChangedEventArgs e)
        {
            AllProjectsList_Loaded(sender, e);
        }
    }
}
