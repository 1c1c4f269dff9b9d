using System.Diagnostics;
using System.Windows;

namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for ForceUpdateWindow.xaml
    /// </summary>
    public partial class ForceUpdateWindow : Window
    {
        private string _updateUrl;

        /// <summary>
        /// The URL is started through the shell, so whatever handler the system has registered for
        /// it opens, usually the default browser.
        /// </summary>
        public ForceUpdateWindow(string url)
        {
            InitializeComponent();
            _updateUrl = url;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // When the URL is null or empty, the click does nothing and the app keeps running.
            if (!string.IsNullOrEmpty(_updateUrl))
            {
                // Open the default browser to the download page
                Process.Start(new ProcessStartInfo
                {
                    FileName = _updateUrl,
                    UseShellExecute = true
                });

                // Close the app completely so the user is forced to install the new version
                Application.Current.Shutdown();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
