/*
 * Runs the terminal's Oracle reads and writes. Each method opens its own connection from
 * ConnectionString and disposes it before returning. Movement orders use PRINT_COPY as a small
 * state machine: 0 means not printed, 2 means reserved for printing and 1 means printed.
 * TryReserve moves 0 to 2, then Complete moves 2 to 1 or Release moves 2 back to 0, and cancelling
 * is refused while an order sits at 2. Products are never physically deleted: STATUS 'N' hides
 * them, and an edit to a product already used on invoices writes a new row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using taxpayer_terminal.Models;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using System.Threading.Tasks;


namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Reserves the order for printing by moving PRINT_COPY from 0 to 2, only while STATUS is
        /// 'ISSUED'. Because the check and the write are one UPDATE, a second call for the same
        /// order finds 2 instead of 0, changes no row and returns false.
        /// </summary>
        public bool TryReserveMovementOrderPrint(int orderId, int sellerId) { return UpdateMovementPrintState(orderId, sellerId, 0, 2, true); }
        /// <summary>
        /// Moves a reserved order from 2 to 1 without checking STATUS. CancelMovementOrderAsync
        /// skips orders at 2, so a reserved order cannot become cancelled before this runs.
        /// </summary>
        public bool CompleteMovementOrderPrint(int orderId, int sellerId) { return UpdateMovementPrintState(orderId, sellerId, 2, 1, false); }
        /// <summary>
        /// Returns a reserved order from 2 to 0, so TryReserveMovementOrderPrint can succeed on it
        /// again.
        /// </summary>
        public bool ReleaseMovementOrderPrint(int orderId, int sellerId) { return UpdateMovementPrintState(orderId, sellerId, 2, 0, false); }
/// <summary>
/// Calls the stored procedure terminal_login_V4 and copies every output parameter into LoginResult
/// as a string. This method does not interpret o_success, the flags or the ids, so the caller
/// decides whether the login succeeded. Connection and execution errors propagate unchanged.
/// </summary>
public LoginResult TerminalLogin(string username, string password, string mac)
        {
            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand("terminal_login_V4", conn))
            {
                // With StoredProcedure, the command text is only the procedure name and the
                // parameters below supply its arguments.
                cmd.CommandType = CommandType.StoredProcedure;

                // BindByName is not set on this command, so ODP.NET binds by position. The order
                // of the Add calls must match the procedure's parameter list.
                cmd.Parameters.Add("p_username", OracleDbType.Varchar2).Value = username;
                cmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = password;
                cmd.Parameters.Add("p_mac", OracleDbType.Varchar2).Value = mac;

                // Output parameters need a size so the provider can allocate a buffer. The
                // one-character Char outputs hold single-letter flags.
                cmd.Parameters.Add("o_success", OracleDbType.Char, 1).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_message", OracleDbType.Varchar2, 400).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_user_id", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_full_name", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_role_id", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_role_name", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_seller_id", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_seller_name", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_lang", OracleDbType.Varchar2, 10).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_force_pwd_change", OracleDbType.Char, 1).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_inv_type", OracleDbType.Char, 1).Direction = ParameterDirection.Output;
                cmd.Parameters.Add("o_has_currency", OracleDbType.Char, 1).Direction = ParameterDirection.Output;

                conn.Open();
                cmd.ExecuteNonQuery();

                return new LoginResult
                {
                    Success = cmd.Parameters["o_success"].Value?.ToString(),
                    Message = cmd.Parameters["o_message"].Value?.ToString(),
                    UserId = cmd.Parameters["o_user_id"].Value?.ToString(),
                    FullName = cmd.Parameters["o_full_name"].Value?.ToString(),
                    RoleId = cmd.Parameters["o_role_id"].Value?.ToString(),
                    RoleName = cmd.Parameters["o_role_name"].Value?.ToString(),
                    SellerId = cmd.Parameters["o_seller_id"].Value?.ToString(),
                    SellerName = cmd.Parameters["o_seller_name"].Value?.ToString(),
                    Lang = cmd.Parameters["o_lang"].Value?.ToString(),
                    ForcePasswordChange = cmd.Parameters["o_force_pwd_change"].Value?.ToString(),
                    InvoiceType = cmd.Parameters["o_inv_type"].Value?.ToString(),
                    HasCurrency = cmd.Parameters["o_has_currency"].Value?.ToString()
                };
            }
        }
        
        
        // quota
        public MovementOrderQuota GetMovementOrderQuota(int sellerId)
        {
            // Returns the seller's monthly movement-order quota, which is the TEL_SELLER_QUOTA row
            // with INVOICE_TYPE -1, and how many orders the seller has created this calendar
            // month.
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                // The month window is [first of this month, first of next month). For example, on
                // 15 March the count includes orders from 1 March 00:00 up to but not including 1
                // April 00:00. Both bounds come from CURRENT_DATE, which follows the session time
                // zone.
                const string query = @"
            SELECT q.QUOTA,
                   (SELECT COUNT(*) FROM TEL_MOVEMENT_ORDER o
                     WHERE o.SELLER_ID = :seller2
                       AND o.CREATE_DATE >= CAST(TRUNC(CURRENT_DATE, 'MM') AS TIMESTAMP)
                       AND o.CREATE_DATE < CAST(ADD_MONTHS(TRUNC(CURRENT_DATE, 'MM'), 1) AS TIMESTAMP)) CONSUMED
              FROM TEL_SELLER_QUOTA q
             WHERE q.SELLER_ID = :seller1 AND q.INVOICE_TYPE = -1";

                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    // The SQL names seller2 before seller1. BindByName makes each value go to its
                    // named placeholder rather than to the placeholders in Add order.
                    cmd.BindByName = true;
                    cmd.Parameters.Add("seller1", OracleDbType.Int32).Value = sellerId;
                    cmd.Parameters.Add("seller2", OracleDbType.Int32).Value = sellerId;

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        // With no quota row, the result is 0/0 even if the seller has orders this
                        // month, because the count is a subquery of the quota row. With several
                        // quota rows, only the first is read.
                        if (!reader.Read())
                            return new MovementOrderQuota { MonthlyQuota = 0, Consumed = 0 };

                        return new MovementOrderQuota
                        {
                            MonthlyQuota = Convert.ToInt32(reader.GetDecimal(0)),
                            Consumed = Convert.ToInt32(reader.GetDecimal(1))
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Cancels an order only when it belongs to sellerId, is still 'ISSUED' and is not reserved
        /// for printing (PRINT_COPY 2). An order already printed (1) can still be cancelled.
        /// Returns true only when exactly one row changed, so an unknown, foreign, already
        /// cancelled or reserved order gives false.
        /// </summary>
        public async Task<bool> CancelMovementOrderAsync(int orderId, int sellerId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new OracleCommand(@"
            UPDATE TEL_MOVEMENT_ORDER
               SET STATUS = 'CANCELLED',
                   CANCEL_DATE = CAST(CURRENT_TIMESTAMP AS TIMESTAMP),
                   CANCEL_USER_ID = :userId
             WHERE ID = :orderId AND SELLER_ID = :sellerId AND STATUS = 'ISSUED' AND NVL(PRINT_COPY, 0) <> 2", conn))
                {
                    cmd.BindByName = true;
                    // Records the logged-in user from UserSession as the canceller. The value is
                    // converted to an integer before the UPDATE runs.
                    cmd.Parameters.Add("userId", OracleDbType.Int32).Value = Convert.ToInt32(UserSession.UserId);
                    cmd.Parameters.Add("orderId", OracleDbType.Int32).Value = orderId;
                    cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;
                    return await cmd.ExecuteNonQueryAsync() == 1;
                }
            }
        }

        /// <summary>
        /// Reads the order's PRINT_COPY state, with NULL read as 0.
        /// </summary>
        public int GetMovementOrderPrintCopy(int orderId, int sellerId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(@"
SELECT NVL(PRINT_COPY, 0) FROM TEL_MOVEMENT_ORDER
 WHERE ID = :id AND SELLER_ID = :seller", conn))
            {
                cmd.BindByName = true;
    cmd.Parameters.Add("id", OracleDbType.Int32).Value = orderId;
    cmd.Parameters.Add("seller", OracleDbType.Int32).Value = sellerId;
                conn.Open();
                object v = cmd.ExecuteScalar();
                // When no order matches the id and seller, this returns 1. The caller then sees
                // the same value as for an order already printed.
                return v == null || v == DBNull.Value ? 1 : Convert.ToInt32(v);
            }
        }

        /// <summary>
        /// Compare-and-set on PRINT_COPY: it writes next only if the current value (NULL counted as
        /// 0) equals expected. It returns true only when exactly one row matched. For example,
        /// reserving passes expected 0, next 2 and requireIssued true, so an order with PRINT_COPY
        /// NULL and STATUS 'ISSUED' becomes 2.
        /// </summary>
        private bool UpdateMovementPrintState(int orderId, int sellerId, int expected, int next, bool requireIssued)
        {
            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(@"
        UPDATE TEL_MOVEMENT_ORDER
           SET PRINT_COPY = :next
         WHERE ID = :id AND SELLER_ID = :seller
           AND NVL(PRINT_COPY,0) = :expected
           AND (:issuedOnly = 0 OR STATUS = 'ISSUED')", conn))
            {
                cmd.BindByName = true;
                cmd.Parameters.Add("next", OracleDbType.Int32).Value = next;
                cmd.Parameters.Add("id", OracleDbType.Int32).Value = orderId;
                cmd.Parameters.Add("seller", OracleDbType.Int32).Value = sellerId;
                cmd.Parameters.Add("expected", OracleDbType.Int32).Value = expected;
                cmd.Parameters.Add("issuedOnly", OracleDbType.Int32).Value = requireIssued ? 1 : 0;
                conn.Open();
                return cmd.ExecuteNonQuery() == 1;
            }
        }public bool CanSellerIssueMoveOrder(int sellerId)
        {
            // Reports whether the seller may issue movement orders. The result is true only when
            // CAN_ISSUE_MOVE_ORDER is exactly the string "Y". A missing seller row, NULL or any
            // other value gives false.
            const string sql = @"
            SELECT CAN_ISSUE_MOVE_ORDER
            FROM TEL_INVOICE_SELLER
            WHERE ID = :sellerId";

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                cmd.BindByName = true;
                cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;

                conn.Open();
                object res = cmd.ExecuteScalar();

                return res != null && res != DBNull.Value && res.ToString() == "Y";
            }
        }

        // services
        public List<TelService> GetServicesBySeller(string sellerId)
        {
            // Lists the seller's active products (STATUS 'Y') together with their service name and
            // unit name.
            var list = new List<TelService>();
            string query = @"SELECT T1.ID,	
                        T1.CATEGORY_ID SERVICE_ID,T2.SERVICE_NAME,	
                        T1.PRODUCT_CODE,	T1.PRODUCT_NAME,	LOCAL_NAME,	
                        SPECIFICATION,	T1.UNIT UNIT_ID , T3.UNIT_NAME,	PRICE,	DESCRIPTION,	
                        T1.SELLER_ID,	T1.STATUS FROM 
                        TEL_PRODUCT T1
                        JOIN TEL_SERVICE T2 ON T2.ID = T1.CATEGORY_ID
                        LEFT JOIN TEL_MEASURING_UNIT T3 ON T3.ID = T1.UNIT
                        WHERE T1.SELLER_ID =  :sellerId and T1.STATUS = 'Y' ";

            try
            {
               
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(query, conn))
                    {
                        // The query has a single placeholder, so positional binding is enough
                        // here. The string sellerId is sent as an Int32 parameter.
                        cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;

                        conn.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(new TelService
                                {
                                    ID = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                                    SERVICE_ID = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                                    SERVICE_NAME = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    PRODUCT_CODE = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                    PRODUCT_NAME = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    LOCAL_NAME = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                                    SPECIFICATION = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                                    UNIT_ID = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7)),
                                    UNIT_NAME = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                                    PRICE = reader.IsDBNull(9) ? 0 : Convert.ToDecimal(reader.GetValue(9)),
                                    DESCRIPTION = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                                    STATUS = reader.IsDBNull(12) ? "Y" : reader.GetString(12)
                                });
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors do not propagate. The user sees a message box and the caller gets
                // whatever rows were added before the failure, often none.
                MessageBox.Show("Error loading services: " + ex.Message);
            }
            return list;
        }
        /// <summary>
        /// Adds a new active product and returns true when a row was inserted. Any failure is
        /// rethrown as a plain Exception whose message carries the original text.
        /// </summary>
        public bool InsertProduct(TelProduct product)
        {
            string query = @"INSERT INTO TEL_PRODUCT (CATEGORY_ID, PRODUCT_CODE, PRODUCT_NAME, 
                   LOCAL_NAME, SPECIFICATION, UNIT, PRICE, DESCRIPTION, SELLER_ID, STATUS) 
                   VALUES (:catId, :pCode, :pName, :lName, :spec, :unit, :price, :pDesc, :sId, 'Y')";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                try
                {
                    using (OracleCommand cmd = new OracleCommand(query, conn))
                    {
                        // These Adds bind by position, so their order must follow the placeholders
                        // in the VALUES list.
                        cmd.Parameters.Add("catId", OracleDbType.Int32).Value = product.SERVICE_ID;
                        cmd.Parameters.Add("pCode", OracleDbType.Varchar2).Value = product.PRODUCT_CODE;
                        cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = product.PRODUCT_NAME;
                        cmd.Parameters.Add("lName", OracleDbType.Varchar2).Value = product.LOCAL_NAME;
                        cmd.Parameters.Add("spec", OracleDbType.Varchar2).Value = product.SPECIFICATION;
                        cmd.Parameters.Add("unit", OracleDbType.Varchar2).Value = product.UNIT_ID; 
                        cmd.Parameters.Add("price", OracleDbType.Decimal).Value = product.PRICE;
                        cmd.Parameters.Add("pDesc", OracleDbType.Varchar2).Value = product.DESCRIPTION;
                        cmd.Parameters.Add("sId", OracleDbType.Int32).Value = product.SELLER_ID;

                        conn.Open();
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Database Error: " + ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Saves an edited product in one transaction. If any TEL_INVOICE_DETAIL row references
        /// product.ID, the old row is deactivated and a new active row is inserted with the edited
        /// values, which leaves those invoice lines pointing at the unchanged old row. Otherwise
        /// the row is updated in place.
        /// </summary>
        public bool UpdateProduct(TelProduct product)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        using (var checkCmd = new OracleCommand("SELECT COUNT(*) FROM TEL_INVOICE_DETAIL WHERE PRODUCT_ID = :pId", conn))
                        {
                            checkCmd.Parameters.Add("pId", OracleDbType.Int32).Value = product.ID;
                            // For example, if product 42 appears on 3 invoice lines, usageCount is
                            // 3 and the replace branch runs. The new row's id is not returned, so
                            // the caller's object still holds 42.
                            int usageCount = Convert.ToInt32(checkCmd.ExecuteScalar());

                            if (usageCount > 0)
                            {
                                using (var deactCmd = new OracleCommand("UPDATE TEL_PRODUCT SET STATUS = 'N' WHERE ID = :pId", conn))
                                {
                                    deactCmd.Parameters.Add("pId", OracleDbType.Int32).Value = product.ID;
                                    deactCmd.ExecuteNonQuery();
                                    // The inserted row takes SELLER_ID from product and always
                                    // starts with STATUS 'Y'.
                                    string insertQuery = @"INSERT INTO TEL_PRODUCT 
                (CATEGORY_ID, PRODUCT_CODE, PRODUCT_NAME, LOCAL_NAME, SPECIFICATION, UNIT, PRICE, DESCRIPTION, SELLER_ID, STATUS) 
                VALUES 
                (:catId, :pCode, :pName, :lName, :spec, :unit, :price, :pDesc, :sellerId, 'Y')";

                                    using (var insCmd = new OracleCommand(insertQuery, conn))
                                    {
                                        insCmd.Parameters.Add("catId", OracleDbType.Int32).Value = product.SERVICE_ID;
                                        insCmd.Parameters.Add("pCode", OracleDbType.Varchar2).Value = product.PRODUCT_CODE;
                                        insCmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = product.PRODUCT_NAME;
                                        insCmd.Parameters.Add("lName", OracleDbType.Varchar2).Value = product.LOCAL_NAME;
                                        insCmd.Parameters.Add("spec", OracleDbType.Varchar2).Value = product.SPECIFICATION;
                                        insCmd.Parameters.Add("unit", OracleDbType.Varchar2).Value = product.UNIT_ID;
                                        insCmd.Parameters.Add("price", OracleDbType.Decimal).Value = product.PRICE;
                                        // A null DESCRIPTION is sent as DBNull.Value so the column
                                        // is stored as NULL.
                                        insCmd.Parameters.Add("pDesc", OracleDbType.Varchar2).Value = (object)product.DESCRIPTION ?? DBNull.Value;
                                        insCmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = product.SELLER_ID;

                                        insCmd.ExecuteNonQuery();
                                    }
                                }
                            }
                            else
                            {

                                // The in-place update leaves SELLER_ID and STATUS as they are. If
                                // no row has this ID, nothing changes but the method still commits
                                // and returns true.
                                string updateQuery = @"UPDATE TEL_PRODUCT SET 
                               CATEGORY_ID = :catId, 
                               PRODUCT_CODE = :pCode, 
                               PRODUCT_NAME = :pName, 
                               LOCAL_NAME = :lName, 
                               SPECIFICATION = :spec, 
                               UNIT = :unit, 
                               PRICE = :price, 
                               DESCRIPTION = :pDesc 
                               WHERE ID = :pId";

                                using (var updCmd = new OracleCommand(updateQuery, conn))
                                {
                                    updCmd.Parameters.Add("catId", OracleDbType.Int32).Value = product.SERVICE_ID;
                                    updCmd.Parameters.Add("pCode", OracleDbType.Varchar2).Value = product.PRODUCT_CODE;
                                    updCmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = product.PRODUCT_NAME;
                                    updCmd.Parameters.Add("lName", OracleDbType.Varchar2).Value = product.LOCAL_NAME;
                                    updCmd.Parameters.Add("spec", OracleDbType.Varchar2).Value = product.SPECIFICATION;
                                    updCmd.Parameters.Add("unit", OracleDbType.Varchar2).Value = product.UNIT_ID;
                                    updCmd.Parameters.Add("price", OracleDbType.Decimal).Value = product.PRICE;
                                    updCmd.Parameters.Add("pDesc", OracleDbType.Varchar2).Value = (object)product.DESCRIPTION ?? DBNull.Value;
                                    updCmd.Parameters.Add("pId", OracleDbType.Int32).Value = product.ID;

                                    updCmd.ExecuteNonQuery();
                                }
                            }

                            // The commit is reached only after the check and either the replace or
                            // the update succeeded, so the deactivate and the insert land together
                            // or not at all.
                            trans.Commit();
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the check, deactivate, insert or update rolls all of them
                        // back. The error is then rethrown with an Arabic prefix on the original
                        // message.
                        trans.Rollback();
                        throw new Exception("خطأ أثناء معالجة تحديث المنتج: " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Soft delete: the row stays in the table with STATUS 'N', and GetServicesBySeller and
        /// IsProductNameExists stop seeing it because both filter on STATUS = 'Y'. Returns false
        /// when no row has that ID.
        /// </summary>
        public bool DeleteProduct(int productId)
        {
            string query = @"UPDATE TEL_PRODUCT SET STATUS = 'N' WHERE ID = :pId";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                try
                {
                    using (OracleCommand cmd = new OracleCommand(query, conn))
                    {
                        cmd.Parameters.Add("pId", OracleDbType.Int32).Value = productId;

                        conn.Open();
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("حدث خطأ أثناء الحذف من قاعدة البيانات: " + ex.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }


        // lookups
        public List<LookupItem> FetchLookup(string sql, List<OracleParameter> parameters = null)
        {
            List<LookupItem> items = new List<LookupItem>();
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // The parameters are added as they are and bind by position, so the list must
                    // follow the placeholder order in sql.
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters.ToArray());

                    conn.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items.Add(new LookupItem
                            {
                                D = reader[0]?.ToString() ?? string.Empty,
                                R = reader[1]
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Lookup Error: " + ex.Message);
            }
            return items;
        }
        /// <summary>
        /// Checks for an active product of this seller with exactly this name. A deleted (STATUS
        /// 'N') product with the same name does not count.
        /// </summary>
        public bool IsProductNameExists(string productName, int sellerId)
        {
            string query = "SELECT COUNT(*) FROM TEL_PRODUCT WHERE PRODUCT_NAME = :pName AND SELLER_ID = :sId AND STATUS = 'Y'";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(query, conn))
                    {
                        cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = productName;
                        cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;

                        conn.Open();
                        int count = Convert.ToInt32(cmd.ExecuteScalar());
                        return count > 0;
                    }
                }
            }
            catch
            {
                // Any database error is reported as "name does not exist", so a failed check does
                // not stop the caller from going ahead.
                return false;
            }
        }
    }
}
