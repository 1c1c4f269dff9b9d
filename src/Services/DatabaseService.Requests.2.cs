/*
 * Reads and updates invoice and request records in an Oracle database for the signed-in seller or
 * user, on the DatabaseService partial class. Each method opens its own connection from
 * ConnectionString, runs parameterised SQL and maps rows into model objects, so no connection or
 * reader is shared between calls. Several methods read Helpers.UserSession (Role, UserId,
 * SellerId) instead of taking those values as arguments, so the session must be populated before
 * they are called. UpdateRequestStatus writes an invoice or device change, the request status and
 * a history row in one transaction, and GetRequestHistory reads back the history rows it inserts.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Builds a filtered invoice list for one seller, newest first. Every optional filter adds
        /// one condition and one parameter together, so the two lists stay in the same order. The
        /// command does not set BindByName, so parameters bind by position and must stay in the
        /// order their placeholders appear in the WHERE text.
        /// </summary>
        public List<TelInvoice> GetInvoices(string sellerId, string role, string userId = null, string buyerName = null, string buyerTin = null, string status = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            var invoices = new List<TelInvoice>();

            // With no seller id nothing is queried and an empty list comes back, rather than a
            // query over all sellers.
            if (string.IsNullOrWhiteSpace(sellerId)) return invoices;
            // An invoice_issuer is limited to their own invoices, so a missing userId returns an
            // empty list instead of every invoice of the seller.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId)) return invoices;

            var conditions = new List<string>();
            var parameters = new List<OracleParameter>();

            // The seller condition is always first, so the joined WHERE clause is never empty and
            // needs no "1=1" placeholder.
            conditions.Add("SALER_ID = :p_seller");
            parameters.Add(new OracleParameter("p_seller", sellerId));

            if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
            {
                conditions.Add("USER_ID = :p_user");
                parameters.Add(new OracleParameter("p_user", userId));
            }

            if (!string.IsNullOrWhiteSpace(buyerName))
            {
                // Both sides are lowercased so the buyer-name match ignores case; the % wrapping
                // makes it a substring match, e.g. "ali" matches "Khalid".
                conditions.Add("LOWER(BUYER_NAME) LIKE LOWER(:p_buyer)");
                parameters.Add(new OracleParameter("p_buyer", $"%{buyerName}%"));
            }

            if (!string.IsNullOrWhiteSpace(buyerTin))
            {
                // The TIN match is a plain substring LIKE with no case folding.
                conditions.Add("BUYER_TIN LIKE :p_tin");
                parameters.Add(new OracleParameter("p_tin", $"%{buyerTin}%"));
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                conditions.Add("STATUS = :p_status");
                parameters.Add(new OracleParameter("p_status", status));
            }

            if (fromDate.HasValue)
            {
                // fromDate is compared with its time part intact, so a value at 09:00 excludes
                // invoices created earlier that day.
                conditions.Add("CREATE_DATE >= :p_from");
                parameters.Add(new OracleParameter("p_from", fromDate.Value));
            }

            if (toDate.HasValue)
            {
                conditions.Add("CREATE_DATE < :p_to");
                // The end bound is exclusive and moved to midnight of the following day, so a
                // toDate at 14:00 still includes invoices created at 23:59 on that day.
                parameters.Add(new OracleParameter("p_to", toDate.Value.Date.AddDays(1)));
            }

            // Only the fixed condition strings are joined into the SQL text; user-supplied values
            // stay in the parameter list.
            string query = $@"
        SELECT * FROM TEL_INVOICE
        WHERE {string.Join(" AND ", conditions)}
        ORDER BY CREATE_DATE DESC";

            using (var connection = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, connection))
            {
                cmd.Parameters.AddRange(parameters.ToArray());
                connection.Open();

                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Each row is turned into a TelInvoice by Map, defined elsewhere on this
                        // class.
                        invoices.Add(Map(r));
                    }
                }
            }

            return invoices;
        }


        /// <summary>
        /// Lists requests for the request screen, with the query chosen by Helpers.UserSession.Role
        /// rather than by an argument. A seller_admin sees requests on the seller's invoices plus
        /// invoice-less requests from the seller's users; any other role sees only requests they
        /// created, and the sellerId argument is not used.
        /// </summary>
        public List<AdminRequest> GetAdminRequests(string sellerId)
        {
            string query;
            List<AdminRequest> requests = new List<AdminRequest>();

            if (Helpers.UserSession.Role == "seller_admin")
            {
                // The invoice join is LEFT so requests without an invoice are still returned; NVL
                // falls back to the requester's name when the invoice has no buyer name. Amounts
                // are formatted to text in SQL with grouping and two decimals, so AMOUNT and
                // TAX_AMOUNT arrive as strings.
                query = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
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
            else 
            {
                // Same columns as the admin query, filtered to the current user's own requests and
                // ordered only by newest first.
                query = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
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
            using (var connection = new OracleConnection(ConnectionString))
            using (var command = new OracleCommand(query, connection))
            {
                // BindByName is needed because the admin query uses :sellerId twice; binding by
                // name lets one parameter fill both places.
                command.BindByName = true;
                if (Helpers.UserSession.Role != "seller_admin")
                {
                    // Only the parameter the chosen query names is added, so the role test here
                    // must match the one used to pick the SQL.
                    command.Parameters.Add("userId", OracleDbType.Int32).Value = Helpers.UserSession.UserId;
                }
                else
                {
                    command.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;
                }
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Requests without an invoice get INVOICE_ID 0, and a missing CREATE_DATE
                        // is replaced with the current local time. Null text columns become empty
                        // strings through DBNull.ToString.
                        requests.Add(new AdminRequest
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
                            TAX_AMOUNT = reader["TAX_AMOUNT"].ToString(),
                        });
                    }
                    // Returning from inside the using blocks still disposes the reader, command
                    // and connection.
                    return requests;
                }
            }
        }
        /// <summary>
        /// Returns only the SUBMITED requests for one invoice, as an ObservableCollection. The
        /// seller_admin branch filters by the session's SellerId; other roles filter by the
        /// session's UserId. Both queries restrict on the invoice's columns, so every returned row
        /// has an invoice.
        /// </summary>
        public ObservableCollection<AdminRequest> GetAdminRequestsById(int invoice_id)
        {
            string query;
            var requests = new ObservableCollection<AdminRequest>();

            if (Helpers.UserSession.Role == "seller_admin")
            {
                // Although the invoice join is LEFT, the WHERE test on t2.SALER_ID drops rows
                // without an invoice, so invoice_id is never null in the results.
                query = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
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
                // This branch uses an inner join and returns BUYER_NAME as stored, with no
                // fallback to the requester's name.
                query = @"SELECT t1.id, t1.REASON, t1.STATUS, t1.CREATE_DATE, t1.REQUEST_TYPE, 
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
            using (var connection = new OracleConnection(ConnectionString))
            using (var command = new OracleCommand(query, connection))
            {

                // BindByName is not set here, so binding is positional: the user or seller value
                // must be added before invoiceId, matching the placeholder order in both queries.
                if (Helpers.UserSession.Role != "seller_admin")
                {
                    command.Parameters.Add("userId", OracleDbType.Int32).Value = Helpers.UserSession.UserId;
                }
                else
                {
                    command.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = Helpers.UserSession.SellerId;
                }
                command.Parameters.Add("invoiceId", OracleDbType.Varchar2).Value = invoice_id;
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        requests.Add(new AdminRequest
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
                            TAX_AMOUNT = reader["TAX_AMOUNT"].ToString(),
                        });
                    }
                    return requests;
                }
            }
        }

        /// <summary>
        /// Applies a status change to a request and its target record in one transaction. The first
        /// statement depends on status and requestType; the request row is then updated and a
        /// history row inserted with the possibly rewritten status.
        /// </summary>
        public bool UpdateRequestStatus(int requestId, string status, int currentUserId,string? requestType)
        {
            string stepOneQuery;
            // On ADMIN_APPROVE the follow-up depends on requestType: DEVICE_REGISTER activates the
            // requester's inactive MAC rows, CANCEL and any unlisted type move the invoice to a
            // pending-tax state, and REPRINT reissues the invoice directly.
            if (status == "ADMIN_APPROVE")
            {
                if (requestType == "DEVICE_REGISTER")
                {
                    // Every inactive MAC row of the requesting user is activated, not one chosen
                    // device.
                    stepOneQuery= " UPDATE TEL_USER_MAC SET IS_ACTIVE = 'Y',UPDATE_DATE = SYSTIMESTAMP WHERE USER_ID = (SELECT USER_ID FROM TEL_REQUEST WHERE ID = :reqId) AND IS_ACTIVE = 'N'";
                }
                else if(requestType == "CANCEL")
                {
                    stepOneQuery = "UPDATE TEL_INVOICE SET STATUS = 'PEND_TAX_CANCEL' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
                }else if(requestType == "REPRINT")
                {
                    // REPRINT rewrites the status, so the request and its history row are saved as
                    // TAX_APPROVE, not ADMIN_APPROVE.
                    status = "TAX_APPROVE";
                    stepOneQuery = "UPDATE TEL_INVOICE SET STATUS = 'ISSUED',PRINT_COPY = 'Y' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
                }
                else
                {
                    stepOneQuery = "UPDATE TEL_INVOICE SET STATUS = 'PEND_TAX_NEGATIVE' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
                }
            }
            else
            {
                // Any status other than ADMIN_APPROVE returns the invoice to ISSUED. When the
                // request has no invoice, the subquery gives NULL and no invoice row matches,
                // which is not treated as an error.
                stepOneQuery = "UPDATE TEL_INVOICE SET STATUS = 'ISSUED' WHERE ID = (SELECT INVOICE_ID FROM TEL_REQUEST WHERE ID = :reqId)";
            }

            using (var connection = new OracleConnection(ConnectionString))
            {
                connection.Open();
                // All three statements share this transaction, so the invoice or device change,
                // the request status and the history row are saved together or not at all.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var invoiceCmd = new OracleCommand(stepOneQuery, connection))
                        {
                            invoiceCmd.Parameters.Add("reqId", OracleDbType.Int32).Value = requestId;
                            invoiceCmd.Transaction = transaction;
                            // The affected row count is not checked, so an update that matches
                            // nothing still lets the transaction commit.
                            invoiceCmd.ExecuteNonQuery();
                        }

                        using (var updateCmd = new OracleCommand("UPDATE tel_request SET STATUS = :status WHERE ID = :id", connection))
                        {
                            updateCmd.Parameters.Add("status", OracleDbType.Varchar2).Value = status;
                            updateCmd.Parameters.Add("id", OracleDbType.Int32).Value = requestId;
                            updateCmd.Transaction = transaction;
                            updateCmd.ExecuteNonQuery();
                        }

                        string historyQuery = @"INSERT INTO TEL_REQUEST_HISTORY 
                                    (REQUEST_ID, STATUS, USER_ID, CREATE_DATE) 
                                    VALUES (:reqId, :status, :userId, CURRENT_TIMESTAMP)";

                        using (var histCmd = new OracleCommand(historyQuery, connection))
                        {
                            histCmd.Parameters.Add("reqId", OracleDbType.Int32).Value = requestId;
                            histCmd.Parameters.Add("status", OracleDbType.Varchar2).Value = status;
                            histCmd.Parameters.Add("userId", OracleDbType.Int32).Value = currentUserId;
                            histCmd.Transaction = transaction;
                            histCmd.ExecuteNonQuery();
                        }

                        // true means the three statements ran and committed.
                        transaction.Commit();
                        return true;
                    }
                    catch (Exception)
                    {
                        // Any exception in the three statements rolls everything back and is
                        // reported only as false; the exception itself is discarded.
                        transaction.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the status trail of one request, newest first, including the rows
        /// UpdateRequestStatus inserts.
        /// </summary>
        public List<RequestHistory> GetRequestHistory(int requestId)
        {
            var historyList = new List<RequestHistory>();
            using (var connection = new OracleConnection(ConnectionString))
            {

                // The LEFT JOIN keeps history rows whose user no longer matches a TEL_USER_INFO
                // row; their FULL_NAME is null.
                string query = @"SELECT H.STATUS, H.CREATE_DATE, U.FULL_NAME 
                       FROM TEL_REQUEST_HISTORY H
                       LEFT JOIN TEL_USER_INFO U ON H.USER_ID = U.ID
                       WHERE H.REQUEST_ID = :reqId
                       ORDER BY H.CREATE_DATE DESC";

                using (var command = new OracleCommand(query, connection))
                {
                    command.Parameters.Add("reqId", OracleDbType.Int32).Value = requestId;

                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A null FULL_NAME becomes an empty UserName through DBNull.ToString.
                            historyList.Add(new RequestHistory
                            {
                                Status = reader["STATUS"].ToString(),
                                ChangeDate = Convert.ToDateTime(reader["CREATE_DATE"]),
                                UserName = reader["FULL_NAME"].ToString()
                            });
                        }
                    }
                }
            }
            return historyList;
        }

        /// <summary>
        /// Builds the status filter options from statuses that occur on the session seller's
        /// invoices, limited to a fixed set of codes. DISTINCT returns each status once, and with
        /// no ORDER BY the list order is whatever the database returns.
        /// </summary>
        public List<StatusItem> GetAvailableStatuses()
        {
            var list = new List<StatusItem>();
            using (var connection = new OracleConnection(ConnectionString))
            {
                connection.Open();

                string query = @"
        SELECT DISTINCT STATUS
        FROM TEL_INVOICE
        WHERE STATUS IS NOT NULL 
          AND STATUS IN ('CANCEL','ISSUED','NEGATIVE','OFFLINE',
                         'PEND_CANCEL','PEND_REPRINT','PEND_NEGATIVE',
                         'PEND_TAX_CANCEL','PEND_TAX_NEGATIVE')
          AND SALER_ID = :sId";

                using (var command = new OracleCommand(query, connection))
                {
                    // The seller comes from Helpers.UserSession.SellerId, so the session must be
                    // set before this call.
                    command.Parameters.Add("sId", OracleDbType.Varchar2).Value = Helpers.UserSession.SellerId;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column 0 is the only selected column; the WHERE clause excludes
                            // nulls, so GetString does not meet a null.
                            string status = reader.GetString(0);
                            // Value keeps the raw code for filtering; Display is an Arabic label
                            // chosen by matching the lowercased code, so "ISSUED" and "issued" map
                            // alike. A code with no label falls back to the raw code.
                            list.Add(new StatusItem
                            {
                                Value = status,
                                Display = status.ToLowerInvariant() switch
                                {
                                    "paid" => "تم السداد",
                                    "cancel" => "تم الإلغاء",
                                    "submit" => "مصدره",
                                    "issued" => "مصدره",
                                    "unpaid" => "في إنتظار السداد",
                                    "pend_cancel" => "مرجأ للإلغاء",
                                    "pend_reprint" => "مرجأ لإعادة الطباعة",
                                    "pend_negative" => "مرجأ لفاتوره عكسية",
                                    "negative" => "فاتوره عكسية",
                                    "pend_tax_cancel" => "مرجأ للإلغاء - الضرائب",
                                    "pend_tax_negative" => "مرجأ فاتورة سالبة - الضرائب",
                                    "offline" => "الفاتورة التكميلية",
                                    _ => status
                                }
                            });
                        }
                        return list;
                    }
                }

            }
        }

        /// <summary>
        /// Returns one page of invoices together with the total number of matches. One command is
        /// reused for a count query and a page query, so both share the same WHERE text and filter
        /// parameters, and the counts agree with the pages.
        /// </summary>
        public (List<TelInvoice> Items, int TotalCount) GetInvoicesPaginated(string? roleColumn = null, string? roleValue = null, string? buyerFilter = null, string? buyerTinFilter = null, string? statusFilter = null, string? invoiceNoFilter = null, string? userFilter = null, DateTime? from = null, DateTime? to = null, int pageNumber = 1, int pageSize = 20)
        {
            var list = new List<TelInvoice>();

            using (var connection = new OracleConnection(ConnectionString))
            {
                connection.Open();

                // 1. Build the dynamic WHERE clause
                string whereClause = " WHERE 1=1";

                // Initialize the command
                OracleCommand command = new OracleCommand
                {
                    Connection = connection,
                    BindByName = true
                };

                // A column name cannot be a bind parameter, so roleColumn is spliced into the SQL
                // text; anything not shaped like a plain identifier ends the call with an empty
                // result and zero total.
                if (!string.IsNullOrWhiteSpace(roleColumn) && !string.IsNullOrWhiteSpace(roleValue))
                {
                    if (!Regex.IsMatch(roleColumn, "^[A-Za-z_][A-Za-z0-9_]*$")) return (list, 0);
                    whereClause += $" AND ti.{roleColumn} = :roleVal";
                    command.Parameters.Add("roleVal", OracleDbType.Varchar2).Value = roleValue;
                }

                if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
                {
                    // :invNo appears twice and is filled by one parameter, which works because
                    // BindByName is set on the command.
                    whereClause += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                    command.Parameters.Add("invNo", OracleDbType.Varchar2).Value = "%" + invoiceNoFilter + "%";
                }
                if (!string.IsNullOrWhiteSpace(userFilter))
                {
                    whereClause += " AND LOWER(tui.FULL_NAME) LIKE LOWER(:userName)";
                    command.Parameters.Add("userName", OracleDbType.Varchar2).Value = "%" + userFilter + "%";
                }
                if (!string.IsNullOrWhiteSpace(buyerFilter))
                {
                    whereClause += " AND LOWER(ti.BUYER_NAME) LIKE LOWER(:buyer)";
                    command.Parameters.Add("buyer", OracleDbType.Varchar2).Value = "%" + buyerFilter + "%";
                }
                if (!string.IsNullOrWhiteSpace(buyerTinFilter))
                {
                    // One value searches both the TIN and the national id column as substrings.
                    whereClause += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                    command.Parameters.Add("tin", OracleDbType.Varchar2).Value = "%" + buyerTinFilter + "%";
                }
                if (!string.IsNullOrWhiteSpace(statusFilter))
                {
                    whereClause += " AND ti.STATUS = :status";
                    command.Parameters.Add("status", OracleDbType.Varchar2).Value = statusFilter;
                }
                if (from.HasValue)
                {
                    whereClause += " AND ti.CREATE_DATE >= :fromD";
                    command.Parameters.Add("fromD", OracleDbType.Date).Value = from.Value;
                }
                if (to.HasValue)
                {
                    whereClause += " AND ti.CREATE_DATE < :toD";
                    // As in GetInvoices, the end date becomes an exclusive bound at midnight after
                    // the given day, so the whole last day is included.
                    command.Parameters.Add("toD", OracleDbType.Date).Value = to.Value.Date.AddDays(1);
                }

                // 2. Get Total Count
                command.CommandText = $@"
        SELECT COUNT(*)
        FROM TEL_INVOICE ti
        LEFT JOIN TEL_USER_INFO tui ON ti.USER_ID = tui.ID
        LEFT JOIN tel_currency c ON ti.currency_id = c.id
        {whereClause}";

                // A null scalar is treated as zero before conversion.
                int totalCount = Convert.ToInt32(command.ExecuteScalar() ?? 0);

                // When nothing matches, the page query is skipped entirely.
                if (totalCount == 0) return (list, 0);

                // 3. Get Data with Pagination using ROWNUM
                command.CommandText = $@"
        SELECT * FROM (
            SELECT a.*, ROWNUM rnum FROM (
                SELECT
                    ti.*,
                    tui.FULL_NAME,
                    c.currency_code,
                    c.name_ar as currency_name_ar,
                    c.symbol as currency_symbol
                FROM TEL_INVOICE ti
                LEFT JOIN TEL_USER_INFO tui ON ti.USER_ID = tui.ID
                LEFT JOIN tel_currency c ON ti.currency_id = c.id
                {whereClause}
                ORDER BY ti.CREATE_DATE DESC
            ) a
            WHERE ROWNUM <= :maxRow
        ) WHERE rnum > :minRow";

                // The paging parameters are added only after the count has run, because the count
                // query has no :maxRow or :minRow. With pageNumber 3 and pageSize 20, maxRow is 60
                // and minRow is 40, so rows 41 to 60 of the ordered result come back.
                command.Parameters.Add("maxRow", OracleDbType.Int32).Value = pageNumber * pageSize;
                command.Parameters.Add("minRow", OracleDbType.Int32).Value = (pageNumber - 1) * pageSize;

                // ROWNUM is applied outside the ordered subquery, so the numbering follows
                // CREATE_DATE descending, not the table's storage order.
                using (var r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Rows also carry FULL_NAME, currency columns and rnum beyond the invoice
                        // columns; Map decides which of them it reads.
                        list.Add(Map(r));
                    }
                }
                return (list, totalCount);
            }
        }
    }
}
