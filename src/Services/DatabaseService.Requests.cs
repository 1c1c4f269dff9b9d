/*
 * Reads and updates invoices and requests in an Oracle database, opening a new connection from
 * ConnectionString for each call and disposing it when the call ends. The invoice readers filter
 * TEL_INVOICE by seller and optional criteria, either one page at a time or as a full list. The
 * request readers join tel_request with tel_invoice and tel_user_info, and pick both their SQL and
 * their bound parameters from UserSession.Role, so the session must be filled in before they are
 * called. UpdateRequestStatus applies a decision on a request in one transaction and appends the
 * history row that GetRequestHistory reads back.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using System.Windows;
using System.Collections.Generic;
using taxpayer_terminal.Models;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using System.Collections.ObjectModel;
using System.Linq;
using taxpayer_terminal.Helpers;
using CommunityToolkit.Mvvm.Messaging;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {

        /// <summary>
        /// Returns one page of the seller's invoices, newest ID first, optionally narrowed by a
        /// case-insensitive substring match on buyer name or invoice reference.
        /// </summary>
        public List<TelInvoice> GetInvoices(string sellerId, int pageNumber, int pageSize, string searchText = "")
        {
            var list = new List<TelInvoice>();
            // pageNumber counts from 1. For example, page 3 with pageSize 20 gives skip = 40, so
            // rows 41 to 60 are returned; page 1 gives skip = 0.
            int skip = (pageNumber - 1) * pageSize;

            string sql = @"SELECT * FROM TEL_INVOICE 
                  WHERE SALER_ID = :sellerId ";

            // إضافة الفلترة بالاسم أو رقم الفاتورة
            if (!string.IsNullOrEmpty(searchText))
            {
                // The same :search placeholder appears twice, so a single bound value is matched
                // against both columns.
                sql += " AND (UPPER(BUYER_NAME) LIKE UPPER(:search) OR UPPER(INVOICE_REF) LIKE UPPER(:search)) ";
            }

            // Paging depends on this fixed ORDER BY. Without it, OFFSET and FETCH could return
            // overlapping or missing rows between pages.
            sql += " ORDER BY ID DESC OFFSET :offset ROWS FETCH NEXT :pageSize ROWS ONLY";

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                // Binding by name lets the one "search" parameter fill both :search placeholders.
                // Positional binding would need one parameter per placeholder.
                cmd.BindByName = true;
                cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;
                // The search parameter is added only when the search clause was appended, which
                // keeps the SQL and the parameters in step. Wrapping the text in % turns "ab" into
                // "%ab%", a match anywhere in the value.
                if (!string.IsNullOrEmpty(searchText)) cmd.Parameters.Add("search", OracleDbType.Varchar2).Value = $"%{searchText}%";

                cmd.Parameters.Add("offset", OracleDbType.Int32).Value = skip;
                cmd.Parameters.Add("pageSize", OracleDbType.Int32).Value = pageSize;

                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ID, AMOUNT and TAX_AMOUNT go through Convert, so a NULL in those columns
                        // throws. The text columns use ToString, which turns a NULL (DBNull) into
                        // an empty string.
                        list.Add(new TelInvoice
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
                }
            }
            return list;
        }

        /// <summary>
        /// Returns all matching invoices, newest CREATE_DATE first, with no paging. Each non-empty
        /// filter adds one AND condition.
        /// </summary>
        public List<TelInvoice> GetInvoices(string sellerId, string role, string userId = null,
    string buyerName = null, string buyerTin = null, string status = null,
    DateTime? fromDate = null, DateTime? toDate = null)
        {
            // A blank sellerId returns an empty list without querying the database.
            if (string.IsNullOrWhiteSpace(sellerId))
                return new List<TelInvoice>();

            // An invoice_issuer with no userId gets an empty list, not every invoice of the
            // seller.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
                return new List<TelInvoice>();

            // Each condition and its parameter are added together, in the same order. The
            // positional binding below depends on this pairing.
            var where = new List<string> { "SALER_ID = :p_seller" };
            var parameters = new List<OracleParameter>
    {
        new OracleParameter("p_seller", sellerId)
    };

            if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
            {
                where.Add("USER_ID = :p_user");
                parameters.Add(new OracleParameter("p_user", userId));
            }

            if (!string.IsNullOrWhiteSpace(buyerName))
            {
                where.Add("LOWER(BUYER_NAME) LIKE LOWER(:p_buyer)");
                // Buyer name is matched case-insensitively as a substring. Buyer TIN below is
                // matched as a case-sensitive substring. Status is matched exactly.
                parameters.Add(new OracleParameter("p_buyer", $"%{buyerName}%"));
            }

            if (!string.IsNullOrWhiteSpace(buyerTin))
            {
                where.Add("BUYER_TIN LIKE :p_tin");
                parameters.Add(new OracleParameter("p_tin", $"%{buyerTin}%"));
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                where.Add("STATUS = :p_status");
                parameters.Add(new OracleParameter("p_status", status));
            }

            if (fromDate.HasValue)
            {
                where.Add("CREATE_DATE >= :p_from");
                parameters.Add(new OracleParameter("p_from", fromDate.Value));
            }

            if (toDate.HasValue)
            {
                where.Add("CREATE_DATE < :p_to");
                // toDate becomes an exclusive bound at the start of the following day, so the
                // whole chosen day is included. For example, a toDate of any day at 15:30 becomes
                // 00:00 of the next day, and rows created at 23:59 on the chosen day still match.
                parameters.Add(new OracleParameter("p_to", toDate.Value.Date.AddDays(1)));
            }

            // Only fixed condition strings are joined into the SQL. Every user-supplied value
            // travels as a parameter.
            string sql = $@"
        SELECT * FROM TEL_INVOICE
        WHERE {string.Join(" AND ", where)}
        ORDER BY CREATE_DATE DESC";

            var result = new List<TelInvoice>();

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                // BindByName is not set here, so ODP.NET binds by position. This works only
                // because the parameters were added in the same order as their placeholders.
                cmd.Parameters.AddRange(parameters.ToArray());

                conn.Open(); // ✅ مرة واحدة فقط
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(Map(reader));
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// A seller_admin sees requests on the seller's invoices plus invoice-less requests from
        /// that seller's users. Any other role sees only the requests of UserSession.UserId, and
        /// the sellerId argument is then ignored.
        /// </summary>
        public List<AdminRequest> GetAdminRequests(string sellerId)
        {
            string sql;
            var newLocal = new List<AdminRequest>();
            if (UserSession.Role == "seller_admin")
            {
                // The LEFT JOIN keeps requests with no invoice; for those, BUYER_NAME falls back
                // to the requester's FULL_NAME. SUBMITED requests sort first, then newest first.
                // TO_CHAR returns the amounts as formatted text, which is why AMOUNT and
                // TAX_AMOUNT are read as strings.
                sql = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
                          t2.INVOICE_NO,t1.invoice_id,
                          NVL(t3.FULL_NAME,'-') FULL_NAME,
                          t2.BUYER_TIN,
                          NVL(t2.BUYER_NAME,t3.FULL_NAME) BUYER_NAME,
                          TO_CHAR(t2.AMOUNT,'999G999G999G999G990D00') AMOUNT,
                          TO_CHAR(t2.TAX_AMOUNT,'999G999G999G999G990D00') TAX_AMOUNT
                   FROM tel_request t1
                   LEFT JOIN tel_invoice t2 ON t1.invoice_id = t2.id
                   JOIN tel_user_info t3 ON t1.USER_ID = t3.id -- Fixed Join
                   WHERE t2.SALER_ID = :sellerId OR (t3.SELLER_ID = :sellerId and t1.invoice_id IS NULL)
                  ORDER BY CASE T1.STATUS
                    WHEN 'SUBMITED' THEN 1
                    ELSE 2 
                    END ASC, 
                    T1.CREATE_DATE DESC";
            }
            else {
            // For users who are not admins, the query is limited to their own requests by
            // t1.USER_ID, newest first.
            sql = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
                          t2.INVOICE_NO, t3.FULL_NAME,
                          t2.BUYER_TIN,t1.invoice_id,
                          NVL(t2.BUYER_NAME,t3.FULL_NAME) BUYER_NAME,
                          TO_CHAR(t2.AMOUNT,'999G999G999G999G990D00') AMOUNT,
                          TO_CHAR(t2.TAX_AMOUNT,'999G999G999G999G990D00') TAX_AMOUNT
                   FROM tel_request t1
                   LEFT JOIN tel_invoice t2 ON t1.invoice_id = t2.id
                   JOIN tel_user_info t3 ON t1.USER_ID = t3.id -- Fixed Join
                   where t1.USER_ID = :userId 
                   ORDER BY t1.CREATE_DATE DESC";
            }

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                // The admin SQL uses :sellerId twice, so it needs name binding to satisfy both
                // placeholders with one parameter.
                cmd.BindByName = true;
                // Only the parameter that appears in the chosen SQL is added.
                if (UserSession.Role != "seller_admin")
                    cmd.Parameters.Add("userId", OracleDbType.Int32).Value = UserSession.UserId;
                else
                    cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;

                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        newLocal.Add(new AdminRequest
                        {
                            ID = Convert.ToInt32(reader["id"]),
                            INVOICE_ID = reader["invoice_id"] != DBNull.Value ? Convert.ToInt32(reader["invoice_id"]) : 0,
                            FULL_NAME = reader["FULL_NAME"].ToString(),
                            REASON = reader["REASON"].ToString(),
                            STATUS = reader["STATUS"].ToString(),
                            CREATE_DATE = reader["CREATE_DATE"] != DBNull.Value ? Convert.ToDateTime(reader["CREATE_DATE"]) : DateTime.Now,
                            REQUEST_TYPE = reader["REQUEST_TYPE"].ToString(),
                            INVOICE_NO = reader["INVOICE_NO"].ToString(),
                            BUYER_TIN = reader["BUYER_TIN"].ToString(),
                            BUYER_NAME = reader["BUYER_NAME"].ToString(),
                            AMOUNT = reader["AMOUNT"].ToString(),
                            TAX_AMOUNT = reader["TAX_AMOUNT"].ToString()
                        });
                    }
                }
            }
            return newLocal;
        }
        /// <summary>
        /// Returns only the SUBMITED requests for one invoice, as an ObservableCollection. The
        /// admin branch filters by UserSession.SellerId, not by an argument.
        /// </summary>
        public ObservableCollection<AdminRequest> GetAdminRequestsById(int invoice_id)
        {
            string sql;
            var newLocal = new ObservableCollection<AdminRequest>();
            if (UserSession.Role == "seller_admin")
            {
                sql = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
                          t2.INVOICE_NO,t1.invoice_id,
                          NVL(t3.FULL_NAME,'-') FULL_NAME,
                          t2.BUYER_TIN,
                          NVL(t2.BUYER_NAME,t3.FULL_NAME) BUYER_NAME,
                          TO_CHAR(t2.AMOUNT,'999G999G999G999G990D00') AMOUNT,
                          TO_CHAR(t2.TAX_AMOUNT,'999G999G999G999G990D00') TAX_AMOUNT
                   FROM tel_request t1
                   LEFT JOIN tel_invoice t2 ON t1.invoice_id = t2.id
                   JOIN tel_user_info t3 ON t1.USER_ID = t3.id -- Fixed Join
                   WHERE t2.SALER_ID = :sellerId and invoice_id = :invoiceId and t1.status = 'SUBMITED'
                   ORDER BY t1.CREATE_DATE DESC";
            }
            else
            {
                // This branch uses an inner join to tel_invoice and has no BUYER_NAME fallback,
                // unlike the admin query.
                sql = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
                          t2.INVOICE_NO, t3.FULL_NAME,
                          t2.BUYER_TIN,t1.invoice_id,
                          t2.BUYER_NAME,
                          TO_CHAR(t2.AMOUNT,'999G999G999G999G990D00') AMOUNT,
                          TO_CHAR(t2.TAX_AMOUNT,'999G999G999G999G990D00') TAX_AMOUNT
                   FROM tel_request t1
                   JOIN tel_invoice t2 ON t1.invoice_id = t2.id
                   JOIN tel_user_info t3 ON t1.USER_ID = t3.id -- Fixed Join
                   where t1.user_id = :userId and invoice_id = :invoiceId and t1.status = 'SUBMITED'
                   ORDER BY t1.CREATE_DATE DESC";
            }

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                // Without BindByName, binding is positional: the admin SQL takes sellerId then
                // invoiceId, the other SQL takes userId then invoiceId. The order of the Add calls
                // matches both.
                if (UserSession.Role != "seller_admin")
                    cmd.Parameters.Add("userId", OracleDbType.Int32).Value = UserSession.UserId;
                else
                    cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = UserSession.SellerId;
                cmd.Parameters.Add("invoiceId", OracleDbType.Varchar2).Value = invoice_id;
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        newLocal.Add(new AdminRequest
                        {
                            ID = Convert.ToInt32(reader["id"]),
                            INVOICE_ID = Convert.ToInt32(reader["invoice_id"]),
                            FULL_NAME = reader["FULL_NAME"].ToString(),
                            REASON = reader["REASON"].ToString(),
                            STATUS = reader["STATUS"].ToString(),
                            CREATE_DATE = reader["CREATE_DATE"] != DBNull.Value ? Convert.ToDateTime(reader["CREATE_DATE"]) : DateTime.Now,
                            REQUEST_TYPE = reader["REQUEST_TYPE"].ToString(),
                            INVOICE_NO = reader["INVOICE_NO"].ToString(),
                            BUYER_TIN = reader["BUYER_TIN"].ToString(),
                            BUYER_NAME = reader["BUYER_NAME"].ToString(),
                            AMOUNT = reader["AMOUNT"].ToString(),
                            TAX_AMOUNT = reader["TAX_AMOUNT"].ToString()
                        });
                    }
                }
            }
            return newLocal;
        }

        /// <summary>
        /// Applies a decision on a request. It updates the invoice or device rows, sets the
        /// request's status, and logs a history row, all committing or rolling back together. It
        /// returns false on any exception instead of throwing.
        /// </summary>
        public bool UpdateRequestStatus(int requestId, string status,int currentUserId,string requestType)
        {
            string SQL;
            // ADMIN_APPROVE picks its update by requestType. DEVICE_REGISTER activates the
            // requester's inactive TEL_USER_MAC rows. CANCEL moves the invoice to PEND_TAX_CANCEL.
            // REPRINT reissues the invoice with PRINT_COPY = 'Y'. Any other type moves the invoice
            // to PEND_TAX_NEGATIVE.
            if (status == "ADMIN_APPROVE")
            {
                if(requestType == "DEVICE_REGISTER")
                {
                    SQL = $" UPDATE TEL_USER_MAC SET IS_ACTIVE = 'Y',UPDATE_DATE = SYSTIMESTAMP WHERE USER_ID = (SELECT USER_ID FROM TEL_REQUEST WHERE ID = :reqId) AND IS_ACTIVE = 'N'";
                }
                else if (requestType == "CANCEL")
                {
                    SQL = "UPDATE TEL_INVOICE SET STATUS = 'PEND_TAX_CANCEL' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
                }
                else if (requestType == "REPRINT")
                {
                    // For a reprint, the status is replaced before it is written, so the request
                    // and its history record TAX_APPROVE rather than ADMIN_APPROVE.
                    status = "TAX_APPROVE";
                    SQL = "UPDATE TEL_INVOICE SET STATUS = 'ISSUED',PRINT_COPY = 'Y' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
                }
                else
                {
                    SQL = "UPDATE TEL_INVOICE SET STATUS = 'PEND_TAX_NEGATIVE' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
                }
            }
            else {
                // Any other status returns the linked invoice to ISSUED, whatever the requestType.
                // If the request has no INVOICE_ID, the subquery yields NULL and no invoice row
                // matches.
                SQL = "UPDATE TEL_INVOICE SET STATUS = 'ISSUED' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
            }
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                // All three statements share this transaction. An update that matches zero rows is
                // not an error, so the commit still happens and true is returned.
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // 1. تحديث حالة الفاتورة
                        using (var cmd1 = new OracleCommand(SQL, conn))
                        {
                            // Every command here binds by position, and each adds its parameters
                            // in placeholder order: reqId; then status, id; then reqId, status,
                            // userId.
                            cmd1.Parameters.Add("reqId", OracleDbType.Int32).Value = requestId;
                            cmd1.Transaction = trans;
                            cmd1.ExecuteNonQuery();
                        }

                        // 2. تحديث حالة الطلب
                        using (var cmd2 = new OracleCommand("UPDATE tel_request SET STATUS = :status WHERE ID = :id", conn))
                        {
                            cmd2.Parameters.Add("status", OracleDbType.Varchar2).Value = status;
                            cmd2.Parameters.Add("id", OracleDbType.Int32).Value = requestId;
                            cmd2.Transaction = trans;
                            cmd2.ExecuteNonQuery();
                        }

                        // 3. تسجيل في السجل
                        string INSERTSQL = "INSERT INTO TEL_REQUEST_HISTORY \r\n                                    (REQUEST_ID, STATUS, USER_ID, CREATE_DATE) \r\n                                    VALUES (:reqId, :status, :userId, CURRENT_TIMESTAMP)";
                        using (var cmd3 = new OracleCommand(INSERTSQL, conn))
                        {
                            cmd3.Parameters.Add("reqId", OracleDbType.Int32).Value = requestId;
                            cmd3.Parameters.Add("status", OracleDbType.Varchar2).Value = status;
                            cmd3.Parameters.Add("userId", OracleDbType.Int32).Value = currentUserId;
                            cmd3.Transaction = trans;
                            cmd3.ExecuteNonQuery();
                        }

                        trans.Commit();
                        return true;
                    }
                    catch (Exception)
                    {
                        // The exception is swallowed after the rollback, so callers learn only
                        // that the change failed, not why.
                        trans.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Lists the status changes of one request, newest first, with the name of the user who
        /// made each change.
        /// </summary>
        public List<RequestHistory> GetRequestHistory(int requestId)
        {
            var list = new List<RequestHistory>();
            // The LEFT JOIN keeps history rows whose user is not found; their UserName becomes an
            // empty string. CREATE_DATE is converted without a NULL check.
            string sql = @"SELECT H.STATUS, H.CREATE_DATE, U.FULL_NAME 
                       FROM TEL_REQUEST_HISTORY H
                       LEFT JOIN TEL_USER_INFO U ON H.USER_ID = U.ID
                       WHERE H.REQUEST_ID = :reqId
                       ORDER BY H.CREATE_DATE DESC";

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                cmd.Parameters.Add("reqId", OracleDbType.Int32).Value = requestId;
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new RequestHistory
                        {
                            Status = reader["STATUS"].ToString(),
                            ChangeDate = Convert.ToDateTime(reader["CREATE_DATE"]),
                            UserName = reader["FULL_NAME"].ToString()
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// جلب الحالات الموجودة فعليًا في جدول TEL_INVOICE وترجمتها للعربية
        /// </summary>
        public List<StatusItem> GetAvailableStatuses()
        {
            // Builds the status choices for the current seller from the statuses its invoices
            // actually hold. Each code appears once, in the order the database returns it, since
            // the query has no ORDER BY.
            var list = new List<StatusItem>();
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                // Only the ten listed codes can come back, and only for UserSession.SellerId.
                // Codes outside the list never appear, even if invoices carry them.
                string sql = @"
        SELECT DISTINCT STATUS
        FROM TEL_INVOICE
        WHERE STATUS IS NOT NULL 
          AND STATUS IN ('CANCEL','ISSUED','NEGATIVE','OFFLINE',
                         'PEND_CANCEL','PEND_REPRINT','PEND_NEGATIVE',
                         'PEND_TAX_CANCEL','PEND_TAX_NEGATIVE','REVERSED')
          AND SALER_ID = :sId";

                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("sId", OracleDbType.Varchar2).Value = UserSession.SellerId;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // GetString is used without a NULL check, which the STATUS IS NOT NULL
                            // condition allows.
                            string code = reader.GetString(0);
                            list.Add(new StatusItem
                            {
                                Value = code,
                                Display = code.ToLowerInvariant() switch // 👈 ترجمة مباشرة في الخدمة
                                {
                                    "paid" => "تم السداد",
                                    "cancel" => "تم الإلغاء",
                                    "submit" => "مصدره",
                                    "issued" => "مصدره",
                                    "unpaid" => "في إنتظار السداد",
                                    "pend_cancel" => "مرجأ للإلغاء",
                                    "pend_reprint" => "مرجأ لإعادة الطباعة",
                                    "pend_negative" => "مرجأ لفاتوره سالبة",
                                    "negative" => "فاتوره سالبة",
                                    "reversed" => "فاتوره سالبة",
                                    "pend_tax_cancel" => "مرجأ للإلغاء - الضرائب",
                                    "pend_tax_negative" => "مرجأ فاتورة سالبة - الضرائب",
                                    "offline" => "الفاتورة التكميلية",
                                    _ => code
                                }
                            });
                        }
                    }
                }
            }
            return list;
        }
    }
}
