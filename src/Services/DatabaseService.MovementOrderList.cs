/*
 * Reads movement orders and invoice dashboard figures for a seller from an Oracle database through
 * ODP.NET, opening a new connection in each call and disposing it before returning. The two
 * movement-order readers share one query shape. They join each order header to its origin and
 * destination points and to per-order line totals, then filter by seller, by the session's role
 * and user, and by optional search text; one returns a single numbered page and the other returns
 * every match. The three dashboard readers build a WHERE clause from a list of conditions and a
 * matching list of parameters. They count only invoices that have detail rows and whose invoice
 * number occurs once, and differ in time window and grouping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using System.Windows.Documents;
using ClosedXML.Excel;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        
        /// <summary>
        /// Returns one page of the seller's movement orders, newest first, with the same filtering
        /// as GetAllMovementOrders. Pages start at 1. The row window is computed here and applied
        /// in SQL over ROW_NUMBER, so a page past the end yields an empty list rather than an
        /// error.
        /// </summary>
        public List<MovementOrder> GetPagedMovementOrders(
     int sellerId,
     int page,
     int pageSize,
     string searchText)
        {
            var list = new List<MovementOrder>();

            // These are inclusive bounds for RNUM: page 3 with pageSize 20 gives startRow 41 and
            // endRow 60, and page 1 gives 1 to pageSize.
            int startRow = ((page - 1) * pageSize) + 1;
            int endRow = page * pageSize;

            // The seller_admin role sees every order of the seller. Any other role is limited by
            // the OR in the query to orders whose USER_ID is the logged-in user.
            bool isSellerAdmin =
                UserSession.Role == "seller_admin";

            // The inner query numbers all matching rows by CREATE_DATE then ID, both descending,
            // so orders with the same date still keep a fixed order; the outer query keeps only
            // the requested window. The destination point uses an inner join, so an order whose
            // TO_SAILPOTIN has no TEL_SAILPOINT row is never listed, while a missing origin point
            // only leaves its name empty. Line counts and quantity sums come from a grouped
            // subquery and fall back to 0 for orders without lines. Search text is matched as a
            // substring of car number, note, the date as dd-mm-yyyy, both point names, the ID and
            // the Arabic status label.
            string sql = @"
SELECT *
FROM (
    SELECT
        h.ID,
        h.SELLER_ID,
        h.USER_ID,
        h.CREATE_DATE,
        h.CAR_NO,
        h.TRAILER_NO,
        h.ORDER_NOTE,

        h.FROM_SAILPOINT,
        fs.NAME_AR AS FROM_SAILPOINT_NAME,

        h.TO_SAILPOTIN,
        ts.NAME_AR AS TO_SAILPOINT_NAME,

        CASE WHEN NVL(h.STATUS, 'ISSUED') = 'CANCELLED' THEN 'ملغي' ELSE 'ساري' END AS STATUS_AR,
        NVL(h.STATUS, 'ISSUED')  STATUS,
        NVL(h.PRINT_COPY, 0) AS PRINT_COPY,

        NVL(lines_agg.CNT, 0) AS LINE_COUNT,
        NVL(lines_agg.SUM_QTY, 0) AS TOTAL_QUANTITY,

        ROW_NUMBER() OVER (
            ORDER BY h.CREATE_DATE DESC, h.ID DESC
        ) AS RNUM

    FROM TEL_MOVEMENT_ORDER h

    LEFT JOIN TEL_SAILPOINT fs
        ON fs.ID = h.FROM_SAILPOINT

    INNER JOIN TEL_SAILPOINT ts
        ON ts.ID = h.TO_SAILPOTIN

    LEFT JOIN (
        SELECT
            HEADER_ID,
            COUNT(*) AS CNT,
            SUM(QUANTITY) AS SUM_QTY
        FROM TEL_MOVEMENT_ORDER_LINES
        GROUP BY HEADER_ID
    ) lines_agg
        ON lines_agg.HEADER_ID = h.ID

    WHERE h.SELLER_ID = :sellerId

      AND (
            :isSellerAdmin = 1
            OR h.USER_ID = :userId
          )

      AND (
            :searchText IS NULL
            OR h.CAR_NO LIKE '%' || :searchText || '%'
            OR h.ORDER_NOTE LIKE '%' || :searchText || '%'
            OR TO_CHAR(h.CREATE_DATE, 'dd-mm-yyyy')
               LIKE '%' || :searchText || '%'
            OR fs.NAME_AR LIKE '%' || :searchText || '%'
            OR ts.NAME_AR LIKE '%' || :searchText || '%'
            OR TO_CHAR(h.ID) LIKE '%' || :searchText || '%'
            OR CASE WHEN NVL(h.STATUS, 'ISSUED') = 'CANCELLED' THEN 'ملغي' ELSE 'ساري' END LIKE '%' || :searchText || '%'

          )
)
WHERE RNUM BETWEEN :startRow AND :endRow
ORDER BY RNUM";

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                // Binding by name lets the single searchText parameter serve all of its
                // placeholders in the SQL; positional binding would need one parameter per
                // occurrence, in order.
                cmd.BindByName = true;

                cmd.Parameters.Add(
                    "sellerId",
                    OracleDbType.Int32
                ).Value = sellerId;

                cmd.Parameters.Add(
                    "isSellerAdmin",
                    OracleDbType.Int32
                ).Value = isSellerAdmin ? 1 : 0;

                // UserSession.UserId is converted to an integer on every call, even for
                // seller_admin where the result does not depend on it, so a value that does not
                // convert throws here.
                cmd.Parameters.Add(
                    "userId",
                    OracleDbType.Int32
                ).Value = Convert.ToInt32(
                    UserSession.UserId
                );

                // Null, empty or whitespace-only text becomes NULL, which makes the ":searchText
                // IS NULL" branch true and turns the search off; other text is trimmed before
                // matching.
                cmd.Parameters.Add(
                    "searchText",
                    OracleDbType.Varchar2
                ).Value =
                    string.IsNullOrWhiteSpace(searchText)
                    ? DBNull.Value
                    : searchText.Trim();

                cmd.Parameters.Add(
                    "startRow",
                    OracleDbType.Int32
                ).Value = startRow;

                cmd.Parameters.Add(
                    "endRow",
                    OracleDbType.Int32
                ).Value = endRow;

                // The connection opens only after all parameters are set, and the using blocks
                // close reader and connection even if reading throws.
                conn.Open();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Calling ToString on a DBNull column gives an empty string, so text
                        // fields are empty rather than null when the column is NULL. A NULL
                        // FROM_SAILPOINT becomes 0. PRINT_COPY, LINE_COUNT and TOTAL_QUANTITY are
                        // wrapped in NVL in the query, and TO_SAILPOTIN matched an inner join, so
                        // they convert without a DBNull check.
                        var item = new MovementOrder
                        {
                            Id = Convert.ToInt32(
                                reader["ID"]
                            ),

                            SellerId = Convert.ToInt32(
                                reader["SELLER_ID"]
                            ),

                            CreateDate = Convert.ToDateTime(
                                reader["CREATE_DATE"]
                            ),

                            CarNo =
                                reader["CAR_NO"]?.ToString(),

                            TrailerNo =
                                reader["TRAILER_NO"]?.ToString(),

                            OrderNote =
                                reader["ORDER_NOTE"]?.ToString(),

                            FromSailpointId =
                                reader["FROM_SAILPOINT"] == DBNull.Value
                                ? 0
                                : Convert.ToInt32(
                                    reader["FROM_SAILPOINT"]
                                ),

                            FromSailpointName =
                                reader["FROM_SAILPOINT_NAME"]?.ToString(),

                            ToSailpointId = Convert.ToInt32(
                                reader["TO_SAILPOTIN"]
                            ),

                            ToSailpointName =
                                reader["TO_SAILPOINT_NAME"]?.ToString(),

                            
                            Status = reader["STATUS"].ToString(),

                            PrintCopy = Convert.ToInt32(
                                reader["PRINT_COPY"]
                            ),

                            LineCount = Convert.ToInt32(
                                reader["LINE_COUNT"]
                            ),

                            TotalQuantity = Convert.ToDecimal(
                                reader["TOTAL_QUANTITY"]
                            )
                        };

                        list.Add(item);
                    }
                }
            }

            // An empty list means no order matched the filters or the page lies beyond the last
            // match.
            return list;
        }

        /// <summary>
        /// Returns every movement order of the seller that passes the role and search filters,
        /// newest first with ID breaking ties, without paging. It uses the same joins, filters and
        /// parameter rules as GetPagedMovementOrders.
        /// </summary>
        public List<MovementOrder> GetAllMovementOrders(int sellerId, string searchText)
        {
            var list = new List<MovementOrder>();

            // Same role rule as the paged reader: seller_admin sees all of the seller's orders,
            // and other roles see only their own.
            bool isSellerAdmin =
                UserSession.Role == "seller_admin";

            // Same filtering as the paged query but without the ROW_NUMBER wrapper, so the ORDER
            // BY at the end alone decides row order.
            string sql = @"
SELECT
    h.ID,
    h.SELLER_ID,
    h.CREATE_DATE,
    h.CAR_NO,
    h.TRAILER_NO,
    h.ORDER_NOTE,

    h.FROM_SAILPOINT,
    fs.NAME_AR AS FROM_SAILPOINT_NAME,

    h.TO_SAILPOTIN,
    ts.NAME_AR AS TO_SAILPOINT_NAME,

    NVL(h.STATUS, 'ISSUED') AS STATUS,
    case when NVL(h.STATUS, 'ISSUED') = 'CANCELLED' then 'ملغي' else 'ساري' end as STATUS_AR,
    NVL(h.PRINT_COPY, 0) AS PRINT_COPY,

    NVL(lines_agg.CNT, 0) AS LINE_COUNT,
    NVL(lines_agg.SUM_QTY, 0) AS TOTAL_QUANTITY

FROM TEL_MOVEMENT_ORDER h

LEFT JOIN TEL_SAILPOINT fs
    ON fs.ID = h.FROM_SAILPOINT

INNER JOIN TEL_SAILPOINT ts
    ON ts.ID = h.TO_SAILPOTIN

LEFT JOIN (
    SELECT
        HEADER_ID,
        COUNT(*) AS CNT,
        SUM(QUANTITY) AS SUM_QTY
    FROM TEL_MOVEMENT_ORDER_LINES
    GROUP BY HEADER_ID
) lines_agg
    ON lines_agg.HEADER_ID = h.ID

WHERE h.SELLER_ID = :sellerId

  AND (
        :isSellerAdmin = 1
        OR h.USER_ID = :userId
      )

 AND (
            :searchText IS NULL
            OR h.CAR_NO LIKE '%' || :searchText || '%'
            OR h.ORDER_NOTE LIKE '%' || :searchText || '%'
            OR TO_CHAR(h.CREATE_DATE, 'dd-mm-yyyy')
               LIKE '%' || :searchText || '%'
            OR fs.NAME_AR LIKE '%' || :searchText || '%'
            OR ts.NAME_AR LIKE '%' || :searchText || '%'
            OR TO_CHAR(h.ID) LIKE '%' || :searchText || '%'
            OR CASE WHEN NVL(h.STATUS, 'ISSUED') = 'CANCELLED' THEN 'ملغي' ELSE 'ساري' END LIKE '%' || :searchText || '%'

          )

ORDER BY h.CREATE_DATE DESC, h.ID DESC";

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(sql, conn))
            {
                // Needed because searchText appears several times in the SQL but is bound once, by
                // name.
                cmd.BindByName = true;

                cmd.Parameters.Add(
                    "sellerId",
                    OracleDbType.Int32
                ).Value = sellerId;

                cmd.Parameters.Add(
                    "isSellerAdmin",
                    OracleDbType.Int32
                ).Value = isSellerAdmin ? 1 : 0;

                // As in the paged reader, the user ID must convert to an integer even when the
                // admin branch makes it irrelevant.
                cmd.Parameters.Add(
                    "userId",
                    OracleDbType.Int32
                ).Value = Convert.ToInt32(
                    UserSession.UserId
                );

                // Null or whitespace-only search text becomes NULL, which disables every search
                // condition at once.
                cmd.Parameters.Add(
                    "searchText",
                    OracleDbType.Varchar2
                ).Value =
                    string.IsNullOrWhiteSpace(searchText)
                    ? DBNull.Value
                    : searchText.Trim();

                // Opened after all parameters are bound; disposal of connection and reader is
                // handled by the using blocks.
                conn.Open();

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Text columns call ToString directly, and a NULL column yields an empty
                        // string from DBNull. The origin ID falls back to 0 when the order has no
                        // origin point.
                        list.Add(new MovementOrder
                        {
                            Id = Convert.ToInt32(
                                reader["ID"]
                            ),

                            SellerId = Convert.ToInt32(
                                reader["SELLER_ID"]
                            ),

                            CreateDate = Convert.ToDateTime(
                                reader["CREATE_DATE"]
                            ),

                            CarNo = reader["CAR_NO"].ToString(),

                            TrailerNo = reader["TRAILER_NO"].ToString(),

                            OrderNote = reader["ORDER_NOTE"].ToString(),

                            FromSailpointId =
                                reader["FROM_SAILPOINT"] == DBNull.Value
                                ? 0
                                : Convert.ToInt32(
                                    reader["FROM_SAILPOINT"]
                                ),

                            FromSailpointName =
                                reader["FROM_SAILPOINT_NAME"].ToString(),

                            ToSailpointId = Convert.ToInt32(
                                reader["TO_SAILPOTIN"]
                            ),

                            ToSailpointName =
                                reader["TO_SAILPOINT_NAME"].ToString(),

                            Status =
                                reader["STATUS"].ToString(),

                            PrintCopy = Convert.ToInt32(
                                reader["PRINT_COPY"]
                            ),

                            LineCount = Convert.ToInt32(
                                reader["LINE_COUNT"]
                            ),

                            TotalQuantity = Convert.ToDecimal(
                                reader["TOTAL_QUANTITY"]
                            )
                        });
                    }
                }
            }

            // Empty when no order of the seller passes the filters.
            return list;
        }

        // Returns totals per currency for the current month
        public List<(string Currency, double Total, int Count)> GetMonthlyDashboardTotals(string sellerId, string role, string userId = null)
        {
            // An invoice issuer without a user ID gets an empty result instead of totals for the
            // whole seller, which is what skipping the user filter below would produce.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
                return new List<(string, double, int)>();

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                // Conditions are collected as SQL fragments and later joined with AND. Only
                // invoices in ISSUED, OFFLINE or PEND_REPRINT state count toward the totals.
                var conditions = new List<string>
        {
            "(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')"
        };

                // BindByName is not set on these commands, so parameters bind by position and must
                // be added in the order their placeholders appear in the joined conditions; seller
                // comes before user in both lists.
                var parameters = new List<OracleParameter>();
                // A blank sellerId adds no seller filter, so the totals then span all sellers.
                if (!string.IsNullOrWhiteSpace(sellerId))
                {
                    conditions.Add("t2.SALER_ID = :p_seller");
                    parameters.Add(new OracleParameter("p_seller", sellerId));
                }
                // The user filter applies only to the invoice_issuer role. Other roles get all
                // invoices of the seller even when a userId is passed.
                if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                {
                    conditions.Add("t2.USER_ID = :p_user");
                    parameters.Add(new OracleParameter("p_user", userId));
                }

                // The window runs from midnight on the first of the current month, by the database
                // server clock, up to but not including the first of the next month. A call on the
                // 15th therefore covers day 1 up to that moment.
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                // Each invoice must have at least one detail row. Any invoice whose invoice_no
                // occurs two or more times anywhere in TEL_INVOICE is dropped entirely, every copy
                // included, and that duplicate check ignores seller, status and date. TOTAL_DIS is
                // summed per currency symbol, and invoices without a currency row are counted
                // under SDG.
                string query = $@"
        SELECT 
            NVL(c.SYMBOL, 'SDG') AS currency_symbol,
            NVL(SUM(t2.TOTAL_DIS), 0) AS total_sales,
            COUNT(*)                  AS invoice_count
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
          GROUP BY NVL(c.SYMBOL, 'SDG')
         ";

                var results = new List<(string, double, int)>();
                using (var cmd = new OracleCommand(query, conn))
                {
                    // When neither sellerId nor userId was given, the array is empty and only
                    // literal conditions remain in the query.
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The SQL already replaces a missing symbol with SDG; the fallback
                            // here covers the same case on the client side.
                            string symbol = r["currency_symbol"]?.ToString() ?? "SDG";
                            // The Oracle sum is converted to double to fit the tuple, and a NULL
                            // sum becomes 0.0.
                            double total = r["total_sales"] != DBNull.Value ? Convert.ToDouble(r["total_sales"]) : 0.0;
                            int count = r["invoice_count"] != DBNull.Value ? Convert.ToInt32(r["invoice_count"]) : 0;
                            results.Add((symbol, total, count));
                        }
                    }
                }
                // One tuple per currency; an empty list means no qualifying invoice this month.
                return results;
            }
        }

        /// <summary>
        /// Computes the same totals as GetMonthlyDashboardTotals, with identical role, seller and
        /// duplicate rules, but only for invoices created today by the database clock.
        /// </summary>
        public List<(string Currency, double Total, int Count)> GetDashboardTotals(string sellerId, string role, string userId = null)
        {
            // Same early exit as the monthly totals when an issuer has no user ID.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
                return new List<(string, double, int)>();

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                var conditions = new List<string>
        {
            "(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')"
        };

                // Filled in the same order as the conditions, as positional binding requires.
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

                // الشرط الزمني: اليوم الحالي فقط
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE)");
                // TRUNC(SYSDATE) is today's midnight and adding 1 gives the next midnight, so the
                // range covers exactly the current calendar day, upper bound excluded.
                conditions.Add("t2.CREATE_DATE < TRUNC(SYSDATE) + 1");

                // Uses the same detail-row and duplicate-number exclusions as the monthly query,
                // grouped per currency symbol.
                string query = $@"
        SELECT 
NVL(c.SYMBOL, 'SDG') AS currency_symbol,
NVL(SUM(t2.TOTAL_DIS), 0) AS total_sales,
            COUNT(*)                  AS invoice_count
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
          GROUP BY NVL(c.SYMBOL, 'SDG')
          ";

                var results = new List<(string, double, int)>();
                using (var cmd = new OracleCommand(query, conn))
                {
                    // The parameters bind by position, in the order p_seller and then p_user were
                    // appended above.
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Same client-side fallbacks as the monthly totals: SDG for a missing
                            // symbol and 0 for NULL sums or counts.
                            string symbol = r["currency_symbol"]?.ToString() ?? "SDG";
                            double total = r["total_sales"] != DBNull.Value ? Convert.ToDouble(r["total_sales"]) : 0.0;
                            int count = r["invoice_count"] != DBNull.Value ? Convert.ToInt32(r["invoice_count"]) : 0;
                            results.Add((symbol, total, count));
                        }
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Counts this month's qualifying invoices per Arabic status label, keyed by that label. It
        /// uses the same seller, role, month and duplicate rules as GetMonthlyDashboardTotals.
        /// </summary>
        public Dictionary<string, int> GetStatusDistribution(string sellerId, string role, string userId = null)
        {
            var distribution = new Dictionary<string, int>();

            // Returns an empty dictionary when an issuer has no user ID, instead of counting every
            // invoice of the seller.
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
                return distribution;

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                // Same three-status filter as the totals queries; the seller and user fragments
                // follow the same positional-order rule.
                var conditions = new List<string>
            {
                "(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')"
            };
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

                // Same calendar-month window as the monthly totals, taken from the database clock.
                conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                // The CASE maps each stored status code to an Arabic display label, and NULL or
                // unlisted codes share one fallback label. The GROUP BY repeats the whole CASE
                // because Oracle does not accept the select alias there, so both copies must stay
                // identical when a status is added. Rows come back with the largest count first.
                string query = $@"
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

                using (var cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // The label is trimmed before it becomes the key, and a NULL label
                            // falls back to the same generic label the CASE uses.
                            string statusName = r.IsDBNull(0) ? "غير محدد" : r.GetString(0).Trim();
                            // COUNT(*) is read as a 32-bit integer from the second column.
                            int count = r.GetInt32(1);
                            // Assigning by key instead of Add means a repeated label would
                            // overwrite instead of throwing; the GROUP BY makes each label appear
                            // once.
                            distribution[statusName] = count;
                        }
                    }
                }
                // Empty when no invoice qualifies in the current month.
                return distribution;
            }
        }
    }
}
