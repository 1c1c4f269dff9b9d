/*
 * Holds one item name with its quantity, a double so fractions fit.
 */
namespace taxpayer_terminal.ViewModels
{
    public class SoldItemRow
    {
        public string ItemName { get; set; }
        public double Quantity { get; set; }
    }
}
