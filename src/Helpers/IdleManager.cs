/*
 * Tracks user inactivity with a single DispatcherTimer that mouse movement or key presses routed
 * through any Window restart while tracking is on. Start picks the timeout by mode: 3 minutes at
 * login, 20 once logged in. When it expires, login mode shuts the application down. Logged-in mode
 * first shows a warning dialog, then SafeLogout clears the session and replaces every window with
 * a fresh login window.
 */
using System.Windows;
using System.Windows.Threading;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.View;

namespace taxpayer_terminal.Helpers
{
    public enum IdleMode
    {
        Login,
        LoggedIn
    }

    public class IdleManager
    {
        private static IdleManager _instance;
        /// <summary>
        /// The instance is created lazily on first access, and the constructor is private. The
        /// class handlers are therefore registered once, and each activity event restarts the timer
        /// only once.
        /// </summary>
        public static IdleManager Instance => _instance ??= new IdleManager();

        private DispatcherTimer _timer;
        /// <summary>
        /// Timer_Tick reads this to choose between shutting down and logging out; only Start sets
        /// it.
        /// </summary>
        private IdleMode _mode = IdleMode.LoggedIn;
        /// <summary>
        /// Gates ResetTimer and Timer_Tick, so activity or expiry after Stop has no effect.
        /// </summary>
        private bool _isRunning;

        private IdleManager()
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(20)
            };

            _timer.Tick += Timer_Tick;

            // Register ONE global event handler ONLY
            EventManager.RegisterClassHandler(
                typeof(Window),
                UIElement.MouseMoveEvent,
                new System.Windows.Input.MouseEventHandler(ResetTimer),
                true);

            // Passing true for handledEventsToo means mouse and key events that controls already
            // marked handled still count as activity.
            EventManager.RegisterClassHandler(
                typeof(Window),
                UIElement.KeyDownEvent,
                new System.Windows.Input.KeyEventHandler(ResetTimer),
                true);
        }

        // START TIMER
        public void Start(IdleMode mode = IdleMode.LoggedIn)
        {
            _mode = mode;

            // Stopping before changing Interval makes the restarted timer count the full new
            // period from now.
            _timer.Stop();

            if (mode == IdleMode.Login)
                _timer.Interval = TimeSpan.FromMinutes(3);
            else
                _timer.Interval = TimeSpan.FromMinutes(20);

            _isRunning = true;
            _timer.Start();
        }

        // STOP TIMER
        public void Stop()
        {
            _isRunning = false;
            _timer.Stop();
        }

        // RESET ON USER ACTIVITY
        private void ResetTimer(object sender, EventArgs e)
        {
            // Ignore activity while stopped, otherwise a mouse move would restart a timer that
            // Stop or a logout halted.
            if (!_isRunning) return;

            // Stop then Start restarts the countdown from zero. In logged-in mode, for example,
            // the timeout falls 20 minutes after the latest mouse move or key press.
            _timer.Stop();
            _timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stop first so the timer cannot tick again while the shutdown or the warning dialog
            // is in progress.
            _timer.Stop();

            if (!_isRunning) return;

            if (_mode == IdleMode.Login)
            {
             // At the login screen there is no session to end, so expiry closes the application.
             Application.Current.Shutdown();
                return;
            }
            else
            {
                PerformLogout();
            }
        }

        private void PerformLogout()
        {
            Stop(); // ⚠️ prevent repeated logout
            // The 30-second warning comes first; "keep working" starts a new idle period.
            if (InactivityDialog.ShowInactivityWarning())
            {
                // Returning skips SafeLogout; Start sets _isRunning again and restores the
                // 20-minute interval.
                Start(IdleMode.LoggedIn);
                return;
            }
            SafeLogout();
        }

        /// <summary>
        /// Static and public, so it can run without an idle timeout. Instance.Stop keeps the timer
        /// from firing on the new login screen.
        /// </summary>
        public static void SafeLogout()
        {
            // STOP TIMERS AND TASKS
            Instance.Stop();

            // GLOBAL SESSION CLEANUP
            UserSession.Logout();

            // CREATE LOGIN FIRST
            var login = new global::taxpayer_terminal.View.Login();

            // CLOSE ALL OTHER WINDOWS
            foreach (Window w in Application.Current.Windows.OfType<Window>().ToList())
            {
                // ToList snapshots the collection because closing windows changes it. The login
                // window already belongs to Application.Current.Windows, so it must be skipped,
                // and its existence keeps the window count above zero while the others close.
                if (w != login)
                {
                    w.Hide();  // instantly hide
                    w.Close(); // then close
                }
            }

            // SET AS MAIN LOGIN
            Application.Current.MainWindow = login;

            // The old windows are already closed here, so the new login window is the only one
            // shown.
            login.Show();
        }
    }
}
