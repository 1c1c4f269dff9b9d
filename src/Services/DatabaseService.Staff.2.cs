/*
 * Staff accounts of a seller in Oracle, plus lists of the seller's active products, active users
 * and invoices. Every method opens its own OracleConnection, binds values as parameters, and then
 * either maps rows into StaffUser, TelService or TelInvoice objects or runs one write. Each paged
 * list and its count build the same optional search filter, so a page and the total agree.
 * Password changes go through the set_user_password procedure: InsertUser and UpdateUser run it in
 * the transaction of the row change, while the public SetUserPassword uses a connection of its
 * own. Error handling differs per method: some return 0, false or the rows read so far, and others
 * rethrow.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns one page of the seller's staff, newest ID first, with the role's Arabic name and
        /// STATUS turned into the Arabic active or inactive word; the inner join to TEL_USER_ROLE
        /// drops any user whose role row is missing.
        /// </summary>
        public List<StaffUser> GetStaffPaged(string sellerId, int pageNumber, int pageSize, string search = "")
        {
            // pageNumber counts from 1: page 3 with a size of 10 skips (3 - 1) * 10 = 20 rows and
            // fetches rows 21 to 30.
            int offset = (pageNumber - 1) * pageSize;
            List<StaffUser> list = new List<StaffUser>();

            // Added only for a non-blank search. The status test compares the Arabic word, not Y
            // or N, so typing the active word finds active users; because the inactive word
            // contains the active one, it also finds inactive users.
            string searchFilter = string.IsNullOrWhiteSpace(search) ? "" : 
                " AND (UPPER(U.FULL_NAME) LIKE :pSearch OR UPPER(U.LOGIN_NAME) LIKE :pSearch OR UPPER(U.PHONE) LIKE :pSearch OR UPPER(R.ROLE_NAME_AR) LIKE :pSearch OR (CASE U.STATUS WHEN 'Y' THEN 'نشط' ELSE 'غير نشط' END) LIKE :pSearch OR UPPER(U.EMAIL) LIKE :pSearch)";

            string query = @"SELECT U.ID, U.FULL_NAME, U.LOGIN_NAME, U.PHONE, U.EMAIL,CASE U.STATUS WHEN 'Y' THEN 'نشط' ELSE 'غير نشط' END AS STATUS_TEXT, 
                    U.LAST_LOGIN, R.ROLE_NAME_AR, U.TEL_ROLE_ID
                    FROM TEL_USER_INFO U
                    JOIN TEL_USER_ROLE R ON U.TEL_ROLE_ID = R.ID
                    WHERE U.SELLER_ID = :pSellerId " + searchFilter + @"
                    ORDER BY U.ID DESC
                    OFFSET :pOffset ROWS FETCH NEXT :pPageSize ROWS ONLY";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(query, conn))
                    {
                        // :pSearch occurs six times but is added once; binding by name lets that
                        // single parameter fill every occurrence.
                        cmd.BindByName = true;
                        cmd.Parameters.Add("pSellerId", OracleDbType.Varchar2).Value = sellerId;
                        
                        // Uses the same condition that put :pSearch into the SQL, so the parameter
                        // exists exactly when the filter does.
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // Oracle upper-cases the columns and .NET upper-cases this text with
                            // the current culture, then wraps it in % for a contains match: "ali"
                            // becomes "%ALI%".
                            cmd.Parameters.Add("pSearch", OracleDbType.Varchar2).Value = "%" + search.ToUpper() + "%";
                        }
                        
                        // offset and pageSize go straight into OFFSET and FETCH NEXT; a pageSize
                        // of 0 makes FETCH NEXT 0 ROWS return nothing.
                        cmd.Parameters.Add("pOffset", OracleDbType.Int32).Value = offset;
                        cmd.Parameters.Add("pPageSize", OracleDbType.Int32).Value = pageSize;

                        conn.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL column is read as DBNull.Value, not null, so ?.ToString()
                                // yields an empty string; ID and TEL_ROLE_ID go through
                                // Convert.ToInt32, which throws on DBNull.
                                list.Add(new StaffUser
                                {
                                    ID = Convert.ToInt32(reader["ID"]),
                                    FULL_NAME = reader["FULL_NAME"]?.ToString(),
                                    LOGIN_NAME = reader["LOGIN_NAME"]?.ToString(),
                                    PHONE = reader["PHONE"]?.ToString(),
                                    EMAIL = reader["EMAIL"]?.ToString(),
                                    STATUS = reader["STATUS_TEXT"]?.ToString(),
                                    ROLE_NAME_AR = reader["ROLE_NAME_AR"]?.ToString(),
                                    TEL_ROLE_ID = Convert.ToInt32(reader["TEL_ROLE_ID"])
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown in a message box rather than thrown, so the caller receives
                // the rows read before the failure, which may be none.
                System.Windows.MessageBox.Show("Database Error: " + ex.Message);
            }

            return list;
        }

        // لجلب إجمالي عدد الموظفين لهذا البائع لحساب عدد الصفحات
        public int GetStaffCount(string sellerId, string search = "")
        {
            // Uses the same filter text and the same join to TEL_USER_ROLE as GetStaffPaged, so
            // this total matches what the pages walk through.
            string searchFilter = string.IsNullOrWhiteSpace(search) ? "" : 
                " AND (UPPER(U.FULL_NAME) LIKE :pSearch OR UPPER(U.LOGIN_NAME) LIKE :pSearch OR UPPER(U.PHONE) LIKE :pSearch OR UPPER(R.ROLE_NAME_AR) LIKE :pSearch OR (CASE U.STATUS WHEN 'Y' THEN 'نشط' ELSE 'غير نشط' END) LIKE :pSearch OR UPPER(U.EMAIL) LIKE :pSearch)";

            string query = @"SELECT COUNT(*) FROM TEL_USER_INFO 
                    U JOIN TEL_USER_ROLE R ON U.TEL_ROLE_ID = R.ID
                    WHERE U.SELLER_ID = :pSellerId " + searchFilter;

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(query, conn))
                    {
                        cmd.BindByName = true;
                        cmd.Parameters.Add("pSellerId", OracleDbType.Varchar2).Value = sellerId;
                        
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            cmd.Parameters.Add("pSearch", OracleDbType.Varchar2).Value = "%" + search.ToUpper() + "%";
                        }

                        conn.Open();
                        object result = cmd.ExecuteScalar();
                        // COUNT(*) always returns one row; the null test only covers a missing
                        // result.
                        return result != null ? Convert.ToInt32(result) : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure counts as zero staff, which the caller cannot tell apart from a
                // seller with no staff.
                return 0;
            }
        }

        /// <summary>
        /// Counts all of the seller's movement orders, for every user, whose destination sale point
        /// exists in TEL_SAILPOINT.
        /// </summary>
        public int GetOrdersCount(string sellerId, string searchText = "")
        {
            // When :searchText is NULL the first test is true and the search is off. Otherwise the
            // text is a case-sensitive contains match on car number, note, creation date written
            // as dd-mm-yyyy, or destination name in Arabic.
            string sql = @"
        SELECT COUNT(*) 
        FROM TEL_MOVEMENT_ORDER h
        INNER JOIN TEL_SAILPOINT s ON h.TO_SAILPOTIN = s.ID
        WHERE h.SELLER_ID = :sellerId
          AND (:searchText IS NULL 
               OR h.CAR_NO LIKE '%' || :searchText || '%' 
               OR h.ORDER_NOTE LIKE '%' || :searchText || '%'
               OR TO_CHAR(h.CREATE_DATE, 'dd-mm-yyyy') LIKE '%' || :searchText || '%'
               OR s.NAME_AR LIKE '%' || :searchText || '%')";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;
                    cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;
                    // A blank search is sent as DBNull rather than an empty string so that
                    // :searchText IS NULL holds; the one named parameter serves all five uses.
                    cmd.Parameters.Add("searchText", OracleDbType.Varchar2).Value =
                        string.IsNullOrWhiteSpace(searchText) ? (object)DBNull.Value : searchText;

                    conn.Open();
                    object result = cmd.ExecuteScalar();
                    return result != null ? Convert.ToInt32(result) : 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported as zero orders.
                return 0;
            }
        }

        /// <summary>
        /// Inserts the staff row and sets its password through set_user_password, both in one
        /// transaction. The new ID comes back through RETURNING ID INTO :outId and is handed to the
        /// procedure. Returns true when the insert wrote a row; every exception reaches the caller.
        /// </summary>
        public bool InsertUser(StaffUser user)
        {
            string insertQuery = @"INSERT INTO TEL_USER_INFO (
                         FULL_NAME, 
                         LOGIN_NAME, 
                         PASSWORD, 
                         PHONE, 
                         EMAIL, 
                         STATUS, 
                         TEL_ROLE_ID, 
                         SELLER_ID, 
                         FORCE_PWD_CHANGE,
                         CREATE_DATE
                    ) VALUES (
                         :pFullName, 
                         :pLoginName, 
                         :pPassword, 
                         :pPhone, 
                         :pEmail, 
                         :pStatus, 
                         :pRoleId, 
                         :pSellerId, 
                         :pForcePwd,
                         SYSDATE
                    ) RETURNING ID INTO :outId";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(insertQuery, conn))
                    {
                        cmd.BindByName = true;
                        
                        // 1. المعاملات بالترتيب الظاهري
                        cmd.Parameters.Add("pFullName", OracleDbType.Varchar2).Value = user.FULL_NAME;
                        cmd.Parameters.Add("pLoginName", OracleDbType.Varchar2).Value = user.LOGIN_NAME;
                        cmd.Parameters.Add("pPassword", OracleDbType.Varchar2).Value = user.PASSWORD;
                        // The (object) cast lets ?? fall back to DBNull.Value, which stores NULL;
                        // a missing status becomes Y, shown as active, and a missing force-change
                        // flag becomes N.
                        cmd.Parameters.Add("pPhone", OracleDbType.Varchar2).Value = (object)user.PHONE ?? DBNull.Value;
                        cmd.Parameters.Add("pEmail", OracleDbType.Varchar2).Value = (object)user.EMAIL ?? DBNull.Value;
                        cmd.Parameters.Add("pStatus", OracleDbType.Varchar2).Value = user.STATUS ?? "Y";
                        cmd.Parameters.Add("pRoleId", OracleDbType.Int32).Value = user.TEL_ROLE_ID;
                        cmd.Parameters.Add("pSellerId", OracleDbType.Int32).Value = user.SELLER_ID;
                        cmd.Parameters.Add("pForcePwd", OracleDbType.Varchar2).Value = user.FORCE_PWD_CHANGE ?? "N";

                        // 2. المعامل الخاص بالـ Output
                        OracleParameter outIdParam = new OracleParameter("outId", OracleDbType.Int32, ParameterDirection.Output);
                        // Oracle fills this after the insert runs, so it is read only after
                        // ExecuteNonQuery.
                        cmd.Parameters.Add(outIdParam);

                        conn.Open();
                        // Nothing from the insert or the password call is kept until Commit.
                        OracleTransaction trans = conn.BeginTransaction();
                        cmd.Transaction = trans;
                        int rows = cmd.ExecuteNonQuery();

                        // 3. جلب المعرف (بدلاً من LAST_INSERT_ID)
                        int newUserId = int.Parse(outIdParam.Value.ToString());
    // Runs on the same connection and transaction as the insert, so the procedure sees the new,
    // not yet committed row and both are committed together.
    SetUserPassword(conn, trans, newUserId, user.PASSWORD);
                        trans.Commit();
                        // Commit has already run here; rows is 1 for the single-row insert.
                        return rows > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Update staff member info
        /// تحديث معلومات الموظف
        /// </summary>
        public bool UpdateUser(StaffUser user, string newPassword = "")
        {
            // PASSWORD joins the SET list, and :pPassword is bound, only for a non-blank new
            // password; otherwise the stored password is left unchanged.
            string passwordClause = !string.IsNullOrWhiteSpace(newPassword) ? ", PASSWORD = :pPassword" : "";
            
            string updateQuery;
            // المستخدم عند تغيير حالته إلى نشط يجب تصفير عداد المحاولات الفاشلة للسماح له بالدخول
            bool isActive = (user.STATUS == "Y");
            
            // The two statements differ only in LOGIN_ATTEMPTS = 0, so an inactive user keeps its
            // attempt count.
            if (isActive)
            {
                updateQuery = $@"UPDATE TEL_USER_INFO 
            SET FULL_NAME = :pFullName, 
                LOGIN_NAME = :pLoginName, 
                PHONE = :pPhone, 
                EMAIL = :pEmail, 
                STATUS = :pStatus, 
                TEL_ROLE_ID = :pRoleId,
                FORCE_PWD_CHANGE = :pForcePwd,
                LOGIN_ATTEMPTS = 0
                {passwordClause}
            WHERE ID = :pId";
            }
            else
            {
                updateQuery = $@"UPDATE TEL_USER_INFO 
            SET FULL_NAME = :pFullName, 
                LOGIN_NAME = :pLoginName, 
                PHONE = :pPhone, 
                EMAIL = :pEmail, 
                STATUS = :pStatus, 
                TEL_ROLE_ID = :pRoleId,
                FORCE_PWD_CHANGE = :pForcePwd
                {passwordClause}
            WHERE ID = :pId";
            }

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(updateQuery, conn))
                    {
                        cmd.BindByName = true;
                        cmd.Parameters.Add("pFullName", OracleDbType.Varchar2).Value = user.FULL_NAME;
                        cmd.Parameters.Add("pLoginName", OracleDbType.Varchar2).Value = user.LOGIN_NAME;
                        cmd.Parameters.Add("pPhone", OracleDbType.Varchar2).Value = (object)user.PHONE ?? DBNull.Value;
                        cmd.Parameters.Add("pEmail", OracleDbType.Varchar2).Value = (object)user.EMAIL ?? DBNull.Value;
                        cmd.Parameters.Add("pStatus", OracleDbType.Varchar2).Value = user.STATUS;
                        cmd.Parameters.Add("pRoleId", OracleDbType.Int32).Value = user.TEL_ROLE_ID;
                        cmd.Parameters.Add("pForcePwd", OracleDbType.Varchar2).Value = user.FORCE_PWD_CHANGE ?? "N";
                        // The row is matched by ID alone; SELLER_ID is neither set nor checked
                        // here.
                        cmd.Parameters.Add("pId", OracleDbType.Int32).Value = user.ID;

                        if (!string.IsNullOrWhiteSpace(newPassword))
                        {
                            cmd.Parameters.Add("pPassword", OracleDbType.Varchar2).Value = newPassword;
                        }

                        conn.Open();
                        // The UPDATE and the password procedure share this transaction and are
                        // committed together.
                        OracleTransaction trans = conn.BeginTransaction();
                        cmd.Transaction = trans;
                        int rows = cmd.ExecuteNonQuery();
                        
                        // بعد الحفظ الناجح، قم بتشفير وحفظ هاش كلمة المرور الجديدة إن وجدت
                        if (!string.IsNullOrWhiteSpace(newPassword))
                        {
                            // Runs whenever a new password was given, whatever the UPDATE's row
                            // count was.
                            SetUserPassword(conn, trans, user.ID, newPassword);
                        }
                        trans.Commit();
                        
                        // A missing ID still commits and returns false, because rows is then 0.
                        return rows > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure returns false before Commit is reached, and the exception itself is
                // not passed on.
                return false;
            }
        }

        /// <summary>
        /// Delete staff member
        /// حذف موظف
        /// </summary>
        public bool DeleteUser(int userId)
        {
            // Deletes by ID alone, for any seller. Returns true only when a row was removed; an
            // unknown ID or any error gives false. With a single parameter, positional binding is
            // enough.
            string sql = "DELETE FROM TEL_USER_INFO WHERE ID = :pId";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn))
                    {
                        cmd.Parameters.Add("pId", OracleDbType.Int32).Value = userId;
                        conn.Open();
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Calls set_user_password on a connection of its own, outside any caller's transaction, so
        /// the change is committed by itself; Oracle errors are rethrown unchanged.
        /// </summary>
        public void SetUserPassword(int userId, string plainPassword)
        {
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand("set_user_password", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("p_user_id", OracleDbType.Int32).Value = userId;
                    cmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = plainPassword;

                    try
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (OracleException ex)
                    {
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Makes the same procedure call, but on the caller's open connection and inside its
        /// transaction, so the caller decides whether it is committed; it opens and closes nothing.
        /// </summary>
        private void SetUserPassword(OracleConnection conn, OracleTransaction trans, int userId, string plainPassword)
        {
            using (OracleCommand cmd = new OracleCommand("set_user_password", conn))
            {
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("p_user_id", OracleDbType.Int32).Value = userId;
                cmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = plainPassword;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// تغيير كلمة مرور إجباريًا + تسجيل حالة الاتصال
        /// </summary>
        public bool ForceSetUserPassword(int userId, string plainPassword)
        {
            // The password procedure and the LAST_LOGIN stamp share one transaction, so both are
            // kept or, on an OracleException, both are rolled back and false is returned; other
            // exception types are not caught here.
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                using (OracleTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        using (OracleCommand cmd = new OracleCommand("set_user_password", conn))
                        {
                            cmd.Transaction = trans;
                            cmd.CommandType = CommandType.StoredProcedure;

                            cmd.Parameters.Add("p_user_id", OracleDbType.Int32).Value = userId;
                            cmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = plainPassword;

                            cmd.ExecuteNonQuery();
                        }

                        using (OracleCommand cmd2 = new OracleCommand(
                            "UPDATE TEL_USER_INFO SET LAST_LOGIN = SYSTIMESTAMP WHERE ID = :pId",
                            conn))
                        {
                            cmd2.Transaction = trans;
                            cmd2.Parameters.Add("pId", OracleDbType.Int32).Value = userId;
                            cmd2.ExecuteNonQuery();
                        }

                        trans.Commit();
                        return true;
                    }
                    catch (OracleException ex)
                    {
                        trans.Rollback();
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Get staff by ID
        /// الحصول على موظف بواسطة ID
        /// </summary>
        public StaffUser GetStaffById(int userId)
        {
            // Reads the fields the edit form needs, without the password; NULL PHONE and EMAIL
            // become empty strings, and the other text columns become empty through DBNull's
            // ToString.
            string query = @"SELECT ID, FULL_NAME, LOGIN_NAME, PHONE, EMAIL, 
                          STATUS, TEL_ROLE_ID, SELLER_ID, FORCE_PWD_CHANGE 
                   FROM TEL_USER_INFO 
                   WHERE ID = :pId";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(query, conn))
                    {
                        cmd.BindByName = true;
                        cmd.Parameters.Add("pId", OracleDbType.Int32).Value = userId;
                        conn.Open();

                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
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
                                    FORCE_PWD_CHANGE = reader["FORCE_PWD_CHANGE"]?.ToString()
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure reaches the caller.
                throw;
            }

            // Reached only when no row has that ID, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Lists the seller's active products joined to their service in TEL_SERVICE, newest first;
        /// the unit name comes from a LEFT JOIN, so a product without a unit still appears with an
        /// empty UNIT_NAME.
        /// </summary>
        public List<TelService> GetAllServices(string sellerId)
        {
            List<TelService> list = new List<TelService>();
            string sQuery = @"SELECT T1.ID, T1.CATEGORY_ID SERVICE_ID, T2.SERVICE_NAME,	
                    T1.PRODUCT_CODE, T1.PRODUCT_NAME, LOCAL_NAME,	
                    SPECIFICATION, T1.UNIT UNIT_ID, T3.UNIT_NAME, PRICE, DESCRIPTION
                    FROM TEL_PRODUCT T1
                    JOIN TEL_SERVICE T2 ON T2.ID = T1.CATEGORY_ID
                    LEFT JOIN TEL_MEASURING_UNIT T3 ON T3.ID = T1.UNIT
                    WHERE T1.SELLER_ID = :sellerId AND T1.STATUS = 'Y'
                    ORDER BY T1.ID DESC";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(sQuery, conn))
            {
                // BindByName is not set; with only one parameter, the binding order cannot go
                // wrong.
                cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;

                try
                {
                    conn.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only the shown fields are mapped; PRICE goes through
                            // Convert.ToDecimal, which throws on a NULL price and so fails the
                            // whole call.
                            list.Add(new TelService
                            {
                                SERVICE_NAME = reader["SERVICE_NAME"].ToString(),
                                PRODUCT_NAME = reader["PRODUCT_NAME"].ToString(),
                                PRODUCT_CODE = reader["PRODUCT_CODE"].ToString(),
                                PRICE = Convert.ToDecimal(reader["PRICE"]),
                                UNIT_NAME = reader["UNIT_NAME"].ToString(),
                                DESCRIPTION = reader["DESCRIPTION"].ToString()
                            });
                        }
                        return list;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are rethrown; finally closes the connection on both paths before the
                    // using block disposes it.
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the seller's active staff with role name, newest first; only display fields are
        /// filled, so ID, TEL_ROLE_ID and SELLER_ID stay at their defaults.
        /// </summary>
        public List<StaffUser> GetAllUsers(string sellerId)
        {
            List<StaffUser> list = new List<StaffUser>();
            string sQuery = @"SELECT FULL_NAME,LOGIN_NAME,PHONE,EMAIL,T2.ROLE_NAME_AR FROM TEL_USER_INFO T1
                            JOIN TEL_USER_ROLE T2 ON T1.TEL_ROLE_ID = T2.ID
                    WHERE T1.SELLER_ID = :sellerId AND T1.STATUS = 'Y'
                    ORDER BY T1.ID DESC";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(sQuery, conn))
            {
                cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;

                try
                {
                    conn.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new StaffUser
                            {
                                FULL_NAME = reader["FULL_NAME"].ToString(),
                                LOGIN_NAME = reader["LOGIN_NAME"].ToString(),
                                PHONE = reader["PHONE"].ToString(),
                                EMAIL = reader["EMAIL"].ToString(),
                                ROLE_NAME_AR = reader["ROLE_NAME_AR"].ToString(),
                            });
                        }
                        return list;
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns one page of the seller's invoices, newest ID first, with an optional
        /// case-insensitive contains search on buyer name or invoice reference. Nothing is caught,
        /// so database errors reach the caller.
        /// </summary>
        public List<TelInvoice> GetInvoices(string sellerId, int pageNumber, int pageSize, string searchText = "")
        {
            List<TelInvoice> invoicesList = new List<TelInvoice>();
            // Page 1 skips 0 rows; page 2 with a size of 25 skips 25.
            int offset = (pageNumber - 1) * pageSize;
            string query = @"SELECT * FROM TEL_INVOICE 
                  WHERE SALER_ID = :sellerId ";

            // Uses IsNullOrEmpty, not IsNullOrWhiteSpace: a search of only spaces still adds the
            // filter, and the text is never trimmed.
            if (!string.IsNullOrEmpty(searchText))
            {
                // :search is used twice and bound once by name; UPPER on both sides makes the
                // match ignore case in SQL.
                query += " AND (UPPER(BUYER_NAME) LIKE UPPER(:search) OR UPPER(INVOICE_REF) LIKE UPPER(:search)) ";
            }

            // ترقيم الصفحات في أوراكل OFFSET / FETCH NEXT
            query += " ORDER BY ID DESC OFFSET :offset ROWS FETCH NEXT :pageSize ROWS ONLY";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(query, conn))
            {
                cmd.BindByName = true;
                cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;
                if (!string.IsNullOrEmpty(searchText))
                    cmd.Parameters.Add("search", OracleDbType.Varchar2).Value = "%" + searchText + "%";
                cmd.Parameters.Add("offset", OracleDbType.Int32).Value = offset;
                cmd.Parameters.Add("pageSize", OracleDbType.Int32).Value = pageSize;

                conn.Open();
                using (OracleDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // SELECT * returns every column, but only these are mapped; AMOUNT and
                        // TAX_AMOUNT throw on NULL through Convert.ToDecimal.
                        invoicesList.Add(new TelInvoice
                        {
                            ID = Convert.ToInt32(reader["ID"]),
                            INVOICE_REF = reader["INVOICE_REF"]?.ToString(),
                            BUYER_NAME = reader["BUYER_NAME"]?.ToString(),
                            AMOUNT = Convert.ToDecimal(reader["AMOUNT"]),
                            TAX_AMOUNT = Convert.ToDecimal(reader["TAX_AMOUNT"]),
                            E15_RECEIPT = reader["E15_RECEIPT"]?.ToString(),
                            STATUS = reader["STATUS"]?.ToString()
                        });
                    }
                    return invoicesList;
                }
            }
        }

    }
}
