/*
 * Base for the view models here. It provides property-change notification, a lazily created
 * log4net logger named after the runtime type, a loading flag, a close-view event and progress
 * reporting, plus virtual hooks that subclasses override for showing and closing views.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using log4net;
using Jalsatro.WinClient.ViewModels.Properties;

namespace Jalsatro.WinClient.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private ILog _log;

        private bool _isLoading;

        public class CloseViewEventArgs : EventArgs
        {
            public static readonly CloseViewEventArgs Empty = new CloseViewEventArgs();
        }
        
        protected ILog Log 
        {
            get
            {
                // Created on first use with GetType(), so each subclass logs under its own type
                // name.
                return _log ?? (_log = log4net.LogManager.GetLogger(GetType()));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            protected set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        public event EventHandler<CloseViewEventArgs> CloseView;
        protected virtual void OnCloseView(CloseViewEventArgs e)
        {
            var handler = CloseView;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Starts with an empty handler, so OnProgressChanged can invoke it without a null check.
        /// </summary>
        public event Action<double> ProgressChanged = e => { };

        public virtual bool SupportsProgress
        {
            get
            {
                return false;
            }
        }

        protected bool IsInDesignMode
        {
            get
            {
                var prop = DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(DependencyObject));
                // The WPF designer overrides this property's default to true; in a running
                // application the default is false.
                return (bool)prop.Metadata.DefaultValue;
            }
        }

        public virtual void ViewShown()
        {
        }

        public virtual bool ViewClosing()
        {
            return true;
        }

        protected virtual void OnProgressChanged(double progress)
        {
            ProgressChanged(progress);
        }
    }
}
