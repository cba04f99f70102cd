/*
 * Holds the child view models of the activity area and one visibility flag per panel, each raising
 * a change only when its value actually changes. Turning the samples or plugins panel on also
 * calls that child's ViewShown hook, so the child can react each time its panel appears.
 */
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
    public class ActivityViewModel : BaseViewModel
    {
        private bool _showNotifications;

        private bool _showSamples;

        private bool _showPlugins;

        /// <summary>
        /// The child view models are assigned from outside after construction; the ShowSamples and
        /// ShowPlugins setters use null-conditional calls, so they still work while a child is
        /// null.
        /// </summary>
        public ProjectsViewModel Projects { get; set; }

        public SamplesViewModel Samples { get; set; }

        public DownloadsViewModel Downloads { get; set; }

        public SaveDescriptionViewModel SaveDescriptionViewModel { get; set; }

        public PluginsViewModel Plugins { get; set; }
        
        public bool ShowNotifications
        {
            get
            {
                return _showNotifications;
            }
            set
            {
                if (_showNotifications == value)
                {
                    return;
                }

                _showNotifications = value;
                OnPropertyChanged();
            }
        }

        public bool ShowProjects
        {
            get
            {
                return _showProjects;
            }
            set
            {
                if (_showProjects == value)
                {
                    return;
                }

                _showProjects = value;
                OnPropertyChanged();
            }
        }

        public bool ShowSamples
        {
            get
            {
                return _showSamples;
            }
            set
            {
                if (_showSamples == value)
                {
                    return;
                }

                _showSamples = value;

                // ViewShown runs only on a false-to-true change and before the change is raised,
                // so the child is told first; hiding the panel calls nothing.
                if (_showSamples)
                {
                    Samples?.ViewShown();
                }

                OnPropertyChanged();
            }
        }

        public bool ShowPlugins
        {
            get
            {
                return _showPlugins;
            }
            set
            {
                if (_showPlugins == value)
                {
                    return;
                }

                _showPlugins = value;

                if (_showPlugins)
                {
                    Plugins?.ViewShown();
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true, so the projects panel is the one shown on creation while the other flags
        /// start false.
        /// </summary>
        private bool _showProjects = true;

    }
}
