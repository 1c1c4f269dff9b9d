/*
 * Reads and writes the Oracle tables behind products, measuring units, invoice and movement-order
 * print tracking, user device (MAC) registration and app version control. Each method opens its
 * own OracleConnection from ConnectionString, runs parameterized SQL and disposes the connection,
 * command and reader before returning, so no database state is shared between calls. Unit
 * management works as a set: GetUnitCount and GetUnitPaged build the same optional search filter
 * so a count and its pages agree, and IsUnitNameExists serves as the duplicate-name check ahead of
 * InsertUnit or UpdateUnit. DeleteUnit only flips STATUS to 'N', and the unit listing, count and
 * duplicate queries keep just STATUS = 'Y' rows.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Loads one seller's active products sorted by name, reading columns by position, so the
        /// SELECT column order must match the ordinal reads below. A null name or code becomes an
        /// empty string, while ID, CATEGORY_ID and SELLER_ID are read with GetInt32 and no null
        /// check.
        /// </summary>
        public async Task<List<Tel_product_Detail>> GetAllProductsAsync(int sellerId)
        {
            List<Tel_product_Detail> products = new List<Tel_product_Detail>();
            string query = @"SELECT ID, PRODUCT_NAME, CATEGORY_ID, SELLER_ID, PRODUCT_CODE 
                FROM TEL_PRODUCT 
                WHERE SELLER_ID = :sellerId and STATUS = 'Y'
                ORDER BY PRODUCT_NAME";

            // The using declarations dispose the reader, command and connection in reverse order
            // when the method exits, including when an exception is thrown.
            using var conn = new OracleConnection(ConnectionString);
            using var cmd = new OracleCommand(query, conn);

            // OracleCommand binds by position unless BindByName is set, which works here because
            // the statement has exactly one placeholder.
            cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                products.Add(new Tel_product_Detail
                {
                    Id = reader.GetInt32(0),
                    ProductName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    CategoryId = reader.GetInt32(2),
                    SellerId = reader.GetInt32(3),
                    ProductCode = reader.IsDBNull(4) ? string.Empty : reader.GetString(4)
                });
            }
            return products;
        }



        /// <summary>
        /// Because of the left join, a unit appears once for each product whose UNIT column points
        /// at it, and once with ProductId 0 when no product uses it. For example, a unit used by
        /// products 5 and 9 yields two UnitItems with the same Id and ProductIds 5 and 9. The join
        /// matches only t2.unit to t1.id, so it ignores the product's own status and seller.
        /// </summary>
        public async Task<List<UnitItem>> GetAllUnitsAsync(int sellerId)
        {
            List<UnitItem> units = new List<UnitItem>();
            string query = @"select t1.ID,t2.id PRODUCT_ID, t1.UNIT_NAME UNIT_NAME_AR, t1.UNIT_NAME_EN from tel_measuring_unit t1
            left join tel_product t2 on t2.unit = t1.id
            where t1.seller_id = :sellerId and t1.STATUS = 'Y'";

            using var conn = new OracleConnection(ConnectionString);
            using var cmd = new OracleCommand(query, conn);

            cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // The Arabic name is read with GetString and no null check, while a null English
                // name becomes an empty string.
                units.Add(new UnitItem
                {
                    Id = reader.GetInt32(0),
                    ProductId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    UnitNameAr = reader.GetString(2),
                    UnitNameEn = reader.IsDBNull(3) ? "" : reader.GetString(3)
                });
            }
            return units;
        }

        /// <summary>
        /// Increments the invoice's PRINT_COUNT. NVL turns a null count into 0, so the first print
        /// stores 1. If no invoice has that ID, nothing is updated and no error is raised.
        /// </summary>
        public void UpdateInvoicePrintCount(int invoiceId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new OracleCommand(@"
     UPDATE TEL_INVOICE 
     SET PRINT_COUNT = NVL(PRINT_COUNT, 0) + 1 
     WHERE ID = :invoiceId
 ", conn))
                {
                    // This Add(name, value) overload infers the Oracle type from the int, and
                    // positional binding feeds it to the single placeholder.
                    cmd.Parameters.Add(":invoiceId", invoiceId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets the invoice's PRINT_COPY flag to 'N' whatever its previous value, so repeated calls
        /// leave the same result.
        /// </summary>
        public void UpdateInvoicePrintCopy(int invoiceId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new OracleCommand(@"
                   UPDATE TEL_INVOICE 
                  SET PRINT_COPY = 'N'
                  WHERE ID = :invoiceId
                   ", conn))
                {
                    cmd.Parameters.Add(":invoiceId", invoiceId);
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// On movement orders, PRINT_COPY is a numeric counter rather than the invoice's 'N' flag.
        /// NVL maps null to 0, so the first call stores 1. GetMovementOrderForPrint reads this
        /// column back as an Int32.
        /// </summary>
        public void UpdateMoveOrderPrintCopy(int orderId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new OracleCommand(@"
                   UPDATE TEL_MOVEMENT_ORDER 
                  SET PRINT_COPY = NVL(PRINT_COPY, 0) + 1 
                   WHERE ID = :id
                   ", conn))
                {
                    cmd.Parameters.Add(":id", orderId);
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Looks up an invoice by its number. When no row matches, it returns a new TelInvoice with
        /// default property values rather than null, so callers have to inspect the fields to
        /// detect a miss. When several rows match, each one overwrites the previous, and with no
        /// ORDER BY it is undefined which row comes last.
        /// </summary>
        public TelInvoice GetInvoiceByNO(string invoiceNo)
        {
            TelInvoice invoice = new TelInvoice();
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                using (var cmd = new OracleCommand(@"
     SELECT ID, CREATE_DATE, STATUS
     FROM TEL_INVOICE
     WHERE INVOICE_NO = :invoiceNo", conn))
                {
                    cmd.Parameters.Add("invoiceNo", invoiceNo);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Casting CREATE_DATE to DateTimeOffset requires the provider to
                            // return that type for the column. .DateTime keeps the clock time and
                            // drops the offset. A null CREATE_DATE is DBNull, and the cast throws
                            // InvalidCastException.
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







        /// <summary>
        /// Counts a seller's active units, optionally filtered by a search term. A search for "kg"
        /// becomes the pattern "%KG%" and is compared against UNIT_NAME and UPPER(UNIT_NAME_EN).
        /// Any exception returns 0, which looks the same to the caller as having no units. The
        /// filter text matches GetUnitPaged so the page count lines up with the pages.
        /// </summary>
        public int GetUnitCount(string sellerId, string search = "")
        {
            string searchFilter = string.IsNullOrWhiteSpace(search)
                ? ""
                : " AND (UNIT_NAME LIKE :pSearch OR UPPER(UNIT_NAME_EN) LIKE :pSearch)";

            string query = "SELECT COUNT(*) FROM TEL_MEASURING_UNIT " +
                           "WHERE SELLER_ID = :pSellerId AND STATUS = 'Y' " + searchFilter;

            try
            {
                using var conn = new OracleConnection(ConnectionString);
                using var cmd = new OracleCommand(query, conn);
                // BindByName is required because :pSearch appears twice in the filter. With name
                // binding, one added parameter feeds both placeholders. Positional binding would
                // need a value for each occurrence.
                cmd.BindByName = true;

                cmd.Parameters.Add("pSellerId", OracleDbType.Varchar2).Value = sellerId;
                if (!string.IsNullOrWhiteSpace(search))
                    cmd.Parameters.Add("pSearch", OracleDbType.Varchar2).Value = "%" + search.ToUpper() + "%";

                conn.Open();
                object result = cmd.ExecuteScalar();
                // COUNT(*) always returns one row, so the result is 0 rather than null when
                // nothing matches.
                return result != null ? Convert.ToInt32(result) : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Page numbers start at 1. Page 3 with a page size of 20 gives an offset of 40, so rows 41
        /// to 60 come back in descending ID order. Search works the same way as in GetUnitCount.
        /// </summary>
        public List<UnitItem> GetUnitPaged(string sellerId, int pageNumber, int pageSize, string search = "")
        {
            int offset = (pageNumber - 1) * pageSize;
            List<UnitItem> list = new List<UnitItem>();

            string searchFilter = string.IsNullOrWhiteSpace(search)
                ? ""
                : " AND (UNIT_NAME LIKE :pSearch OR UPPER(UNIT_NAME_EN) LIKE :pSearch)";

            // The search filter is concatenated inside the WHERE clause and before ORDER BY, so
            // the OFFSET and FETCH clauses always close the statement. The embedded \r\n sequences
            // only add line breaks.
            string query = "SELECT ID, UNIT_NAME, UNIT_NAME_EN \r\n            \r\n            FROM TEL_MEASURING_UNIT\r\n            \r\n            WHERE SELLER_ID = :pSellerId and STATUS = 'Y' " + searchFilter + @"
            ORDER BY ID DESC
            OFFSET :pOffset ROWS FETCH NEXT :pPageSize ROWS ONLY";

            try
            {
                using var conn = new OracleConnection(ConnectionString);
                using var cmd = new OracleCommand(query, conn);
                cmd.BindByName = true;

                cmd.Parameters.Add("pSellerId", OracleDbType.Varchar2).Value = sellerId;
                if (!string.IsNullOrWhiteSpace(search))
                    cmd.Parameters.Add("pSearch", OracleDbType.Varchar2).Value = "%" + search.ToUpper() + "%";
                // With BindByName on, the order of these Add calls does not have to follow the
                // order of the placeholders.
                cmd.Parameters.Add("pOffset", OracleDbType.Int32).Value = offset;
                cmd.Parameters.Add("pPageSize", OracleDbType.Int32).Value = pageSize;

                conn.Open();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new UnitItem
                    {
                        Id = Convert.ToInt32(reader["ID"]),
                        UnitNameAr = reader["UNIT_NAME"]?.ToString(),
                        UnitNameEn = reader["UNIT_NAME_EN"]?.ToString(),
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure shows a message box and returns whatever rows were read before the
                // error, often an empty list, instead of throwing.
                MessageBox.Show("Database Error: " + ex.Message);
            }
            return list;
        }


        /// <summary>
        /// Returns the unit with the given ID, or null when there is no such row. There is no
        /// STATUS filter, so units marked 'N' are returned too. The catch rethrows, so exceptions
        /// reach the caller unchanged.
        /// </summary>
        public UnitItem GetUnitById(int unitId)
        {
            string query = @"SELECT ID, UNIT_NAME, UNIT_NAME_EN
                   FROM TEL_MEASURING_UNIT 
                   WHERE ID = :pId";

            try
            {
                using var conn = new OracleConnection(ConnectionString);
                using var cmd = new OracleCommand(query, conn);
                cmd.BindByName = true;

                cmd.Parameters.Add("pId", OracleDbType.Int32).Value = unitId;

                conn.Open();
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new UnitItem
                    {
                        Id = Convert.ToInt32(reader["ID"]),
                        UnitNameAr = reader["UNIT_NAME"]?.ToString(),
                        UnitNameEn = reader["UNIT_NAME_EN"]?.ToString(),
                    };
                }
            }
            catch (Exception)
            {
                throw;
            }
            return null;
        }



        /// <summary>
        /// Checks case-insensitively whether the seller already has an active unit with this name.
        /// In edit mode with an ID, the unit being edited is excluded, so saving it with its own
        /// name is not a duplicate. If _isEditMode is true but pId is null, the insert branch runs.
        /// Any exception returns false, which the caller reads as "no duplicate".
        /// </summary>
        public bool IsUnitNameExists(string UnitName, int sellerId, bool _isEditMode, int? pId = null)
        {
            // هل هذا تعديل؟ إذا كان التعديل نمرر الـ ID الخاص بالوحدة التي نعدل عليها
            if (_isEditMode && pId.HasValue)
            {
                // BindByName is not set, so parameters bind by position and must be added in
                // placeholder order: pName, sId, then pId.
                string query = "SELECT COUNT(*) FROM TEL_MEASURING_UNIT WHERE UPPER(UNIT_NAME) = UPPER(:pName) AND SELLER_ID = :sId AND STATUS = 'Y' AND ID != :pId";
                try
                {
                    using var conn = new OracleConnection(ConnectionString);
                    using var cmd = new OracleCommand(query, conn);
                    cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = UnitName;
                    cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;
                    cmd.Parameters.Add("pId", OracleDbType.Int32).Value = pId.Value; // استثناء الوحدة الحالية

                    conn.Open();
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
                catch { return false; }
            }
            else // هل هذا إضافة جديد؟
            {
                // Same positional binding as the edit branch: pName first, then sId.
                string query = "SELECT COUNT(*) FROM TEL_MEASURING_UNIT WHERE UPPER(UNIT_NAME) = UPPER(:pName) AND SELLER_ID = :sId AND STATUS = 'Y'";
                try
                {
                    using var conn = new OracleConnection(ConnectionString);
                    using var cmd = new OracleCommand(query, conn);
                    cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = UnitName;
                    cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;

                    conn.Open();
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
                catch { return false; }
            }
        }


        /// <summary>
        /// Inserts a new active unit, taking the seller from UserSession.SellerId and ignoring any
        /// seller on the UnitItem. RETURNING ID INTO :outId puts the generated key into the Output
        /// parameter. Returns true when a row was inserted, and exceptions propagate to the caller.
        /// </summary>
        public bool InsertUnit(UnitItem unit)
        {
            string query = @"INSERT INTO TEL_MEASURING_UNIT (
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
                using var conn = new OracleConnection(ConnectionString);
                using var cmd = new OracleCommand(query, conn);
                cmd.BindByName = true;

                cmd.Parameters.Add("pArName", OracleDbType.Varchar2).Value = unit.UnitNameAr;
                cmd.Parameters.Add("pEnName", OracleDbType.Varchar2).Value = unit.UnitNameEn;
                cmd.Parameters.Add("pSellerId", OracleDbType.Int32).Value = UserSession.SellerId;

                var outIdParam = new OracleParameter("outId", OracleDbType.Int32) { Direction = ParameterDirection.Output };
                cmd.Parameters.Add(outIdParam);

                conn.Open();
                int result = cmd.ExecuteNonQuery();
                // The output value comes back as a provider type, so it goes through ToString and
                // int.Parse to become an int.
                int newId = int.Parse(outIdParam.Value.ToString());

                return result > 0;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Changes only the two names by ID, leaving seller and status unchanged. There is no
        /// STATUS filter, so a unit marked 'N' can still be renamed. Returns false both when no row
        /// has that ID and when any exception occurs.
        /// </summary>
        public bool UpdateUnit(UnitItem unit)
        {
            string query = @"UPDATE TEL_MEASURING_UNIT 
            SET UNIT_NAME = :pArName, 
                UNIT_NAME_EN = :pEnName
                
            WHERE ID = :pId";
            try
            {
                using var conn = new OracleConnection(ConnectionString);
                using var cmd = new OracleCommand(query, conn);
                cmd.BindByName = true;

                cmd.Parameters.Add("pArName", OracleDbType.Varchar2).Value = unit.UnitNameAr;
                cmd.Parameters.Add("pEnName", OracleDbType.Varchar2).Value = unit.UnitNameEn;

                cmd.Parameters.Add("pId", OracleDbType.Int32).Value = unit.Id;

                conn.Open();
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception)
            {

                return false;
            }

        }


        /// <summary>
        /// Soft-deletes a unit by setting STATUS to 'N', so the row remains and GetUnitById still
        /// finds it. Returns true whenever the ID exists, even if the unit was already 'N'. Returns
        /// false on errors.
        /// </summary>
        public bool DeleteUnit(int unitId)
        {
            string query = "update TEL_MEASURING_UNIT set STATUS = 'N' WHERE ID = :pId";
            try
            {
                using var conn = new OracleConnection(ConnectionString);

                using var cmd = new OracleCommand(query, conn);
                cmd.Parameters.Add("pId", OracleDbType.Int32).Value = unitId;

                conn.Open();
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Returns true when the user has at least one active MAC row. A null userId binds a null,
        /// and USER_ID = NULL never matches, so the result is false. Exceptions also return false.
        /// </summary>
        public bool IsMacExists(int? userId = null)
        {
            string query = "SELECT COUNT(*) FROM TEL_USER_MAC WHERE USER_ID = :sId AND IS_ACTIVE = 'Y'";
            try
            {
                using var conn = new OracleConnection(ConnectionString);
                using var cmd = new OracleCommand(query, conn);
                cmd.Parameters.Add("sId", OracleDbType.Int32).Value = userId;
                conn.Open();
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch { return false; }
        }


        /// <summary>
        /// Deregisters a user's device inside one transaction. It copies the user's TEL_USER_MAC
        /// rows, active or not, into the history table with the current timestamp, then deletes
        /// them, so either both steps take effect or neither does. If there was nothing to archive,
        /// it rolls back and returns false.
        /// </summary>
        public bool InsertDeregistRequest(int userId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // 1. الأرشفة: 
                        // نسحب بيانات ارتباط الجهاز الحالي للمستخدم المحدد إلى جدول الأرشيف
                        string archiveQuery = @"
            INSERT INTO TEL_USER_MAC_HISTORY (MAC, USER_ID, CREATE_DATE)
            SELECT MAC_ADD, USER_ID, SYSTIMESTAMP 
            FROM TEL_USER_MAC 
            WHERE USER_ID = :pUserId";

                        using (var archCmd = new OracleCommand(archiveQuery, conn))
                        {

                            archCmd.Parameters.Add("pUserId", OracleDbType.Int32).Value = userId;

                            // التحقق من وجود بيانات تمت أرشفتها
                            int archivedRows = archCmd.ExecuteNonQuery();

                            // The delete runs only after the archive reports copied rows, so no
                            // binding is removed without a history record.
                            if (archivedRows > 0)
                            {
                                // 2. الحذف: حذف الارتباط الحالي للمستخدم الحالي
                                string deleteQuery = "DELETE FROM TEL_USER_MAC WHERE USER_ID = :pUserId";

                                using (var delCmd = new OracleCommand(deleteQuery, conn))
                                {
                                    delCmd.Parameters.Add("pUserId", OracleDbType.Int32).Value = userId;

                                    delCmd.ExecuteNonQuery();
                                    // Commit happens only after the delete succeeds. If the delete
                                    // throws, the catch rolls back, which also undoes the archive
                                    // insert.
                                    trans.Commit();
                                    return true;
                                }
                            }
                            else
                            {
                                // لا يوجد ارتباط لحذفه أصلاً، ننهي العملية
                                trans.Rollback();
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        // The rethrown exception carries the original message text after an Arabic
                        // prefix. The original exception is not attached as InnerException.
                        throw new Exception("حدث خطأ أثناء إلغاء تسجيل الجهاز: " + ex.Message);
                    }
                }
            }
        }




        /// <summary>
        /// Reads the newest version-control row, meaning the one with the highest id. Null columns
        /// get per-field defaults: "1.0.0" for the versions, an empty URL and "N" for maintenance.
        /// When the table is empty or the query fails, it returns a fallback with
        /// MIN_REQUIRED_VERSION "1.0.5" and IS_MAINTENANCE "N", leaving the other properties at
        /// their defaults.
        /// </summary>
        public async Task<VersionControlInfo> GetVersionControlAsync()
        {
            string sql = @"SELECT CURRENT_VERSION, MIN_REQUIRED_VERSION, UPDATE_URL, IS_MAINTENANCE 
                   FROM TEL_APP_VERSION_CONTROL order by id desc
                   FETCH FIRST 1 ROWS ONLY";

            using (var conn = new OracleConnection(ConnectionString))
            {
                try
                {
                    await conn.OpenAsync();
                    using (var cmd = new OracleCommand(sql, conn))
                    {
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                return new VersionControlInfo
                                {
                                    CURRENT_VERSION = reader.IsDBNull(0) ? "1.0.0" : reader.GetString(0),
                                    MIN_REQUIRED_VERSION = reader.IsDBNull(1) ? "1.0.0" : reader.GetString(1),
                                    UPDATE_URL = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                    IS_MAINTENANCE = reader.IsDBNull(3) ? "N" : reader.GetString(3)
                                };
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // في حالة الخطأ في الاتصال، نعطي قيم افتراضية آمنة لتجنب توقف الموظف
                }
            }

            // قيم افتراضية في حال فشل القراءة من الجدول
            return new VersionControlInfo { MIN_REQUIRED_VERSION = "1.0.5", IS_MAINTENANCE = "N" };
        }










        /// <summary>
        /// Builds a print model from a view that returns one row per item line, with the header
        /// columns repeated on every row. The first row fills the header once, and every row, the
        /// first included, adds an item line. Returns null when the order has no rows. Header text
        /// columns use ToString, which turns DBNull into an empty string, while the numeric and
        /// date reads throw on DBNull.
        /// </summary>
        public MovementOrderPrintModel GetMovementOrderForPrint(int orderId)
        {
            MovementOrderPrintModel model = null;

            using (var connection = new OracleConnection(ConnectionString))
            {
                string sql = "SELECT * FROM V_MOVE_ORDER_DETAIL WHERE ORDER_ID = :id";

                using (var command = new OracleCommand(sql, connection))
                {
                    // The OracleParameter(name, value) constructor infers the Oracle type from the
                    // int value.
                    command.Parameters.Add(new OracleParameter("id", orderId));

                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // تعبئة بيانات الرأس (Header) مرة واحدة عند أول صف
                            if (model == null)
                            {
                                model = new MovementOrderPrintModel
                                {
                                    OrderId = Convert.ToInt32(reader["ORDER_ID"]),
                                    CreateDate = reader.GetDateTime(reader.GetOrdinal("CREATE_DATE")),
                                    CarNo = reader["CAR_NO"].ToString(),
                                    TrailerNo = reader["TRAILER_NO"].ToString(),
                                    OrderNote = reader["ORDER_NOTE"].ToString(),
                                    SellerTin = reader["SELLER_TIN"].ToString(),
                                    SellerName = reader["SELLER_NAME"].ToString(),
                                    SellerAddress = reader["ADDRESS"].ToString(),
                                    TotalOrderQty = Convert.ToDecimal(reader["TOTAL_ORDER_QTY"]),
                                    PrintCopy = Convert.ToInt32(reader["PRINT_COPY"]),
                                    FullName = reader["FULL_NAME"].ToString(),

                                    // بيانات الوجهة (إلى)
                                    ToSailpointName = reader["TO_SALEPOINT_NAME"].ToString(),
                                    StateName = reader["STATE_NAME"].ToString(),
                                    CityName = reader["CITY_NAME"].ToString(),
                                    ToSalepointAddress = reader["TO_SALEPOINT_ADDRESS"].ToString(),

                                    // بيانات المصدر (من)
                                    FromSalepointName = reader["FROM_SALEPOINT_NAME"].ToString(),
                                    FromStateName = reader["FROM_STATE_NAME"].ToString(),
                                    FromCityName = reader["FROM_CITY_NAME"].ToString(),
                                    FromSalepointAddress = reader["FROM_SALEPOINT_ADDRESS"].ToString()
                                };
                            }

                            // إضافة صف الصنف
                            model.Items.Add(new MovementOrderLine
                            {
                                ProductId = Convert.ToInt32(reader["PRODUCT_ID"]),
                                ProductName = reader["PRODUCT_NAME"].ToString(),
                                UnitName = reader["UNIT_NAME"].ToString(),
                                Quantity = Convert.ToDecimal(reader["QUANTITY"])
                            });
                        }
                    }
                }
            }
            // PrintCopy holds whatever counter value is stored when this runs. Whether
            // UpdateMoveOrderPrintCopy is called before or after this read decides which number
            // gets printed.
            return model;
        }
    }
}
