/*
 * Reads and writes the Oracle tables behind invoices, measuring units and user devices. It covers
 * per-currency invoice totals with optional filters, seller-scoped category, product and unit
 * lists, print counters, unit add, edit and soft delete with duplicate-name checks, and removal of
 * a user's registered MAC addresses. Every method opens its own OracleConnection from
 * ConnectionString and disposes it before returning, so no connection or transaction is shared
 * between calls. Unit rows are only soft-deleted (STATUS 'N'), and the unit listing, counting and
 * duplicate checks all filter on STATUS = 'Y'. Failures are handled per method: some return false
 * or 0, one shows a message box, and others rethrow.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {

        /// <summary>
        /// Sums TOTAL_DIS and TOTAL_TAX per currency over the invoices that pass every supplied
        /// filter, returning one TelInvoiceCurrencyTotal per currency group ordered by currency
        /// code. Null or blank filters are ignored, so calling it with no arguments totals all
        /// invoices.
        /// </summary>
        public List<TelInvoiceCurrencyTotal> GetGrandTotalsByCurrency(
    string roleColumn = null, string roleValue = null,
    string buyerFilter = null, string buyerTinFilter = null,
    string statusFilter = null, string invoiceNoFilter = null,
    string userFilter = null,
    DateTime? from = null, DateTime? to = null)
        {
            var totals = new List<TelInvoiceCurrencyTotal>();
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                // Starting with the always-true "1=1" lets every optional filter below be appended
                // as " AND ..." without tracking whether it is the first condition.
                string whereClause = " WHERE 1=1";
                // BindByName is needed because :invNo and :tin each appear twice in the SQL; with
                // named binding one parameter fills both places. Without it, binding would be by
                // position and the parameter counts would no longer match the placeholders.
                using (var cmd = new OracleCommand { Connection = conn, BindByName = true })
                {
                    // The role filter applies only when both the column and the value are
                    // non-blank; giving just one of them silently drops the filter.
                    if (!string.IsNullOrWhiteSpace(roleColumn) && !string.IsNullOrWhiteSpace(roleValue))
                    {
                        // The column name cannot be bound as a parameter, so it is interpolated
                        // into the SQL text; the pattern admits only a letter or underscore
                        // followed by letters, digits or underscores, so nothing but a bare
                        // identifier reaches the query.
                        if (!Regex.IsMatch(roleColumn, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                            throw new ArgumentException("Invalid column name.", nameof(roleColumn));
                        whereClause += $" AND ti.{roleColumn} = :roleVal";
                        cmd.Parameters.Add("roleVal", OracleDbType.Varchar2).Value = roleValue;
                    }
                    if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
                    {

                        // One bound value is matched against both the invoice number and the
                        // reference column. The value is wrapped in % below, so "123" matches any
                        // number or reference that contains 123 anywhere.
                        whereClause += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                        cmd.Parameters.Add("invNo", OracleDbType.Varchar2).Value = $"%{invoiceNoFilter}%";
                    }


                    if (!string.IsNullOrWhiteSpace(userFilter))
                    {
                        // This filters on the joined TEL_USER_INFO row; an invoice with no
                        // matching user row has a NULL FULL_NAME and is excluded once this filter
                        // is set. LOWER on both sides makes the match case-insensitive.
                        whereClause += " AND LOWER(tui.FULL_NAME) LIKE LOWER(:userName)";
                        cmd.Parameters.Add("userName", OracleDbType.Varchar2).Value = $"%{userFilter}%";
                    }

                    if (!string.IsNullOrWhiteSpace(buyerFilter))
                    {
                        whereClause += " AND LOWER(ti.BUYER_NAME) LIKE LOWER(:buyer)";
                        cmd.Parameters.Add("buyer", OracleDbType.Varchar2).Value = $"%{buyerFilter}%";
                    }
                    if (!string.IsNullOrWhiteSpace(buyerTinFilter))
                    {
                        // The same value searches both the TIN and the national ID column, so one
                        // input box can hold either kind of identifier.
                        whereClause += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                        cmd.Parameters.Add("tin", OracleDbType.Varchar2).Value = $"%{buyerTinFilter}%";

                    }
                    // Status is compared exactly, with no wildcards or case folding.
                    if (!string.IsNullOrWhiteSpace(statusFilter))
                    {
                        whereClause += " AND ti.STATUS = :status";
                        cmd.Parameters.Add("status", OracleDbType.Varchar2).Value = statusFilter;
                    }
                    if (from.HasValue)
                    {
                        // The lower bound is inclusive and keeps any time part of from, so a from
                        // value with a time of day excludes invoices created earlier that same
                        // day.
                        whereClause += " AND ti.CREATE_DATE >= :fromD";
                        cmd.Parameters.Add("fromD", OracleDbType.Date).Value = from.Value;
                    }
                    if (to.HasValue)
                    {
                        whereClause += " AND ti.CREATE_DATE < :toD";

                        // The upper bound is moved to midnight at the start of the following day
                        // and compared with <, so the whole of the to day is included. For
                        // example, a to value at 15:30 becomes 00:00 of the next day, and an
                        // invoice created at 23:59 on the to day is still counted.
                        cmd.Parameters.Add("toD", OracleDbType.Date).Value = to.Value.Date.AddDays(1);
                    }
                    // Invoices whose currency_id has no tel_currency row fall into one NULL group;
                    // NVL then reports that group with the fallback code, symbol and name, and
                    // with 0 instead of a NULL sum. That group stays separate from any joined
                    // currency row that carries the same code.
                    cmd.CommandText = $@"
        SELECT 
            NVL(c.currency_code, 'SDG') AS CURRENCY_CODE,
            NVL(c.symbol, 'ج.س') AS CURRENCY_SYMBOL,
            NVL(c.name_ar, 'الجنيه السوداني') AS CURRENCY_NAME_AR,
            NVL(SUM(ti.TOTAL_DIS), 0) AS TOTAL_AMOUNT,
            NVL(SUM(ti.TOTAL_TAX), 0) AS TOTAL_TAX
        FROM TEL_INVOICE ti
        LEFT JOIN tel_currency c ON ti.currency_id = c.id
        LEFT JOIN TEL_USER_INFO tui ON ti.USER_ID = tui.ID
        {whereClause}
        GROUP BY c.currency_code, c.symbol, c.name_ar
        ORDER BY c.currency_code";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns are read by position, so the order here must follow the
                            // SELECT list: code, symbol, name, amount, tax.
                            totals.Add(new TelInvoiceCurrencyTotal
                            {
                                CurrencyCode = reader.GetString(0),
                                CurrencySymbol = reader.GetString(1),
                                CurrencyNameAr = reader.GetString(2),
                                TotalAmount = reader.GetDecimal(3),
                                TotalTax = reader.GetDecimal(4)
                            });
                        }
                        // The list is returned from inside the using blocks, which still dispose
                        // the reader, command and connection. An empty result gives an empty list,
                        // not null.
                        return totals;
                    }
                }
            }
        }

        #region category products  units

        //------------------- gategories------------------------------
        public async Task<List<CategoryItem>> GetAllCategoriesAsync(int sellerId)
        {
            // Only TEL_SERVICE rows with CAT_TYPE = 1 for the given seller are returned as
            // categories, sorted by name.
            List<CategoryItem> categories = new List<CategoryItem>();
            string query = "SELECT ID, SERVICE_NAME FROM TEL_SERVICE WHERE SELLER_ID = :sellerId and CAT_TYPE = 1 ORDER BY SERVICE_NAME";
            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, conn))
            {
                cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        categories.Add(new CategoryItem
                        {
                            Id = reader.GetInt32(0),
                            NameAr = reader.GetString(1)
                        });
                    }
                }
            }
            return categories;
        }
        public async Task<List<ProductItem>> GetAllProductsAsync(int sellerId)
        {
            // Only active products (STATUS = 'Y') of the seller are returned; a NULL name or code
            // is mapped to an empty string.
            List<ProductItem> products = new List<ProductItem>();
            string query = @"SELECT ID, PRODUCT_NAME, CATEGORY_ID, SELLER_ID, PRODUCT_CODE 
                FROM TEL_PRODUCT 
                WHERE SELLER_ID = :sellerId and STATUS = 'Y'
                ORDER BY PRODUCT_NAME";
            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, conn))
            {
                cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        products.Add(new ProductItem
                        {
                            Id = reader.GetInt32(0),
                            ProductName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            CategoryId = reader.GetInt32(2),
                            SellerId = reader.GetInt32(3),
                            ProductCode = reader.IsDBNull(4) ? string.Empty : reader.GetString(4)
                        });
                    }
                }
            }
            return products;
        }
        public async Task<List<UnitItem>> GetAllUnitsAsync(int sellerId)
        {
            List<UnitItem> units = new List<UnitItem>();
            // The LEFT JOIN pairs each active unit with every product that uses it. A unit used by
            // three products yields three UnitItems with the same Id and different ProductIds,
            // while an unused unit yields one item with ProductId 0.
            string query = @"select t1.ID,t2.id PRODUCT_ID, t1.UNIT_NAME UNIT_NAME_AR, t1.UNIT_NAME_EN from tel_measuring_unit t1
            left join tel_product t2 on t2.unit = t1.id
            where t1.seller_id = :sellerId and t1.STATUS = 'Y'";
            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, conn))
            {
                cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        units.Add(new UnitItem
                        {
                            Id = reader.GetInt32(0),
                            ProductId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                            UnitNameAr = reader.GetString(2),
                            UnitNameEn = reader.IsDBNull(3) ? "" : reader.GetString(3)
                        });
                    }
                }
            }
            return units;
        }
        #endregion
        /// <summary>
        /// Increments the invoice's print counter; NVL treats a NULL counter as 0, so the first
        /// print stores 1. A non-matching id updates no rows and raises no error.
        /// </summary>
        public void UpdateInvoicePrintCount(int invoiceId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                string sql = @"
     UPDATE TEL_INVOICE 
     SET PRINT_COUNT = NVL(PRINT_COUNT, 0) + 1 
     WHERE ID = :invoiceId
 ";
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add(":invoiceId", invoiceId);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Sets the invoice's PRINT_COPY flag to 'N'; unlike the movement-order method below, this
        /// column holds a flag rather than a count.
        /// </summary>
        public void UpdateInvoicePrintCopy(int invoiceId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                string sql = @"
                   UPDATE TEL_INVOICE 
                  SET PRINT_COPY = 'N'
                  WHERE ID = :invoiceId
                   ";
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add(":invoiceId", invoiceId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// For movement orders, PRINT_COPY is a counter incremented from NULL-as-0, the same way as
        /// the invoice PRINT_COUNT.
        /// </summary>
        public void UpdateMoveOrderPrintCopy(int orderId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                string sql = @"
                   UPDATE TEL_MOVEMENT_ORDER 
                  SET PRINT_COPY = NVL(PRINT_COPY, 0) + 1 
                   WHERE ID = :id
                   ";
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add(":id", orderId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Gets the invoice by number from the database.
        /// </summary>
        public TelInvoice GetInvoiceByNO(string invoiceNo)
        {

            // Starting from an empty TelInvoice means the method returns an object with default
            // fields, never null, when no invoice has that number.
            TelInvoice invoice = new TelInvoice();

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                var sql = @"
     SELECT ID, CREATE_DATE, STATUS
     FROM TEL_INVOICE
     WHERE INVOICE_NO = :invoiceNo";

                using (var cmd = new OracleCommand(sql, conn))
                {

                    cmd.Parameters.Add("invoiceNo", invoiceNo);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // If several rows share the invoice number, each pass replaces invoice, so
                        // the last row read is the one returned.
                        while (reader.Read())
                        {


                            // CREATE_DATE is unboxed as a DateTimeOffset and only its DateTime
                            // part is kept, which keeps the clock time and drops the offset.
                            invoice = new TelInvoice
                            {
                                Id = Convert.ToInt32(reader["ID"]),
                                CreateDate = ((DateTimeOffset)reader["CREATE_DATE"]).DateTime,
                                STATUS = reader["STATUS"]?.ToString()
                            };
                        }

                    }

                }

            }




            return invoice;
        }

        public int GetUnitCount(string sellerId, string search = "")
        {
           

            // The search term is upper-cased when bound, and only UNIT_NAME_EN is upper-cased in
            // SQL, so English names match case-insensitively while UNIT_NAME is compared against
            // the upper-cased pattern as stored.
            string searchClause = string.IsNullOrWhiteSpace(search)
                ? ""
                : " AND (UNIT_NAME LIKE :pSearch OR UPPER(UNIT_NAME_EN) LIKE :pSearch)";

            // Like GetUnitPaged, this count includes only units with STATUS = 'Y'.
            // The two numbers therefore match.
            string sql = $@"SELECT COUNT(*) FROM TEL_MEASURING_UNIT 
            WHERE SELLER_ID = :pSellerId and STATUS = 'Y' {searchClause}";
           
            // Any failure, including a connection error, is reported as a count of 0, which a
            // caller cannot tell apart from a seller with no units.
            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;
                    // The seller id arrives as a string and is bound as Varchar2, leaving Oracle
                    // to compare it with SELLER_ID.
                    cmd.Parameters.Add("pSellerId", OracleDbType.Varchar2).Value = sellerId;


                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        cmd.Parameters.Add("pSearch", OracleDbType.Varchar2).Value = "%" + search.ToUpper() + "%";
                    }

                    conn.Open();
                    object result = cmd.ExecuteScalar();
                    return result != null ? Convert.ToInt32(result) : 0;
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        public List<UnitItem> GetUnitPaged(string sellerId, int pageNumber, int pageSize, string search = "")
        {
            // Converts a 1-based page number to a row offset. For example, page 3 with pageSize 20
            // gives offset 40, so rows 41 to 60 are fetched. Page 1 gives offset 0.
            int offset = (pageNumber - 1) * pageSize;

            List<UnitItem> list = new List<UnitItem>();

            string searchClause = string.IsNullOrWhiteSpace(search) ? "" : " AND (UNIT_NAME LIKE :pSearch OR UPPER(UNIT_NAME_EN) LIKE :pSearch)";
            // Newest units come first because rows are ordered by ID descending before
            // OFFSET/FETCH is applied.
            string sql = $@"SELECT ID, UNIT_NAME, UNIT_NAME_EN 
            
            FROM TEL_MEASURING_UNIT
            
            WHERE SELLER_ID = :pSellerId and STATUS = 'Y' {searchClause}
            ORDER BY ID DESC
            OFFSET :pOffset ROWS FETCH NEXT :pPageSize ROWS ONLY";
          

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;

                    
                    cmd.Parameters.Add("pSellerId", OracleDbType.Varchar2).Value = sellerId;

                    // pSearch is added only when the search clause was added to the SQL, so the
                    // parameter set always matches the placeholders in the text.
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        cmd.Parameters.Add("pSearch", OracleDbType.Varchar2).Value = "%" + search.ToUpper() + "%";
                    }

                    cmd.Parameters.Add("pOffset", OracleDbType.Int32).Value = offset;
                    cmd.Parameters.Add("pPageSize", OracleDbType.Int32).Value = pageSize;

                    conn.Open();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new UnitItem
                            {
                                Id = Convert.ToInt32(reader["ID"]),
                                UnitNameAr = reader["UNIT_NAME"]?.ToString(),
                                UnitNameEn = reader["UNIT_NAME_EN"]?.ToString()
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On error a message box is shown and whatever rows were read before the failure
                // are returned, often an empty list.
                MessageBox.Show("Database Error: " + ex.Message);
            }

            return list;
        }
        public UnitItem GetUnitById(int unitId)
        {
            // There is no STATUS filter here, so a soft-deleted unit can still be loaded by its
            // id.
            string sql = @"SELECT ID, UNIT_NAME, UNIT_NAME_EN
                   FROM TEL_MEASURING_UNIT 
                   WHERE ID = :pId";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;
                    cmd.Parameters.Add("pId", OracleDbType.Int32).Value = unitId;

                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new UnitItem
                            {
                                Id = Convert.ToInt32(reader["ID"]),
                                UnitNameAr = reader["UNIT_NAME"]?.ToString(),
                                UnitNameEn = reader["UNIT_NAME_EN"]?.ToString()
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            // Reached only when no row matches, so callers get null for an unknown id; database
            // errors are rethrown above instead.
            return null;
        }

        /// <summary>
        /// Reports whether another active unit of the seller already has this name, compared
        /// case-insensitively. Soft-deleted units are ignored, so their names can be reused.
        /// </summary>
        public bool IsUnitNameExists(string UnitName, int sellerId,bool _isEditMode,int? pId=null)
        {
            
            // In edit mode the unit being edited is excluded by ID != :pId, so saving a unit with
            // its own unchanged name is not treated as a duplicate. Edit mode without an id falls
            // through to the plain add check.
            if (_isEditMode && pId.HasValue)
            {
                string sqlEdit = "SELECT COUNT(*) FROM TEL_MEASURING_UNIT WHERE UPPER(UNIT_NAME) = UPPER(:pName) AND SELLER_ID = :sId AND STATUS = 'Y' AND ID != :pId";
                try
                {
                    using (var conn = new OracleConnection(ConnectionString))
                    using (var cmd = new OracleCommand(sqlEdit, conn))
                    {
                        // BindByName is not set, so parameters bind by position; they are added in
                        // the order pName, sId, pId to match the placeholders, and reordering
                        // these lines would swap the values.
                        cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = UnitName;
                        cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;
                        cmd.Parameters.Add("pId", OracleDbType.Int32).Value = pId.Value;
                        conn.Open();
                        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                }
                catch { return false; }
            }

            // For Add: Check if name exists for this seller
            string sqlCheck = "SELECT COUNT(*) FROM TEL_MEASURING_UNIT WHERE UPPER(UNIT_NAME) = UPPER(:pName) AND SELLER_ID = :sId AND STATUS = 'Y'";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sqlCheck, conn))
                {
                    cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = UnitName;
                    cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;

                    conn.Open();
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch { return false; }

         }
       


        /// <summary>
        /// Inserts an active unit and reports whether a row was written. The seller is taken from
        /// UserSession.SellerId, not from the passed UnitItem, and RETURNING fills the outId output
        /// parameter with the generated ID.
        /// </summary>
        public bool InsertUnit(UnitItem unit)
        {
            string sql = @"INSERT INTO TEL_MEASURING_UNIT (
                 UNIT_NAME, 
                 UNIT_NAME_EN, 
                 STATUS,
                    SELLER_ID
            ) VALUES (
                 :pArName, 
                 :pEnName, 
                 'Y',
                 :pSellerId
                 
            ) RETURNING ID INTO :outId";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;

                  
                    cmd.Parameters.Add("pArName", OracleDbType.Varchar2).Value = unit.UnitNameAr;
                    cmd.Parameters.Add("pEnName", OracleDbType.Varchar2).Value = unit.UnitNameEn;
                    cmd.Parameters.Add("pSellerId", OracleDbType.Int32).Value = UserSession.SellerId;

                    var outIdParam = new OracleParameter("outId", OracleDbType.Int32, ParameterDirection.Output);
                    cmd.Parameters.Add(outIdParam);

                    conn.Open();
                    var rowsAffected = cmd.ExecuteNonQuery();

                    int actualId = int.Parse(outIdParam.Value.ToString());

                    // Exceptions are not caught here, so a database error reaches the caller
                    // instead of a false result.
                    return rowsAffected > 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Only the two names are updated; status and seller are left as they are. It returns false
        /// both when no row has the id and when the update throws.
        /// </summary>
        public bool UpdateUnit(UnitItem unit)
        {
            string sql = @"UPDATE TEL_MEASURING_UNIT 
            SET UNIT_NAME = :pArName, 
                UNIT_NAME_EN = :pEnName
                
            WHERE ID = :pId";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;

                    cmd.Parameters.Add("pArName", OracleDbType.Varchar2).Value = unit.UnitNameAr;
                    cmd.Parameters.Add("pEnName", OracleDbType.Varchar2).Value = unit.UnitNameEn;
                    cmd.Parameters.Add("pId", OracleDbType.Int32).Value = unit.Id;

                    conn.Open();
                    int rowsAffected = cmd.ExecuteNonQuery();
                    return rowsAffected > 0;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Deletion is soft: STATUS becomes 'N', so the unit drops out of the STATUS = 'Y' lists,
        /// counts and duplicate checks while its row and ID remain.
        /// </summary>
        public bool DeleteUnit(int unitId)
        {
            string sql = "update TEL_MEASURING_UNIT set STATUS = 'N' WHERE ID = :pId";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {

                    cmd.Parameters.Add("pId", OracleDbType.Int32).Value = unitId;
                    conn.Open();
                    int rowsAffected = cmd.ExecuteNonQuery();
                    return rowsAffected > 0;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether the user has at least one MAC row with IS_ACTIVE = 'Y'. Database errors
        /// are reported as false, the same as having no active device.
        /// </summary>
        public bool IsMacExists(int? userId = null)
        {
           
            string sqlCheck = "SELECT COUNT(*) FROM TEL_USER_MAC WHERE USER_ID = :sId AND IS_ACTIVE = 'Y'";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sqlCheck, conn))
                {
                    cmd.Parameters.Add("sId", OracleDbType.Int32).Value = userId;

                    conn.Open();
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Copies all of the user's MAC rows into TEL_USER_MAC_HISTORY with the current timestamp
        /// and then deletes them, inside one transaction so the copy and the delete are kept or
        /// undone together. It returns false when the user has no MAC rows to copy.
        /// </summary>
        public bool InsertDeregistRequest( int userId )
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // The copy takes every MAC row of the user, active or not, so the delete
                        // below removes exactly the rows that were archived.
                        string sqlInsert = @"
            INSERT INTO TEL_USER_MAC_HISTORY (MAC, USER_ID, CREATE_DATE)
            SELECT MAC_ADD, USER_ID, SYSTIMESTAMP 
            FROM TEL_USER_MAC 
            WHERE USER_ID = :pUserId";

                        using (var cmdInsert = new OracleCommand(sqlInsert, conn))
                        {
                            cmdInsert.Parameters.Add("pUserId", OracleDbType.Int32).Value = userId;
                            // The delete runs only after at least one row was archived; with zero
                            // rows copied the transaction is rolled back and nothing changes.
                            if (cmdInsert.ExecuteNonQuery() > 0)
                            {
                                string sqlDelete = "DELETE FROM TEL_USER_MAC WHERE USER_ID = :pUserId";

                                using (var cmdDelete = new OracleCommand(sqlDelete, conn))
                                {
                                    cmdDelete.Parameters.Add("pUserId", OracleDbType.Int32).Value = userId;

                                    cmdDelete.ExecuteNonQuery();

                                    transaction.Commit();
                                    return true;
                                }
                            }
                            else
                            {
                                transaction.Rollback();
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On any error the work is rolled back, and a new Exception is thrown
                        // whose message is a fixed Arabic prefix followed by the original error
                        // message.
                        transaction.Rollback();
                        throw new Exception("حدث خطأ أثناء إلغاء تسجيل الجهاز: " + ex.Message);
                    }
                }
            }
        }

    }
}
