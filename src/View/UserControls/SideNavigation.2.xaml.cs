/*
 * Code-behind for the side navigation control; the constructor only calls InitializeComponent to
 * build the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for SideNavigation.xaml
    /// </summary>
    public partial class SideNavigation : UserControl
    {
        public SideNavigation()
        {
            InitializeComponent();
        }

    }
}
