using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for StaffUserControl.xaml
    /// </summary>
    public partial class StaffUserControl : UserControl
    {
        /// <summary>
        /// Builds the staff view from XAML; no code-behind logic.
        /// </summary>
        public StaffUserControl()
        {
            InitializeComponent();
        }
    }
}
