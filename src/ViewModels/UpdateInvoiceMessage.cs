/*
 * Carries a single TelInvoice, set once at construction and exposed read-only.
 */
using taxpayer_terminal.Models;

namespace taxpayer_terminal.ViewModels
{
    public class UpdateInvoiceMessage
    {
        public TelInvoice Invoice { get; }

        public UpdateInvoiceMessage(TelInvoice invoice)
        {
            Invoice = invoice;
        }
    }
}
