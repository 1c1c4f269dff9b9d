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

            // Position: Bottom Right of the screen
            this.Left = SystemParameters.WorkArea.Width - this.Width - 20;
            // Uses work-area size without its offset, placing the toast 20 px in from the
            // bottom-right on the primary screen.
            this.Top = SystemParameters.WorkArea.Height - this.Height - 20;

            // Auto-Close Logic (Run animation then close)
            this.Loaded += (s, e) =>
            {
                // The storyboard is started after Loaded because the window and its resources must
                // exist before it begins.
                Storyboard sb = (Storyboard)this.Resources["ToastAnimation"];
                // The window closes by itself when the animation completes; no timer is used.
                sb.Completed += (s2, e2) => this.Close();
                sb.Begin(this);
            };
        }

        // Static Helper to show it easily
        public static void Show(string message)
        {
            // Show non-modal (allows clicking main window)
            new SuccessToast(message).Show();
        }
    }
}
