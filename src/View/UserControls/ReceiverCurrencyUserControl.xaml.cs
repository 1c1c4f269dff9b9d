/*
 * Declares SellerCurrencyUserControl, whose code-behind only builds its XAML-declared visual tree,
 * with no state or logic.
 */
using System.Windows.Controls;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for SellerCurrencyUserControl.xaml
    /// </summary>
    public partial class SellerCurrencyUserControl : UserControl
    {
        public SellerCurrencyUserControl()
        {
            InitializeComponent();
        }
    }
}
