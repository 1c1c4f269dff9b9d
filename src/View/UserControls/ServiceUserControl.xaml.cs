/*
 * Code-behind for a product list whose edit buttons read the row's TelProduct from the button's
 * DataContext and open AddServiceWindow as a modal dialog for that product.
 */
using System.Windows;
using System.Windows.Controls;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for ServiceUserControl.xaml
    /// </summary>
    public partial class ServiceUserControl : UserControl
    {
        public ServiceUserControl()
        {
            InitializeComponent();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            // Inside a row template the button inherits the row item as DataContext, so the
            // clicked row's product is found without reading the list selection.
            TelProduct product = btn.DataContext as TelProduct;

            if (product != null)
            {
                // AddServiceWindow receives the row's own TelProduct object along with the value
                // 4; ShowDialog blocks until the window closes.
                var Products_Page = new AddServiceWindow(4, product);

                if (Products_Page.ShowDialog() == true)
                {
                    var updatedProduct = btn.DataContext;
                }
            }
        }

        private void BtnDeleteRow_Click(object sender, RoutedEventArgs e)
        {
            BtnEdit_Click(sender, e);
        }
    }
}
