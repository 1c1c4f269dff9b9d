/*
 * Code-behind for the staff user control; its constructor only loads the control's XAML-defined
 * content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for StaffUserControl.xaml
    /// </summary>
    public partial class StaffUserControl : UserControl
    {
        public StaffUserControl()
        {
            InitializeComponent();
        }
    }
}
