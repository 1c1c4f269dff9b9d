using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>
    /// Jobs 13, 15-23: invoice quota, amount in words, server date, buyers, extra rates, the issued
    /// invoice read back for printing. InvoiceService methods whose bodies name WPF types
    /// (ErrorToast, SuccessToast, MessageBox) cannot be compiled on Linux and are not called here:
    /// InsertInvoiceWithDetails_online/_offline, GereateInvoiceNo(_v2), check_invoice_offline,
    /// BuyerSearchTin, Buyer_Search_tin_inv, BuyerSearchNat(NotActive), UpdateBuyer, DeteleBuyer,
    /// LoadDataGrid, GetInvoiceid, LoadInvoiceItems*, GetSerId, GetTaxRate, GetProduct_item.
    /// </summary>
    [Collection("Database")]
    public class DatabaseInvoiceTests
    {
        private readonly InvoiceService _svc = new();
        private readonly DatabaseService _db = new();

        [Fact]
        public async Task Monthly_quota_counts_only_this_months_invoices_of_the_type()
        {
            var s = Db.NewSeller();
            Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            Db.AddInvoice(s.Seller, s.Issuer, 100, 17, created: DateTimeOffset.Now.AddMonths(-1));

            Assert.Equal(3, await _svc.Sellerquota(s.Seller.ToString(), "1"));
            Assert.Equal(1, await _svc.InvoiceIssuedMonthly(s.Seller.ToString(), "1"));
            Assert.Equal(0, await _svc.InvoiceIssuedMonthly(s.Seller.ToString(), "2"));
        }

        [Fact]
        public void Amount_in_words_and_server_date_come_from_the_database()
        {
            Assert.Equal("ألف ومئتان وخمسون جنيه وخمسون قرش فقط لا غير", _svc.GetAmountInWords(1250.50m));
            Assert.InRange(_svc.GetOracleServerDate(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Issued_invoice_is_read_back_by_number_for_the_detail_window_and_for_printing()
        {
            var s = Db.NewSeller();
            int id = Db.AddInvoice(s.Seller, s.Issuer, 100, 17, number: "N" + Guid.NewGuid().ToString("N")[..10]);
            string no = Db.Text("SELECT invoice_no FROM tel_invoice WHERE id = :p0", id);

            var header = _svc.GetInvoice(no, s.Seller.ToString());
            var byNo = _db.GetInvoiceByNO(no);
            var print = _db.GetInvoiceForPrint(id, s.Issuer);

            Assert.Equal(("مؤسسة الفجر", 100m, 17m, "1"), (header.BuyerName, header.AMOUNT, header.TaxAmount, header.invoiceTypes));
            Assert.Equal((id, "ISSUED"), (byNo.Id, byNo.STATUS));
            var line = Assert.Single(print);
            Assert.Equal((no, "بائع اختبار", "سكر", "كرتونة", 2m), (line.Invoice_No, line.SellerName, line.ProductName, line.UnitName, line.QuantityNo));
            Assert.Equal(("مصدر اختبار", "الجنيه السوداني", 2), (line.FullName, line.CurrencyName, line.SellerPrintMax));
            Assert.Equal(byNo.CreateDate, line.CreateDate);
        }

        [Fact]
        public void Printing_counts_copies_and_uses_up_an_approved_reprint()
        {
            var s = Db.NewSeller();
            int id = Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            Db.Scalar("UPDATE tel_invoice SET print_copy = 'Y' WHERE id = :p0", id);

            var before = Assert.Single(_db.GetInvoiceForPrint(id, s.Issuer));
            _db.UpdateInvoicePrintCount(id);
            _db.UpdateInvoicePrintCopy(id);
            var after = Assert.Single(_db.GetInvoiceForPrint(id, s.Issuer));

            Assert.Equal((0, "Y", "Y"), (before.PrintCount, before.PrintCopyPremission, before.CanPrintCopy));
            Assert.Equal((1, "N", "N"), (after.PrintCount, after.PrintCopyPremission, after.CanPrintCopy));
        }

        [Theory]
        [InlineData("الفجر", 1, 1, "300000000002", "0912000002")]   // local buyer with a TIN
        [InlineData("أحمد", 2, 1, null, "0912000004")]              // local buyer with a national id
        [InlineData("الصحراء", 1, 1, "300000000003", "0912345678")] // registered taxpayer only (V_INV_TIN)
        [InlineData("سارة", 2, 0, null, null)]                      // deleted buyer
        public void Buyer_search_by_name(string name, int invoiceType, int found, string tin, string phone)
        {
            Assert.Equal(found, _svc.BuyerSearchName(name, invoiceType));
            if (found == 1) Assert.Equal((tin ?? "", phone), (_svc.srbuyers.BUYER_TIN, _svc.srbuyers.PHONE));
        }

        [Fact]
        public void Buyers_are_added_by_national_id_and_by_tin_and_their_phone_updated()
        {
            string nat = "9" + Random.Shared.Next(100000000, 999999999);
            string tin = "31" + Random.Shared.Next(100000000, 999999999);

            Assert.Equal(-1, _svc.BuyerAdd(new TelBuyer { NAT_ID = nat, BUYER_NAME = "مشتري جديد", BUYER_NAME_EN = "New buyer", PHONE = "0911", ADDRESS = "كوستي" }));
            _svc.addBuyerTin(new TelBuyer { BUYER_TIN = tin, BUYER_NAME = "شركة جديدة", BUYER_NAME_EN = "New Co.", PHONE = "0922", ADDRESS = "عطبرة" });
            Assert.True(_svc.update_phone("0999", nat));

            Assert.Equal("0999|U", Db.Text("SELECT phone || '|' || status FROM tel_invoice_buyer WHERE nat_id = :p0", nat));
            Assert.Equal("شركة جديدة|U", Db.Text("SELECT buyer_name || '|' || status FROM tel_invoice_buyer WHERE buyer_tin = :p0", tin));
        }

        [Fact]
        public void Extra_rates_of_a_service_and_of_the_sellers_sub_categories()
        {
            var rate = Assert.Single(_svc.GetExtraRate(10));
            var bySubCategory = _svc.GetSellerExtraRate(Db.Seller.ToString());

            Assert.Equal((5m, 1, 1, 2), (rate.TaxRate, rate.multi, rate.divi, rate.TaxTypeId));
            Assert.Equal(new[] { 10 }, bySubCategory.Keys);
        }
    }
}
