/*
 * WPF window code-behind; its constructor only loads the XAML-defined layout.
 */
using System.Windows;

namespace taxpayer_terminal;

public partial class Dashboard : Window
{
    public Dashboard()
    {
        InitializeComponent();
    }
}
