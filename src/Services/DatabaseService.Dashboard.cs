/*
 * Builds the dashboard figures for the current calendar month from Oracle, along with a general
 * filtered invoice search. Each dashboard query starts from the same pieces: a status filter of
 * ISSUED, OFFLINE or PEND_REPRINT, an optional seller filter, and a USER_ID filter that applies
 * only to the invoice_issuer role. All of them except the goods-movement count also drop any
 * invoice whose number appears two or more times in TEL_INVOICE. Every method opens, uses and
 * disposes its own connection, so they need no call order and share no state. GetInvoices chooses
 * filters by role and passes them to GetAllMatchingInvoices, which builds its WHERE clause one
 * optional filter at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        // Returns a dictionary mapping the buyer's name to their total revenue
        public Dictionary<string, double> GetTopBuyerssales(string sellerId, string role, string userId = null)
        {
            Dictionary<string, double> topBuyers = new();
            // An invoice_issuer with no userId gets an empty result. Running the query would leave
            // out the USER_ID condition and widen the figures to the whole seller.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId)) return topBuyers;

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                // The list always starts with this condition, so the string.Join in the query
                // always produces a non-empty WHERE clause.
                List<string> conditions = new List<string> { "(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')" };
                List<OracleParameter> parameters = new List<OracleParameter>();

                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    // A blank sellerId adds no seller condition, so the totals then cover every
                    // seller.
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                // This and the next condition form a half-open range from midnight on the 1st of
                // this month up to midnight on the 1st of next month, so every time on the month's
                // last day is included.
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                // Rows are grouped by buyer ID (TIN, or national ID when TIN is NULL) together
                // with name. The EXISTS keeps only invoices with at least one detail line. The NOT
                // EXISTS removes every copy of a repeated invoice number, whatever its status or
                // date. FETCH FIRST 5 runs before the C# name check, so the result can hold fewer
                // than five buyers.
                string query = $@"
                SELECT t2.BUYER_NAME, NVL(SUM(t2.TOTAL_DIS), 0) AS total_amount
                FROM TEL_INVOICE t2
                WHERE {string.Join(" AND ", conditions)}

                  -- التأكد من وجود تفاصيل للفاتورة
                  AND EXISTS (
                      SELECT 1 
                      FROM tel_invoice_detail d
                      WHERE d.invoice_id = t2.id
                  )

                  -- شرط استبعاد الفواتير المكررة 
                  AND NOT EXISTS (
                      SELECT 1
                      FROM tel_invoice t3
                      WHERE t3.invoice_no = t2.invoice_no
                      GROUP BY t3.invoice_no
                      HAVING COUNT(*) >= 2
                  )
                GROUP BY 
                    COALESCE(t2.buyer_tin, t2.buyer_nat_id), 
                    t2.buyer_name
                ORDER BY total_amount DESC NULLS LAST
                FETCH FIRST 5 ROWS ONLY";

                using (var cmd = new OracleCommand(query, conn))
                {
                    // ODP.NET binds by position unless BindByName is set. This works because each
                    // condition and its parameter are appended in the same order.
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // NULL names become a fixed Arabic placeholder. Trimming can make two
                            // SQL groups share one key.
                            string buyerName = reader.IsDBNull(0) ? "غير معروف" : reader.GetString(0).Trim();
                            // GetDouble is called without a NULL check because the SUM is wrapped
                            // in NVL.
                            double totalRevenue = reader.GetDouble(1);

                            // 🌟 حماية إضافية: التأكد من أن الاسم غير موجود مسبقاً (لمنع أي تكرار)
                            if (!topBuyers.ContainsKey(buyerName))
                            {
                                // Rows arrive largest first, so when the same name occurs under
                                // two buyer IDs, the larger total is kept.
                                topBuyers[buyerName] = totalRevenue;
                            }
                        }

                        // Reverse so largest bar goes right for LiveCharts
                        return topBuyers.Reverse().ToDictionary(x => x.Key, x => x.Value);
                    }
                }
            }
        }

        // Returns a dictionary mapping the item/service name to total quantity sold
        public Dictionary<string, double> GetTopSoldItems(string sellerId, string role, string userId = null)
        {
            Dictionary<string, double> topItems = new();
            // Same empty-result rule for an issuer without a userId as in the buyer query.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId)) return topItems;

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                // The alias i is the invoice joined to each detail row, so the status, seller,
                // user and month filters apply per invoice.
                List<string> conditions = new List<string> { "(i.STATUS = N'ISSUED' OR i.STATUS = N'OFFLINE' OR i.STATUS = N'PEND_REPRINT')" };
                List<OracleParameter> parameters = new List<OracleParameter>();

                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    conditions.Add("i.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("i.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                conditions.Add("i.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("i.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                // 🌟 الإضافة الجديدة: فلترة استبعاد الفواتير المكررة من حساب أكثر الأصناف شراءً
                string query = $@"
                SELECT 
                    NVL(p.PRODUCT_NAME, s.SERVICE_NAME) as item_or_service_name, 
                    SUM(d.QUENTITY) as total_qty
                FROM TEL_INVOICE_DETAIL d
                LEFT JOIN TEL_PRODUCT p ON d.PRODUCT_ID = p.ID
                LEFT JOIN TEL_SERVICE s ON d.SERVICE_ID = s.ID
                JOIN TEL_INVOICE i ON d.INVOICE_ID = i.ID
                WHERE {string.Join(" AND ", conditions)}

                  -- استبعاد الفواتير المكررة  
                  AND NOT EXISTS (
                      SELECT 1
                      FROM tel_invoice t3
                      WHERE t3.invoice_no = i.invoice_no
                      GROUP BY t3.invoice_no
                      HAVING COUNT(*) >= 2
                  )
                GROUP BY NVL(p.PRODUCT_NAME, s.SERVICE_NAME)
                ORDER BY total_qty DESC
                FETCH FIRST 5 ROWS ONLY";

                using (var cmd = new OracleCommand(query, conn))
                {
                    // Parameters are added one at a time, in the same order as their placeholders,
                    // for positional binding.
                    foreach (var p in parameters) cmd.Parameters.Add(p);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string itemName = reader.IsDBNull(0) ? "سلعة غير معروفة" : reader.GetString(0).Trim();
                            double qty = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader.GetValue(1));
                            // The indexer overwrites instead of throwing, so two names that become
                            // equal after Trim keep the later quantity.
                            topItems[itemName] = qty;
                        }
                        return topItems;
                    }
                }
            }
        }
        /// <summary>
        /// Returns one entry for each day of the current month, keyed 1 to the last day. Days with
        /// no qualifying sales map to 0, so a 30-day month always yields 30 keys.
        /// </summary>
        public Dictionary<int, double> GetMonthlySalesByDays(string sellerId, string role, string userId = null)
        {
            Dictionary<int, double> dailyTotals = new();
            // Same empty-result rule for an issuer without a userId.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId)) return dailyTotals;

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                // The same status, seller, user and month conditions as the buyer query, applied
                // inside the SalesData CTE.
                List<string> conditions = new List<string> { "(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')" };
                List<OracleParameter> parameters = new List<OracleParameter>();

                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                // 🌟 استعلام يجلب جميع أيام الشهر ويدمجها مع الفواتير المصرح بها فقط بعد استبعاد الفواتير المكررة
                string query = $@"
        WITH AllDays AS (
            SELECT LEVEL AS day_num
            FROM DUAL
            CONNECT BY LEVEL <= EXTRACT(DAY FROM LAST_DAY(SYSDATE))
        ),
        SalesData AS (
            SELECT 
                EXTRACT(DAY FROM TRUNC(t2.CREATE_DATE)) AS sale_day, 
                SUM(NVL(t2.TOTAL_DIS, 0)) AS daily_total 
            FROM TEL_INVOICE t2
            WHERE {string.Join(" AND ", conditions)}

              --  التأكد من وجود تفاصيل للفاتورة
              AND EXISTS (
                  SELECT 1 
                  FROM tel_invoice_detail d
                  WHERE d.invoice_id = t2.id
              )

              -- استبعاد الفواتير المكررة 
              AND NOT EXISTS (
                  SELECT 1
                  FROM tel_invoice t3
                  WHERE t3.invoice_no = t2.invoice_no
                  GROUP BY t3.invoice_no
                  HAVING COUNT(*) >= 2
              )
            GROUP BY EXTRACT(DAY FROM TRUNC(t2.CREATE_DATE))
        )
        SELECT d.day_num, NVL(s.daily_total, 0) as daily_total
        FROM AllDays d
        LEFT JOIN SalesData s ON d.day_num = s.sale_day
        ORDER BY d.day_num";

                using (var cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Add would throw on a repeated key, but each day_num comes from the
                            // generator only once.
                            dailyTotals.Add(reader.GetInt32(0), reader.GetDouble(1));
                        }
                        return dailyTotals;
                    }
                }
            }

        }
        /// <summary>
        /// Asynchronous list of the five newest qualifying invoices this month. It uses the same
        /// filters as the buyer query and takes the currency symbol from tel_currency.
        /// </summary>
        public async Task<List<RecentInvoice>> GetRecentInvoices(string sellerId, string role, string userId = null)
        {
            var list = new List<RecentInvoice>();
            // Same empty-result rule for an issuer without a userId.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId)) return list;

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                {
                    await conn.OpenAsync();

                    var conditions = new List<string> { "(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')" };
                    var parameters = new List<OracleParameter>();

                    if (!string.IsNullOrWhiteSpace(sellerId))
                    {
                        conditions.Add("t2.SALER_ID = :p_seller");
                        parameters.Add(new OracleParameter("p_seller", sellerId));
                    }
                    if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                    {
                        conditions.Add("t2.USER_ID = :p_user");
                        parameters.Add(new OracleParameter("p_user", userId));
                    }
                    conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                    conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");


                    // 🌟 الإضافة الجديدة: استبعاد الفواتير المكررة من قائمة "آخر الفواتير الصادرة"
                    var query = $@"
      SELECT t2.BUYER_NAME, t2.TOTAL_DIS, t2.CREATE_DATE,
       NVL(c.SYMBOL, 'ج.س') as CURR_SYMBOL
      FROM TEL_INVOICE t2
       LEFT JOIN tel_currency c ON t2.currency_id = c.id
      WHERE {string.Join(" AND ", conditions)} 

        -- شرط التأكد من وجود تفاصيل للفاتورة
        AND EXISTS (
            SELECT 1 
            FROM tel_invoice_detail d
            WHERE d.invoice_id = t2.id
        )

        -- شرط استبعاد الفواتير المكررة
        AND NOT EXISTS (
            SELECT 1
            FROM tel_invoice t3
            WHERE t3.invoice_no = t2.invoice_no
            GROUP BY t3.invoice_no
            HAVING COUNT(*) >= 2
        )
      ORDER BY t2.CREATE_DATE DESC 
      FETCH FIRST 5 ROWS ONLY";

                    using (var cmd = new OracleCommand(query, conn))
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var invoice = new RecentInvoice();

                                // A NULL column comes back as DBNull.Value, not a null reference.
                                // Its ToString gives an empty string, so the fallback here applies
                                // only to a null reference.
                                invoice.CustomerName = reader["BUYER_NAME"]?.ToString() ?? "عميل غير معروف";

                                // A NULL total is shown as 0 and formatted as 0.00.
                                double amt = reader["TOTAL_DIS"] != DBNull.Value ? Convert.ToDouble(reader["TOTAL_DIS"]) : 0;
                                invoice.TotalAmount = amt;
                                // The SQL already applies NVL to CURR_SYMBOL, so the column value
                                // is never NULL here.
                                string currSym = reader["CURR_SYMBOL"]?.ToString() ?? "ج.س";
                                // N2 uses the current culture. For example, 1234.5 becomes
                                // "1,234.50" followed by the symbol under an en-US culture.
                                invoice.DisplayAmount = $"{amt:N2} {currSym}";

                                if (reader["CREATE_DATE"] != DBNull.Value)
                                {
                                    // The value is read as a DateTimeOffset and only its DateTime
                                    // part is kept, so the offset is dropped.
                                    var dtOffset = reader.GetFieldValue<DateTimeOffset>(reader.GetOrdinal("CREATE_DATE"));
                                    invoice.InvoiceDate = dtOffset.DateTime;
                                }
                                else
                                {
                                    invoice.InvoiceDate = DateTime.Now;
                                }

                                list.Add(invoice);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message starts with "Oracle
                // Error: ". Only the message text of the first error is carried over.
                throw new Exception("Oracle Error: " + ex.Message);
            }

            return list;
        }

        // retrieve goods movement summary for the current month, filtered by seller
        public List<GoodsMovementRecord> GetMonthlyGoodsMovements(string sellerId, string role)
        {
            var list = new List<GoodsMovementRecord>();
            // Unlike the other methods, the role is compared after lowercasing and trimming, so
            // "Invoice_Issuer " is also turned away. A null role passes through.
            if (role?.ToLower().Trim() == "invoice_issuer") return list;

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                {
                    conn.Open();

                    // This table uses a seller_id column, and no status, user or repeated-number
                    // filters are applied.
                    var conditions = new List<string>();
                    var parameters = new List<OracleParameter>();
                    if (!string.IsNullOrWhiteSpace(sellerId))
                    {
                        conditions.Add("t2.seller_id = :p_seller");
                        parameters.Add(new OracleParameter("p_seller", sellerId));
                    }

                    conditions.Add("t2.create_date >= TRUNC(SYSDATE, 'MONTH')");
                    conditions.Add("t2.create_date < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");
                    // The two date conditions are always present, so a WHERE clause is always
                    // built.
                    string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

                    // count movement orders, unique destinations and cars in the month
                    string sql = $@"
            SELECT 
                NVL(COUNT(DISTINCT t2.ID), 0)            AS mov_ord_count,          
                NVL(COUNT(DISTINCT t2.TO_SAILPOTIN), 0)  AS points_count, 
                NVL(COUNT(DISTINCT t2.CAR_NO), 0)        AS car_count           
            FROM TEL_MOVEMENT_ORDER t2
            {whereClause}";

                    using (var cmd = new OracleCommand(sql, conn))
                    {
                        // The seller parameter is added only when a seller condition was appended.
                        if (parameters.Count > 0) cmd.Parameters.AddRange(parameters.ToArray());
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The counts are read as Int32 from the NUMBER columns that COUNT
                                // produces.
                                list.Add(new GoodsMovementRecord
                                {
                                    MovOrdCount = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                    ToSailpotinCount = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                                    CarCount = reader.IsDBNull(2) ? 0 : reader.GetInt32(2)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are rewrapped with a goods-movement prefix on the original message.
                throw new Exception("Oracle Goods Movement Error: " + ex.Message);
            }

            return list;
        }

        /// <summary>
        /// Role names are matched exactly and case-sensitively. Any role other than these gets an
        /// empty list.
        /// </summary>
        public List<TelInvoice> GetInvoices(string sellerId, string role, string userId)
        {
            if (role == "ADMINISTRATOR" || role == "seller_admin")
            {
                // An administrator or the seller's admin with a blank sellerId gets no seller
                // filter, which means invoices from every seller.
                return GetAllMatchingInvoices(col1: "SALER_ID", val1: sellerId);
            }

            if (role == "invoice_issuer" && !string.IsNullOrEmpty(userId))
            {
                // GetAllMatchingInvoices skips a column/value pair whose value is blank. A blank
                // sellerId therefore leaves only the USER_ID filter.
                return GetAllMatchingInvoices(col1: "SALER_ID", val1: sellerId, col2: "USER_ID", val2: userId);
            }

            return new List<TelInvoice>();
        }

        /// <summary>
        /// Starts from WHERE 1=1 and appends one AND clause for each non-blank filter. With no
        /// filters it returns every invoice, newest first, without the status and repeated-number
        /// rules of the dashboard queries. Each row also carries the issuing user's full name and
        /// currency details.
        /// </summary>
        public List<TelInvoice> GetAllMatchingInvoices(
    string col1 = null, string val1 = null,
    string col2 = null, string val2 = null,
    string invoiceNoFilter = null,
    string userFilter = null,
    string buyerFilter = null,
    string buyerTinFilter = null,
    string statusFilter = null,
    DateTime? from = null,
    DateTime? to = null)
        {
            var invoices = new List<TelInvoice>();

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                string query = @"
        SELECT 
            ti.*,
            tui.FULL_NAME,
            c.currency_code,
            c.name_ar AS currency_name_ar,
            c.symbol AS currency_symbol
        FROM TEL_INVOICE ti
        LEFT JOIN TEL_USER_INFO tui ON ti.USER_ID = tui.ID
        LEFT JOIN tel_currency c ON ti.currency_id = c.id
        WHERE 1=1";

                // BindByName lets :invNo and :tin appear twice in the SQL while each is bound by
                // one parameter. Positional binding would expect a value for each occurrence.
                var cmd = new OracleCommand { Connection = conn, BindByName = true };

                if (!string.IsNullOrWhiteSpace(col1) && !string.IsNullOrWhiteSpace(val1))
                {
                    // Column names cannot be bind variables, so col1 is placed straight into the
                    // SQL text. It must first pass the identifier pattern in IsSafeColumnName.
                    if (!IsSafeColumnName(col1)) throw new ArgumentException("Invalid column name.", nameof(col1));
                    query += $" AND ti.{col1} = :v1";
                    cmd.Parameters.Add("v1", OracleDbType.Varchar2).Value = val1;
                }
                if (!string.IsNullOrWhiteSpace(col2) && !string.IsNullOrWhiteSpace(val2))
                {
                    // The same column-name check is applied to col2.
                    if (!IsSafeColumnName(col2)) throw new ArgumentException("Invalid column name.", nameof(col2));
                    query += $" AND ti.{col2} = :v2";
                    cmd.Parameters.Add("v2", OracleDbType.Varchar2).Value = val2;
                }
                if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
                {
                    query += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                    // Substring match on either the invoice number or the reference. A % or _
                    // typed in the filter acts as a wildcard.
                    cmd.Parameters.Add("invNo", OracleDbType.Varchar2).Value = $"%{invoiceNoFilter}%";
                }
                if (!string.IsNullOrWhiteSpace(userFilter))
                {
                    // LOWER on both sides makes the user-name match case-insensitive. Invoices
                    // with no matching user row have a NULL name and drop out.
                    query += " AND LOWER(tui.FULL_NAME) LIKE LOWER(:userName)";
                    cmd.Parameters.Add("userName", OracleDbType.Varchar2).Value = $"%{userFilter}%";
                }
                if (!string.IsNullOrWhiteSpace(buyerFilter))
                {
                    query += " AND LOWER(ti.BUYER_NAME) LIKE LOWER(:buyer)";
                    cmd.Parameters.Add("buyer", OracleDbType.Varchar2).Value = $"%{buyerFilter}%";
                }
                if (!string.IsNullOrWhiteSpace(buyerTinFilter))
                {
                    // One bound value is matched against both the TIN and the national ID.
                    query += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                    cmd.Parameters.Add("tin", OracleDbType.Varchar2).Value = $"%{buyerTinFilter}%";
                }
                if (!string.IsNullOrWhiteSpace(statusFilter))
                {
                    // ALL_EXCEPT_CANCEL is a marker value rather than a status. It adds a fixed
                    // literal condition and no parameter, and any other value must equal STATUS
                    // exactly.
                    if (statusFilter == "ALL_EXCEPT_CANCEL")
                        query += " AND ti.STATUS <> 'CANCEL'";
                    else
                    {
                        query += " AND ti.STATUS = :status";
                        cmd.Parameters.Add("status", OracleDbType.Varchar2).Value = statusFilter;
                    }
                }
                if (from.HasValue)
                {
                    query += " AND ti.CREATE_DATE >= :fromD";
                    // The from bound is inclusive, including its time part.
                    cmd.Parameters.Add("fromD", OracleDbType.Date).Value = from.Value;
                }
                if (to.HasValue)
                {
                    query += " AND ti.CREATE_DATE < :toD";
                    // The to bound becomes midnight at the start of the following day, so a to
                    // value of 15:30 on some day includes that whole day and ignores the time.
                    cmd.Parameters.Add("toD", OracleDbType.Date).Value = to.Value.Date.AddDays(1);
                }

                query += " ORDER BY ti.CREATE_DATE DESC";
                cmd.CommandText = query;

                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Each row is converted by Map, which reads the joined result of ti.* plus
                        // the user and currency columns.
                        invoices.Add(Map(r));
                    }
                }
            }

            return invoices;
        }

        /// <summary>
        /// Accepts only identifier-shaped names: a letter or underscore, followed by letters,
        /// digits, _, $ or #. "SALER_ID" passes, while "SALER_ID OR 1" fails on its spaces.
        /// </summary>
        private static bool IsSafeColumnName(string name)
        {
            return Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_$#]*$");
        }
        
    }
}
