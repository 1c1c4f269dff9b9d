/*
 * Code-behind for the unit control; its constructor only loads the control's XAML layout.
 */
using System.Windows.Controls;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for UnitUserControl.xaml
    /// </summary>
    public partial class UnitUserControl : UserControl
    {
        public UnitUserControl()
        {
            InitializeComponent();
        }
    }
}
