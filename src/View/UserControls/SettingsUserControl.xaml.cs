/*
 * Code-behind for the settings control; its constructor only loads the XAML-defined layout through
 * InitializeComponent and adds no further logic.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.ViewModels;


namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for SettingsUserControl.xaml
    /// </summary>
    public partial class SettingsUserControl : UserControl
    {
        public SettingsUserControl()
        {
            InitializeComponent();
        }
    }
}
