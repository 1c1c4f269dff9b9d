/*
 * Modal dialog that lists validation error messages; the static Show builds it from a list and
 * waits until the user closes it.
 */
using System.Collections.Generic;
using System.Windows;

namespace taxpayer_terminal.View
{
    public partial class ValidationErrorDialog : Window
    {
        public ValidationErrorDialog(List<string> errors)
        {
            InitializeComponent();
            ErrorsList.ItemsSource = errors;
        }

        // Static helper for cleaner code
        public static void Show(List<string> errors)
        {
            var dlg = new ValidationErrorDialog(errors);
            // Blocks the caller until Close_Click or the window frame closes the dialog.
            dlg.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
