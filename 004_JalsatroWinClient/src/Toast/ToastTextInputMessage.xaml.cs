/*
 * Code-behind for the text-entry toast: once the control has loaded, it moves keyboard focus to
 * textEntry so the user can type without clicking first.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalsatro.WinClient.Toast
{
    /// <summary>
    /// Interaction logic for ToastTextInputMessage.xaml
    /// </summary>
    public partial class ToastTextInputMessage : UserControl
    {
        public ToastTextInputMessage()
        {
            InitializeComponent();
            Loaded += ToastTextInputMessage_Loaded;
        }

        private void ToastTextInputMessage_Loaded(object sender, RoutedEventArgs e)
        {
            textEntry.Focus();
        }
    }
}
