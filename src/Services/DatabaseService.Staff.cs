/*
 * Staff, product and movement-order queries for one seller, where each staff account is tied to a
 * sale point in TEL_SAILPOINT. Staff lists and the edit lookup LEFT JOIN the user's sale point
 * only when it belongs to the same seller. InsertUser first checks the chosen point through
 * ValidateStaffSailpoint on its open connection, and UpdateUser matches only when both the user
 * and a non-deleted point belong to the seller. Each count repeats the filter of its paged list so
 * page totals agree, and the movement-order count narrows to the signed-in user unless UserSession
 * reports seller_admin.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        // اسم الدالة: IsLoginNameExists
        // مدخلاتها: (string LoginName, int sellerId, bool _isEditMode, int? pId)
        // مخرجاتها: bool
        // ملخص وظيفتها: يتحقق مما إذا كان اسم تسجيل الدخول مستخدمًا من قبل مستخدم نشط، وفي وضع التعديل يقتصر على البائع ويستثني سجل الموظف الحالي
        public bool IsLoginNameExists(string LoginName, int sellerId, bool _isEditMode, int? pId = null)
        {
            string query;

            // Edit mode needs both the flag and an ID; with _isEditMode true and pId null, the
            // add-mode check below runs and searches every seller.
            if (_isEditMode && pId != null)
            {
                // EXCLUDE CURRENT RECORD
                query = @"
            SELECT COUNT(*)
            FROM TEL_USER_INFO
            WHERE UPPER(LOGIN_NAME) = UPPER(:pName)
              AND SELLER_ID = :sId
              AND STATUS = 'Y'
              AND ID != :pId";

                try
                {
                    using (var conn = new OracleConnection(ConnectionString))
                    using (var cmd = new OracleCommand(query, conn))
                    {
                        // BindByName is not set, so parameters bind by position and must be added
                        // in the order pName, sId, pId in which they appear in the SQL.
                        cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = LoginName;
                        cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;
                        cmd.Parameters.Add("pId", OracleDbType.Int32).Value = pId.Value;

                        conn.Open();
                        // UPPER on both sides makes the test case-insensitive, so "ali" collides
                        // with "ALI"; users whose STATUS is not Y are ignored, so their login
                        // names can be taken again.
                        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                }
                catch
                {
                    return false; // fail safe
                }
            }
            else
            {
                // ADD MODE
                query = @"
            SELECT COUNT(*)
            FROM TEL_USER_INFO
            WHERE UPPER(LOGIN_NAME) = UPPER(:pName)
              AND STATUS = 'Y'";

                try
                {
                    using (var conn = new OracleConnection(ConnectionString))
                    using (var cmd = new OracleCommand(query, conn))
                    {
                        // Add mode compares against active users of all sellers, so a login name
                        // stays unique across sellers.
                        cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = LoginName;

                        conn.Open();
                        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                }
                catch
                {
                    // As in edit mode, a failed query reports the name as free.
                    return false;
                }
            }
        }


        // اسم الدالة: GetServicesPaged
        // مدخلاتها: (string sellerId, int pageNumber, int pageSize, string search="")
        // مخرجاتها: List<TelService>
        // ملخص وظيفتها: تجلب قائمة الخدمات مع دعم الترقيم لصفحات العرض
        public List<TelService> GetServicesPaged(string sellerId, int pageNumber, int pageSize, string search = "")
        {
            // Page numbers start at 1 and sizes must be positive; anything else throws before a
            // query runs. Page 4 with a size of 25 skips 75, and the checked multiplication below
            // throws OverflowException instead of wrapping to a negative skip.
            if (pageNumber < 1) throw new ArgumentOutOfRangeException(nameof(pageNumber));
            if (pageSize < 1) throw new ArgumentOutOfRangeException(nameof(pageSize));

            // عدد السجلات التي سيتم تخطيها
            int skip = checked((pageNumber - 1) * pageSize);

            // استدعاء دالة ReadProductServices مع عدد السجلات المتخطاة وحجم الصفحة
            return ReadProductServices(sellerId, search, skip, pageSize);
        }


        // اسم الدالة: GetTotalCount
        // مدخلاتها: (string sellerId, string search="")
        // مخرجاتها: int
        // ملخص وظيفتها: تُرجع العدد الكلي للخدمات النشطة بالنسبة لبائع معين
        public int GetTotalCount(string sellerId, string search = "")
        {
            // Without a search, active products are counted directly by seller_id.
            string query = "SELECT COUNT(*) FROM TEL_PRODUCT WHERE seller_id = :seller_id AND STATUS = 'Y'";

            try
            {
                // With a search, the products that GetServicesPaged finds are counted.
                if (!string.IsNullOrWhiteSpace(search)) return ReadProductServices(sellerId, search, null, null).Count;
                using (OracleConnection connection = new OracleConnection(ConnectionString))
                using (OracleCommand command = new OracleCommand(query, connection))
                {
                    command.Parameters.Add("seller_id", OracleDbType.Varchar2).Value = sellerId;

                    connection.Open();
                    object result = command.ExecuteScalar();
                    return Convert.ToInt32(result);
                }
            }
            catch
            {
                // Any failure in either branch, including the search path, returns 0.
                return 0;
            }
        }


        /// <summary>
        /// Returns a page of the seller's staff with each user's sale point. A user whose SP_ID is
        /// NULL, unknown or belongs to another seller keeps the SP_ID as stored but gets an empty
        /// SAILPOINT_NAME. Nothing is caught, so errors reach the caller.
        /// </summary>
        public List<StaffUser> GetStaffPaged(string sellerId, int pageNumber, int pageSize, string search = "")
        {
            // Page 2 with a size of 15 skips 15 rows; unlike GetServicesPaged, the arguments are
            // not checked.
            int offset = (pageNumber - 1) * pageSize;
            List<StaffUser> staffList = new List<StaffUser>();

            bool hasSearch = !string.IsNullOrWhiteSpace(search);

            // The search also covers the sale point name. For a user with no point,
            // UPPER(SP.NAME_AR) is NULL and that test is simply not true, so the other columns
            // still decide. The active word is contained in the inactive one, so searching for it
            // matches both.
            string query = @"
        SELECT U.ID, U.FULL_NAME, U.LOGIN_NAME, U.PHONE, U.EMAIL,
               CASE U.STATUS WHEN 'Y' THEN 'نشط' ELSE 'غير نشط' END AS STATUS_TEXT,
               U.LAST_LOGIN, R.ROLE_NAME_AR, U.TEL_ROLE_ID,
               U.SP_ID, SP.NAME_AR AS SAILPOINT_NAME
        FROM TEL_USER_INFO U
        JOIN TEL_USER_ROLE R ON R.ID = U.TEL_ROLE_ID
        LEFT JOIN TEL_SAILPOINT SP
          ON SP.ID = U.SP_ID AND SP.SELLER_ID = U.SELLER_ID
        WHERE U.SELLER_ID = :pSellerId" +
                (hasSearch ? @"
        AND (
            UPPER(U.FULL_NAME) LIKE :pSearch OR
            UPPER(U.LOGIN_NAME) LIKE :pSearch OR
            UPPER(U.PHONE) LIKE :pSearch OR
            UPPER(U.EMAIL) LIKE :pSearch OR
            UPPER(R.ROLE_NAME_AR) LIKE :pSearch OR
            UPPER(SP.NAME_AR) LIKE :pSearch OR
            (CASE U.STATUS WHEN 'Y' THEN 'نشط' ELSE 'غير نشط' END) LIKE :pSearch
        )" : "") + @"
        ORDER BY U.ID DESC
        OFFSET :pOffset ROWS FETCH NEXT :pPageSize ROWS ONLY";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(query, conn))
            {
                // Needed because :pSearch occurs seven times and is added once.
                cmd.BindByName = true;

                // sellerId is converted to a number here, so text that is not a number throws
                // FormatException before the query runs.
                cmd.Parameters.Add("pSellerId", OracleDbType.Int32).Value = Convert.ToInt32(sellerId);

                if (hasSearch)
                {
                    // Trimmed and upper-cased with the invariant culture to match UPPER on the
                    // columns; Arabic letters have no case, so the Arabic status words match as
                    // typed.
                    cmd.Parameters.Add("pSearch", OracleDbType.Varchar2)
                        .Value = "%" + search.Trim().ToUpperInvariant() + "%";
                }

                cmd.Parameters.Add("pOffset", OracleDbType.Int32).Value = offset;
                cmd.Parameters.Add("pPageSize", OracleDbType.Int32).Value = pageSize;

                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // SP_ID stays null when the column is NULL, so callers can tell "no sale
                        // point" apart from a point with ID 0.
                        staffList.Add(new StaffUser
                        {
                            ID = Convert.ToInt32(reader["ID"]),
                            FULL_NAME = reader["FULL_NAME"]?.ToString(),
                            LOGIN_NAME = reader["LOGIN_NAME"]?.ToString(),
                            PHONE = reader["PHONE"]?.ToString(),
                            EMAIL = reader["EMAIL"]?.ToString(),
                            STATUS = reader["STATUS_TEXT"]?.ToString(),
                            ROLE_NAME_AR = reader["ROLE_NAME_AR"]?.ToString(),
                            TEL_ROLE_ID = Convert.ToInt32(reader["TEL_ROLE_ID"]),

                            SP_ID = reader["SP_ID"] == DBNull.Value ? null : Convert.ToInt32(reader["SP_ID"]),
                            SAILPOINT_NAME = reader["SAILPOINT_NAME"] == DBNull.Value ? "" : reader["SAILPOINT_NAME"].ToString()
                        });
                    }
                }
            }

            return staffList;
        }

        /// <summary>
        /// Uses the same joins and filter as GetStaffPaged, so this total matches its pages: 45
        /// matches at 20 per page fill pages of 20, 20 and 5.
        /// </summary>
        public int GetStaffCount(string sellerId, string search = "")
        {
            bool hasSearch = !string.IsNullOrWhiteSpace(search);

            string query = @"
        SELECT COUNT(*)
        FROM TEL_USER_INFO U
        JOIN TEL_USER_ROLE R ON R.ID = U.TEL_ROLE_ID
        LEFT JOIN TEL_SAILPOINT SP
          ON SP.ID = U.SP_ID AND SP.SELLER_ID = U.SELLER_ID
        WHERE U.SELLER_ID = :pSellerId";

            if (hasSearch)
            {
                query += @"
        AND (
            UPPER(U.FULL_NAME) LIKE :pSearch OR
            UPPER(U.LOGIN_NAME) LIKE :pSearch OR
            UPPER(U.PHONE) LIKE :pSearch OR
            UPPER(U.EMAIL) LIKE :pSearch OR
            UPPER(R.ROLE_NAME_AR) LIKE :pSearch OR
            UPPER(SP.NAME_AR) LIKE :pSearch OR
            (CASE U.STATUS WHEN 'Y' THEN 'نشط' ELSE 'غير نشط' END) LIKE :pSearch
        )";
            }

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(query, conn))
            {
                cmd.BindByName = true;

                cmd.Parameters.Add("pSellerId", OracleDbType.Int32)
                    .Value = Convert.ToInt32(sellerId);

                if (hasSearch)
                {
                    cmd.Parameters.Add("pSearch", OracleDbType.Varchar2)
                        .Value = "%" + search.Trim().ToUpperInvariant() + "%";
                }

                conn.Open();
                // Nothing is caught: a non-numeric sellerId or a database error reaches the
                // caller.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }


        //===================================================================================================


        public int GetOrdersCount(string sellerId, string searchText = "")
        {
            // Counts the seller's movement orders that have an existing destination point; the
            // source point is optional through the LEFT JOIN. A NULL STATUS counts as ISSUED and
            // so reads as the valid word ساري. :searchText is a case-sensitive contains match, and
            // the order ID is searchable as text, so "12" matches order 12 as well as 112 and
            // 1203.
            string query = @"
        SELECT COUNT(*) 
        FROM TEL_MOVEMENT_ORDER h
        INNER JOIN TEL_SAILPOINT s ON h.TO_SAILPOTIN = s.ID
        LEFT JOIN TEL_SAILPOINT fs ON fs.ID = h.FROM_SAILPOINT
        WHERE h.SELLER_ID = :sellerId
          AND (:isSellerAdmin = 1 OR h.USER_ID = :userId)
          AND (:searchText IS NULL 
               OR h.CAR_NO LIKE '%' || :searchText || '%' 
               OR h.ORDER_NOTE LIKE '%' || :searchText || '%'
               OR TO_CHAR(h.CREATE_DATE, 'dd-mm-yyyy') LIKE '%' || :searchText || '%'
               OR s.NAME_AR LIKE '%' || :searchText || '%'
               OR fs.NAME_AR LIKE '%' || :searchText || '%'
               OR TO_CHAR(h.ID) LIKE '%' || :searchText || '%'
               OR CASE WHEN NVL(h.STATUS, 'ISSUED') = 'CANCELLED' THEN 'ملغي' ELSE 'ساري' END LIKE '%' || :searchText || '%')";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(query, conn))
                {
                    cmd.BindByName = true;
                    cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;
                    // The same ownership and search filters as GetPagedMovementOrders, so the page
                    // count matches.
                    cmd.Parameters.Add("isSellerAdmin", OracleDbType.Int32).Value = UserSession.Role == "seller_admin" ? 1 : 0;
                    // userId matters only when the role is not seller_admin; then only orders
                    // whose USER_ID equals it are counted.
                    cmd.Parameters.Add("userId", OracleDbType.Int32).Value = UserSession.UserId;
                    // A blank search is sent as DBNull so that :searchText IS NULL switches the
                    // filter off; otherwise the trimmed text fills all eight uses of the one named
                    // parameter.
                    cmd.Parameters.Add("searchText", OracleDbType.Varchar2).Value = string.IsNullOrWhiteSpace(searchText) ? (object)DBNull.Value : searchText.Trim();

                    conn.Open();
                    object result = cmd.ExecuteScalar();
                    return result != null ? Convert.ToInt32(result) : 0;
                }
            }
            catch (Exception)
            {
                // Any failure is reported as zero orders.
                return 0;
            }
        }


        /// <summary>
        /// Throws InvalidOperationException, with an Arabic message meant for display, unless spId
        /// names exactly one sale point of this seller whose DELETED flag is N. It uses the
        /// caller's already open connection and joins no transaction.
        /// </summary>
        private void ValidateStaffSailpoint(
    OracleConnection conn,
    int sellerId,
    int? spId)
        {
            // A staff account must have a sale point, so null fails before any query.
            if (!spId.HasValue)
                throw new InvalidOperationException("يرجى اختيار الموقع / نقطة البيع.");

            string query = @"
SELECT COUNT(1)
FROM TEL_SAILPOINT
WHERE ID = :spId
  AND SELLER_ID = :sellerId
  AND DELETED = 'N'";

            using (var cmd = new OracleCommand(query, conn))
            {
                cmd.BindByName = true;
                cmd.Parameters.Add("spId", OracleDbType.Int32).Value = spId.Value;
                cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;

                int count = Convert.ToInt32(cmd.ExecuteScalar());
                // 0 means the ID is unknown, belongs to another seller, or is marked deleted.
                if (count != 1)
                    throw new InvalidOperationException(
                        "الموقع المختار لا يتبع هذا البائع أو تم حذفه.");
            }
        }


        /// <summary>
        /// Checks the sale point, then inserts the row and sets the password in one transaction. A
        /// failed check throws before anything is written; a zero-row insert is rolled back and
        /// returns false; any error after BeginTransaction is rolled back and rethrown.
        /// </summary>
        public bool InsertUser(StaffUser user)
        {
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                // ENFORCE SP RULE
                ValidateStaffSailpoint(conn, user.SELLER_ID, user.SP_ID);

                string query = @"
        INSERT INTO TEL_USER_INFO
        (FULL_NAME, LOGIN_NAME, PASSWORD, PHONE, EMAIL, STATUS,
         TEL_ROLE_ID, SELLER_ID, SP_ID, FORCE_PWD_CHANGE, CREATE_DATE)
        VALUES
        (:pFullName, :pLoginName, :pPassword, :pPhone, :pEmail, :pStatus,
         :pRoleId, :pSellerId, :pSpId, :pForcePwd, SYSTIMESTAMP)
        RETURNING ID INTO :outId";

                // Begun only after the sale point check, so the check itself runs outside the
                // transaction.
                using (OracleTransaction tx = conn.BeginTransaction())
                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    cmd.Transaction = tx;
                    cmd.BindByName = true;

                    cmd.Parameters.Add("pFullName", OracleDbType.Varchar2).Value = user.FULL_NAME;
                    cmd.Parameters.Add("pLoginName", OracleDbType.Varchar2).Value = user.LOGIN_NAME;
                    cmd.Parameters.Add("pPassword", OracleDbType.Varchar2).Value = user.PASSWORD;
                    cmd.Parameters.Add("pPhone", OracleDbType.Varchar2).Value = (object)user.PHONE ?? DBNull.Value;
                    cmd.Parameters.Add("pEmail", OracleDbType.Varchar2).Value = (object)user.EMAIL ?? DBNull.Value;
                    cmd.Parameters.Add("pStatus", OracleDbType.Varchar2).Value = user.STATUS ?? "Y";
                    cmd.Parameters.Add("pRoleId", OracleDbType.Int32).Value = user.TEL_ROLE_ID;
                    cmd.Parameters.Add("pSellerId", OracleDbType.Int32).Value = user.SELLER_ID;
                    // ValidateStaffSailpoint has already thrown for a null SP_ID, so a value is
                    // always bound here.
                    cmd.Parameters.Add("pSpId", OracleDbType.Int32).Value = (object)user.SP_ID ?? DBNull.Value;
                    cmd.Parameters.Add("pForcePwd", OracleDbType.Varchar2).Value = user.FORCE_PWD_CHANGE ?? "N";

                    OracleParameter outId = new OracleParameter("outId", OracleDbType.Int32, System.Data.ParameterDirection.Output);
                    cmd.Parameters.Add(outId);

                    try
                    {
                        int rows = cmd.ExecuteNonQuery();
                        if (rows == 0)
                        {
                            tx.Rollback();
                            return false;
                        }

                        // The output parameter's value is read through its text form and converted
                        // to int for the procedure.
                        int newUserId = Convert.ToInt32(outId.Value.ToString());

                        // Set password via Oracle package
                        using (OracleCommand pwdCmd = new OracleCommand("set_user_password", conn))
                        {
                            // Uses the same transaction as the insert, so the procedure sees the
                            // new row and both commit together.
                            pwdCmd.Transaction = tx;
                            pwdCmd.CommandType = System.Data.CommandType.StoredProcedure;
                            pwdCmd.Parameters.Add("p_user_id", OracleDbType.Int32).Value = newUserId;
                            pwdCmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = user.PASSWORD;
                            pwdCmd.ExecuteNonQuery();
                        }

                        tx.Commit();
                        return true;
                    }
                    catch
                    {
                        tx.Rollback();
                        throw;
                    }
                }


            }
        }

        /// <summary>
        /// Runs one UPDATE that also checks ownership: it matches only when the user belongs to
        /// pSellerId and :pSpId names a non-deleted point of that seller. A null SP_ID makes :pSpId
        /// NULL, the EXISTS finds nothing, and false is returned, just as for a wrong ID or seller.
        /// </summary>
        public bool UpdateUser(StaffUser user, string newPassword = "")
        {
            string query = @"
        UPDATE TEL_USER_INFO
        SET FULL_NAME = :pFullName,
            LOGIN_NAME = :pLoginName,
            PHONE = :pPhone,
            EMAIL = :pEmail,
            STATUS = :pStatus,
            TEL_ROLE_ID = :pRoleId,
            SP_ID = :pSpId,
            FORCE_PWD_CHANGE = :pForcePwd";

            // Setting a user active also clears failed login attempts; an inactive user keeps its
            // count.
            if (user.STATUS == "Y")
                query += ", LOGIN_ATTEMPTS = 0";

            query += @"
        WHERE ID = :pId
          AND SELLER_ID = :pSellerId
          AND EXISTS (
              SELECT 1 FROM TEL_SAILPOINT SP
              WHERE SP.ID = :pSpId
                AND SP.SELLER_ID = :pSellerId
                AND SP.DELETED = 'N'
          )";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(query, conn))
            {
                // Needed because :pSellerId and :pSpId each occur twice and are added once.
                cmd.BindByName = true;

                cmd.Parameters.Add("pFullName", OracleDbType.Varchar2).Value = user.FULL_NAME;
                cmd.Parameters.Add("pLoginName", OracleDbType.Varchar2).Value = user.LOGIN_NAME;
                cmd.Parameters.Add("pPhone", OracleDbType.Varchar2).Value = (object)user.PHONE ?? DBNull.Value;
                cmd.Parameters.Add("pEmail", OracleDbType.Varchar2).Value = (object)user.EMAIL ?? DBNull.Value;
                cmd.Parameters.Add("pStatus", OracleDbType.Varchar2).Value = user.STATUS;
                cmd.Parameters.Add("pRoleId", OracleDbType.Int32).Value = user.TEL_ROLE_ID;

                // SP_ID
                cmd.Parameters.Add("pSpId", OracleDbType.Int32).Value =
                    (object)user.SP_ID ?? DBNull.Value;

                cmd.Parameters.Add("pForcePwd", OracleDbType.Varchar2).Value = user.FORCE_PWD_CHANGE ?? "N";
                cmd.Parameters.Add("pId", OracleDbType.Int32).Value = user.ID;
                cmd.Parameters.Add("pSellerId", OracleDbType.Int32).Value = user.SELLER_ID;

                // No transaction is begun, so the UPDATE is committed as soon as it runs.
                conn.Open();

                int rows = cmd.ExecuteNonQuery();
                if (rows == 0) return false;

                // Update password if provided
                if (!string.IsNullOrWhiteSpace(newPassword))
                {
                    // Uses SetUserPassword's own connection after the UPDATE is already committed;
                    // if it throws, the caller gets the exception while the profile changes stay
                    // saved.
                    SetUserPassword(user.ID, newPassword);
                }

                return true;
            }
        }



        // =================== Delete ===================
        public bool DeleteUser(int userId)
        {
            // Deletes by ID alone, for any seller; returns true only when a row was removed, and
            // false for an unknown ID or any error.
            string query = "DELETE FROM TEL_USER_INFO WHERE ID = :pId";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.Add("pId", OracleDbType.Int32).Value = userId;

                    conn.Open();
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }



        // =================== Set / Update User Password (stored procedure) ===================
        // Calls set_user_password(p_user_id, p_password).
        public void SetUserPassword(int userId, string plainPassword)
        {
            // Opens a connection of its own, so the procedure runs outside any caller transaction
            // and is committed by itself.
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand("set_user_password", conn))
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("p_user_id", OracleDbType.Int32).Value = userId;
                cmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = plainPassword;

                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (OracleException)
                {
                    throw; // Let caller handle / display error
                }
            }
        }

        // =================== Force-set password ===================
        // Sets the password and stamps LAST_LOGIN in one transaction.
        public bool ForceSetUserPassword(int userId, string plainPassword)
        {
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                // An OracleException rolls back both steps and returns false; other exception
                // types are not caught here.
                using (OracleTransaction tx = conn.BeginTransaction())
                {
                    try
                    {
                        using (OracleCommand cmd = new OracleCommand("set_user_password", conn))
                        {
                            cmd.Transaction = tx;
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.Parameters.Add("p_user_id", OracleDbType.Int32).Value = userId;
                            cmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = plainPassword;
                            cmd.ExecuteNonQuery();
                        }

                        // also stamp LAST_LOGIN
                        using (OracleCommand cmd2 = new OracleCommand(
                            "UPDATE TEL_USER_INFO SET LAST_LOGIN = SYSTIMESTAMP WHERE ID = :pId", conn))
                        {
                            cmd2.Transaction = tx;
                            cmd2.Parameters.Add("pId", OracleDbType.Int32).Value = userId;
                            cmd2.ExecuteNonQuery();
                        }

                        tx.Commit();
                        return true;
                    }
                    catch (OracleException)
                    {
                        tx.Rollback();
                        return false;
                    }
                }
            }
        }

        // =================== GetById (for edit form) ===================
        public StaffUser GetStaffById(int userId)
        {
            // Reads the fields the edit form needs, without the password; the sale point name is
            // filled only for a point of the user's own seller.
            string query = @"
        SELECT U.ID, U.FULL_NAME, U.LOGIN_NAME, U.PHONE, U.EMAIL,
               U.STATUS, U.TEL_ROLE_ID, U.SELLER_ID, U.FORCE_PWD_CHANGE,
               U.SP_ID, SP.NAME_AR AS SAILPOINT_NAME
        FROM TEL_USER_INFO U
        LEFT JOIN TEL_SAILPOINT SP
          ON SP.ID = U.SP_ID AND SP.SELLER_ID = U.SELLER_ID
        WHERE U.ID = :pId";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(query, conn))
            {
                cmd.BindByName = true;
                cmd.Parameters.Add("pId", OracleDbType.Int32).Value = userId;

                conn.Open();
                using (OracleDataReader reader = cmd.ExecuteReader())
                {
                    // No row with that ID gives null, so callers must check for it; errors are not
                    // caught.
                    if (!reader.Read()) return null;

                    return new StaffUser
                    {
                        ID = Convert.ToInt32(reader["ID"]),
                        FULL_NAME = reader["FULL_NAME"]?.ToString(),
                        LOGIN_NAME = reader["LOGIN_NAME"]?.ToString(),
                        PHONE = reader["PHONE"] == DBNull.Value ? "" : reader["PHONE"].ToString(),
                        EMAIL = reader["EMAIL"] == DBNull.Value ? "" : reader["EMAIL"].ToString(),
                        STATUS = reader["STATUS"]?.ToString(),
                        TEL_ROLE_ID = Convert.ToInt32(reader["TEL_ROLE_ID"]),
                        SELLER_ID = Convert.ToInt32(reader["SELLER_ID"]),
                        FORCE_PWD_CHANGE = reader["FORCE_PWD_CHANGE"]?.ToString(),

                        SP_ID = reader["SP_ID"] == DBNull.Value ? null : Convert.ToInt32(reader["SP_ID"]),
                        SAILPOINT_NAME = reader["SAILPOINT_NAME"] == DBNull.Value ? "" : reader["SAILPOINT_NAME"].ToString()
                    };
                }
            }
        }


        public List<TelService> GetAllServices(string sellerId)
        {
            // Delegates to ReadProductServices with an empty search and null skip and page size,
            // the same form GetTotalCount uses when a search is given.
            return ReadProductServices(sellerId, "", null, null);
        }
    }
}
