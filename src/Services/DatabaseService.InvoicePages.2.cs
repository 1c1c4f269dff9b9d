/*
 * Reads invoices and seller catalogue data from an Oracle database and builds model objects from
 * the rows. Invoice queries go through Map, which looks up each column by name through the
 * Get*Safe helpers, so a query that leaves a column out still maps and that property takes its
 * default. The per-currency page totals are computed in memory from invoices already loaded. The
 * seller, category, product and unit lookups read columns by position. The movement-order query
 * pages inside SQL, and the user's role decides whether results are also limited to that user.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services;

public partial class DatabaseService
{
    /// <summary>
    /// Works only on the invoices passed in and runs no query, so the totals cover the current page
    /// rather than the whole result set.
    /// </summary>
    public List<TelInvoiceCurrencyTotal> GetPageTotalsByCurrency(List<TelInvoice> currentPageInvoices)
    {
        // A null or empty page gives an empty list, so callers can bind the result without a null
        // check.
        if (currentPageInvoices == null || currentPageInvoices.Count == 0)
        {
            return new List<TelInvoiceCurrencyTotal>();
        }
        // Null currency fields fall back to fixed defaults before grouping, so invoices with no
        // currency join the SDG group. All three key parts must match. For example, A(SDG, 100,
        // tax 15), B(null, 50, tax 5) and C(USD, 20, tax 2) give SDG 150 with tax 20, then USD 20
        // with tax 2. TotalAmount sums Totaldis, not Amount.
        return currentPageInvoices.GroupBy(i => new { Code = i.CurrencyCode ?? "SDG", Symbol = i.CurrencySymbol ?? "ج.س", NameAr = i.CurrencyNameAr ?? "الجنيه السوداني" })
                                  .Select(g => new TelInvoiceCurrencyTotal
                                  {
                                      CurrencyCode = g.Key.Code,
                                      CurrencySymbol = g.Key.Symbol,
                                      CurrencyNameAr = g.Key.NameAr,
                                      TotalAmount = g.Sum(x => x.Totaldis),
                                      TotalTax = g.Sum(x => x.TotalTax)
                                  })
                                  .OrderBy(x => x.CurrencyCode)
                                  .ToList();
    }
    /// <summary>
    /// Returns a list even though at most the rows for one ID are expected; an unknown ID gives an
    /// empty list.
    /// </summary>
    public List<TelInvoice> GetInvoices(int invoice_id)
    {
        List<TelInvoice> list = new List<TelInvoice>();
        using (OracleConnection conn = new OracleConnection(ConnectionString))
        {
            conn.Open();

            // This select has no currency join and no *_TOTAL columns, so Map leaves the currency
            // fields null and the BPT, stamp, final, fees and tax1 totals at 0 for these rows.
            string sql = @"
        SELECT
            ti.ID,
            ti.INVOICE_NO,
            ti.INVOICE_REF,
            ti.CREATE_DATE,
            ti.BUYER_NAME,
            ti.BUYER_NAME_EN,
            ti.BUYER_TIN,
            ti.BUYER_NAT_ID,
            ti.AMOUNT,
            ti.TAX_AMOUNT,
            ti.TOTAL_TAX,
            ti.STATUS,
            ti.PRINT_COPY,
            ti.NOTE,
            ti.USER_ID,
            ti.SALER_ID,
            ti.INVOICE_TYPE,
            ti.PHONE,
            ti.DIS_COUNT,
            ti.TOTAL_DIS,
            ti.PRINT_COUNT,
            tui.FULL_NAME
        FROM TEL_INVOICE ti
        LEFT JOIN TEL_USER_INFO tui ON ti.USER_ID = tui.ID
        WHERE ti.ID = :invoice_id";

            using (OracleCommand cmd = new OracleCommand(sql, conn))
            {
                // The command binds by position here, which works because the statement has
                // exactly one placeholder.
                cmd.Parameters.Add("invoice_id", OracleDbType.Int32).Value = invoice_id;

                using (OracleDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        list.Add(Map(r));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Every filter is optional and ANDed onto the query only when given, so calling with no
    /// arguments returns all invoices, newest first, with no paging.
    /// </summary>
    public List<TelInvoice> GetAllMatchingInvoices(
        string? roleColumn = null,
        string? roleValue = null,
        string? buyerFilter = null,
        string? buyerTinFilter = null,
        string? statusFilter = null,
        string? invoiceNoFilter = null,
        string? userFilter = null,
        DateTime? from = null,
        DateTime? to = null)
    {
        List<TelInvoice> list = new List<TelInvoice>();

        using (OracleConnection conn = new OracleConnection(ConnectionString))
        {
            conn.Open();

            // Selects ti.* so Map can also pick up the total columns. The LEFT JOINs keep invoices
            // that have no user or currency row, and their joined columns come back null.
            string sql = @"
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

            // BindByName is required because :invNo and :tin each appear twice in one statement.
            // With positional binding, every occurrence would need its own parameter.
            var cmd = new OracleCommand
            {
                Connection = conn,
                BindByName = true
            };

            // 🔐 Role filter
            if (!string.IsNullOrWhiteSpace(roleColumn) && !string.IsNullOrWhiteSpace(roleValue))
            {
                // The column name is spliced into the SQL text and cannot be a bind variable, so
                // only letters, digits and underscores are allowed. Anything else throws before
                // the query runs.
                if (!roleColumn.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                    throw new ArgumentException("Invalid role column name.", nameof(roleColumn));
                // Only the value is bound, so the role column is compared with the role value as a
                // string.
                sql += $" AND ti.{roleColumn} = :roleVal";
                cmd.Parameters.Add("roleVal", OracleDbType.Varchar2).Value = roleValue;
            }

            // 🔎 Search filters
            if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
            {
                // Matches the text anywhere in the invoice number or the reference. This match is
                // case-sensitive, unlike the user and buyer filters.
                sql += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                cmd.Parameters.Add("invNo", OracleDbType.Varchar2).Value = $"%{invoiceNoFilter}%";
            }

            if (!string.IsNullOrWhiteSpace(userFilter))
            {
                // LOWER on both sides makes the user-name match ignore case. Rows whose user join
                // found nothing have a null FULL_NAME and drop out once this filter is set.
                sql += " AND LOWER(tui.FULL_NAME) LIKE LOWER(:userName)";
                cmd.Parameters.Add("userName", OracleDbType.Varchar2).Value = $"%{userFilter}%";
            }

            if (!string.IsNullOrWhiteSpace(buyerFilter))
            {
                sql += " AND LOWER(ti.BUYER_NAME) LIKE LOWER(:buyer)";
                cmd.Parameters.Add("buyer", OracleDbType.Varchar2).Value = $"%{buyerFilter}%";
            }

            if (!string.IsNullOrWhiteSpace(buyerTinFilter))
            {
                // A single search term is matched against both the TIN and the national ID.
                sql += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                cmd.Parameters.Add("tin", OracleDbType.Varchar2).Value = $"%{buyerTinFilter}%";
            }

            // Status must match exactly, with no wildcards and with case kept.
            if (!string.IsNullOrWhiteSpace(statusFilter))
            {
                sql += " AND ti.STATUS = :status";
                cmd.Parameters.Add("status", OracleDbType.Varchar2).Value = statusFilter;
            }

            // 📅 Date filters
            if (from.HasValue)
            {
                // The lower bound is used as given, time of day included, and is inclusive.
                sql += " AND ti.CREATE_DATE >= :fromD";
                cmd.Parameters.Add("fromD", OracleDbType.Date).Value = from.Value;
            }

            if (to.HasValue)
            {
                sql += " AND ti.CREATE_DATE < :toD";
                // The upper bound is moved to midnight at the start of the next day and made
                // exclusive. A `to` at any hour of day D therefore keeps every invoice created on
                // D.
                cmd.Parameters.Add("toD", OracleDbType.Date).Value = to.Value.Date.AddDays(1);
            }

            // 🔽 Default ordering
            sql += " ORDER BY ti.CREATE_DATE DESC";

            // The text is set only after every clause and the ORDER BY are appended, because the
            // parameters added above refer to placeholders in this final string.
            cmd.CommandText = sql;

            using (OracleDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                    list.Add(Map(r));
            }
        } return list;
    }
    /// <summary>
    /// Turns the current reader row into a TelInvoice. Each column is located by name and defaults
    /// when it is absent or null, so the same mapper serves the narrow GetInvoices select and the
    /// wider ti.* select.
    /// </summary>
    private static TelInvoice Map(OracleDataReader r)
    {
        // Resolve ordinals safely
        int idOrdinal = GetOrdinalSafe(r, "ID");
        int createDateOrdinal = GetOrdinalSafe(r, "CREATE_DATE");
        int amountOrdinal = GetOrdinalSafe(r, "AMOUNT");
        int taxAmountOrdinal = GetOrdinalSafe(r, "TAX_AMOUNT");
        int statusOrdinal = GetOrdinalSafe(r, "STATUS");
        int fullNameOrdinal = GetOrdinalSafe(r, "FULL_NAME");
        int sellerIdOrdinal = GetOrdinalSafe(r, "SALER_ID");
        int userIdOrdinal = GetOrdinalSafe(r, "USER_ID");
        int totalTaxOrdinal = GetOrdinalSafe(r, "TOTAL_TAX");
        int printCountOrdinal = GetOrdinalSafe(r, "PRINT_COUNT");

        // Status is upper-cased for this test only, so "offline" in any case counts. The Status
        // property below keeps the raw value.
        string status = GetStringSafe(r, "STATUS")?.ToUpperInvariant();
        string? invoiceNo = GetStringSafe(r, "INVOICE_NO");

        // Special handling for OFFLINE invoices - use INVOICE_REF instead
        if (status == "OFFLINE")
        {
            // For an OFFLINE invoice the reference replaces INVOICE_NO, but only when it is
            // non-blank. Otherwise the original number stays, and a null number becomes an empty
            // string.
            string? invoiceRef = GetStringSafe(r, "INVOICE_REF");
            if (!string.IsNullOrWhiteSpace(invoiceRef))
            {
                invoiceNo = invoiceRef;
            }
        }

        // Defaults for a missing or null column are 0 for numbers, DateTime.MinValue for
        // CreateDate, null for ShowDate and null for strings.
        return new TelInvoice
        {
            Id = idOrdinal >= 0 && !r.IsDBNull(idOrdinal)
                ? r.GetInt32(idOrdinal)
                : 0,

            InvoiceNo = invoiceNo ?? string.Empty,

            CreateDate = createDateOrdinal >= 0 && !r.IsDBNull(createDateOrdinal)
                ? r.GetDateTime(createDateOrdinal)
                : DateTime.MinValue,

            BuyerName = GetStringSafe(r, "BUYER_NAME"),
            BuyerTin = GetStringSafe(r, "BUYER_TIN"),

            Amount = GetDecimalSafe(r, "AMOUNT"),

            TaxAmount = taxAmountOrdinal >= 0 && !r.IsDBNull(taxAmountOrdinal)
                ? r.GetDecimal(taxAmountOrdinal)
                : 0m,

            Status = GetStringSafe(r, "STATUS"),

            TotalTax = totalTaxOrdinal >= 0 && !r.IsDBNull(totalTaxOrdinal)
                ? r.GetDecimal(totalTaxOrdinal)
                : 0m,

            PRINT_COPY = GetStringSafe(r, "PRINT_COPY"),
            Note = GetStringSafe(r, "NOTE"),
            user_id = GetStringSafe(r, "USER_ID"),
            FullName = GetStringSafe(r, "FULL_NAME"),
            saler_id = GetStringSafe(r, "SALER_ID"),

            // Currency mapping (safe because LEFT JOIN may return NULL)
            CurrencyCode = GetStringSafe(r, "CURRENCY_CODE"),
            CurrencyNameAr = GetStringSafe(r, "CURRENCY_NAME_AR"),
            CurrencySymbol = GetStringSafe(r, "CURRENCY_SYMBOL"),

            Buyerenname = GetStringSafe(r, "BUYER_NAME_EN"),
            Phone = GetStringSafe(r, "PHONE"),
            DisCount = GetIntSafe(r, "DIS_COUNT"),
            Totaldis = GetDecimalSafe(r, "TOTAL_DIS"),

            ShowDate = createDateOrdinal >= 0 && !r.IsDBNull(createDateOrdinal)
                ? r.GetDateTime(createDateOrdinal).ToString("yyyy-MM-dd")
                : null,

            invoiceTypes = GetStringSafe(r, "INVOICE_TYPE"),
            BuyerNatId = GetStringSafe(r, "BUYER_NAT_ID"),
            invotypeck = GetStringSafe(r, "INVOICE_TYPE"),

            PRINT_COUNT = printCountOrdinal >= 0 && !r.IsDBNull(printCountOrdinal)
                ? Convert.ToInt32(r.GetValue(printCountOrdinal))
                : 0,

            // Totals mapping
            BPTTOTAL = GetDecimalSafe(r, "BPT_TOTAL"),
            STAMPTOTAL = GetDecimalSafe(r, "STAMP_TOTAL"),
            FINALTOTAL = GetDecimalSafe(r, "FINAL_TOTAL"),
            FEESTOTAL = GetDecimalSafe(r, "FEES_TOTAL"),
            TAX1PRETOTAL = GetDecimalSafe(r, "TAX1_TOTAL")
        };
    }

    /// <summary>
    /// Maps any failure of GetOrdinal, such as a column the query did not select, to -1. Callers
    /// treat -1 as absent.
    /// </summary>
    private static int GetOrdinalSafe(OracleDataReader r, string columnName)
    {
        // A bare catch also swallows errors other than a missing column, and those likewise come
        // back as -1.
        try { return r.GetOrdinal(columnName); }
        catch { return -1; }
    }

    /// <summary>
    /// Returns null for both a missing column and a database NULL, so callers cannot tell the two
    /// apart.
    /// </summary>
    private static string? GetStringSafe(OracleDataReader r, string columnName)
    {
        int ord = GetOrdinalSafe(r, columnName);
        if (ord < 0 || r.IsDBNull(ord)) return null;
        return r.GetString(ord);
    }

    /// <summary>
    /// Returns 0 for a missing or null column, so a zero total may mean "not selected" as well as a
    /// stored zero.
    /// </summary>
    private static decimal GetDecimalSafe(OracleDataReader r, string columnName)
    {
        int ord = GetOrdinalSafe(r, columnName);
        if (ord < 0 || r.IsDBNull(ord)) return 0m;
        return r.GetDecimal(ord);
    }

    /// <summary>
    /// Reads the value as an object first because Oracle NUMBER columns often arrive as decimal.
    /// </summary>
    private static int GetIntSafe(OracleDataReader r, string columnName)
    {
        int ord = GetOrdinalSafe(r, columnName);
        if (ord < 0 || r.IsDBNull(ord)) return 0;
        object val = r.GetValue(ord);
        // A decimal is cast, which truncates toward zero, so 2.9 becomes 2. Other types go through
        // Convert.ToInt32, which rounds a fractional double instead.
        return val is decimal d ? (int)d : Convert.ToInt32(val);
    }
    /// <summary>
    /// Lists a seller's sale points ordered by Arabic name. The positional reads below depend on
    /// the SELECT column order.
    /// </summary>
    public List<SailpointItem> GetSailpointsBySeller(int sellerId)
    {

        List<SailpointItem> list = new List<SailpointItem>();

        using (OracleConnection conn = new OracleConnection(ConnectionString))
        using (OracleCommand cmd = new OracleCommand(
            @"SELECT ID, NAME_AR, NAME_EN, SELLER_ID 
                               FROM TEL_SAILPOINT 
                               WHERE SELLER_ID = :sellerId 
                               ORDER BY NAME_AR ASC",
            conn))
        {

            // The parameter is bound by position, which works because the statement has one
            // placeholder.
            cmd.Parameters.Add(new OracleParameter("sellerId", sellerId));

            conn.Open();
            using (OracleDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Null names become empty strings. ID and SELLER_ID are read with no null
                    // check.
                    list.Add(new SailpointItem
                    {
                        Id = r.GetInt32(0),
                        NameAr = r.IsDBNull(1) ? "" : r.GetString(1),
                        NameEn = r.IsDBNull(2) ? "" : r.GetString(2),
                        SellerId = r.GetInt32(3)
                    });
                }
            }
        }

        return list;
    }
    // 1) Categories per seller — distinct to avoid duplicates
    public List<CategoryItem> GetCategoriesBySeller(int sellerId)
    {
        // Reads SERVICE_NAME from TEL_SERVICE as the category name. DISTINCT applies to the ID and
        // name pair together.
        var list = new List<CategoryItem>();

        using (var conn = new OracleConnection(ConnectionString))
        using (var cmd = new OracleCommand(
            @"SELECT DISTINCT 
                            c.ID, 
                            c.SERVICE_NAME 
                         FROM TEL_SERVICE c
                         WHERE SELLER_ID = :sellerId
                         ORDER BY c.SERVICE_NAME ASC", conn))
        {
            cmd.Parameters.Add(new OracleParameter("sellerId", sellerId));

            try
            {
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new CategoryItem
                        {
                            Id = r.GetInt32(0),
                            NameAr = r.IsDBNull(1) ? "" : r.GetString(1)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection, is rethrown as a plain Exception
                // whose message is the prefix plus the driver's message.
                throw new Exception("Error fetching categories: " + ex.Message);
            }
        }

        return list;
    }

    // 2) Products per category — include CATEGORY_ID
    public List<ProductItem> GetProductsByCategory(int categoryId, int sellerId)
    {
        // Returns products that match both the category and the seller, ordered by name.
        var list = new List<ProductItem>();

        using (var conn = new OracleConnection(ConnectionString))
        using (var cmd = new OracleCommand(
            @"SELECT 
                            ID, 
                            PRODUCT_NAME, 
                            CATEGORY_ID, 
                            SELLER_ID, 
                            PRODUCT_CODE
                         FROM TEL_PRODUCT
                         WHERE CATEGORY_ID = :categoryId 
                           AND SELLER_ID = :sellerId
                         ORDER BY PRODUCT_NAME ASC", conn))
        {
            // The binding is positional, so these two Add calls must stay in the same order as
            // :categoryId and :sellerId in the SQL.
            cmd.Parameters.Add(new OracleParameter("categoryId", categoryId));
            cmd.Parameters.Add(new OracleParameter("sellerId", sellerId));

            try
            {
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The name and code fall back to empty strings. CATEGORY_ID and SELLER_ID
                        // are read with no null check.
                        list.Add(new ProductItem
                        {
                            Id = r.GetInt32(0),
                            ProductName = r.IsDBNull(1) ? "" : r.GetString(1),
                            CategoryId = r.GetInt32(2),
                            SellerId = r.GetInt32(3),
                            ProductCode = r.IsDBNull(4) ? "" : r.GetString(4)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching products: " + ex.Message);
            }
        }

        return list;
    }

    // 3) Units for a product — the unit defined on the product
    public List<UnitItem> GetUnitsByProduct(int productId)
    {
        // Returns the unit referenced by the product's UNIT column. The inner join gives an empty
        // list when the product does not exist or has no unit.
        var list = new List<UnitItem>();

        using (var conn = new OracleConnection(ConnectionString))
        using (var cmd = new OracleCommand(
            @"SELECT 
                            u.ID, 
                            u.UNIT_NAME, 
                            u.UNIT_NAME_EN, 
                            u.BASE_UNIT_FLAG
                         FROM TEL_MEASURING_UNIT u
                         INNER JOIN TEL_PRODUCT pu ON u.ID = pu.UNIT
                         WHERE pu.ID = :productId
                         ORDER BY u.UNIT_NAME ASC", conn))
        {
            cmd.Parameters.Add(new OracleParameter("productId", productId));

            try
            {
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new UnitItem
                        {
                            Id = r.GetInt32(0),
                            UnitNameAr = r.IsDBNull(1) ? "" : r.GetString(1),
                            UnitNameEn = r.IsDBNull(2) ? "" : r.GetString(2)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching units: " + ex.Message);
            }
        }

        return list;
    }

    // 4) Reverse lookup category for a product
    public int GetCategoryIdByProduct(int productId)
    {
        // Returns 0 when no product has this ID and also when its CATEGORY_ID is null.
        using (var conn = new OracleConnection(ConnectionString))
        using (var cmd = new OracleCommand(
            @"SELECT CATEGORY_ID 
                         FROM TEL_PRODUCT 
                         WHERE ID = :productId", conn))
        {
            cmd.Parameters.Add(new OracleParameter("productId", productId));
            try
            {
                conn.Open();
                // ExecuteScalar yields null when no row matches and DBNull.Value when the column
                // is null. The next line maps both to 0.
                var result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving category for product: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Fetches one page of a seller's movement orders, newest first, with an optional text search.
    /// Page is 1-based.
    /// </summary>
    public List<MovementOrder> GetPagedMovementOrders(int sellerId, int page, int pageSize, string searchText)
    {
        List<MovementOrder> list = new List<MovementOrder>();

        // Converts the page into an inclusive row range. For example, page 3 with pageSize 20
        // gives rows 41 to 60.
        int startRow = ((page - 1) * pageSize) + 1;
        int endRow = page * pageSize;

        using (OracleConnection conn = new OracleConnection(ConnectionString))
        {
            string sql;
            // A seller_admin sees every order of the seller. Any other role also gets a USER_ID
            // condition, so that user sees only their own orders.
            if (UserSession.Role == "seller_admin")
            {
                // ROW_NUMBER is computed after the WHERE clause, so numbering and paging apply to
                // the filtered rows. The inner join to TEL_SAILPOINT drops orders whose
                // destination has no sale point row. The NVL calls give 0 lines and 0 quantity to
                // orders without lines. The search also matches the creation date written as
                // dd-mm-yyyy.
                sql = @"SELECT * FROM (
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
    WHERE h.SELLER_ID = :sellerId
      AND (:searchText IS NULL 
           OR h.CAR_NO LIKE '%' || :searchText || '%' 
           OR h.ORDER_NOTE LIKE '%' || :searchText || '%'
           OR to_char(h.CREATE_DATE , 'dd-mm-yyyy') LIKE '%' || :searchText || '%'
           OR s.NAME_AR LIKE '%' || :searchText || '%')
) 
WHERE RNUM BETWEEN :startRow AND :endRow";
            }
            else
            {
                sql = @"SELECT * FROM (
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
    WHERE h.SELLER_ID = :sellerId 
and h.USER_ID = :userId
      AND (:searchText IS NULL 
           OR h.CAR_NO LIKE '%' || :searchText || '%' 
           OR h.ORDER_NOTE LIKE '%' || :searchText || '%'
           OR to_char(h.CREATE_DATE , 'dd-mm-yyyy') LIKE '%' || :searchText || '%'
           OR s.NAME_AR LIKE '%' || :searchText || '%')
) 
WHERE RNUM BETWEEN :startRow AND :endRow";
            }

            using (OracleCommand cmd = new OracleCommand(sql, conn))
            {
                // BindByName is required because :searchText appears several times, and because
                // userId exists only in the non-admin statement.
                cmd.BindByName = true;
                cmd.Parameters.Add(new OracleParameter("sellerId", sellerId));
                // userId is added only when the chosen SQL contains :userId, so both statements
                // get exactly the parameters they name.
                if (UserSession.Role != "seller_admin") cmd.Parameters.Add(new OracleParameter("userId", UserSession.UserId));
                // A null search text is sent as DBNull. That makes the ":searchText IS NULL"
                // branch true, so the text filter is skipped.
                cmd.Parameters.Add(new OracleParameter("searchText", (object)searchText ?? DBNull.Value));
                cmd.Parameters.Add(new OracleParameter("startRow", startRow));
                cmd.Parameters.Add(new OracleParameter("endRow", endRow));

                conn.Open();
                using (OracleDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Text columns go through ToString, so a NULL becomes an empty string. The
                        // numeric and date columns use Convert, which throws on NULL.
                        list.Add(new MovementOrder
                        {
                            Id = Convert.ToInt32(r["ID"]),
                            CreateDate = Convert.ToDateTime(r["CREATE_DATE"]),
                            CarNo = r["CAR_NO"].ToString(),
                            TrailerNo = r["TRAILER_NO"].ToString(),
                            ToSailpointName = r["TO_SAILPOINT_NAME"].ToString(),
                            ToSailpointId = Convert.ToInt32(r["TO_SAILPOTIN"]),
                            OrderNote = r["ORDER_NOTE"].ToString(),
                            LineCount = Convert.ToInt32(r["LINE_COUNT"]),
                            TotalQuantity = Convert.ToDecimal(r["TOTAL_QUANTITY"])
                        });
                    }
                }
            }
        }

        // Returns at most pageSize orders. A page past the last row gives an empty list.
        return list;
    }
}
