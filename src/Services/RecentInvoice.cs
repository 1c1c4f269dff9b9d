/*
 * Holds a recent invoice's display amount, numeric total, optional customer name and date.
 */
namespace taxpayer_terminal.Services
{
    public class RecentInvoice
    {
        public string DisplayAmount { get; set; }
        public string? CustomerName { get; set; }
        public double TotalAmount { get; set; }
        public DateTime InvoiceDate { get; set; }
    }
}
