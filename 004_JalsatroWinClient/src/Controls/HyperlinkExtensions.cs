using System.Windows;

namespace Jalsatro.WinClient.Controls
{
    /// <summary>
    /// CloseAfterLaunch on a hyperlink closes the popup once its link has been opened.
    /// </summary>
    public static class HyperlinkExtensions
    {
        public static readonly DependencyProperty CloseAfterLaunchProperty =
            DependencyProperty.RegisterAttached("CloseAfterLaunch", typeof(bool), typeof(HyperlinkExtensions), new PropertyMetadata(false));

        public static bool GetCloseAfterLaunch(DependencyObject element)
        {
            return element != null && (bool)element.GetValue(CloseAfterLaunchProperty);
        }

        public static void SetCloseAfterLaunch(DependencyObject element, bool value)
        {
            element.SetValue(CloseAfterLaunchProperty, value);
        }
    }
}
