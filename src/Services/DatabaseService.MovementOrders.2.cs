/*
 * Reads and writes Oracle data for the terminal's dashboard, invoice lists, invoice change
 * requests and goods movement orders. Every method opens its own OracleConnection from
 * ConnectionString and disposes it before returning, so nothing is kept between calls apart from
 * that string and the session user id read in SaveFullMovementOrder. Read methods build a SQL text
 * with bound parameters, run it and map each row into a model object. The multi-step writes
 * (saving or updating a movement order, and submitting an invoice request) run on one local
 * transaction, so either every statement commits or all are rolled back and the error is thrown
 * again.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

// 👇 تعريف الـ Alias هنا في الأعلى (خارج الكلاس)
using Helper = taxpayer_terminal.Helpers.taxpayer_terminal.Helpers.UserSession;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        //========================================= Dashboard Methants =====================================

        // 🔹 GET RECENT INVOICES FOR DASHBOARD
        public async Task<List<RecentInvoice>> GetRecentInvoices(string sellerId, string role, string userId = null)
        {
            // Returns at most five invoices created in the current calendar month, newest first,
            // for the dashboard. An invoice issuer with no user id gets an empty list at once, so
            // an issuer is never shown other users' invoices.
            var list = new List<RecentInvoice>();
            if (role == "invoice_issuer" && string.IsNullOrWhiteSpace(userId))
            {
                return list;
            }

            // Any failure, including a failed open, is rethrown as a plain Exception that carries
            // only the Oracle message text, without the original exception attached as inner
            // exception.
            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                {
                    await conn.OpenAsync();

                    // تجميع شروط الفلترة بأمان ومنع تضارب الربط
                    var conditions = new List<string>();
                    // Only these three statuses count as recent. PEND_REPRINT is the status that
                    // SubmitInvoiceRequest writes when the request type is REPRINT.
                    conditions.Add("(t2.STATUS = N'ISSUED' OR t2.STATUS = N'OFFLINE' OR t2.STATUS = N'PEND_REPRINT')");

                    // This command keeps the default positional binding, so parameters must be
                    // added in the same order their placeholders appear in the SQL. p_seller is
                    // always added before p_user, matching the order of the conditions.
                    var parameters = new List<OracleParameter>();

                    // A blank seller id adds no seller filter, so invoices from all sellers in the
                    // month are considered.
                    if (!string.IsNullOrWhiteSpace(sellerId))
                    {
                        conditions.Add("t2.SALER_ID = :p_seller");
                        parameters.Add(new OracleParameter("p_seller", sellerId));
                    }

                    // The user filter applies only to the invoice_issuer role. Any other role sees
                    // every invoice for the seller.
                    if (role == "invoice_issuer" && !string.IsNullOrWhiteSpace(userId))
                    {
                        conditions.Add("t2.USER_ID = :p_user");
                        parameters.Add(new OracleParameter("p_user", userId));
                    }
                    // These two bounds cover the whole current month: from midnight on its first
                    // day up to, but not including, the first day of the next month.
                    conditions.Add("t2.CREATE_DATE >= TRUNC(SYSDATE, 'MONTH')");
                    conditions.Add("t2.CREATE_DATE < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");
                    // Invoices with no detail rows are skipped. So is any invoice whose INVOICE_NO
                    // appears on two or more rows anywhere in TEL_INVOICE, not only within the
                    // seller. If two rows share a number, both are left out.
                    string sql = @"
      SELECT t2.BUYER_NAME, t2.TOTAL_DIS, t2.CREATE_DATE,
       NVL(c.SYMBOL, 'ج.س') as CURR_SYMBOL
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
      ORDER BY t2.CREATE_DATE DESC 
      FETCH FIRST 5 ROWS ONLY";

                    using (var cmd = new OracleCommand(sql, conn))
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var invoice = new RecentInvoice();

                                // DisplayAmount is built from the amount and the currency symbol.
                                // A null TOTAL_DIS is treated as zero.
                                invoice.CustomerName = reader["BUYER_NAME"]?.ToString() ?? "عميل غير معروف";

                                // معالجة المبلغ كـ Double ( decimal.TryParse يفضل في حالات مشابهة لمنع الأخطاء العشرية)
                                double amount = reader["TOTAL_DIS"] != DBNull.Value ? Convert.ToDouble(reader["TOTAL_DIS"]) : 0.0;
                                invoice.TotalAmount = amount;

                                string currSymbol = reader["CURR_SYMBOL"]?.ToString() ?? "ج.س";
                                // N2 gives two decimals with group separators, so 1234.5 with
                                // symbol X becomes "1,234.50 X". The separators depend on the
                                // current culture.
                                invoice.DisplayAmount = $"{amount:N2} {currSymbol}";


                                // معالجة التاريخ
                                if (reader["CREATE_DATE"] != DBNull.Value)
                                {
                                    // CREATE_DATE is read as a DateTimeOffset. Taking .DateTime
                                    // keeps the clock time and drops the offset.
                                    var dtOffset = reader.GetFieldValue<System.DateTimeOffset>(reader.GetOrdinal("CREATE_DATE"));
                                    invoice.InvoiceDate = dtOffset.DateTime;
                                }
                                else
                                {
                                    // A null creation date falls back to the local time when the
                                    // row is read.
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
                throw new Exception("Oracle Error: " + ex.Message);
            }
            return list;
        }

        /// <summary>
        /// Produces one summary record of this month's movement orders: distinct order ids,
        /// distinct destination points and distinct car numbers. Issuers get an empty list.
        /// </summary>
        public List<GoodsMovementRecord> GetMonthlyGoodsMovements(string sellerId, string role)
        {
            var records = new List<GoodsMovementRecord>();


            // Unlike GetRecentInvoices, this role check ignores case and surrounding spaces, so "
            // Invoice_Issuer " also returns empty. A null role becomes an empty string and
            // continues to the query.
            if ((role?.ToLower().Trim() ?? "") == "invoice_issuer")
            {
                return records;
            }


            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                {
                    conn.Open();


                    var conditions = new List<string>();
                    var parameters = new List<OracleParameter>();


                    // With a blank seller id, the counts cover all sellers' orders for the month.
                    if (!string.IsNullOrWhiteSpace(sellerId))
                    {
                        conditions.Add("t2.seller_id = :p_seller");
                        parameters.Add(new OracleParameter("p_seller", sellerId));
                    }

                    conditions.Add("t2.create_date >= TRUNC(SYSDATE, 'MONTH')");
                    conditions.Add("t2.create_date < ADD_MONTHS(TRUNC(SYSDATE, 'MONTH'), 1)");

                    // The month bounds are always added, so the clause is never empty in practice.
                    // The empty branch only applies if those lines are removed.
                    string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";


                    // An aggregate query with no GROUP BY always returns exactly one row. That
                    // includes months with no orders, where each count is 0, so a successful call
                    // yields a one-element list.
                    using (var cmd = new OracleCommand(@"
            SELECT 
                NVL(COUNT(DISTINCT t2.ID), 0)            AS mov_ord_count,          
                NVL(COUNT(DISTINCT t2.TO_SAILPOTIN), 0)  AS points_count, 
                NVL(COUNT(DISTINCT t2.CAR_NO), 0)        AS car_count           
            FROM TEL_MOVEMENT_ORDER t2
            " + whereClause, conn))
                    {

                        if (parameters.Count > 0)
                        {
                            cmd.Parameters.AddRange(parameters.ToArray());
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                records.Add(new GoodsMovementRecord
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
                // The original exception is reduced to its message inside a new Exception.
                throw new Exception("Oracle Goods Movement Error: " + ex.Message);
            }

            return records;
        }



        // ========================================================================================
        // ======================= Invoices Methants ============================================
        // ========================================================================================

        public List<Models.TelInvoice> GetInvoices(string sellerId, string role, string userId)
        {
            // Maps a role to filters for GetAllMatchingInvoices. The role strings are matched
            // exactly, including case. Any other role, or an issuer without a user id, gets an
            // empty list.
            if (role == "ADMINISTRATOR")
            {
                // GetAllMatchingInvoices ignores a pair whose value is blank, so an administrator
                // with an empty seller id gets invoices from every seller.
                return GetAllMatchingInvoices("SALER_ID", sellerId);
            }
            else if (role == "invoice_issuer" && !string.IsNullOrEmpty(userId))
            {
                return GetAllMatchingInvoices("SALER_ID", sellerId, "USER_ID", userId);
            }
            return new List<Models.TelInvoice>();
        }


        /// <summary>
        /// Builds a filtered invoice query in which every argument is optional. Blank strings and
        /// null dates add no condition. Each row is turned into a TelInvoice by Map, and the
        /// results are sorted newest first. This method has no catch, so Oracle errors reach the
        /// caller unchanged.
        /// </summary>
        public List<Models.TelInvoice> GetAllMatchingInvoices(
            string col1 = null, string val1 = null,
            string col2 = null, string val2 = null,
            string invoiceNoFilter = null, string userFilter = null, string buyerFilter = null, string buyerTinFilter = null, string statusFilter = null,
            DateTime? from = null, DateTime? to = null)
        {

            var list = new List<Models.TelInvoice>();

            // 🔥 استخدام الاتصال الثابت مع Pooling
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open(); // فتح سريع من الـ Pool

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

                // BindByName lets one parameter fill a placeholder used twice, as :invNo and :tin
                // are below. It also means the order in which parameters are added does not
                // matter.
                var cmd = new OracleCommand { Connection = conn, BindByName = true };

                // Column names cannot be bound, so they are placed into the SQL text. The regex
                // allows only a letter or underscore followed by letters, digits or underscores;
                // anything else throws before a query is built. Values are always bound.
                if (!string.IsNullOrWhiteSpace(col1) && !string.IsNullOrWhiteSpace(val1))
                {
                    if (!Regex.IsMatch(col1, "^[A-Za-z_][A-Za-z0-9_]*$"))
                        throw new ArgumentException("Invalid column name.", nameof(col1));
                    sql += $" AND ti.{col1} = :v1";
                    cmd.Parameters.Add("v1", OracleDbType.Varchar2).Value = val1;
                }

                if (!string.IsNullOrWhiteSpace(col2) && !string.IsNullOrWhiteSpace(val2))
                {
                    if (!Regex.IsMatch(col2, "^[A-Za-z_][A-Za-z0-9_]*$"))
                        throw new ArgumentException("Invalid column name.", nameof(col2));
                    sql += $" AND ti.{col2} = :v2";
                    cmd.Parameters.Add("v2", OracleDbType.Varchar2).Value = val2;
                }

                // A contains-match on either the invoice number or the reference: "12" is bound as
                // "%12%". This match and the TIN match are case-sensitive, while the user-name and
                // buyer-name filters compare lowercase.
                if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
                {
                    sql += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                    cmd.Parameters.Add("invNo", OracleDbType.Varchar2).Value = $"%{invoiceNoFilter}%";
                }

                if (!string.IsNullOrWhiteSpace(userFilter))
                {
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
                    // One value is searched in both the tax id and the national id columns.
                    sql += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                    cmd.Parameters.Add("tin", OracleDbType.Varchar2).Value = $"%{buyerTinFilter}%";
                }

                if (!string.IsNullOrWhiteSpace(statusFilter))
                {
                    // Status is an exact match, unlike the text filters above.
                    sql += " AND ti.STATUS = :status";
                    cmd.Parameters.Add("status", OracleDbType.Varchar2).Value = statusFilter;
                }

                if (from.HasValue)
                {
                    sql += " AND ti.CREATE_DATE >= :fromD";
                    // The from value is used as given, including its time of day.
                    cmd.Parameters.Add("fromD", OracleDbType.TimeStamp).Value = from.Value;
                }

                if (to.HasValue)
                {
                    sql += " AND ti.CREATE_DATE < :toD";
                    // The end date is inclusive by day. A to value at 10:30 on some day becomes
                    // midnight at the start of the next day, and the comparison is strict, so
                    // every invoice from that whole day is included.
                    cmd.Parameters.Add("toD", OracleDbType.TimeStamp).Value = to.Value.Date.AddDays(1);
                }

                sql += " ORDER BY ti.CREATE_DATE DESC";

                cmd.CommandText = sql;

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Map reads the current row. The SELECT returns every TEL_INVOICE column
                        // plus the user's full name and the currency code, Arabic name and symbol.
                        list.Add(Map(rd));
                    }
                }
            }

            return list;
        }







        /***************************** movement Order Methants ************************************/


        public int SaveFullMovementOrder(taxpayer_terminal.Models.MovementOrder header)
        {
            // Inserts a movement order header and all its lines in one transaction and returns the
            // new header id. The commands run on the transaction's connection, so a failure on any
            // line undoes the header too.
            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int newHeaderId;

                        string headerSql = @"
                  INSERT INTO TEL_MOVEMENT_ORDER (SELLER_ID, TO_SAILPOTIN, CAR_NO, TRAILER_NO, ORDER_NOTE,USER_ID)
                  VALUES (:seller, :sailpoint, :car, :trailer, :note, :userId)
                  RETURNING ID INTO :newId";

                        // Binding is positional here, so the six inputs must stay in the same
                        // order as the VALUES list, followed by the output parameter.
                        using (var cmd = new OracleCommand(headerSql, conn))
                        {
                            cmd.Parameters.Add(new OracleParameter("seller", header.SellerId));
                            cmd.Parameters.Add(new OracleParameter("sailpoint", header.ToSailpointId));
                            cmd.Parameters.Add(new OracleParameter("car", header.CarNo));
                            cmd.Parameters.Add(new OracleParameter("trailer", header.TrailerNo));
                            cmd.Parameters.Add(new OracleParameter("note", header.OrderNote));
                            // The creating user is taken from the session rather than from the
                            // header object.
                            cmd.Parameters.Add(new OracleParameter("userId", Helper.UserId));

                            var outParam = new OracleParameter("newId", OracleDbType.Int32, System.Data.ParameterDirection.Output);
                            cmd.Parameters.Add(outParam);

                            cmd.ExecuteNonQuery();
                            // RETURNING ID fills this output parameter with the generated key.
                            // That key is then used as HEADER_ID for every line.
                            newHeaderId = int.Parse(outParam.Value.ToString());
                        }

                        string lineSql = @"
                  INSERT INTO TEL_MOVEMENT_ORDER_LINES (HEADER_ID, PRODUCT_ID, QUANTITY)
                  VALUES (:hId, :pId, :qty)";

                        // Each line gets its own insert. An empty Lines collection saves only the
                        // header. A null collection throws inside the try block and rolls the
                        // header back.
                        foreach (var line in header.Lines)
                        {
                            using (var cmd = new OracleCommand(lineSql, conn))
                            {
                                cmd.Parameters.Add(new OracleParameter("hId", newHeaderId));
                                cmd.Parameters.Add(new OracleParameter("pId", line.ProductId));
                                cmd.Parameters.Add(new OracleParameter("qty", line.Quantity));
                                cmd.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                        return newHeaderId;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        // After rollback, the error is rethrown as a new Exception that keeps only
                        // the message.
                        throw new Exception("Transaction Failed: " + ex.Message);
                    }
                }
            }
        }




        /// <summary>
        /// Lists the product lines of one movement order with each product's name and unit name.
        /// </summary>
        public List<Models.MovementOrderLine> GetMovementOrderLines(int headerId)
        {
            var lines = new List<Models.MovementOrderLine>();
            using (var conn = new OracleConnection(ConnectionString))
            {
                // Both joins are inner joins, so a line whose product, or whose product's unit,
                // has no matching row is left out of the result.
                string sql = @"SELECT l.PRODUCT_ID, p.PRODUCT_NAME, l.QUANTITY , u.UNIT_NAME
                       FROM TEL_MOVEMENT_ORDER_LINES l
                       JOIN TEL_PRODUCT p ON l.PRODUCT_ID = p.ID
                       JOIN  TEL_MEASURING_UNIT u ON p.UNIT = u.ID
                       WHERE l.HEADER_ID = :hId";

                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add(new OracleParameter("hId", headerId));
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Convert.ToInt32 and Convert.ToDecimal throw on a database null, so a
                            // null PRODUCT_ID or QUANTITY fails the whole call.
                            lines.Add(new Models.MovementOrderLine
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
            return lines;
        }



        /// <summary>
        /// Returns every detail row of one invoice. As with the movement lines, a null in any
        /// numeric column makes the conversion throw.
        /// </summary>
        public List<Models.InvoiceItem> GetInvoiceDetails(int invoiceId)
        {
            var Items = new List<Models.InvoiceItem>();


            using (var conn = new OracleConnection(ConnectionString))
            {
                string sql = @"select id,service_id,cat_type,product_id,amount ,tax_amount,price,quentity from tel_invoice_detail where  invoice_id=:iv";
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add(new OracleParameter("iv", invoiceId));
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            Items.Add(new Models.InvoiceItem
                            {
                                id = Convert.ToInt32(reader["ID"]),
                                SERVICEID = Convert.ToInt32(reader["SERVICE_ID"]),
                                CATID = Convert.ToInt32(reader["CAT_TYPE"]),
                                ProdId = Convert.ToInt32(reader["PRODUCT_ID"]),
                                AMOUNT = Convert.ToDecimal(reader["AMOUNT"]),
                                TAX_AMOUNT = Convert.ToDecimal(reader["TAX_AMOUNT"]),
                                Price = Convert.ToDecimal(reader["PRICE"]),
                                Quantity = Convert.ToDecimal(reader["QUENTITY"]),
                            });
                        }
                    }
                }
            }
            return Items;
        }


        /// <summary>
        /// Records a request against an invoice in three steps in one transaction: it marks the
        /// invoice as pending, inserts the request, then writes the first history entry. It returns
        /// true on commit; on failure it rolls back and rethrows the original exception.
        /// </summary>
        public bool SubmitInvoiceRequest(int invoiceId, string requestType, int userId, string reason)
        {

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {

                        // The new status is PEND_ joined to the request type, so the type REPRINT
                        // produces PEND_REPRINT.
                        using (var cmdUpdate = new OracleCommand(
                                   @"UPDATE TEL_INVOICE 
                                            SET STATUS = 'PEND_' || :reqType, 
                                                UPDATE_DATE = SYSTIMESTAMP 
                                            WHERE ID = :id", conn))
                        {
                            cmdUpdate.BindByName = true;
                            cmdUpdate.Parameters.Add("reqType", requestType);
                            cmdUpdate.Parameters.Add("id", invoiceId);
                            cmdUpdate.ExecuteNonQuery();
                        }


                        int newRequestId;
                        // A new request starts with status SUBMITED, spelled as in the data. Its
                        // generated id comes back through NEW_ID.
                        using (var cmdReq = new OracleCommand(
                                    @"
                        INSERT INTO TEL_REQUEST 
                        (INVOICE_ID, USER_ID, REASON, STATUS, CREATE_DATE, REQUEST_TYPE) 
                        VALUES (:invId, :UserId, :reason, 'SUBMITED', SYSTIMESTAMP, :reqType) 
                        RETURNING ID INTO :NEW_ID", conn))
                        {
                            cmdReq.BindByName = true;

                            cmdReq.Parameters.Add(new OracleParameter("invId", invoiceId));
                            cmdReq.Parameters.Add("UserId", OracleDbType.Int32).Value = userId;
                            cmdReq.Parameters.Add(new OracleParameter("reason", reason));
                            cmdReq.Parameters.Add(new OracleParameter("reqType", requestType));


                            OracleParameter outputParam = new OracleParameter("NEW_ID", OracleDbType.Int32, System.Data.ParameterDirection.Output);
                            cmdReq.Parameters.Add(outputParam);

                            cmdReq.ExecuteNonQuery();


                            // The new request id links the history row to the request.
                            newRequestId = Convert.ToInt32(outputParam.Value.ToString());
                        }

                        // The history row repeats the SUBMITED status and user, giving the request
                        // its first history entry.
                        using (var cmdHist = new OracleCommand(
                            @"INSERT INTO TEL_REQUEST_HISTORY (REQUEST_ID, STATUS, USER_ID, CREATE_DATE)
                                           VALUES (:reqId, 'SUBMITED', :UserId, SYSTIMESTAMP)", conn))
                        {
                            cmdHist.BindByName = true;
                            cmdHist.Parameters.Add("reqId", newRequestId);
                            cmdHist.Parameters.Add("UserId", userId);
                            cmdHist.ExecuteNonQuery();
                        }

                        transaction.Commit();
                        return true;
                    }
                    catch (Exception)
                    {

                        transaction.Rollback();
                        // A bare throw rethrows the original exception with its stack trace.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a movement order's editable header fields and its whole set of lines in one
        /// transaction. It returns true after commit; on failure it rolls back and rethrows.
        /// </summary>
        public async Task<bool> UpdateMovementOrderAsync(Models.MovementOrder order)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                await conn.OpenAsync();

                using (var trans = conn.BeginTransaction()) // إذا نجحت كل العمليات نؤكدها ونخرج
                {
                    try
                    {

                        // SELLER_ID and USER_ID are not part of the update, so they keep the
                        // values set when the order was saved.
                        string sqlHeader = @"UPDATE TEL_MOVEMENT_ORDER 
                                           SET TO_SAILPOTIN = :spId, 
                                               CAR_NO = :car, 
                                               TRAILER_NO = :trail, 
                                               ORDER_NOTE = :note, 
                                               UPDATE_DATE = SYSTIMESTAMP
                                           WHERE ID = :id";

                        using (var cmd = new OracleCommand(sqlHeader, conn))
                        {
                            cmd.BindByName = true;
                            cmd.Parameters.Add("spId", OracleDbType.Int32).Value = order.ToSailpointId;
                            cmd.Parameters.Add("car", OracleDbType.Varchar2).Value = order.CarNo;
                            cmd.Parameters.Add("trail", OracleDbType.Varchar2).Value = order.TrailerNo;
                            cmd.Parameters.Add("note", OracleDbType.Varchar2).Value = order.OrderNote;
                            cmd.Parameters.Add("id", OracleDbType.Int32).Value = order.Id;
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // 2. مسح التفاصيل القديمة (Delete Old Lines)
                        string sqlDelete = "DELETE FROM TEL_MOVEMENT_ORDER_LINES WHERE HEADER_ID = :id";
                        using (var cmd = new OracleCommand(sqlDelete, conn))
                        {
                            cmd.Parameters.Add("id", OracleDbType.Int32).Value = order.Id;
                            await cmd.ExecuteNonQueryAsync();
                        }
                        string insertLineSql = @"INSERT INTO TEL_MOVEMENT_ORDER_LINES (HEADER_ID, PRODUCT_ID, QUANTITY)
                    VALUES (:hId, :pId, :qty)";

                        // An empty Lines collection leaves the order with no lines once the
                        // transaction commits.
                        foreach (var line in order.Lines)
                        {
                            using (var cmd = new OracleCommand(insertLineSql, conn))
                            {
                                cmd.BindByName = true;
                                cmd.Parameters.Add(new OracleParameter("hId", order.Id));
                                cmd.Parameters.Add(new OracleParameter("pId", line.ProductId));
                                cmd.Parameters.Add(new OracleParameter("qty", line.Quantity)); // If decimal, Oracle handles it
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // تأكيد العملية
                        trans.Commit();
                        return true;
                    }
                    catch (Exception)
                    {
                        // اذا حدثت مشكلة يتم التراجع بدون حفظ اي شي 
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }




        /// <summary>
        /// Deletes the header row with the given id. It returns false when no row matched. This
        /// method issues no delete against TEL_MOVEMENT_ORDER_LINES.
        /// </summary>
        public async Task<bool> DeleteMovementOrderAsync(int orderId)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                string sql = "DELETE FROM TEL_MOVEMENT_ORDER WHERE ID = :id";
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("id", OracleDbType.Int32).Value = orderId;
                    await conn.OpenAsync();
                    int rows = await cmd.ExecuteNonQueryAsync();
                    return rows > 0;
                }
            }
        }


    }
}
