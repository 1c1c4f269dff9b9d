/*
 * Code-behind for the side navigation control; the constructor just builds the XAML-defined
 * content through InitializeComponent, with no other behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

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
