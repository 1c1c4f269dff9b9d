/*
 * A user control whose code-behind only builds its XAML-declared visual tree; it holds no state or
 * logic.
 */
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for LoadingUserControl2.xaml
    /// </summary>
    public partial class LoadingUserControl2 : UserControl
    {
        public LoadingUserControl2()
        {
            InitializeComponent();
        }
    }
}
