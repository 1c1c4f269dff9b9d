/*
 * Exercises the request workflow on an issued invoice against a live database. Each test submits a
 * request through DatabaseService, checks that the invoice moves to a pending status, then checks
 * either the admin's decision or which requests each signed-in role can see. The class sits in the
 * "Database" xUnit collection, so it never runs in parallel with other tests that share that
 * collection.
 */
using taxpayer_terminal.Services;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>Requests on an issued invoice, the admin's decision, history.</summary>
    [Collection("Database")]
    public class DatabaseRequestTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test case gets its own
        /// DatabaseService.
        /// </summary>
        private readonly DatabaseService _db = new();

        /// <summary>
        /// Each row gives the request type, the admin's decision, the expected invoice status, the
        /// expected request status and the expected print_copy flag. An approved REPRINT returns
        /// the invoice to ISSUED with print_copy "Y". An approved CANCEL or NEGATIVE leaves the
        /// invoice at PEND_TAX_&lt;type&gt;. A rejection puts the invoice back to ISSUED.
        /// </summary>
        [Theory]
        [InlineData("CANCEL", "ADMIN_APPROVE", "PEND_TAX_CANCEL", "ADMIN_APPROVE", "N")]
        [InlineData("NEGATIVE", "ADMIN_APPROVE", "PEND_TAX_NEGATIVE", "ADMIN_APPROVE", "N")]
        [InlineData("REPRINT", "ADMIN_APPROVE", "ISSUED", "TAX_APPROVE", "Y")]
        [InlineData("CANCEL", "REJECTED", "ISSUED", "REJECTED", "N")]
        public void Request_on_an_invoice_then_the_admins_decision(string type, string decision, string invoiceStatus, string requestStatus, string printCopy)
        {
            var s = Db.NewSeller();
            int invoice = Db.AddInvoice(s.Seller, s.Issuer, 100, 17);

            Assert.True(_db.SubmitInvoiceRequest(invoice, type, s.Issuer, "سبب الطلب"));
            // Submitting changes the invoice status to "PEND_" plus the type, for example
            // PEND_CANCEL.
            Assert.Equal("PEND_" + type, Db.Text("SELECT status FROM tel_invoice WHERE id = :p0", invoice));
            int request = Db.Int("SELECT id FROM tel_request WHERE invoice_id = :p0", invoice);
            Assert.True(_db.UpdateRequestStatus(request, decision, s.Admin, type));

            Assert.Equal((invoiceStatus, printCopy), (Db.Text("SELECT status FROM tel_invoice WHERE id = :p0", invoice), Db.Text("SELECT print_copy FROM tel_invoice WHERE id = :p0", invoice)));
            Assert.Equal(requestStatus, Db.Text("SELECT status FROM tel_request WHERE id = :p0", request));
            // History is expected newest first: the decision entry comes first, then the
            // submission, which is stored with the spelling SUBMITED.
            Assert.Equal(new[] { (requestStatus, "مدير اختبار"), ("SUBMITED", "مصدر اختبار") },
                _db.GetRequestHistory(request).Select(h => (h.Status, h.UserName)));
        }

        [Fact]
        public void Admin_sees_the_sellers_open_requests_and_the_issuer_only_his_own()
        {
            var s = Db.NewSeller();
            int invoice = Db.AddInvoice(s.Seller, s.Issuer, 100, 17);
            int other = Db.AddInvoice(s.Seller, s.Admin, 40, 6.8m, buyer: "شركة الصحراء");
            _db.SubmitInvoiceRequest(invoice, "CANCEL", s.Issuer, "خطأ في المبلغ");
            _db.SubmitInvoiceRequest(other, "REPRINT", s.Admin, "تلف الورقة");

            // The same seller argument yields different lists depending on the role signed in
            // here, so sign-in must come before each GetAdminRequests call.
            Db.SignIn(s.Admin, s.Seller, "seller_admin");
            var all = _db.GetAdminRequests(s.Seller.ToString());
            var forInvoice = _db.GetAdminRequestsById(invoice);
            Db.SignIn(s.Issuer, s.Seller, "invoice_issuer");
            var own = _db.GetAdminRequests(s.Seller.ToString());
            var shown = Assert.Single(_db.GetInvoices(invoice));

            // The REPRINT request, which was submitted later, is expected ahead of the CANCEL
            // request.
            Assert.Equal(new[] { ("REPRINT", "شركة الصحراء"), ("CANCEL", "مؤسسة الفجر") }, all.Select(r => (r.REQUEST_TYPE, r.BUYER_NAME)));
            Assert.Equal(("CANCEL", invoice, "خطأ في المبلغ"), (Assert.Single(forInvoice).REQUEST_TYPE, forInvoice[0].INVOICE_ID, forInvoice[0].REASON));
            Assert.Equal(invoice, Assert.Single(own).INVOICE_ID);
            // The invoice listing reflects the pending status set by the request and shows the
            // submitter's full name.
            Assert.Equal(("PEND_CANCEL", "مصدر اختبار"), (shown.Status, shown.FullName));
        }
    }
}
