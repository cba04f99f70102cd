using System.Windows;
using System.Windows.Controls;

namespace Jalsatro.WinClient.Toast
{
    /// <summary>
    /// Interaction logic for ToastYesNoMessage.xaml
    /// </summary>
    public partial class ToastYesNoMessage : UserControl
    {
        public ToastYesNoMessage()
        {
            InitializeComponent();

            // Lift off the bottom of the screen to avoid the task bar
            var margin = SystemParameters.PrimaryScreenHeight - SystemParameters.WorkArea.Height;
            Margin = new Thickness(0, 0, 0, margin);
        }
    }
}
