/*
 * Shows a list of validation messages in a modal window; the static Show blocks the caller until
 * the user closes it.
 */
using System.Collections.Generic;
using System.Windows;

namespace taxpayer_terminal.View
{
    // Dedicated Validation Window
    public partial class ValidationErrorDialog : Window
    {
        // Bind the Errors Source in Constructor
        public ValidationErrorDialog(List<string> errors)
        {
            InitializeComponent();
            // The list is bound as given, one row per message.
            ErrorsList.ItemsSource = errors;
        }

        public static void Show(List<string> errors)
        {
            new ValidationErrorDialog(errors).ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
