/*
 * Modal prompt that collects a free-text reason; the caller sets the title and header, shows it,
 * and reads ResponseText when the dialog result is true.
 */
using System.Windows;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class ReasonDialog : Window
    {
        public string WindowTitle { get; set; }
        public string ContentHeader { get; set; }
        public string ResponseText { get; private set; }

        public ReasonDialog()
        {
            InitializeComponent();
            // Bindings read this window's own properties, which raise no change notification, so
            // set them before showing.
            this.DataContext = this;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ResponseText = TxtReason.Text;
            // Blank or whitespace-only input keeps the dialog open, though ResponseText already
            // holds it.
            if (string.IsNullOrWhiteSpace(ResponseText)) return;
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
