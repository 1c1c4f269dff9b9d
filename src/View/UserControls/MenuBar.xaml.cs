using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for MenuBar.xaml
    /// </summary>
    public partial class MenuBar : UserControl
    {
        /// <summary>
        /// Only runs the generated XAML initialisation and holds no state of its own.
        /// </summary>
        public MenuBar()
        {
            InitializeComponent();            
        }

    }
}
