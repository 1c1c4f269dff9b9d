using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using Xunit;

namespace taxpayer_terminal.Tests
{
    /// <summary>
    /// The database tests share one PostgreSQL stand-in (stubs/oracle-db/start.sh) and the static
    /// UserSession, so they run one at a time. Each test makes the rows it changes (its own seller
    /// where totals are counted) and uses the seed read-only; see stubs/oracle-db/seed.sql.
    /// </summary>
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection { }

    internal static class Db
    {
        public const int Seller = 1, Admin = 1, Issuer = 2, HeadOffice = 1, Shop = 2, Store = 3;
        public const int Sugar = 1, AcService = 2, Food = 1, Sdg = 1, Usd = 2, Eur = 3;

        public static object Scalar(string sql, params object[] values)
        {
            using var conn = new OracleConnection(DbConfig.ConnectionString);
            using var cmd = new OracleCommand(sql, conn);
            foreach (var v in values) cmd.Parameters.Add(new OracleParameter("p" + cmd.Parameters.Count, v ?? DBNull.Value));
            conn.Open();
            return cmd.ExecuteScalar();
        }

        public static int Int(string sql, params object[] values) => Convert.ToInt32(Scalar(sql, values));

        public static string Text(string sql, params object[] values) => Scalar(sql, values)?.ToString();

        public static void SignIn(int userId, int sellerId, string role) =>
            UserSession.CurrentUser = new LoginResponse { user_id = userId, UserId = userId.ToString(), seller_Id = sellerId.ToString(), role_name = role };

        /// <summary>A seller of its own (SDG local, USD assigned) with an admin and an issuer user
        /// and two sale points, so that counts and totals see only this test's rows.</summary>
        public static (int Seller, int Admin, int Issuer, int From, int To) NewSeller(int moveQuota = 10)
        {
            int seller = Int("INSERT INTO tel_invoice_seller (seller_tin, seller_name, address, invoice_type, can_issue_move_order, print_max) VALUES ('399' || to_char(nextval('seq_invoice_id')), 'بائع اختبار', 'كسلا', '1', 'Y', 2) RETURNING id");
            Scalar("INSERT INTO tel_seller_currency (seller_id, currency_id, is_preferred) VALUES (:p0, 1, 'Y'), (:p1, 2, 'N')", seller, seller);
            Scalar("INSERT INTO tel_seller_quota (seller_id, invoice_type, quota, last_index) VALUES (:p0, 1, 3, 0), (:p1, -1, :p2, 0)", seller, seller, moveQuota);
            int from = Int("INSERT INTO tel_sailpoint (name_ar, seller_id, sailpoint_type) VALUES ('مقر', :p0, 'HQ') RETURNING id", seller);
            int to = Int("INSERT INTO tel_sailpoint (name_ar, seller_id, sailpoint_type, address, state_name, city_name) VALUES ('فرع', :p0, 'SALE_POINT', 'السوق', 'كسلا', 'كسلا') RETURNING id", seller);
            int admin = Int("INSERT INTO tel_user_info (full_name, login_name, tel_role_id, seller_id, sp_id) VALUES ('مدير اختبار', 'a' || to_char(nextval('seq_invoice_id')), 1, :p0, :p1) RETURNING id", seller, from);
            int issuer = Int("INSERT INTO tel_user_info (full_name, login_name, tel_role_id, seller_id, sp_id) VALUES ('مصدر اختبار', 'i' || to_char(nextval('seq_invoice_id')), 2, :p0, :p1) RETURNING id", seller, to);
            return (seller, admin, issuer, from, to);
        }

        /// <summary>An issued invoice of the seller with one line of the seed's sugar, created now
        /// (or at the given time).</summary>
        public static int AddInvoice(int seller, int user, decimal total, decimal tax, string status = "ISSUED", int currency = Sdg,
            string buyer = "مؤسسة الفجر", string tin = "300000000002", DateTimeOffset? created = null, string number = null)
        {
            int id = Int(@"INSERT INTO tel_invoice (invoice_no, create_date, user_id, saler_id, status, buyer_tin, buyer_name, amount, tax_amount,
                           invoice_type, dis_count, total_dis, iusse_status, total_tax, total_invoice, currency_id, print_count, print_copy)
                         VALUES (:p0, :p1, :p2, :p3, :p4, :p5, :p6, :p7, :p8, '1', 0, :p9, 1, :p10, :p11, :p12, 0, 'N') RETURNING id",
                number ?? "T" + Guid.NewGuid().ToString("N")[..12], created ?? DateTimeOffset.Now, user.ToString(), seller.ToString(), status,
                tin, buyer, total, tax, total, tax, total + tax, currency);
            Scalar(@"INSERT INTO tel_invoice_detail (invoice_id, service_id, product_id, cat_type, amount, tax_amount, quentity, price, dis_count, total_dis, rate_value)
                     VALUES (:p0, 1, 1, 1, :p1, :p2, 2, :p3, 0, 0, 17)", id, total, tax, total / 2);
            return id;
        }
    }
}
