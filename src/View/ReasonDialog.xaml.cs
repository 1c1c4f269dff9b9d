using System.Windows;

namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for ReasonDialog.xaml
    /// </summary>
    public partial class ReasonDialog : Window
    {
        // Properties to set the header text when opening the window
        public string WindowTitle { get; set; }
        public string ContentHeader { get; set; }

        // Property to return the typed text
        public string ResponseText { get; private set; }

        public ReasonDialog()
        {
            InitializeComponent();
            // Set once the window loads, after the caller has set WindowTitle and ContentHeader, so
            // the XAML bindings read the caller's values.
            Loaded += (s, e) => this.DataContext = this;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ResponseText = TxtReason.Text;

            // Blank or whitespace-only input keeps the dialog open. ResponseText still holds the
            // raw, untrimmed text.
            if (string.IsNullOrWhiteSpace(ResponseText)) return;

            this.DialogResult = true; // Closes window and returns 'true'
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false; // Closes window and returns 'false'
        }
    }
}
