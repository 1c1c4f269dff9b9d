/*
 * User control whose code only loads its XAML layout, so any behaviour comes from that markup.
 */
using System.Windows;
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
