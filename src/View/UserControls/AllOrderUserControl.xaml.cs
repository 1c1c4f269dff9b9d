/*
 * Code-behind for a user control that only loads its XAML content, with no logic.
 */
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for AllOrderUserControl.xaml
    /// </summary>
    public partial class AllOrderUserControl : UserControl
    {
        public AllOrderUserControl()
        {
            InitializeComponent();
        }
    }
}
