/*
 * Checks the login path of DatabaseService: the version row read before login, TerminalLogin with
 * a login name, password and device string, the DEVICE_REGISTER request an unknown device leaves
 * behind, and the forced password change. Results come back as LoginResult strings, with Success
 * either Y or N.
 */
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>Version check, login, forced password change.</summary>
    [Collection("Database")]
    public class DatabaseLoginTests
    {
        private readonly DatabaseService _db = new();

        [Fact]
        public async Task Version_check_reads_the_newest_row()
        {
            var v = await _db.GetVersionControlAsync();

            Assert.Equal(("1.0.0", "N"), (v.MIN_REQUIRED_VERSION, v.IS_MAINTENANCE));
            Assert.StartsWith("https://", v.UPDATE_URL);
        }

        [Fact]
        public void Login_returns_the_session_of_a_registered_device()
        {
            // Uses the stored ADMIN1 account on its registered device DEV-ADMIN.
            LoginResult r = _db.TerminalLogin("ADMIN1", "Admin@123", "DEV-ADMIN");

            Assert.Equal("Y", r.Success);
            Assert.Equal(("1", "seller_admin", "1", "شركة النيل للتجارة"), (r.UserId, r.RoleName, r.SellerId, r.SellerName));
            Assert.Equal(("1", "1", "Y"), (r.ForcePasswordChange, r.InvoiceType, r.HasCurrency));
        }

        [Fact]
        public void Login_refuses_a_wrong_password_and_a_new_device_until_the_admin_approves_it()
        {
            var s = Db.NewSeller();
            string login = Db.Text("SELECT login_name FROM tel_user_info WHERE id = :p0", s.Issuer);
            // SetUserPassword gives the issuer a known password, so the logins below differ only
            // in password and device.
            _db.SetUserPassword(s.Issuer, "Pass@123");

            var wrong = _db.TerminalLogin(login, "nope", "DEV-X");
            // The right password on the unknown device DEV-X is still refused, and it leaves the
            // DEVICE_REGISTER request read next.
            var newDevice = _db.TerminalLogin(login, "Pass@123", "DEV-X");
            int request = Db.Int("SELECT id FROM tel_request WHERE user_id = :p0 AND request_type = 'DEVICE_REGISTER'", s.Issuer);
            // Once s.Admin applies ADMIN_APPROVE to that request, the same device logs in.
            Assert.True(_db.UpdateRequestStatus(request, "ADMIN_APPROVE", s.Admin, "DEVICE_REGISTER"));
            var approved = _db.TerminalLogin(login, "Pass@123", "DEV-X");

            Assert.Equal(("N", "N"), (wrong.Success, newDevice.Success));
            // Different messages tell a wrong password apart from an unapproved device.
            Assert.NotEqual(wrong.Message, newDevice.Message);
            Assert.Equal(("Y", s.Issuer.ToString(), "invoice_issuer"), (approved.Success, approved.UserId, approved.RoleName));
        }

        [Fact]
        public void First_login_forces_a_new_password_which_then_replaces_the_old_one()
        {
            var s = Db.NewSeller();
            string login = Db.Text("SELECT login_name FROM tel_user_info WHERE id = :p0", s.Issuer);
            _db.SetUserPassword(s.Issuer, "Temp@123");
            // DEV-F is registered as active, so only the password decides the outcome.
            Db.Scalar("INSERT INTO tel_user_mac (user_id, mac_add, is_active) VALUES (:p0, 'DEV-F', 'Y')", s.Issuer);

            var first = _db.TerminalLogin(login, "Temp@123", "DEV-F");
            Assert.True(_db.ForceSetUserPassword(s.Issuer, "Mine@456"));
            var next = _db.TerminalLogin(login, "Mine@456", "DEV-F");

            // ForcePasswordChange is "0" after SetUserPassword and "1" once ForceSetUserPassword
            // has run, after which the old password fails.
            Assert.Equal(("Y", "0"), (first.Success, first.ForcePasswordChange));
            Assert.Equal(("Y", "1"), (next.Success, next.ForcePasswordChange));
            Assert.Equal("N", _db.TerminalLogin(login, "Temp@123", "DEV-F").Success);
        }
    }
}
