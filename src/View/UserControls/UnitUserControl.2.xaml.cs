/*
 * Code-behind for the unit user control; the constructor only calls InitializeComponent to build
 * the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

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
