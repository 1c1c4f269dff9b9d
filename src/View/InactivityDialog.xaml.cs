/*
 * Shows a modal 30-second countdown warning and reports whether the user chose to keep working.
 * The constructor starts a one-second DispatcherTimer whose ticks lower the counter and refresh
 * TxtCountdown. Reaching zero closes the dialog with a false result, while the keep-working button
 * stops the timer and closes with true. ShowInactivityWarning wraps construction and ShowDialog
 * into one boolean call.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for InactivityDialog.xaml
    /// </summary>
    public partial class InactivityDialog : Window
    {
        private DispatcherTimer? _autoLogoutTimer;
        private int _secondsRemaining = 30;

        public InactivityDialog()
        {
            InitializeComponent();
            StartCountdown();
            // Stops the timer however the window closes, including the title-bar button, so no
            // tick runs after closing.
            Closed += (s, e) => _autoLogoutTimer?.Stop();
        }

        private void StartCountdown()
        {
            _autoLogoutTimer = new DispatcherTimer();
            _autoLogoutTimer.Interval = TimeSpan.FromSeconds(1);
            _autoLogoutTimer.Tick += AutoLogoutTimer_Tick;
            _autoLogoutTimer.Start();
        }

        private void AutoLogoutTimer_Tick(object sender, EventArgs e)
        {
            // Decrementing before display means the first tick shows 29 and the thirtieth tick
            // reaches 0 and ends the dialog.
            _secondsRemaining--;
            TxtCountdown.Text = _secondsRemaining.ToString();

            if (_secondsRemaining <= 0)
            {
                _autoLogoutTimer.Stop();
                DialogResult = false; // False indicates they did NOT want to keep working
                this.Close();
            }
        }

        private void KeepWorking_Click(object sender, RoutedEventArgs e)
        {
            // Stop the guillotine!
            if (_autoLogoutTimer != null)
            {
                _autoLogoutTimer.Stop();
            }

            DialogResult = true; // True indicates they want to keep working
            this.Close();
        }

        public static bool ShowInactivityWarning()
        {
            InactivityDialog dialog = new InactivityDialog();
            bool? result = dialog.ShowDialog();
            // Closing by any other route leaves the result null, which counts as false here.
            return result == true;
        }
    }
}
