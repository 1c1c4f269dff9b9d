/*
 * Runs InvoiceService and DatabaseService against the database for quotas, buyers, rates, issuing
 * invoices and reading them back. Most tests make their own seller and invoice with Db.NewSeller
 * and Db.AddInvoice, then check what the services return or read the stored rows with Db.Text.
 * Several InvoiceService calls leave their result in fields such as srbuyers, srbuyer, newbuyer,
 * isSave, invoice_no and invoItem, so a test reads those fields after the call that fills them.
 * Where a call ends in a toast, the test expects the NullReferenceException and then checks what
 * was stored.
 */
using System.Collections.ObjectModel;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>
    /// Invoice quota, amount in words, server date, buyers, extra rates, issuing an
    /// online and an offline invoice, the issued invoice read back for the detail window and for
    /// printing. The services show a toast when they finish or fail; with the loadable WPF
    /// reference assemblies (../wpf-refs) a toast throws NullReferenceException, so a test that
    /// reaches one asserts what was stored.
    /// </summary>
    [Collection("Database")]
    public class DatabaseInvoiceTests
    {
        /// <summary>
        /// Each test gets a new InvoiceService, so search results left in its fields do not carry
        /// over between tests.
        /// </summary>
        private readonly InvoiceService _svc = new();
        private readonly DatabaseService _db = new();

        [Fact]
        public async Task Monthly_quota_counts_only_this_months_invoices_of_the_type()
        {
            var s = Db.NewSeller();
            Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            // This second invoice is dated a month back, so the monthly count must leave it out.
            Db.AddInvoice(s.Seller, s.Issuer, 100, 17, created: DateTimeOffset.Now.AddMonths(-1));

            // 3 is the type-1 quota that NewSeller sets.
            Assert.Equal(3, await _svc.Sellerquota(s.Seller.ToString(), "1"));
            Assert.Equal(1, await _svc.InvoiceIssuedMonthly(s.Seller.ToString(), "1"));
            // AddInvoice always stores invoice_type '1', so type "2" counts none.
            Assert.Equal(0, await _svc.InvoiceIssuedMonthly(s.Seller.ToString(), "2"));
        }

        [Fact]
        public void Amount_in_words_and_server_date_come_from_the_database()
        {
            Assert.Equal("ألف ومئتان وخمسون جنيه وخمسون قرش فقط لا غير", _svc.GetAmountInWords(1250.50m));
            // The server date must be within a minute of the local clock either way.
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
            // The print read takes the invoice id and the issuing user, not the number.
            var print = _db.GetInvoiceForPrint(id, s.Issuer);

            Assert.Equal(("مؤسسة الفجر", 100m, 17m, "1"), (header.BuyerName, header.AMOUNT, header.TaxAmount, header.invoiceTypes));
            Assert.Equal((id, "ISSUED"), (byNo.Id, byNo.STATUS));
            var line = Assert.Single(print);
            Assert.Equal((no, "بائع اختبار", "سكر", "كرتونة", 2m), (line.Invoice_No, line.SellerName, line.ProductName, line.UnitName, line.QuantityNo));
            // FullName is the user given to AddInvoice, and SellerPrintMax is NewSeller's
            // print_max of 2.
            Assert.Equal(("مصدر اختبار", "الجنيه السوداني", 2), (line.FullName, line.CurrencyName, line.SellerPrintMax));
            Assert.Equal(byNo.CreateDate, line.CreateDate);
            var item = Assert.Single(_db.GetInvoiceDetails(id));
            // AddInvoice stores price as total / 2, so a total of 100 over quantity 2 gives 50.
            Assert.Equal((1, 1, 50m, 2m, 100m, 17m), (item.SERVICEID, item.ProdId, item.Price, item.Quantity, item.AMOUNT, item.TAX_AMOUNT));
        }

        [Fact]
        public void Invoice_lines_are_deleted_by_invoice_number_and_seller()
        {
            var s = Db.NewSeller();
            int id = Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            string no = Db.Text("SELECT invoice_no FROM tel_invoice WHERE id = :p0", id);

            // The seed seller does not own this number, so nothing is deleted; the invoice's own
            // seller deletes its one line.
            Assert.Equal(0, _svc.Detele_invoice_item(no, Db.Seller.ToString()));
            Assert.Equal(1, _svc.Detele_invoice_item(no, s.Seller.ToString()));
            Assert.Empty(_db.GetInvoiceDetails(id));
        }

        [Fact]
        public void Printing_counts_copies_and_uses_up_an_approved_reprint()
        {
            var s = Db.NewSeller();
            int id = Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            // Marking print_copy 'Y' approves one reprint.
            Db.Scalar("UPDATE tel_invoice SET print_copy = 'Y' WHERE id = :p0", id);

            var before = Assert.Single(_db.GetInvoiceForPrint(id, s.Issuer));
            _db.UpdateInvoicePrintCount(id);
            _db.UpdateInvoicePrintCopy(id);
            var after = Assert.Single(_db.GetInvoiceForPrint(id, s.Issuer));

            // Before printing, the count is 0 and both permission fields read "Y".
            Assert.Equal((0, "Y", "Y"), (before.PrintCount, before.PrintCopyPremission, before.CanPrintCopy));
            // Counting a copy raises the count to 1, and UpdateInvoicePrintCopy sets both fields
            // to "N", so the approval is used up.
            Assert.Equal((1, "N", "N"), (after.PrintCount, after.PrintCopyPremission, after.CanPrintCopy));
        }

        [Theory]
        [InlineData("الفجر", 1, 1, "300000000002", "0912000002")]   // local buyer with a TIN
        [InlineData("أحمد", 2, 1, null, "0912000004")]              // local buyer with a national id
        [InlineData("الصحراء", 1, 1, "300000000003", "0912345678")] // registered taxpayer only (V_INV_TIN)
        [InlineData("سارة", 2, 0, null, null)]                      // deleted buyer
        public void Buyer_search_by_name(string name, int invoiceType, int found, string tin, string phone)
        {
            // found is the count the search returns; srbuyers is checked only when exactly one
            // buyer is found, and a null TIN is compared as "".
            Assert.Equal(found, _svc.BuyerSearchName(name, invoiceType));
            if (found == 1) Assert.Equal((tin ?? "", phone), (_svc.srbuyers.BUYER_TIN, _svc.srbuyers.PHONE));
        }

        [Fact]
        public void Buyers_are_added_by_national_id_and_by_tin_and_their_phone_updated()
        {
            // Random ids keep reruns from meeting buyers that earlier runs added.
            string nat = "9" + Random.Shared.Next(100000000, 999999999);
            string tin = "31" + Random.Shared.Next(100000000, 999999999);

            // BuyerAdd returns -1 for this insert by national id.
            Assert.Equal(-1, _svc.BuyerAdd(new TelBuyer { NAT_ID = nat, BUYER_NAME = "مشتري جديد", BUYER_NAME_EN = "New buyer", PHONE = "0911", ADDRESS = "كوستي" }));
            _svc.addBuyerTin(new TelBuyer { BUYER_TIN = tin, BUYER_NAME = "شركة جديدة", BUYER_NAME_EN = "New Co.", PHONE = "0922", ADDRESS = "عطبرة" });
            Assert.True(_svc.update_phone("0999", nat));

            // The phone is replaced through the national id, and both new rows end with status
            // 'U'.
            Assert.Equal("0999|U", Db.Text("SELECT phone || '|' || status FROM tel_invoice_buyer WHERE nat_id = :p0", nat));
            Assert.Equal("شركة جديدة|U", Db.Text("SELECT buyer_name || '|' || status FROM tel_invoice_buyer WHERE buyer_tin = :p0", tin));
        }

        [Fact]
        public void Extra_rates_of_a_service_and_of_the_sellers_sub_categories()
        {
            var rate = Assert.Single(_svc.GetExtraRate(10));
            var bySubCategory = _svc.GetSellerExtraRate(Db.Seller.ToString());

            Assert.Equal((5m, 1, 1, 2), (rate.TaxRate, rate.multi, rate.divi, rate.TaxTypeId));
            // Only sub-category 10 of the seed seller has an extra rate.
            Assert.Equal(new[] { 10 }, bySubCategory.Keys);
        }
    
        [Fact]
        public void Tin_search_finds_a_registered_taxpayer_and_then_the_added_buyer()
        {
            // The TIN search depends on this static session value.
            SessionService.InvoCreateTp = "1";
            string active = "38" + Random.Shared.Next(100000000, 999999999), suspended = "37" + Random.Shared.Next(100000000, 999999999);
            // One taxpayer is ACTIVE and one SUSPENDED, so the two return codes can be told apart.
            Db.Scalar("INSERT INTO all_tin (tin, ar_name, en_name, phone, physical_address, creg01_status) VALUES (:p0, 'شركة الشرق', 'East Co.', '+249 912 111 222', 'القضارف', 'ACTIVE'), (:p1, 'شركة موقوفة', 'Stopped Co.', '0912', 'سنار', 'SUSPENDED')", active, suspended);

            // 2 means a registered taxpayer who is not yet a buyer; newbuyer is set, and srbuyer
            // is filled from the taxpayer row with the phone rewritten from "+249 912 111 222" to
            // "0912111222".
            Assert.Equal(2, _svc.BuyerSearchTin(active));
            Assert.True(_svc.newbuyer);
            Assert.Equal(("شركة الشرق", "0912111222", "القضارف"), (_svc.srbuyer.BUYER_NAME, _svc.srbuyer.PHONE, _svc.srbuyer.ADDRESS));
            Assert.Equal(4, _svc.BuyerSearchTin(suspended));
            // A TIN in neither source gives 0.
            Assert.Equal(0, _svc.BuyerSearchTin("399999999999"));

            _svc.addBuyerTin(_svc.srbuyer);
            // A fresh service returns 1 because the added buyer is now found as a buyer, not
            // through any state left in _svc.
            Assert.Equal(1, new InvoiceService().BuyerSearchTin(active));
        }

        [Fact]
        public void Detail_window_lists_the_lines_of_the_invoice_it_looks_up_by_number()
        {
            var s = Db.NewSeller();
            int id = Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            string no = Db.Text("SELECT invoice_no FROM tel_invoice WHERE id = :p0", id);

            // GetInvoiceid turns the number into the id, and LoadInvoiceItems fills invoItem with
            // that invoice's lines.
            _svc.LoadInvoiceItems(_svc.GetInvoiceid(no, s.Seller.ToString()));

            var line = Assert.Single(_svc.invoItem);
            Assert.Equal(("مواد غذائية", "سكر", "كرتونة", "1", 17m), (line.SERVICENAME, line.PRODUCTNAME, line.UNITNAME, line.UNITId, line.TaxRate));
            Assert.Equal((100m, 17m, 2m, 50m), (line.AMOUNT, line.TAX_AMOUNT, line.Quantity, line.Price));
        }

        /// <summary>
        /// iusseStatus 1 issues online and 2 offline; the totals agree: 100 plus 17 tax is 117.
        /// </summary>
        private static InvoiceDataModel NewInvoice((int Seller, int Admin, int Issuer, int From, int To) s, int iusseStatus) => new()
        {
            Buyertin = "300000000002", Buyerarname = "مؤسسة الفجر", Buyerenname = "Alfajr Est.", BuyerNatId = "", Phone = "0912000002",
            Sellerids = s.Seller.ToString(), Userids = s.Issuer.ToString(), invoiceTypes = "1", IusseStatus = iusseStatus, Note = "",
            Payamount = 100, Taxamount = 17, Totaldis = 100, Total_tax = 17, Total_invoice = 117, Total_in_word = "مئة وسبعة عشر جنيه",
            currency_id = Db.Sdg, App_ver = "1.0.5", CreateDate = DateTime.Now
        };

        /// <summary>
        /// One line of sugar: 2 at 50 makes 100, with 17 tax at rate 17 and multi and divi of 1.
        /// </summary>
        private static ObservableCollection<InvoiceDetail> OneLine() => new()
        {
            new InvoiceDetail { SERVICEID = Db.Food, ProdId = Db.Sugar, CATID = 1, Quantity = 2, Price = 50, AMOUNT = 100, TAX_AMOUNT = 17, TaxRate = 17, multi = 1, divi = 1 }
        };

        [Fact]
        public void Online_invoice_is_stored_with_its_lines_under_a_new_number()
        {
            var s = Db.NewSeller();

            // The toast comes after saving, so isSave and invoice_no are already set when it
            // throws.
            Assert.Throws<NullReferenceException>(() => _svc.InsertInvoiceWithDetails_online(NewInvoice(s, 1), OneLine())); // the success toast

            Assert.True(_svc.isSave);
            // The number is the year and month as yyMM, the invoice type "1", the seller id padded
            // to five digits, then 1000001 for a fresh seller's first invoice.
            Assert.Matches($"^{DateTime.Now:yyMM}1{s.Seller:00000}1000001$", _svc.invoice_no);
            int id = Db.Int("SELECT id FROM tel_invoice WHERE invoice_no = :p0 AND saler_id = :p1", _svc.invoice_no, s.Seller);
            Assert.Equal("ISSUED|117", Db.Text("SELECT status || '|' || total_invoice FROM tel_invoice WHERE id = :p0", id));
            Assert.Equal("2|17", Db.Text("SELECT quentity || '|' || rate_value FROM tel_invoice_detail WHERE invoice_id = :p0", id));
        }

        [Fact]
        public async Task Offline_invoice_is_stored_under_its_paper_number_which_is_then_refused()
        {
            var s = Db.NewSeller();
            string paper = "P" + Random.Shared.Next(100000, 999999);
            var inv = NewInvoice(s, 2);
            inv.INVOICENO = "OFF-" + paper;
            // The invoice is stored under "OFF-" plus the paper number, while invoice_ref keeps
            // the paper number that the offline check looks for.
            inv.invoice_ref = paper;

            // Before the insert, no invoice of this seller carries the paper number.
            Assert.Equal(0, await _svc.check_invoice_offline(s.Seller.ToString(), "1", paper, DateTime.Today));
            Assert.Throws<NullReferenceException>(() => _svc.InsertInvoiceWithDetails_offline(inv, OneLine())); // the success toast

            Assert.Equal("OFFLINE|" + paper + "|1", Db.Text("SELECT status || '|' || invoice_ref || '|' || (SELECT count(*) FROM tel_invoice_detail d WHERE d.invoice_id = i.id) FROM tel_invoice i WHERE invoice_no = :p0", inv.INVOICENO));
            // After the insert the same paper number gives 1 for this seller but 0 for the seed
            // seller, so the check only refuses numbers within one seller.
            Assert.Equal(1, await _svc.check_invoice_offline(s.Seller.ToString(), "1", paper, DateTime.Today));
            Assert.Equal(0, await _svc.check_invoice_offline(Db.Seller.ToString(), "1", paper, DateTime.Today));

            // The list shows the paper number; its row keeps the number that "التفاصيل" looks up.
            Db.SignIn(s.Admin, s.Seller, "seller_admin");
            // The list is filtered by SALER_ID and read as the signed-in admin of the new seller.
            var row = Assert.Single(_db.GetInvoicesPaginated("SALER_ID", s.Seller.ToString()).Invoices);
            Assert.Equal((inv.INVOICENO, paper), (row.InvoiceNo, row.DisplayInvoiceNo));
        }
    }
}
