/*
 * Holds one buyer name and its total amount as a plain data row.
 */
namespace taxpayer_terminal.ViewModels
{
    public class BuyerRow
    {
        public string BuyerName { get; set; }
        public double TotalAmount { get; set; }
    }
}
