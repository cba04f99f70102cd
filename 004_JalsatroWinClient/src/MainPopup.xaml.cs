using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jalsatro.Messages;
using Jalsatro.WinClient.Controls;
using Jalsatro.WinClient.Extensions;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient
{
    /// <summary>
    /// The tray popup: the activity tabs or the settings of the MainViewModel, and questions for
    /// the user.
    /// </summary>
    public partial class MainPopup : UserControl
    {
        private GenericQueryMessage _query;

        public MainPopup()
        {
            InitializeComponent();
        }

        public MainViewModel ViewModel
        {
            get { return DataContext as MainViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Asks the question over the popup's content; false when another one is still open.
        /// </summary>
        public bool ShowQuery(GenericQueryMessage query)
        {
            if (_query != null)
                return false;
            _query = query;
            QueryText.Text = query.Message;
            QueryPanel.Visibility = Visibility.Visible;
            return true;
        }

        public void ScrollToSynced()
        {
            var list = ProjectList;
            var header = list?.Items.OfType<PlaceholderProjectItemViewModel>().FirstOrDefault(p => p.SortIndex == 0);
            if (header != null)
                list.ScrollIntoView(header);
        }

        public void ScrollToUnsynced()
        {
            ProjectList?.ScrollToUnsyncedSection();
        }

        private ListBox ProjectList => this.FindChildren<ListBox>().FirstOrDefault(l => l.Name == "AllProjectsList");

        /// <summary>
        /// Tells the samples view that the sample it played has ended, and clears its path, so that
        /// playing it again gives the player a new source, which it plays from the start.
        /// </summary>
        private void Sample_MediaEnded(object sender, RoutedEventArgs e)
        {
            var samples = (sender as FrameworkElement)?.DataContext as SamplesViewModel;
            samples?.MediaEndedEvent?.Invoke(sender, e);
            if (samples != null)
                samples.SamplePath = null;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            MediatorFactory.GetMediator().BroadcastMessage(MessageTypes.Dismiss);
        }

        private void QueryYes_Click(object sender, RoutedEventArgs e)
        {
            Answer(true);
        }

        private void QueryNo_Click(object sender, RoutedEventArgs e)
        {
            Answer(false);
        }

        private void Answer(bool answer)
        {
            var query = _query;
            _query = null;
            QueryPanel.Visibility = Visibility.Collapsed;
            query?.CompletionAction(answer);
        }
    }
}
