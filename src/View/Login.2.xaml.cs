using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Window
    {
        CancellationTokenSource _loginTimeoutToken;

        /// <summary>
        /// Starts idle tracking in login mode before the version check runs, so tracking is active
        /// even if the check later shuts the app down.
        /// </summary>
        public Login()
        {
            InitializeComponent();
            IdleManager.Instance.Start(IdleMode.Login);
            // Not awaited, so the window keeps constructing while the check runs; a thrown
            // exception here is not observed by the constructor.
            CheckForUpdates();
        }

        //--------PASWORD PLACEHOLDER------------

        // Event Handler for Password text check
        private void UserPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The sender is the PasswordBox, so we can directly access PlaceholderText
            if (sender is PasswordBox pb)
            {
                // Find the placeholder TextBlock by its Name in the Template
                TextBlock placeholder = pb.Template.FindName("PlaceholderText", pb) as TextBlock;

                if (placeholder != null)
                {
                    // Placeholder shows only while the password is empty; a template without a
                    // PlaceholderText element is silently ignored.
                    placeholder.Visibility = string.IsNullOrEmpty(pb.Password) ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // Forces WPF to re-evaluate command CanExecute, since password changes raise no bound
            // property change that would do it.
            CommandManager.InvalidateRequerySuggested();
        }

        // Event Handler for Username Text check (Needed for TextBox)
        private void Username_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;

            if (tb != null)
            {
                TextBlock placeholder = tb.Template.FindName("PlaceholderText", tb) as TextBlock;
                if (placeholder != null)
                {
                    placeholder.Visibility = string.IsNullOrEmpty(tb.Text)
                                             ? Visibility.Visible
                                             : Visibility.Collapsed;
                }
            }
            // We don't need the requery suggestion here since there is no associated command to re-evaluate.
        }

        //--CHECK IF APPLICATION REQUIRES UPDATE
        public string GetLocalVersion()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }

        public async Task CheckForUpdates()
        {
            DatabaseService VcSring = new DatabaseService();
            var versions = await VcSring.GetVersionControlAsync();


            Version v1 = new Version(GetLocalVersion());
            // Version parsing throws if MIN_REQUIRED_VERSION is null or not in dotted numeric
            // form.
            Version v2 = new Version(versions.MIN_REQUIRED_VERSION);

            // Comparison is numeric per part, so 2.10.0 counts as newer than 2.9.0.
            if (v1 < v2)
            {
                ForceUpdateWindow ff = new ForceUpdateWindow(versions.UPDATE_URL);
                // The user must close the update window before shutdown, so it always appears when
                // the local version is below the minimum.
                ff.ShowDialog(); // Blocking

                Application.Current.Shutdown();
                return;
            }
        }
        //--CHECK IF APPLICATION REQUIRES UPDATE

        private void Username_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the placeholder check once on load, because TextChanged does not fire for the
            // initial text.
            Username_TextChanged(sender, null);
        }
    }
}
