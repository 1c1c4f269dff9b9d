/*
 * Reads invoices and the seller catalogue from Oracle for the terminal's screens.
 * GetInvoicesPaginated and GetAllMatchingInvoices build the same filter conditions from optional
 * arguments, using bound parameters. Both join the invoice with its user and currency rows and
 * order the results newest first. The paginated variant first counts the matches and then fetches
 * one ROWNUM window. Every invoice row is turned into an object by Map, which looks columns up by
 * name and defaults any that are absent or null, so queries with different column lists can share
 * it. The remaining methods each open and dispose their own connection and return sale points,
 * categories, products, units or a product's category.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        // =========================================================================================
        // إرجاع الفواتير مع تفعيل الفلاتر (الرقم، الطرف، الحالة)
        // =========================================================================================
        public (List<TelInvoice> Invoices, int TotalCount) GetInvoicesPaginated(
            string roleColumn = null, string roleValue = null,
            string buyerFilter = null, string buyerTinFilter = null, string statusFilter = null,
            string invoiceNoFilter = null, string userFilter = null,
            DateTime? from = null, DateTime? to = null,
            int pageNumber = 1, int pageSize = 20)
        {
            // Returned as is, still empty, when the count query finds nothing.
            var list = new List<TelInvoice>();

            using var conn = new OracleConnection(ConnectionString);
            conn.Open();

            // The always-true condition lets every filter below append " AND ..." without tracking
            // whether it is the first condition.
            string whereClause = " WHERE 1=1";

            // Named binding matters because :invNo and :tin each appear twice in the SQL but are
            // added once. Positional binding would misalign them. The same command and its filter
            // parameters are reused for the count query and then the page query.
            using var cmd = new OracleCommand { Connection = conn, BindByName = true };

            if (!string.IsNullOrWhiteSpace(roleColumn) && !string.IsNullOrWhiteSpace(roleValue))
            {
                // The role column is spliced into the SQL text rather than bound, so it must match
                // the identifier pattern first. A name containing spaces, dots or quotes throws
                // ArgumentException before any SQL is built.
                EnsureSafeColumnName(roleColumn);
                whereClause += $" AND ti.{roleColumn} = :roleVal";
                cmd.Parameters.Add("roleVal", OracleDbType.Varchar2).Value = roleValue;
            }

            // 1. Invoice No Filter (matches INVOICE_NO or INVOICE_REF)
            if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
            {
                whereClause += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                // Wildcards on both sides make this a substring match, so a filter of "12" matches
                // "INV-0120". Any % or _ typed by the user also acts as a LIKE wildcard.
                cmd.Parameters.Add("invNo", OracleDbType.Varchar2).Value = "%" + invoiceNoFilter + "%";
            }

            // 2. User Name Filter
            if (!string.IsNullOrWhiteSpace(userFilter))
            {
                // Lowering both sides makes the match case-insensitive. tui is LEFT JOINed, so
                // invoices without a matching user have a null FULL_NAME and drop out once this
                // filter is set.
                whereClause += " AND LOWER(tui.FULL_NAME) LIKE LOWER(:userName)";
                cmd.Parameters.Add("userName", OracleDbType.Varchar2).Value = "%" + userFilter + "%";
            }

            // 3. Buyer Name Filter
            if (!string.IsNullOrWhiteSpace(buyerFilter))
            {
                whereClause += " AND LOWER(ti.BUYER_NAME) LIKE LOWER(:buyer)";
                cmd.Parameters.Add("buyer", OracleDbType.Varchar2).Value = "%" + buyerFilter + "%";
            }

            // 4. Buyer TIN Filter
            if (!string.IsNullOrWhiteSpace(buyerTinFilter))
            {
                // One value is checked against both the TIN and the national ID, and a match on
                // either keeps the row.
                whereClause += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                cmd.Parameters.Add("tin", OracleDbType.Varchar2).Value = "%" + buyerTinFilter + "%";
            }

            // 5. Status Filter - "ALL_EXCEPT_CANCEL" excludes CANCEL.
            //    When no status selected, show all regardless of status.
            if (!string.IsNullOrWhiteSpace(statusFilter))
            {
                // The sentinel is compared case-sensitively. Rows whose STATUS is null are also
                // excluded, because NULL <> 'CANCEL' is not true in SQL. Any other non-blank value
                // must equal STATUS exactly.
                if (statusFilter == "ALL_EXCEPT_CANCEL")
                {
                    whereClause += " AND ti.STATUS <> 'CANCEL'";
                }
                else
                {
                    whereClause += " AND ti.STATUS = :status";
                    cmd.Parameters.Add("status", OracleDbType.Varchar2).Value = statusFilter;
                }
            }

            // 6. Date From Filter (CREATE_DATE)
            if (from.HasValue)
            {
                whereClause += " AND ti.CREATE_DATE >= :fromD";
                // The lower bound keeps its time of day, so a value with a time excludes earlier
                // rows from that same day.
                cmd.Parameters.Add("fromD", OracleDbType.Date).Value = from.Value;
            }

            // 7. Date To Filter - includes the whole day (less than the next day)
            if (to.HasValue)
            {
                whereClause += " AND ti.CREATE_DATE < :toD";
                // The time is dropped and one day added, so a value of day D at 15:30 binds
                // midnight at the start of D+1, and the strict < keeps everything created during
                // D.
                cmd.Parameters.Add("toD", OracleDbType.Date).Value = to.Value.Date.AddDays(1);
            }

            // First query to get total count
            cmd.CommandText = $@"
        SELECT COUNT(*)
        FROM TEL_INVOICE ti
        LEFT JOIN TEL_USER_INFO tui ON ti.USER_ID = tui.ID
        LEFT JOIN tel_currency c ON ti.currency_id = c.id
        " + whereClause;

            // The count query uses the same joins and conditions as the page query, so the total
            // describes the same row set the pages are cut from.
            var countObj = cmd.ExecuteScalar();
            // Oracle returns COUNT as a numeric object, which is converted to int here. A null
            // result falls back to 0.
            int totalCount = Convert.ToInt32(countObj ?? 0);

            // Skips the second round trip when nothing matches.
            if (totalCount == 0)
            {
                return (list, 0);
            }

            // Second query to get paginated data
            cmd.CommandText = $@"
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
                " + whereClause + @"
                ORDER BY ti.CREATE_DATE DESC
            ) a
            WHERE ROWNUM <= :maxRow
        ) WHERE rnum > :minRow";

            // ROWNUM is assigned before ORDER BY within a single query block, so the sort happens
            // innermost. The middle level keeps the first maxRow rows and numbers them rnum, and
            // the outer level drops rnum up to minRow. Page 3 of size 20 gives maxRow 60 and
            // minRow 40, which returns rnum 41–60. A pageNumber of 0 gives maxRow 0 and no rows.
            cmd.Parameters.Add("maxRow", OracleDbType.Int32).Value = pageNumber * pageSize;
            cmd.Parameters.Add("minRow", OracleDbType.Int32).Value = (pageNumber - 1) * pageSize;

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Map reads by column name, so the extra rnum column is simply ignored.
                list.Add(Map(r));
            }

            return (list, totalCount);
        }

        public List<TelInvoiceCurrencyTotal> GetPageTotalsByCurrency(List<TelInvoice> currentPageInvoices)
        {
            // A null or empty page yields an empty list rather than throwing.
            if (currentPageInvoices == null || currentPageInvoices.Count == 0)
                return new List<TelInvoiceCurrencyTotal>();

            // Groups only the invoices passed in, not the whole filtered set. Each null currency
            // field falls back to its own default, and all three fields form the key, so a row
            // with a code but no symbol lands in a separate group. The amount total sums Totaldis
            // rather than Amount. Totaldis of 100 and 50 in SDG plus 20 in USD gives two rows, SDG
            // 150 and USD 20, ordered by code.
            var grouped = currentPageInvoices
                .GroupBy(i => new
                {
                    Code = i.CurrencyCode ?? "SDG",
                    Symbol = i.CurrencySymbol ?? "ج.س",
                    NameAr = i.CurrencyNameAr ?? "الجنيه السوداني"
                })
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

            return grouped;
        }
        /// <summary>
        /// Returns a list that is empty when no invoice has this ID. The column list has no
        /// currency or BPT/stamp/fee columns, so Map leaves those properties null or 0, and page
        /// totals would place such invoices under the default currency.
        /// </summary>
        public List<TelInvoice> GetInvoices(int invoice_id)
        {
            var list = new List<TelInvoice>();

            using var conn = new OracleConnection(ConnectionString);
            conn.Open();

            using var cmd = new OracleCommand(@"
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
        WHERE ti.ID = :invoice_id", conn);

            // This is the only parameter, so the default positional binding matches it.
            cmd.Parameters.Add("invoice_id", OracleDbType.Int32).Value = invoice_id;

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(Map(r));
            }

            return list;
        }


        // =========================================================================================
        // إرجاع جميع الفواتير المطابقة للفلاتر بدون تطبيق Paging (للطباعة الكاملة)
        // =========================================================================================
        public List<TelInvoice> GetAllMatchingInvoices(
            string roleColumn = null, string roleValue = null,
            string buyerFilter = null, string buyerTinFilter = null, string statusFilter = null,
            string invoiceNoFilter = null, string userFilter = null,
            DateTime? from = null, DateTime? to = null)
        {
            var list = new List<TelInvoice>();

            using var conn = new OracleConnection(ConnectionString);
            conn.Open();

            // The filter blocks mirror GetInvoicesPaginated clause for clause with the same sort,
            // but without COUNT or ROWNUM. For the same arguments and unchanged data, this returns
            // every row the pages would show.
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

            // Named binding is needed for the same reason as in the paginated query: :invNo and
            // :tin each appear twice.
            using var cmd = new OracleCommand { Connection = conn, BindByName = true };

            if (!string.IsNullOrWhiteSpace(roleColumn) && !string.IsNullOrWhiteSpace(roleValue))
            {
                EnsureSafeColumnName(roleColumn);
                sql += $" AND ti.{roleColumn} = :roleVal";
                cmd.Parameters.Add("roleVal", OracleDbType.Varchar2).Value = roleValue;
            }

            if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
            {
                sql += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                cmd.Parameters.Add("invNo", OracleDbType.Varchar2).Value = "%" + invoiceNoFilter + "%";
            }

            if (!string.IsNullOrWhiteSpace(userFilter))
            {
                sql += " AND LOWER(tui.FULL_NAME) LIKE LOWER(:userName)";
                cmd.Parameters.Add("userName", OracleDbType.Varchar2).Value = "%" + userFilter + "%";
            }

            if (!string.IsNullOrWhiteSpace(buyerFilter))
            {
                sql += " AND LOWER(ti.BUYER_NAME) LIKE LOWER(:buyer)";
                cmd.Parameters.Add("buyer", OracleDbType.Varchar2).Value = "%" + buyerFilter + "%";
            }

            if (!string.IsNullOrWhiteSpace(buyerTinFilter))
            {
                sql += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                cmd.Parameters.Add("tin", OracleDbType.Varchar2).Value = "%" + buyerTinFilter + "%";
            }

            if (!string.IsNullOrWhiteSpace(statusFilter))
            {
                if (statusFilter == "ALL_EXCEPT_CANCEL")
                {
                    sql += " AND ti.STATUS <> 'CANCEL'";
                }
                else
                {
                    sql += " AND ti.STATUS = :status";
                    cmd.Parameters.Add("status", OracleDbType.Varchar2).Value = statusFilter;
                }
            }

            if (from.HasValue)
            {
                sql += " AND ti.CREATE_DATE >= :fromD";
                cmd.Parameters.Add("fromD", OracleDbType.Date).Value = from.Value;
            }

            if (to.HasValue)
            {
                sql += " AND ti.CREATE_DATE < :toD";
                cmd.Parameters.Add("toD", OracleDbType.Date).Value = to.Value.Date.AddDays(1);
            }

            // ORDER BY must come after every appended AND condition, so it is added last.
            sql += " ORDER BY ti.CREATE_DATE DESC";

            cmd.CommandText = sql;

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(Map(r));
            }

            return list;
        }

        private static void EnsureSafeColumnName(string columnName)
        {
            // The pattern requires a letter or underscore first, then letters, digits or
            // underscores. "TAX_ID" passes, while "1COL", "a.b" and "x y" throw. It does not check
            // that the column exists; an unknown name fails when Oracle executes the query.
            if (!Regex.IsMatch(columnName, "^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new ArgumentException("Invalid column name.", nameof(columnName));
        }

        // =========================================================================================
        // دالة الترجمة (الماب) بأسماء الأعمدة بدلاً من الـ Index
        // =========================================================================================
        private static TelInvoice Map(OracleDataReader r)
        {
            // Ordinals are resolved on every call, that is once per row, and -1 marks a column the
            // current query did not select.
            int idxID = GetOrdinalSafe(r, "ID");
            int idxCD = GetOrdinalSafe(r, "CREATE_DATE");
            int idxAMT = GetOrdinalSafe(r, "AMOUNT");
            int idxTAX = GetOrdinalSafe(r, "TAX_AMOUNT");
            int idxTTOT = GetOrdinalSafe(r, "TOTAL_TAX");
            int idxPC = GetOrdinalSafe(r, "PRINT_COUNT");

            // CreateDate falls back to DateTime.MinValue, while ShowDate is formatted as
            // yyyy-MM-dd from the same column and is null in that case. INVOICE_TYPE is read into
            // two properties. PRINT_COUNT goes through GetValue and Convert.ToInt32, so any
            // numeric column type is accepted.
            var inv = new TelInvoice
            {
                Id = idxID >= 0 && !r.IsDBNull(idxID) ? r.GetInt32(idxID) : 0,
                // The invoice keeps its own number, by which the detail window looks it up; the
                // list, its tooltip and Excel show an OFFLINE invoice's paper number through
                // DisplayInvoiceNo.
                InvoiceNo = GetStringSafe(r, "INVOICE_NO") ?? string.Empty,
                INVOICE_REF = GetStringSafe(r, "INVOICE_REF"),
                CreateDate = idxCD >= 0 && !r.IsDBNull(idxCD) ? r.GetDateTime(idxCD) : DateTime.MinValue,
                BuyerName = GetStringSafe(r, "BUYER_NAME"),
                BuyerTin = GetStringSafe(r, "BUYER_TIN"),
                Amount = idxAMT >= 0 && !r.IsDBNull(idxAMT) ? r.GetDecimal(idxAMT) : 0m,
                TaxAmount = idxTAX >= 0 && !r.IsDBNull(idxTAX) ? r.GetDecimal(idxTAX) : 0m,
                Status = GetStringSafe(r, "STATUS"),
                TotalTax = idxTTOT >= 0 && !r.IsDBNull(idxTTOT) ? r.GetDecimal(idxTTOT) : 0m,
                PRINT_COPY = GetStringSafe(r, "PRINT_COPY"),
                Note = GetStringSafe(r, "NOTE"),
                user_id = GetStringSafe(r, "USER_ID"),
                FullName = GetStringSafe(r, "FULL_NAME"),
                saler_id = GetStringSafe(r, "SALER_ID"),
                CurrencyCode = GetStringSafe(r, "CURRENCY_CODE"),
                CurrencyNameAr = GetStringSafe(r, "CURRENCY_NAME_AR"),
                CurrencySymbol = GetStringSafe(r, "CURRENCY_SYMBOL"),
                Buyerenname = GetStringSafe(r, "BUYER_NAME_EN"),
                Phone = GetStringSafe(r, "PHONE"),
                DisCount = GetIntSafe(r, "DIS_COUNT"),
                Totaldis = GetDecimalSafe(r, "TOTAL_DIS"),
                ShowDate = idxCD >= 0 && !r.IsDBNull(idxCD) ? r.GetDateTime(idxCD).ToString("yyyy-MM-dd") : null,
                invoiceTypes = GetStringSafe(r, "INVOICE_TYPE"),
                BuyerNatId = GetStringSafe(r, "BUYER_NAT_ID"),
                invotypeck = GetStringSafe(r, "INVOICE_TYPE"),
                PRINT_COUNT = idxPC >= 0 && !r.IsDBNull(idxPC) ? Convert.ToInt32(r.GetValue(idxPC)) : 0,
                BPTTOTAL = GetDecimalSafe(r, "BPT_TOTAL"),
                STAMPTOTAL = GetDecimalSafe(r, "STAMP_TOTAL"),
                FINALTOTAL = GetDecimalSafe(r, "FINAL_TOTAL"),
                FEESTOTAL = GetDecimalSafe(r, "FEES_TOTAL"),
                TAX1PRETOTAL = GetDecimalSafe(r, "TAX1_TOTAL")
            };

            return inv;
        }

        private static int GetOrdinalSafe(OracleDataReader r, string columnName)
        {
            // GetOrdinal throws for an unknown name; any exception here is turned into -1. This is
            // what lets Map serve queries that select different columns.
            try { return r.GetOrdinal(columnName); }
            catch { return -1; }
        }

        private static string GetStringSafe(OracleDataReader r, string columnName)
        {
            int idx = GetOrdinalSafe(r, columnName);
            // Returns null both when the column is absent and when its value is DB null.
            return idx >= 0 && !r.IsDBNull(idx) ? r.GetString(idx) : null;
        }

        private static decimal GetDecimalSafe(OracleDataReader r, string columnName)
        {
            int idx = GetOrdinalSafe(r, columnName);
            // Returns 0m both when the column is absent and when it is null.
            return idx >= 0 && !r.IsDBNull(idx) ? r.GetDecimal(idx) : 0m;
        }

        private static int GetIntSafe(OracleDataReader r, string columnName)
        {
            int idx = GetOrdinalSafe(r, columnName);
            if (idx >= 0 && !r.IsDBNull(idx))
            {
                // Safe cast in case source was float/number
                var val = r.GetValue(idx);
                // A decimal is truncated toward zero by the cast, so 2.9 becomes 2. Other types go
                // through Convert.ToInt32, which rounds a floating value such as 2.5 to the even
                // 2. Values beyond the int range throw OverflowException either way.
                return val is decimal d ? (int)d : Convert.ToInt32(val);
            }
            return 0;
        }

        public List<SailpointItem> GetSailpointsBySeller(int sellerId)
        {
            var list = new List<SailpointItem>();

            using var conn = new OracleConnection(ConnectionString);

            // Only active rows (STATUS 'Y') that are not deleted are returned. They are sorted by
            // type in the order HQ, STOREHOUSE, SALE_POINT, then any other type, and by Arabic
            // name within each type.
            using var cmd = new OracleCommand(@"
            SELECT
                ID,
                NAME_AR,
                NAME_EN,
                SELLER_ID,
                SAILPOINT_TYPE
            FROM TEL_SAILPOINT
            WHERE SELLER_ID = :sellerId
              AND DELETED = 'N' AND STATUS = 'Y'
            ORDER BY
                CASE SAILPOINT_TYPE
                    WHEN 'HQ' THEN 1
                    WHEN 'STOREHOUSE' THEN 2
                    WHEN 'SALE_POINT' THEN 3
                    ELSE 4
                END,
                NAME_AR ASC", conn);

            cmd.BindByName = true;
            cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;
            // The connection is opened only after the command and its parameter are set up, just
            // before execution.
            conn.Open();

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new SailpointItem
                {
                    Id = Convert.ToInt32(reader["ID"]),
                    NameAr = reader["NAME_AR"].ToString(),
                    NameEn = reader["NAME_EN"].ToString(),
                    SellerId = Convert.ToInt32(reader["SELLER_ID"]),
                    SailpointType = reader["SAILPOINT_TYPE"].ToString()
                });
            }

            return list;
        }

        public List<CategoryItem> GetCategoriesBySeller(int sellerId)
        {
            List<CategoryItem> categories = new();
            using OracleConnection conn = new OracleConnection(ConnectionString);

            // DISTINCT collapses rows repeating the same ID and name pair.
            string query = @"SELECT DISTINCT 
                            c.ID, 
                            c.SERVICE_NAME 
                         FROM TEL_SERVICE c
                         WHERE SELLER_ID = :sellerId
                         ORDER BY c.SERVICE_NAME ASC";

            using OracleCommand command = new OracleCommand(query, conn);
            // The parameter's Oracle type is inferred from the int value.
            command.Parameters.Add(new OracleParameter("sellerId", sellerId));

            try
            {
                conn.Open();
                using OracleDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Columns are read by position, so the order here must follow the SELECT list.
                    categories.Add(new CategoryItem
                    {
                        Id = reader.GetInt32(0),
                        NameAr = reader.IsDBNull(1) ? "" : reader.GetString(1)
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection, is rethrown as a plain Exception
                // whose message is the prefix plus the original message.
                throw new Exception("Error fetching categories: " + ex.Message);
            }

            return categories;
        }

        public List<Tel_product_Detail> GetProductsByCategory(int categoryId, int sellerId)
        {
            var products = new List<Tel_product_Detail>();
            using OracleConnection conn = new OracleConnection(ConnectionString);

            // Filtering on both category and seller means a category ID belonging to another
            // seller yields no products.
            string query = @"SELECT 
                            ID, 
                            PRODUCT_NAME, 
                            CATEGORY_ID, 
                            SELLER_ID, 
                            PRODUCT_CODE
                         FROM TEL_PRODUCT
                         WHERE CATEGORY_ID = :categoryId 
                           AND SELLER_ID = :sellerId
                         ORDER BY PRODUCT_NAME ASC";

            using OracleCommand command = new OracleCommand(query, conn);
            command.Parameters.Add(new OracleParameter("categoryId", categoryId));
            command.Parameters.Add(new OracleParameter("sellerId", sellerId));

            try
            {
                conn.Open();
                using OracleDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Positions 0–4 follow the SELECT list. Only the name and code are
                    // null-checked and replaced with empty strings.
                    products.Add(new Tel_product_Detail
                    {
                        Id = reader.GetInt32(0),
                        ProductName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        CategoryId = reader.GetInt32(2),
                        SellerId = reader.GetInt32(3),
                        ProductCode = reader.IsDBNull(4) ? "" : reader.GetString(4)
                    });
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching products: " + ex.Message);
            }

            return products;
        }

        public List<UnitItem> GetUnitsByProduct(int productId)
        {
            List<UnitItem> units = new();
            using OracleConnection conn = new OracleConnection(ConnectionString);

            // The unit comes from the product row's UNIT column joined to the unit table's ID, not
            // from a separate product-unit list.
            string query = @"SELECT 
                            u.ID, 
                            u.UNIT_NAME, 
                            u.UNIT_NAME_EN, 
                            u.BASE_UNIT_FLAG
                         FROM TEL_MEASURING_UNIT u
                         INNER JOIN TEL_PRODUCT pu ON u.ID = pu.UNIT
                         WHERE pu.ID = :productId
                         ORDER BY u.UNIT_NAME ASC";

            using OracleCommand command = new OracleCommand(query, conn);
            command.Parameters.Add(new OracleParameter("productId", productId));

            try
            {
                conn.Open();
                using OracleDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The two names are read by position and become empty strings when null.
                    units.Add(new UnitItem
                    {
                        Id = reader.GetInt32(0),
                        UnitNameAr = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        UnitNameEn = reader.IsDBNull(2) ? "" : reader.GetString(2)
                    });
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error fetching units: " + ex.Message);
            }

            return units;
        }

        public int GetCategoryIdByProduct(int productId)
        {
            using OracleConnection conn = new OracleConnection(ConnectionString);
            using OracleCommand command = new OracleCommand(@"SELECT CATEGORY_ID 
                         FROM TEL_PRODUCT 
                         WHERE ID = :productId", conn);

            command.Parameters.Add(new OracleParameter("productId", productId));

            try
            {
                conn.Open();
                // ExecuteScalar returns null when no product row matches and DBNull when
                // CATEGORY_ID is null.
                var result = command.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
                // Both a missing product and a null category return 0, so callers cannot tell the
                // two apart from the result.
                return 0;
            }
            catch (Exception ex)
            {
                // Failures surface as a plain Exception carrying this prefix and the original
                // message.
                throw new Exception("Error retrieving category for product: " + ex.Message);
            }
        }

    }
}
