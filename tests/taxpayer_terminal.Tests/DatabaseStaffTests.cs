/*
 * Covers staff user management and device reset against the database. Users are created, found by
 * search, paged, edited, re-hashed and deleted. Sale points from another seller are refused, and
 * device deregistration archives the MAC before removing it.
 */
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>Staff users with their sale point, and resetting a user's device.</summary>
    [Collection("Database")]
    public class DatabaseStaffTests
    {
        private readonly DatabaseService _db = new();

        [Fact]
        public void Staff_user_is_added_with_a_sale_point_listed_edited_and_deleted()
        {
            var s = Db.NewSeller();
            // A random 8-hex-digit suffix keeps the login unique, so repeated runs never collide
            // with earlier rows.
            string seller = s.Seller.ToString(), login = "staff" + Guid.NewGuid().ToString("N")[..8];
            var user = new StaffUser { FULL_NAME = "موظف جديد", LOGIN_NAME = login, PASSWORD = "Staff@123", PHONE = "0912", TEL_ROLE_ID = 2, SELLER_ID = s.Seller, SP_ID = s.To, STATUS = "Y" };

            Assert.False(_db.IsLoginNameExists(login, s.Seller, false));
            Assert.True(_db.InsertUser(user));
            // The upper-cased login is still found, which shows the existence check ignores case.
            Assert.True(_db.IsLoginNameExists(login.ToUpper(), s.Seller, false));
            var found = Assert.Single(_db.GetStaffPaged(seller, 1, 10, "جديد"));
            var stored = _db.GetStaffById(found.ID);

            // The count of 3 includes the new user, so pages of size 2 hold 2 rows and then 1.
            Assert.Equal((3, 2, 1), (_db.GetStaffCount(seller), _db.GetStaffPaged(seller, 1, 2).Count, _db.GetStaffPaged(seller, 2, 2).Count));
            // STATUS "Y" comes back as its display label, and the names are joined from the sale
            // point and role.
            Assert.Equal(("نشط", "فرع", "مصدر فواتير"), (found.STATUS, found.SAILPOINT_NAME, found.ROLE_NAME_AR));
            Assert.Equal((login, s.Seller, s.To, "N"), (stored.LOGIN_NAME, stored.SELLER_ID, stored.SP_ID, stored.FORCE_PWD_CHANGE));
            // Only the hash is stored. The expected value comes from the database's own md5 of the
            // same plain text.
            Assert.Equal(Db.Text("SELECT md5('Staff@123')"), Db.Text("SELECT password FROM tel_user_info WHERE id = :p0", found.ID));

            stored.FULL_NAME = "موظف منقول";
            stored.SP_ID = s.From;
            // Passing a password to UpdateUser replaces the stored hash, as the next check shows.
            Assert.True(_db.UpdateUser(stored, "New@123"));
            Assert.Equal(("موظف منقول", "مقر"), (_db.GetStaffById(found.ID).FULL_NAME, _db.GetStaffById(found.ID).SAILPOINT_NAME));
            Assert.Equal(Db.Text("SELECT md5('New@123')"), Db.Text("SELECT password FROM tel_user_info WHERE id = :p0", found.ID));
            Assert.Equal(3, _db.GetAllUsers(seller).Count);

            Assert.True(_db.DeleteUser(found.ID));
            Assert.Null(_db.GetStaffById(found.ID));
        }

        [Fact]
        public void Staff_user_needs_a_sale_point_of_its_own_seller()
        {
            var s = Db.NewSeller();
            var user = new StaffUser { FULL_NAME = "موظف", LOGIN_NAME = "x" + Guid.NewGuid().ToString("N")[..8], PASSWORD = "a", TEL_ROLE_ID = 2, SELLER_ID = s.Seller, SP_ID = Db.HeadOffice };

            // Insert signals a foreign sale point by throwing, while UpdateUser below returns
            // false instead.
            Assert.Throws<InvalidOperationException>(() => _db.InsertUser(user));
            user.ID = s.Issuer;
            user.SP_ID = Db.HeadOffice;
            Assert.False(_db.UpdateUser(user));
        }

        [Fact]
        public void Resetting_a_device_archives_and_removes_the_users_registration()
        {
            var s = Db.NewSeller();
            Db.Scalar("INSERT INTO tel_user_mac (user_id, mac_add, is_active) VALUES (:p0, 'DEV-R', 'Y')", s.Issuer);

            Assert.True(_db.IsMacExists(s.Issuer));
            // The second call returns false because the first call has already removed the only
            // registration.
            Assert.True(_db.InsertDeregistRequest(s.Issuer));
            Assert.False(_db.IsMacExists(s.Issuer));
            Assert.False(_db.InsertDeregistRequest(s.Issuer));
            Assert.Equal("DEV-R", Db.Text("SELECT mac FROM tel_user_mac_history WHERE user_id = :p0", s.Issuer));
        }
    }
}
