using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient
{
    /// <summary>
    /// A window for one view model; it closes when the view model asks, and asks it before closing.
    /// </summary>
    public partial class HostWindow : Window
    {
        private BaseViewModel _viewModel;

        public HostWindow()
        {
            InitializeComponent();
        }

        public BaseViewModel ViewModel
        {
            get { return _viewModel; }
            set
            {
                if (_viewModel != null)
                    _viewModel.CloseView -= OnCloseView;
                _viewModel = value;
                DataContext = value;
                if (value != null)
                    value.CloseView += OnCloseView;
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            _viewModel?.ViewShown();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = _viewModel != null && !_viewModel.ViewClosing();
            base.OnClosing(e);
        }

        private void OnCloseView(object sender, BaseViewModel.CloseViewEventArgs e)
        {
            Dispatcher.Invoke(Close);
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var login = _viewModel as AuthenticateViewModel;
            if (login != null)
                login.Password = ((PasswordBox)sender).SecurePassword;
        }
    }
}
