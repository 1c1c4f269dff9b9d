/*
 * Checks one invoice line's arithmetic: the gross amount, the discount taken off it, tax on the
 * rest and the final total.
 */
using taxpayer_terminal.Models;
using Xunit;

namespace taxpayer_terminal.Tests
{
    public class InvoiceLineTests
    {
        [Fact]
        public void LineTotals_SubtractDiscountThenChargeTaxOnTheRest()
        {
            // Worked values: 3 × 300 = 900, minus 100 discount gives 800. Tax of 15% on 800 is
            // 120, so the total is 920.
            var line = new InvoiceDetail { Quantity = 3, Price = 300, DisCount = 100, TaxRate = 15, multi = 1, divi = 1 };

            Assert.Equal(900m, line.TotalAMOUNT);
            Assert.Equal(800m, line.Totaldis);
            Assert.Equal(120m, line.TotalTAX);
            Assert.Equal(920m, line.INVTOTAL);
        }
    }
}
