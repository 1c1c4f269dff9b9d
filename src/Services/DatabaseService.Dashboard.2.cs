/*
 * Reads dashboard data from Oracle. It returns movement orders with their line counts and
 * quantities, and several invoice aggregates: today's totals and this month's totals per currency,
 * status counts, the top five buyers, the top five items, and sales for each day of the month.
 * Every invoice method builds its WHERE clause the same way. It uses a fixed three-status filter,
 * an optional seller filter, a user filter applied only to the invoice_issuer role, and a calendar
 * window taken from the database clock, then drops any invoice number stored more than once. Each
 * method opens and disposes its own connection, so calls share no state and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using taxpayer_terminal.Models;
using Oracle.ManagedDataAccess.Client;
namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns the seller's movement orders, each with its destination name and the count and
        /// summed quantity of its lines. Users whose Helpers.UserSession.Role is exactly
        /// "seller_admin" get all of the seller's orders. Any other role only gets rows whose
        /// user_id equals Helpers.UserSession.UserId.
        /// </summary>
        public List<MovementOrder> GetAllMovementOrders(int sellerId)
        {
            var list = new List<MovementOrder>();



            using (var conn = new OracleConnection(ConnectionString))
            {
                string query = @"";

                if (Helpers.UserSession.Role == "seller_admin")
                {
                    // The LEFT JOIN to the per-header aggregate keeps orders that have no lines,
                    // and NVL turns their missing count and sum into 0. The INNER JOIN to
                    // TEL_SAILPOINT leaves out any order whose TO_SAILPOTIN has no matching row
                    // there.
                    query = @"SELECT * FROM (
    SELECT 
        h.ID, 
        h.CREATE_DATE, 
        h.CAR_NO, 
        h.TRAILER_NO, 
        h.ORDER_NOTE,
        s.NAME_AR AS TO_SAILPOINT_NAME,
        NVL(lines_agg.CNT, 0) AS LINE_COUNT,
        NVL(lines_agg.SUM_QTY, 0) AS TOTAL_QUANTITY,
        h.TO_SAILPOTIN,
        ROW_NUMBER() OVER (ORDER BY h.CREATE_DATE DESC) AS RNUM
    FROM TEL_MOVEMENT_ORDER h
    INNER JOIN TEL_SAILPOINT s ON h.TO_SAILPOTIN = s.ID
    LEFT JOIN (
        SELECT HEADER_ID, 
               COUNT(*) AS CNT, 
               SUM(QUANTITY) AS SUM_QTY 
        FROM TEL_MOVEMENT_ORDER_LINES 
        GROUP BY HEADER_ID
    ) lines_agg ON h.ID = lines_agg.HEADER_ID
    WHERE h.SELLER_ID = :sellerId) ";
                }
                else
                {
                    // Same query with an added user_id condition. Both branches must keep the same
                    // column names, because the reader below maps columns by name.
                    query = @"SELECT * FROM (
    SELECT 
        h.ID, 
        h.CREATE_DATE, 
        h.CAR_NO, 
        h.TRAILER_NO, 
        h.ORDER_NOTE,
        s.NAME_AR AS TO_SAILPOINT_NAME,
        NVL(lines_agg.CNT, 0) AS LINE_COUNT,
        NVL(lines_agg.SUM_QTY, 0) AS TOTAL_QUANTITY,
        h.TO_SAILPOTIN,
        ROW_NUMBER() OVER (ORDER BY h.CREATE_DATE DESC) AS RNUM
    FROM TEL_MOVEMENT_ORDER h
    INNER JOIN TEL_SAILPOINT s ON h.TO_SAILPOTIN = s.ID
    LEFT JOIN (
        SELECT HEADER_ID, 
               COUNT(*) AS CNT, 
               SUM(QUANTITY) AS SUM_QTY 
        FROM TEL_MOVEMENT_ORDER_LINES 
        GROUP BY HEADER_ID
    ) lines_agg ON h.ID = lines_agg.HEADER_ID
    WHERE h.SELLER_ID = :sellerId and user_id = :userId) ";
                }
                using (var cmd = new OracleCommand(query, conn))
                {

                    // BindByName makes the driver match :sellerId and :userId by name, so the
                    // order in which the parameters are added does not matter here.
                    cmd.BindByName = true;
                    cmd.Parameters.Add(new OracleParameter("sellerId", sellerId));
                    // This test must mirror the one that chose the query text, so that :userId is
                    // bound exactly when the SQL contains it.
                    if (Helpers.UserSession.Role != "seller_admin")
                    {
                        cmd.Parameters.Add(new OracleParameter("userId", Helpers.UserSession.UserId));
                    }

                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // CAR_NO, TRAILER_NO, TO_SAILPOINT_NAME and ORDER_NOTE go through
                            // ToString, so a database NULL becomes an empty string. ID,
                            // CREATE_DATE and TO_SAILPOTIN go through Convert directly. LINE_COUNT
                            // and TOTAL_QUANTITY are never NULL because the query wraps them in
                            // NVL.
                            list.Add(new MovementOrder
                            {
                                Id = Convert.ToInt32(reader["ID"]),
                                CreateDate = Convert.ToDateTime(reader["CREATE_DATE"]),
                                CarNo = reader["CAR_NO"].ToString(),
                                TrailerNo = reader["TRAILER_NO"].ToString(),
                                ToSailpointName = reader["TO_SAILPOINT_NAME"].ToString(),
                                ToSailpointId = Convert.ToInt32(reader["TO_SAILPOTIN"]), // نحتاج هذا للتمييز
                                OrderNote = reader["ORDER_NOTE"].ToString(),
                                LineCount = Convert.ToInt32(reader["LINE_COUNT"]),
                                TotalQuantity = Convert.ToDecimal(reader["TOTAL_QUANTITY"])
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Sums this calendar month's qualifying invoices per currency symbol and returns one tuple
        /// per symbol. Example: three USD invoices totalling 100 and two invoices with no currency
        /// totalling 50 give ("USD", 100, 3) and ("SDG", 50, 2). No qualifying invoices gives an
        /// empty list.
        /// </summary>
        public List<(string Symbol, double TotalSales, int InvoiceCount)> GetMonthlyDashboardTotals(string sellerId, string role, string userId = null)
        {
            // An invoice issuer without a user id gets an empty result rather than the seller-wide
            // totals the query would return without the user filter.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
            {
                return new List<(string, double, int)>();
            }
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                List<string> conditions = new List<string>();

                // Only these three statuses count toward totals; every other status is left out of
                // the sums and counts.
                conditions.Add("(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')");

                List<OracleParameter> parameters = new List<OracleParameter>();

                // 1. فلترة بالفرع إن وُجد
                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    // Conditions and parameters are appended in the same order as their
                    // placeholders appear in the SQL. The command does not set BindByName, so the
                    // values bind by position, and this shared order keeps :p_seller and :p_user
                    // matched. A blank sellerId adds no filter, so every seller is included.
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }

                // 2. فلترة بالمستخدم إن وُجد
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    // userId only narrows the result for the invoice_issuer role. Any other role
                    // passing a userId still sees the whole seller.
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                // 3. فلترة زمنية عالمية (طوال الشهر الحالي دائماً)
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                // The window runs from the first day of SYSDATE's month at midnight up to, but not
                // including, the first day of the next month, so every moment of the last day is
                // covered.
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                // NOT EXISTS drops every copy of an invoice number that appears two or more times
                // anywhere in TEL_INVOICE, regardless of seller or date. If invoice_no 500 is
                // stored twice, both rows are excluded, not just the second. EXISTS requires at
                // least one detail row. Invoices with no currency row are grouped under 'SDG'.
                string query = @"
        SELECT 
            NVL(c.SYMBOL, 'SDG') AS currency_symbol,
            NVL(SUM(t2.TOTAL_DIS), 0) AS total_sales,
            COUNT(*)                  AS invoice_count
        FROM TEL_INVOICE t2
        LEFT JOIN tel_currency c ON t2.currency_id = c.id
        WHERE " + string.Join(" AND ", conditions) + @"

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
          GROUP BY NVL(c.SYMBOL, 'SDG')
         ";

                List<(string, double, int)> resultsList = new List<(string, double, int)>();

                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    // AddRange keeps list order, which the positional binding above relies on.
                    cmd.Parameters.AddRange(parameters.ToArray());

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string symbol = reader["currency_symbol"]?.ToString() ?? "SDG";

                            double totalSales = reader["total_sales"] != DBNull.Value
                                ? Convert.ToDouble(reader["total_sales"])
                                : 0.0;

                            int invoiceCount = reader["invoice_count"] != DBNull.Value
                                ? Convert.ToInt32(reader["invoice_count"])
                                : 0;

                            resultsList.Add((symbol, totalSales, invoiceCount));
                        }
                        // Returning inside the using blocks still disposes the reader, command and
                        // connection.
                        return resultsList;
                    }
                }
            }
        }


        /// <summary>
        /// Same aggregation as GetMonthlyDashboardTotals, but limited to the current day. The two
        /// query texts are kept in step, so a change to status, duplicate or currency rules belongs
        /// in both.
        /// </summary>
        public List<(string Symbol, double TotalSales, int InvoiceCount)> GetDashboardTotals(string sellerId, string role, string userId = null)
        {
            // Same guard as the monthly totals: an issuer without a user id gets an empty list.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
            {
                return new List<(string, double, int)>();
            }
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                List<string> conditions = new List<string>();

                conditions.Add("(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')");

                List<OracleParameter> parameters = new List<OracleParameter>();

                // 1. فلترة بالفرع إن وُجد
                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    // Placeholders and parameters are added in matching order, because binding is
                    // positional.
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }

                // 2. فلترة برقم المستخدم إن وُجد
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                // 3. فلترة زمنية (اليوم الحالي)
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE)");
                // TRUNC(SYSDATE) is today's midnight on the database clock. Adding 1 gives the
                // next midnight, so the window is one full day that excludes the next day's first
                // instant.
                conditions.Add("t2.CREATE_DATE < TRUNC(SYSDATE) + 1");

                // The text matches the monthly query except for the date conditions joined into
                // the WHERE clause above.
                string query = @"
        SELECT 
NVL(c.SYMBOL, 'SDG') AS currency_symbol,
NVL(SUM(t2.TOTAL_DIS), 0) AS total_sales,
            COUNT(*)                  AS invoice_count
        FROM TEL_INVOICE t2
        LEFT JOIN tel_currency c ON t2.currency_id = c.id
        WHERE " + string.Join(" AND ", conditions) + @"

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
          GROUP BY NVL(c.SYMBOL, 'SDG')
          ";

                List<(string, double, int)> resultsList = new List<(string, double, int)>();

                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string symbol = reader["currency_symbol"]?.ToString() ?? "SDG";

                            double totalSales = reader["total_sales"] != DBNull.Value
                                ? Convert.ToDouble(reader["total_sales"])
                                : 0.0;

                            int invoiceCount = reader["invoice_count"] != DBNull.Value
                                ? Convert.ToInt32(reader["invoice_count"])
                                : 0;

                            resultsList.Add((symbol, totalSales, invoiceCount));
                        }
                        return resultsList;
                    }
                }
            }
        }

        /// <summary>
        /// Counts this month's qualifying invoices per status, keyed by the Arabic label the query
        /// produces, largest count first in the query's ordering.
        /// </summary>
        public Dictionary<string, int> GetStatusDistribution(string sellerId, string role, string userId = null)
        {
            Dictionary<string, int> results = new Dictionary<string, int>();
            // The empty dictionary is returned as-is for an issuer without a user id.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
            {
                return results;
            }
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                List<string> conditions = new List<string>();
                List<OracleParameter> parameters = new List<OracleParameter>();

                // Because of this filter, the result holds at most three keys: the labels for
                // ISSUED, OFFLINE and PEND_REPRINT.
                conditions.Add("(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')");


                // 1. فلترة بالفرع إن وُجد
                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }

                // 2. فلترة بالمستخدم إن وُجد
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                // 3. فلترة زمنية عالمية (طوال الشهر الحالي دائماً)
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");


                // The GROUP BY repeats the full CASE expression instead of naming status_name, so
                // the two copies must be edited together or the query will fail or group
                // differently.
                string query = @"
        SELECT 
            CASE NVL(t2.STATUS, 'UNKNOWN')
                WHEN 'ISSUED'            THEN 'مصدرة'
                WHEN 'OFFLINE'           THEN 'فاتورة تكميلية'
                WHEN 'CANCEL'            THEN 'ملغية'
                WHEN 'NEGATIVE'          THEN 'عكسية'
                WHEN 'PEND_CANCEL'       THEN 'مرجأة الإلغاء'
                WHEN 'PEND_NEGATIVE'     THEN 'مرجأة لعكس الفاتورة'
                WHEN 'PEND_REPRINT'      THEN 'مرجأة لإعادة الطباعة'
                WHEN 'PEND_TAX_NEGATIVE' THEN 'مرجأة فاتورة سالبة - الضرائب'
                WHEN 'PEND_TAX_CANCEL'   THEN 'مرجأة للإلغاء - الضرائب'
                ELSE 'غير محدد'
            END AS status_name,
            COUNT(*) AS cnt
        FROM TEL_INVOICE t2
        WHERE " + string.Join(" AND ", conditions) + @"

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
        GROUP BY 
            CASE NVL(t2.STATUS, 'UNKNOWN')
                WHEN 'ISSUED'            THEN 'مصدرة'
                WHEN 'OFFLINE'           THEN 'فاتورة تكميلية'
                WHEN 'CANCEL'            THEN 'ملغية'
                WHEN 'NEGATIVE'          THEN 'عكسية'
                WHEN 'PEND_CANCEL'       THEN 'مرجأة الإلغاء'
                WHEN 'PEND_NEGATIVE'     THEN 'مرجأة لعكس الفاتورة'
                WHEN 'PEND_REPRINT'      THEN 'مرجأة لإعادة الطباعة'
                WHEN 'PEND_TAX_NEGATIVE' THEN 'مرجأة فاتورة سالبة - الضرائب'
                WHEN 'PEND_TAX_CANCEL'   THEN 'مرجأة للإلغاء - الضرائب'
                ELSE 'غير محدد'
            END
        ORDER BY cnt DESC";

                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Labels are trimmed, and a NULL label falls back to the same
                            // 'unspecified' text the CASE uses for unknown codes.
                            string status = reader.IsDBNull(0) ? "غير محدد" : reader.GetString(0).Trim();
                            int count = reader.GetInt32(1);

                            // Each CASE group yields one distinct label, so the indexer never
                            // overwrites a different status.
                            results[status] = count;
                        }
                        return results;
                    }
                }
            }
        }
        /// <summary>
        /// Returns up to five buyers with the highest summed TOTAL_DIS this month, keyed by buyer
        /// name.
        /// </summary>
        public Dictionary<string, double> GetTopBuyerssales(string sellerId, string role, string userId = null)
        {
            Dictionary<string, double> results = new Dictionary<string, double>();
            // The empty dictionary is returned for an issuer without a user id.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
            {
                return results;
            }
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                List<string> conditions = new List<string>();
                List<OracleParameter> parameters = new List<OracleParameter>();

                conditions.Add("(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')");


                // 1. فلترة بالفرع إن وُجد
                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    // Positional binding again: p_seller must be added before p_user, matching
                    // their order in the WHERE clause.
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }

                // 2. فلترة بالمستخدم إن وُجد
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }



                // 3. فلترة زمنية عالمية (طوال الشهر الحالي دائماً)
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                // Buyers are grouped by tax id, falling back to national id, together with the
                // name. The same name under two identifiers therefore forms two rows. NULLS LAST
                // puts groups with no amount after every real total.
                string query = @"
        SELECT t2.BUYER_NAME, NVL(SUM(t2.TOTAL_DIS), 0) AS total_amount
        FROM TEL_INVOICE t2
        WHERE " + string.Join(" AND ", conditions) + @"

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

                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL buyer name is shown under a fixed 'unknown' label, so several
                            // nameless groups collapse into one key.
                            string buyerName = reader.IsDBNull(0) ? "غير معروف" : reader.GetString(0).Trim();
                            double totalAmount = reader.GetDouble(1);

                            // Rows arrive largest first, so when a name repeats, the first and
                            // larger total is kept. Example: 'A' with 900 and 'A' with 200 keeps
                            // 900. This can leave fewer than five entries.
                            if (!results.ContainsKey(buyerName))
                            {
                                results[buyerName] = totalAmount;
                            }
                        }
                        // Reverse turns the descending fetch order into ascending order before the
                        // returned dictionary is built, so the smallest of the top buyers comes
                        // first.
                        return results.Reverse().ToDictionary(x => x.Key, x => x.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns up to five product or service names with the largest summed detail quantity on
        /// this month's qualifying invoices.
        /// </summary>
        public Dictionary<string, double> GetTopSoldItems(string sellerId, string role, string userId = null)
        {
            Dictionary<string, double> results = new Dictionary<string, double>();
            // Same early return for an invoice issuer without a user id.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
            {
                return results;
            }
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                List<string> conditions = new List<string>();
                List<OracleParameter> parameters = new List<OracleParameter>();

                // These conditions use alias i, the invoice table in this query, rather than t2 as
                // in the other methods.
                conditions.Add("(i.STATUS = N'ISSUED' OR i.STATUS = N'OFFLINE' OR i.STATUS = N'PEND_REPRINT')");


                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    // Parameters follow placeholder order, because the command binds by position.
                    conditions.Add("i.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }


                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("i.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }



                // 3. فلترة زمنية عالمية (طوال الشهر الحالي دائماً)
                conditions.Add("i.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("i.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");



                // The query starts from detail rows, so only invoices that have details
                // contribute, without a separate EXISTS check. A detail row with a product uses
                // the product name, and otherwise the service name. Items sharing a name are
                // summed together, and only the top five quantities are fetched.
                string query = @"
        SELECT 
            NVL(p.PRODUCT_NAME, s.SERVICE_NAME) as item_or_service_name, 
            SUM(d.QUENTITY) as total_qty
        FROM TEL_INVOICE_DETAIL d
        LEFT JOIN TEL_PRODUCT p ON d.PRODUCT_ID = p.ID
        LEFT JOIN TEL_SERVICE s ON d.SERVICE_ID = s.ID
        JOIN TEL_INVOICE i ON d.INVOICE_ID = i.ID
        WHERE " + string.Join(" AND ", conditions) + @"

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

                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    // Adding the parameters one by one keeps their order, exactly as AddRange does
                    // elsewhere.
                    foreach (var p in parameters)
                    {
                        cmd.Parameters.Add(p);
                    }

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string itemName = reader.IsDBNull(0) ? "سلعة غير معروفة" : reader.GetString(0).Trim();
                            // SUM is NULL when every quantity in a group is NULL, and that case is
                            // read as 0.
                            double totalQty = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader.GetValue(1));

                            // The indexer means a later row with the same trimmed name replaces
                            // the earlier one, for example a NULL name and a literal name equal to
                            // the fallback label.
                            results[itemName] = totalQty;
                        }
                        return results;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the day of the month mapped to that day's qualifying sales total, with one entry
        /// for every day of the current month, including days with no sales.
        /// </summary>
        public Dictionary<int, double> GetMonthlySalesByDays(string sellerId, string role, string userId = null)
        {
            Dictionary<int, double> results = new Dictionary<int, double>();
            // Same guard: an issuer without a user id gets an empty dictionary rather than a month
            // of zeros.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
            {
                return results;
            }
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                List<string> conditions = new List<string>();
                List<OracleParameter> parameters = new List<OracleParameter>();

                conditions.Add("(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')");


                // 1. فلترة بالفرع إن وُجد
                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    // Parameter order must match placeholder order in the SalesData WHERE clause.
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }

                // 2. فلترة بالمستخدم إن وُجد
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                // 3. فلترة زمنية عالمية (طوال الشهر الحالي دائماً)
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");


                // AllDays uses CONNECT BY LEVEL to generate the numbers 1 to the last day of
                // SYSDATE's month, so a 30-day month yields 30 rows. The LEFT JOIN gives 0 for
                // days with no sales. Both the day list and the window use the current month, so
                // every sale_day finds its row.
                string query = @"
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
            WHERE " + string.Join(" AND ", conditions) + @"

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

                using (OracleCommand cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each day_num appears once in AllDays, so Add never meets a duplicate
                            // key.
                            results.Add(reader.GetInt32(0), reader.GetDouble(1));
                        }
                        return results;
                    }
                }
            }
        }


    }
}
