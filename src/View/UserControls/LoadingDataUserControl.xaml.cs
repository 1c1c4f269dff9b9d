/*
 * A user control whose code-behind only builds the visual tree declared in its XAML, holding no
 * state.
 */
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for LoadingDataUserControl.xaml
    /// </summary>
    public partial class LoadingDataUserControl : UserControl
    {
        public LoadingDataUserControl()
        {
            InitializeComponent();
        }
    }
}
