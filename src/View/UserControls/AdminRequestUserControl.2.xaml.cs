/*
 * User control whose code only loads its XAML layout.
 */
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    public partial class AdminRequestUserControl : UserControl
    {
        public AdminRequestUserControl()
        {
            InitializeComponent();
        }
    }
}
