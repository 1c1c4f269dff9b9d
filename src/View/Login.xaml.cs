/*
 * Drives the login window: the constructor starts the idle manager in login mode and starts a
 * version check without awaiting it, while the handlers keep a masked PasswordBox and a plain
 * TextBox holding the same password, swap which one is shown, and show each field's template
 * placeholder only while that field is empty. If the database's minimum version is above the
 * assembly's version, a modal update window opens and the application then shuts down.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class Login : Window
    {
        private CancellationTokenSource _loginTimeoutToken;

        public Login()
        {
            InitializeComponent();
            IdleManager.Instance.Start(IdleMode.Login);
            // Not awaited, so the window can appear before the check ends and can still shut down
            // afterwards.
            _ = CheckForUpdates();
        }

        private bool _isPasswordVisible = false;

        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            _isPasswordVisible = !_isPasswordVisible;

            if (_isPasswordVisible)
            {
                // Switch to Visible Text
                UserPasswordBox.Visibility = Visibility.Collapsed;
                // Text is copied while the TextBox is still collapsed, so its TextChanged handler
                // does not push the same value back into the PasswordBox.
                VisiblePasswordBox.Text = UserPasswordBox.Password;
                VisiblePasswordBox.Visibility = Visibility.Visible;

                // Force placeholder visibility update
                VisiblePasswordBox.ApplyTemplate();
                // Called directly with null args to set the placeholder for the copied text; the
                // handler never reads its args.
                VisiblePasswordBox_TextChanged(VisiblePasswordBox, null);

                // Update Icon Path
                EyeSlash.Visibility = Visibility.Visible;
            }
            else
            {
                // Switch to Hidden Password
                UserPasswordBox.Password = VisiblePasswordBox.Text;
                VisiblePasswordBox.Visibility = Visibility.Collapsed;
                UserPasswordBox.Visibility = Visibility.Visible;

                // Update Icon Path
                EyeSlash.Visibility = Visibility.Collapsed;
            }

            // Makes WPF re-query CanExecute so command-bound controls reflect the swapped field.
            CommandManager.InvalidateRequerySuggested();
        }

        private void VisiblePasswordBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (VisiblePasswordBox.Visibility == Visibility.Visible)
            {
                UserPasswordBox.Password = VisiblePasswordBox.Text;
            }


            // Applying the template first lets FindName locate the placeholder even before the box
            // has rendered; otherwise it can return null and the placeholder is left unchanged.
            VisiblePasswordBox.ApplyTemplate();
            TextBlock placeholder = VisiblePasswordBox.Template.FindName("PlaceholderText", VisiblePasswordBox) as TextBlock;
            if (placeholder != null)
            {
                placeholder.Visibility = string.IsNullOrEmpty(VisiblePasswordBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            CommandManager.InvalidateRequerySuggested();
        }

        private void UserPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                TextBlock placeholder = passwordBox.Template.FindName("PlaceholderText", passwordBox) as TextBlock;
                if (placeholder != null)
                {
                    placeholder.Visibility = string.IsNullOrEmpty(passwordBox.Password)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
            CommandManager.InvalidateRequerySuggested();
        }

        private void Username_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                TextBlock placeholder = textBox.Template.FindName("PlaceholderText", textBox) as TextBlock;
                if (placeholder != null)
                {
                    placeholder.Visibility = string.IsNullOrEmpty(textBox.Text)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
        }

        public string GetLocalVersion()
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        public async Task CheckForUpdates()
        {
            DatabaseService _db = new DatabaseService();
            VersionControlInfo info = await _db.GetVersionControlAsync();

            // System.Version compares part by part: local 2.3.1 against required 2.4.0 is lower at
            // the minor part and forces the update.
            Version localVersion = new Version(GetLocalVersion());
            Version requiredVersion = new Version(info.MIN_REQUIRED_VERSION);

            // Compare versions (Major.Minor.Build)
            if (localVersion < requiredVersion)
            {
                // Force update
                var updateWindow = new ForceUpdateWindow(info.UPDATE_URL);
                updateWindow.ShowDialog();
                // Runs only after the modal update window has closed.
                Application.Current.Shutdown();
            }


        }

        private void Username_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the placeholder check once the template exists, so a box that loads empty shows
            // its placeholder.
            Username_TextChanged(sender, null);
        }
    }
}
