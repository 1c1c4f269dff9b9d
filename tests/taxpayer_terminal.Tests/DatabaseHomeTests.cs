/*
 * Checks the invoice list and dashboard queries of DatabaseService on invoices added through
 * Db.AddInvoice with chosen amounts, taxes, currencies, statuses, creators, numbers and dates. The
 * list test takes one set of four invoices through paging, creator, buyer TIN, status and date
 * filters, and through per-currency totals for one page and for all pages. The dashboard test adds
 * a cancelled invoice and two invoices sharing a number to show what the day and month figures
 * leave out.
 */
using taxpayer_terminal.Services;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>The invoice list with its filters, paging and currency totals, and the
    /// two dashboards.</summary>
    [Collection("Database")]
    public class DatabaseHomeTests
    {
        private readonly DatabaseService _db = new();

        [Fact]
        public void Invoice_list_pages_filters_and_totals_by_currency()
        {
            var s = Db.NewSeller();
            string seller = s.Seller.ToString();
            Db.AddInvoice(s.Seller, s.Issuer, 200, 34, created: DateTimeOffset.Now.AddDays(-40));
            Db.AddInvoice(s.Seller, s.Admin, 50, 8.5m, status: "CANCEL");
            Db.AddInvoice(s.Seller, s.Issuer, 10, 1.7m, currency: Db.Usd, buyer: "شركة الصحراء", tin: "300000000003");
            Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            Db.SignIn(s.Admin, s.Seller, "seller_admin");

            // Page size 3 over four invoices. Page 1 holds 100, 10 and 50, the newest three, and
            // page 2 only the 200 dated 40 days back, so the list runs newest first.
            var page1 = _db.GetInvoicesPaginated("SALER_ID", seller, pageNumber: 1, pageSize: 3);
            var page2 = _db.GetInvoicesPaginated("SALER_ID", seller, pageNumber: 2, pageSize: 3);
            // Filtering on USER_ID keeps the three invoices of s.Issuer and drops the one of
            // s.Admin.
            var issuerOnly = _db.GetInvoicesPaginated("USER_ID", s.Issuer.ToString());
            // The TIN filter matches part of a number: "0000003" is found inside "300000000003".
            var byTin = _db.GetInvoicesPaginated("SALER_ID", seller, buyerTinFilter: "0000003");
            // ALL_EXCEPT_CANCEL with today as both bounds drops the cancelled 50 and the 200 from
            // 40 days back, which leaves 2.
            var notCancelledToday = _db.GetInvoicesPaginated("SALER_ID", seller, statusFilter: "ALL_EXCEPT_CANCEL", from: DateTime.Today, to: DateTime.Today);

            Assert.Equal(4, page1.TotalCount);
            Assert.Equal(new[] { 100m, 10m, 50m }, page1.Invoices.Select(i => i.Totaldis));
            Assert.Equal(200m, Assert.Single(page2.Invoices).Totaldis);
            Assert.Equal(3, issuerOnly.TotalCount);
            Assert.Equal(("شركة الصحراء", "USD", "$"), (byTin.Invoices[0].BuyerName, byTin.Invoices[0].CurrencyCode, byTin.Invoices[0].CurrencySymbol));
            Assert.Equal(2, notCancelledToday.TotalCount);
            Assert.Equal(new[] { "CANCEL", "ISSUED" }, _db.GetAvailableStatuses().Select(x => x.Value).OrderBy(x => x));

            // Page totals group the page's rows by currency, the cancelled one included: SDG 100 +
            // 50 = 150 and USD 10.
            var pageTotals = _db.GetPageTotalsByCurrency(page1.Invoices);
            // The grand totals skip the cancelled invoice: SDG 200 + 100 = 300 with tax 34 + 17 =
            // 51, and USD 10 with tax 1.7.
            var grand = _db.GetGrandTotalsByCurrency("SALER_ID", seller, statusFilter: "ALL_EXCEPT_CANCEL");
            Assert.Equal(new[] { ("SDG", 150m), ("USD", 10m) }, pageTotals.Select(t => (t.CurrencyCode, t.TotalAmount)));
            Assert.Equal(new[] { ("SDG", 300m, 51m), ("USD", 10m, 1.7m) }, grand.Select(t => (t.CurrencyCode, t.TotalAmount, t.TotalTax)));
            // With the invoice_issuer role the plain list keeps to the given user, whose three
            // invoices include the cancelled one.
            Assert.Equal(3, _db.GetInvoices(seller, "invoice_issuer", s.Issuer.ToString()).Count);
        }

        [Fact]
        public async Task Dashboards_total_this_months_issued_invoices_without_duplicated_numbers()
        {
            var s = Db.NewSeller();
            string seller = s.Seller.ToString(), issuer = s.Issuer.ToString();
            Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            Db.AddInvoice(s.Seller, s.Admin, 10, 1.7m, currency: Db.Usd, buyer: "شركة الصحراء", tin: "300000000003");
            Db.AddInvoice(s.Seller, s.Issuer, 70, 11.9m, status: "CANCEL");
            // Both invoices sharing this number are left out of every dashboard figure below. SDG
            // stays at 100 from one invoice, and the day total is 100 + 10 = 110.
            Db.AddInvoice(s.Seller, s.Issuer, 30, 5.1m, number: "DUP-" + seller);
            Db.AddInvoice(s.Seller, s.Issuer, 30, 5.1m, number: "DUP-" + seller);

            var today = _db.GetDashboardTotals(seller, "seller_admin");
            var month = _db.GetMonthlyDashboardTotals(seller, "seller_admin");
            var mine = _db.GetDashboardTotals(seller, "invoice_issuer", issuer);
            var days = _db.GetMonthlySalesByDays(seller, "seller_admin");

            // Each total is currency symbol, amount as double and invoice count. Ordering by
            // symbol makes the comparison independent of query order.
            Assert.Equal(new[] { ("$", 10d, 1), ("ج.س", 100d, 1) }, today.OrderBy(t => t.Item1).Select(t => (t.Item1, t.Item2, t.Item3)));
            // Every invoice here is dated now, so the month totals equal the day's.
            Assert.Equal(today.OrderBy(t => t.Item1), month.OrderBy(t => t.Item1));
            // For the issuer only their own issued invoice counts. The USD one belongs to s.Admin
            // and the other three are cancelled or duplicated.
            Assert.Equal(("ج.س", 100d, 1), Assert.Single(mine));
            Assert.Equal(new Dictionary<string, int> { ["مصدرة"] = 2 }, _db.GetStatusDistribution(seller, "seller_admin"));
            Assert.Equal(new[] { "شركة الصحراء", "مؤسسة الفجر" }, (await _db.GetRecentInvoices(seller, "seller_admin")).Select(r => r.CustomerName));
            Assert.Equal(new[] { "شركة الصحراء", "مؤسسة الفجر" }, _db.GetTopBuyerssales(seller, "seller_admin").Keys);
            Assert.Equal(new Dictionary<string, double> { ["سكر"] = 4 }, _db.GetTopSoldItems(seller, "seller_admin"));
            // The day map has one entry per day of the current month, keyed by day number.
            Assert.Equal(DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), days.Count);
            Assert.Equal(110d, days[DateTime.Today.Day]);
            // The plain list has none of these exclusions: all five invoices are counted,
            // cancelled and duplicates included.
            Assert.Equal(5, _db.GetInvoices(seller, "seller_admin", null).Count);
        }
    }
}
