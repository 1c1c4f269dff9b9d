/*
 * Code-behind for a user control that only loads its XAML content and adds no behavior.
 */
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for AdminRequestUserControl.xaml
    /// </summary>
    public partial class AdminRequestUserControl : UserControl
    {
        public AdminRequestUserControl()
        {
            InitializeComponent();
        }
    }
}
