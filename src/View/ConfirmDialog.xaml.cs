/*
 * A modal yes/no prompt: Show builds the dialog with the message, blocks until it closes, and
 * returns true only when Yes set DialogResult to true.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace taxpayer_terminal.View;

public partial class ConfirmDialog : Window, IComponentConnector
{
    public ConfirmDialog(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    public static bool Show(string message)
    {
        var dialog = new ConfirmDialog(message);
        dialog.ShowDialog();
        // Closing the window any other way, such as with the title-bar close button, leaves
        // DialogResult null, which counts as No.
        return dialog.DialogResult == true;
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
