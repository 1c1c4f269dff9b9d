/*
 * Opens the main window and, once it has loaded, creates a per-user WebView2 data folder under
 * local application data and builds a WebView2 environment that uses it; any exception in either
 * step is caught and ignored.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Services;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View
{
    public partial class Main : Window
    {
        private MainViewModel mainViewModel;
        public Main()
        {
            InitializeComponent();
            Loaded += Main_Loaded;
            AppSpinner.Initialize(mainViewModel);
        }
        private async void Main_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TaxpayerTerminal", "WebView2");

                // Folder creation runs on a thread pool thread; CreateDirectory does nothing if
                // the folder already exists.
                await Task.Run(() => Directory.CreateDirectory(userDataFolder));

                await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            }
            catch (Exception)
            {
            }
        }
    }
}
