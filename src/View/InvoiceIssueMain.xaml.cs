/*
 * Opens a window whose content comes from its XAML markup; the code-behind only initializes it.
 */
using System.Windows;
using System.Windows.Controls;
using taxpayer_terminal.Models;
using taxpayer_terminal.View;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class InvoiceIssueMain : Window
    {
        public InvoiceIssueMain()
        {
            InitializeComponent();
        }
    }
}
