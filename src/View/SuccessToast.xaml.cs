/*
 * Shows a non-modal toast in the bottom-right corner of the work area that plays the
 * ToastAnimation storyboard and closes itself when it completes.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace taxpayer_terminal.View
{
    public partial class SuccessToast : Window
    {
        public SuccessToast(string message)
        {
            InitializeComponent();
            MessageText.Text = message;

            // Position at bottom-right (similar to notification systems)
            this.Left = SystemParameters.WorkArea.Width - this.Width - 20;
            this.Top = SystemParameters.WorkArea.Height - this.Height - 20;

            this.Loaded += (s, e) =>
            {
                var storyboard = (Storyboard)this.Resources["ToastAnimation"];
                storyboard.Completed += (s2, e2) => this.Close();
                storyboard.Begin(this);
            };
        }

        public static void Show(string message)
        {
            // Returns at once; the toast closes itself after the animation.
            new SuccessToast(message).Show();
        }

        private void ToastWindow_Loaded(object s, RoutedEventArgs e) 
        { 
            var storyboard = (Storyboard)this.Resources["ToastAnimation"];
            storyboard.Completed += (s2, e2) => this.Close();
            storyboard.Begin(this); 
        }
    }
}
