/*
 * A short-lived error message window placed in the bottom-right corner of the work area; once
 * loaded it starts the ToastAnimation storyboard from its resources and closes itself when the
 * storyboard completes.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace taxpayer_terminal.View;

public partial class ErrorToast : Window
{
    public ErrorToast(string message)
    {
        InitializeComponent();
        MessageText.Text = message;

        // موقع التوست
        Left = SystemParameters.WorkArea.Width - Width - 20;
        // The window sits 20 pixels from the work area's right and bottom edges; for example, a
        // 1920×1040 work area and a 300×80 window give Left 1600 and Top 940.
        Top = SystemParameters.WorkArea.Height - Height - 20;

        Loaded += (s, e) => {
            var fadeOut = (Storyboard)Resources["ToastAnimation"];
            fadeOut.Completed += (s2, e2) => Close();
            fadeOut.Begin(this);
        };
    }

    public static void Show(string message)
    {
        // Dispatcher.Invoke creates and shows the toast on the UI thread, so Show can be called
        // from worker threads.
        Application.Current.Dispatcher.Invoke(() =>
        {
            new ErrorToast(message).Show();
        });
    }

    /// <summary>
    /// When wired to an event, this runs the same fade-and-close sequence as the Loaded handler.
    /// </summary>
    private void StartFadeOut(object s, RoutedEventArgs e)
    {
        var fadeOut = (Storyboard)Resources["ToastAnimation"];
        fadeOut.Completed += (s2, e2) => Close();
        fadeOut.Begin(this);
    }
}
