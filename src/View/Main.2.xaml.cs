using CommunityToolkit.Mvvm.Messaging;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using taxpayer_terminal.ViewModels;
using taxpayer_terminal.Services;
using WpfColor = System.Windows.Media.Color;

namespace taxpayer_terminal.View
{
    public partial class Main : Window
    {
        private MainViewModel mainViewModel;

        public Main()
        {
            InitializeComponent();
            this.Loaded += Main_Loaded;

            // mainViewModel is never assigned in this class, so the spinner receives its default
            // value here.
            AppSpinner.Initialize(mainViewModel);
        }
        private async void Main_Loaded(object sender, RoutedEventArgs e)
        {
            // Pre-initialize WebView2 with a local user data folder to avoid
            // slow/failing attempts to write to Program Files when invoked on demand.
            try
            {
                // Per-user local folder, writable without elevation, so WebView2 can store its
                // profile data.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TaxpayerTerminal", "WebView2");

                // Folder creation runs off the UI thread so slow disk access does not freeze the
                // window while it loads.
                await Task.Run(() => Directory.CreateDirectory(userDataFolder));

                // Create environment once so later usage is fast and consistent.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            }
            catch (Exception ex)
            {
                // Initialization issues must not crash the app.
               
            }
        }

    }
}
