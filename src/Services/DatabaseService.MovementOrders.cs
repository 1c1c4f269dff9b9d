/*
 * Stores, reads, edits and deletes goods movement orders and reads invoice data in Oracle, with
 * each public method opening its own connection from ConnectionString and disposing it on return.
 * Saving a movement order runs a chain of checks inside one transaction: the shape of the input,
 * the seller's permission flag, the monthly order quota and ownership of both sale points. Only
 * then is the header inserted, and its returned ID is written into each line row. Editing replaces
 * all lines of an order by deleting them and inserting the new set. The invoice methods read
 * detail rows, file a cancel or return request with its first history row, and total invoices per
 * currency under optional filters.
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
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;


namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Validates the order, checks permission, quota and sale points, then inserts the header
        /// and lines in one transaction. A full quota is the only refusal returned as a result with
        /// Success false; every other refusal is thrown as an exception after rollback.
        /// </summary>
        public SaveMovementOrderResult SaveFullMovementOrder(MovementOrder header)
        {
            // Checks that need no database run first, so bad input never opens a connection.
            if (header == null || header.SellerId <= 0 || header.Lines == null || header.Lines.Count == 0)
                throw new ArgumentException("بيانات إذن النقل غير مكتملة.");

            // Origin and destination must differ; the later ownership query counts on two distinct
            // IDs.
            if (header.FromSailpointId <= 0 || header.ToSailpointId <= 0 || header.FromSailpointId == header.ToSailpointId || string.IsNullOrWhiteSpace(header.CarNo))
                throw new ArgumentException("يرجى إدخال نقطة البيع ورقم العربة.");

            // One bad line rejects the whole order rather than skipping that line.
            if (header.Lines.Exists(x => x.ProductId <= 0 || x.Quantity <= 0))
                throw new ArgumentException("توجد أصناف أو كميات غير صحيحة.");

            using var conn = new OracleConnection(ConnectionString);
            conn.Open();
            // Every command below is attached to this transaction, so the header and all lines are
            // committed together or not at all.
            using var trans = conn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                // FOR UPDATE locks the seller row until commit or rollback, so concurrent saves
                // for the same seller wait here and run the quota count one at a time.
                using var permissionCommand = new OracleCommand(@"
                        SELECT CAN_ISSUE_MOVE_ORDER
                        FROM TEL_INVOICE_SELLER
                        WHERE ID = :sellerId
                        FOR UPDATE", conn);
                permissionCommand.BindByName = true;
                permissionCommand.Transaction = trans;
                permissionCommand.Parameters.Add("sellerId", OracleDbType.Int32).Value = header.SellerId;

                object permissionValue = permissionCommand.ExecuteScalar();
                // Only the exact text Y grants permission; a missing seller row, NULL or any other
                // value is refused.
                if (permissionValue == null || permissionValue == DBNull.Value || permissionValue.ToString() != "Y")
                {
                    throw new InvalidOperationException(
                        "غير مسموح لهذا البائع بإصدار أذونات نقل السلع. يرجى التواصل مع ديوان الضرائب لتفعيل الخدمة.");
                }

                int monthlyQuota;
                DateTime now;
                // Locks the seller's quota row too. WAIT 15 makes Oracle give up after about 15
                // seconds if another session holds it; the resulting error reaches the catch
                // block, which rolls back and rethrows.
                using (var quotaCommand = new OracleCommand(@"
            SELECT QUOTA, CAST(CURRENT_TIMESTAMP AS TIMESTAMP) ISSUE_DATE
              FROM TEL_SELLER_QUOTA
             WHERE SELLER_ID = :seller AND INVOICE_TYPE = -1
             FOR UPDATE WAIT 15", conn))
                {
                    quotaCommand.Transaction = trans;
                    quotaCommand.BindByName = true;
                    quotaCommand.Parameters.Add("seller", OracleDbType.Int32).Value = header.SellerId;
                    // The database clock is read here rather than DateTime.Now, so the month
                    // window and the stored CREATE_DATE both come from one server timestamp; the
                    // cast drops time zone data so GetDateTime can read it.
                    using var quotaReader = quotaCommand.ExecuteReader();
                    // No quota row, or a NULL quota, is treated as not configured and refused, not
                    // as unlimited.
                    if (!quotaReader.Read() || quotaReader.IsDBNull(0))
                        throw new InvalidOperationException("لم يتم تحديد حصة شهرية لأذونات نقل السلع لهذا البائع. يرجى مراجعة الإدارة الضريبية.");
                    monthlyQuota = Convert.ToInt32(quotaReader.GetDecimal(0));
                    now = quotaReader.GetDateTime(1);
                }

                // Example: a timestamp on the 17th at 10:30 gives monthStart as the 1st of that
                // month at midnight and nextMonth as the 1st of the following month; the half-open
                // range counts every order of the current month exactly once.
                var monthStart = new DateTime(now.Year, now.Month, 1);
                var nextMonth = monthStart.AddMonths(1);
                int usedQuota;
                using (var countCommand = new OracleCommand(@"
            SELECT COUNT(*) FROM TEL_MOVEMENT_ORDER
             WHERE SELLER_ID = :seller
               AND CREATE_DATE >= :monthStart
               AND CREATE_DATE < :nextMonth", conn))
                {
                    countCommand.Transaction = trans;
                    countCommand.BindByName = true;
                    countCommand.Parameters.Add("seller", OracleDbType.Int32).Value = header.SellerId;
                    countCommand.Parameters.Add("monthStart", OracleDbType.TimeStamp).Value = monthStart;
                    countCommand.Parameters.Add("nextMonth", OracleDbType.TimeStamp).Value = nextMonth;
                    usedQuota = Convert.ToInt32(countCommand.ExecuteScalar());
                }

                // Example: with a quota of 10, a count of 9 lets this order through as the tenth,
                // while a count of 10 refuses it. A quota of zero or less always refuses.
                if (monthlyQuota <= usedQuota)
                {
                    // This path leaves without throwing, so it rolls back here itself to release
                    // the row locks taken above.
                    trans.Rollback();
                    return new SaveMovementOrderResult
                    {
                        Success = false,
                        OrderId = 0,
                        Message = $"اكتملت حصة أذونات نقل السلع الشهرية " +
                $"({usedQuota} من {monthlyQuota}). " +
                "يرجى التواصل مع الإدارة الضريبية لزيادة الحصة."
                    };
                }

                // Counts the seller's non-deleted sale points among the two IDs; a deleted flag
                // stored as NULL counts as not deleted.
                using (var sailpointScopeCommand = new OracleCommand(@"
            SELECT COUNT(*) FROM TEL_SAILPOINT
             WHERE SELLER_ID = :seller
               AND ID IN (:origin, :destination)
               AND NVL(DELETED, 'N') = 'N'", conn))
                {
                    sailpointScopeCommand.Transaction = trans;
                    sailpointScopeCommand.BindByName = true;
                    sailpointScopeCommand.Parameters.Add("seller", OracleDbType.Int32).Value = header.SellerId;
                    sailpointScopeCommand.Parameters.Add("origin", OracleDbType.Int32).Value = header.FromSailpointId;
                    sailpointScopeCommand.Parameters.Add("destination", OracleDbType.Int32).Value = header.ToSailpointId;
                    int valid = Convert.ToInt32(sailpointScopeCommand.ExecuteScalar());
                    // Anything other than 2 means at least one point is missing, deleted or owned
                    // by another seller.
                    if (valid != 2)
                        throw new InvalidOperationException("نقطتا الانطلاق والوصول غير صالحتين لهذا البائع.");
                }

                // 1. حفظ الرأس
                int newHId;
                // The destination goes into the column spelled TO_SAILPOTIN, the name this table
                // uses, and RETURNING hands back the generated ID without a second query.
                using (var cmd = new OracleCommand(@"
            INSERT INTO TEL_MOVEMENT_ORDER
                (SELLER_ID, FROM_SAILPOINT, TO_SAILPOTIN, CAR_NO, TRAILER_NO,
                 ORDER_NOTE, USER_ID, STATUS, CREATE_DATE)
            VALUES (:seller, :origin, :sailpoint, :car, :trailer,
                    :note, :userId, 'ISSUED', :issueDate)
            RETURNING ID INTO :newId", conn))
                {
                    cmd.Transaction = trans;
                    cmd.BindByName = true;
                    cmd.Parameters.Add("seller", OracleDbType.Int32).Value = header.SellerId;
                    cmd.Parameters.Add("origin", OracleDbType.Int32).Value = header.FromSailpointId;
                    cmd.Parameters.Add("sailpoint", OracleDbType.Int32).Value = header.ToSailpointId;
                    cmd.Parameters.Add("car", OracleDbType.Varchar2).Value = header.CarNo ?? (object)DBNull.Value;
                    cmd.Parameters.Add("trailer", OracleDbType.Varchar2).Value = header.TrailerNo ?? (object)DBNull.Value;
                    cmd.Parameters.Add("note", OracleDbType.Varchar2).Value = header.OrderNote ?? (object)DBNull.Value;
                    // The issuing user comes from the session, not from the header object.
                    cmd.Parameters.Add("userId", OracleDbType.Int32).Value = Convert.ToInt32(UserSession.UserId);
                    // Stores the same server timestamp that defined the quota month, so this order
                    // falls inside the window the next count will check.
                    cmd.Parameters.Add("issueDate", OracleDbType.TimeStamp).Value = now;
                    var outParam = new OracleParameter("newId", OracleDbType.Decimal, ParameterDirection.Output);
                    cmd.Parameters.Add(outParam);
                    cmd.ExecuteNonQuery();
                    // The output value arrives as a provider decimal type, so it is turned into
                    // text and then parsed into an int.
                    newHId = Convert.ToInt32(outParam.Value.ToString()); ;
                }

                // 2. حفظ الأصناف
                foreach (var line in header.Lines)
                {
                    // A fresh command per line, each bound to newHId so all rows point to the
                    // header inserted above.
                    using var lineCmd = new OracleCommand(@"
                INSERT INTO TEL_MOVEMENT_ORDER_LINES (HEADER_ID, PRODUCT_ID, QUANTITY)
                VALUES (:id, :product, :qty)", conn);
                    lineCmd.Transaction = trans;
                    lineCmd.BindByName = true;
                    lineCmd.Parameters.Add("id", OracleDbType.Int32).Value = newHId;
                    lineCmd.Parameters.Add("product", OracleDbType.Int32).Value = line.ProductId;
                    lineCmd.Parameters.Add("qty", OracleDbType.Decimal).Value = line.Quantity;
                    lineCmd.ExecuteNonQuery();
                }

                // Commit releases the seller and quota row locks taken at the start.
                trans.Commit();
                return new SaveMovementOrderResult { Success = true, OrderId = newHId, Message = "تم حفظ إذن النقل بنجاح" };
            }
            catch
            {
                // Undoes any partial header or line inserts, then rethrows the original exception
                // unchanged.
                trans.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns the lines of one order with product and unit names. The inner joins drop any
        /// line whose product or unit row is missing, and an unknown header ID gives an empty list.
        /// </summary>
        public List<MovementOrderLine> GetMovementOrderLines(int headerId)
        {
            var list = new List<MovementOrderLine>();
            using var con = new OracleConnection(ConnectionString);
            string sql = @"SELECT l.PRODUCT_ID, p.PRODUCT_NAME, l.QUANTITY , u.UNIT_NAME
                       FROM TEL_MOVEMENT_ORDER_LINES l
                       JOIN TEL_PRODUCT p ON l.PRODUCT_ID = p.ID
                       JOIN  TEL_MEASURING_UNIT u ON p.UNIT = u.ID
                       WHERE l.HEADER_ID = :hId";

            using var cmd = new OracleCommand(sql, con);
            // A single parameter, so binding by position and by name give the same result.
            cmd.Parameters.Add(new OracleParameter("hId", headerId));

            con.Open();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new MovementOrderLine
                {
                    ProductId = Convert.ToInt32(r["PRODUCT_ID"]),
                    ProductName = r["PRODUCT_NAME"].ToString(),
                    UnitName = r["UNIT_NAME"].ToString(),
                    Quantity = Convert.ToDecimal(r["QUANTITY"])
                });
            }
            // Rows come back in no set order, since the query has no ORDER BY.
            return list;
        }
        // 3. دالة جلب تفاصيل الفاتورة للـ PDF
        public List<InvoiceDetail> GetInvoiceDetails(int invoiceId)
        {
            // Reads the detail rows of one invoice into InvoiceDetail objects, with numeric
            // columns converted one by one.
            var list = new List<InvoiceDetail>();
            using var con = new OracleConnection(ConnectionString);
            // The quantity column is spelled quentity in this table and is read under that name
            // below.
            string sql = "select id,service_id,cat_type,product_id,amount ,tax_amount,price,quentity from tel_invoice_detail where  invoice_id=:iv";
            using var cmd = new OracleCommand(sql, con);
            // The connection opens only after the command and parameter are ready; it is disposed
            // with the using at method end.
            cmd.Parameters.Add(new OracleParameter("iv", invoiceId)); con.Open();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Each column is converted without a null check, so a NULL in any of them raises
                // an exception while reading.
                list.Add(new InvoiceDetail
                {
                    id = Convert.ToInt32(r["ID"]),
                    SERVICEID = Convert.ToInt32(r["SERVICE_ID"]),
                    CATID = Convert.ToInt32(r["CAT_TYPE"]),
                    ProdId = Convert.ToInt32(r["PRODUCT_ID"]),
                    AMOUNT = Convert.ToDecimal(r["AMOUNT"]),
                    TAX_AMOUNT = Convert.ToDecimal(r["TAX_AMOUNT"]),
                    Price = Convert.ToDecimal(r["PRICE"]),
                    Quantity = Convert.ToDecimal(r["QUENTITY"])
                });
            }
            // An invoice with no detail rows gives an empty list, not null.
            return list;
        }
        // دالة تقديم طلب (إلغاء أو مرتجع)
        public bool SubmitInvoiceRequest(int invoiceId, string requestType, int userId, string reason)
        {
            // Sets the invoice to a pending status, creates the request row and its first history
            // row as one unit; it returns true on success and rethrows on any failure.
            using var con = new OracleConnection(ConnectionString);
            con.Open();

            using var trans = con.BeginTransaction();
            try
            {
                // 1. تحديث حالة الفاتورة إلى PEND_CANCEL أو PEND_RETURN
                string updateSql = @"UPDATE TEL_INVOICE 
                                            SET STATUS = 'PEND_' || :reqType, 
                                                UPDATE_DATE = SYSTIMESTAMP 
                                            WHERE ID = :id";
                using (var cmdUpdate = new OracleCommand(updateSql, con))
                {
                    cmdUpdate.BindByName = true;
                    // requestType is used twice: prefixed with PEND_ for the invoice status and
                    // stored unprefixed as REQUEST_TYPE below.
                    cmdUpdate.Parameters.Add("reqType", requestType);
                    cmdUpdate.Parameters.Add("id", invoiceId);
                    // The affected row count is not checked, so an unknown invoice ID still goes
                    // on to create a request.
                    cmdUpdate.ExecuteNonQuery();
                }

                // 2. إدخال سجل جديد في جدول الطلبات الرئيسي
                int reqId;
                string insertSql = @"
                        INSERT INTO TEL_REQUEST 
                        (INVOICE_ID, USER_ID, REASON, STATUS, CREATE_DATE, REQUEST_TYPE) 
                        VALUES (:invId, :UserId, :reason, 'SUBMITED', SYSTIMESTAMP, :reqType) 
                        RETURNING ID INTO :NEW_ID";
                using (var cmdReq = new OracleCommand(insertSql, con))
                {
                    cmdReq.BindByName = true;
                    cmdReq.Parameters.Add(new OracleParameter("invId", invoiceId));
                    cmdReq.Parameters.Add("UserId", OracleDbType.Int32).Value = userId;
                    cmdReq.Parameters.Add(new OracleParameter("reason", reason));
                    cmdReq.Parameters.Add(new OracleParameter("reqType", requestType));

                    // The generated request ID is captured here because the history row below must
                    // reference it.
                    var outParam = new OracleParameter("NEW_ID", OracleDbType.Int32, ParameterDirection.Output);
                    cmdReq.Parameters.Add(outParam);

                    cmdReq.ExecuteNonQuery();
                    reqId = Convert.ToInt32(outParam.Value.ToString());
                }

                // 3. إدخال أول سجل في جدول تاريخ الطلب
                string histSql = @"INSERT INTO TEL_REQUEST_HISTORY (REQUEST_ID, STATUS, USER_ID, CREATE_DATE)
                                           VALUES (:reqId, 'SUBMITED', :UserId, SYSTIMESTAMP)";
                using (var cmdHist = new OracleCommand(histSql, con))
                {
                    cmdHist.BindByName = true;
                    // Links the history entry to the request created just above, starting its
                    // trail with the SUBMITED status.
                    cmdHist.Parameters.Add("reqId", reqId);
                    cmdHist.Parameters.Add("UserId", userId);
                    cmdHist.ExecuteNonQuery();
                }

                trans.Commit();
                return true;
            }
            catch (Exception)
            {
                trans.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Rewrites an order's header fields and replaces its full set of lines. Origin, seller and
        /// status are not touched, and none of the quota, permission or sale point checks from
        /// SaveFullMovementOrder run here.
        /// </summary>
        public async Task<bool> UpdateMovementOrderAsync(MovementOrder order)
        {
            using var conn = new OracleConnection(ConnectionString);
            await conn.OpenAsync();
            using var trans = conn.BeginTransaction();

            try
            {
                // Only the destination, vehicle, trailer and note change; UPDATE_DATE takes the
                // server time.
                string updateHeader = @"UPDATE TEL_MOVEMENT_ORDER 
                                           SET TO_SAILPOTIN = :spId, 
                                               CAR_NO = :car, 
                                               TRAILER_NO = :trail, 
                                               ORDER_NOTE = :note, 
                                               UPDATE_DATE = SYSTIMESTAMP
                                           WHERE ID = :id";

                using (var cmd1 = new OracleCommand(updateHeader, conn))
                {
                    cmd1.BindByName = true;
                    cmd1.Parameters.Add("spId", OracleDbType.Int32).Value = order.ToSailpointId;
                    cmd1.Parameters.Add("car", OracleDbType.Varchar2).Value = order.CarNo;
                    cmd1.Parameters.Add("trail", OracleDbType.Varchar2).Value = order.TrailerNo;
                    cmd1.Parameters.Add("note", OracleDbType.Varchar2).Value = order.OrderNote;
                    cmd1.Parameters.Add("id", OracleDbType.Int32).Value = order.Id;
                    await cmd1.ExecuteNonQueryAsync();
                }

                // All existing lines are removed first, so the loop below leaves exactly the lines
                // in order.Lines; an empty list leaves the order with no lines.
                string deleteLines = "DELETE FROM TEL_MOVEMENT_ORDER_LINES WHERE HEADER_ID = :id";
                using (var cmd2 = new OracleCommand(deleteLines, conn))
                {
                    cmd2.Parameters.Add("id", OracleDbType.Int32).Value = order.Id;
                    await cmd2.ExecuteNonQueryAsync();
                }

                string insertLineSql = @"INSERT INTO TEL_MOVEMENT_ORDER_LINES (HEADER_ID, PRODUCT_ID, QUANTITY)
                    VALUES (:hId, :pId, :qty)";

                // Lines are written without the ProductId and Quantity checks used when saving a
                // new order.
                foreach (var line in order.Lines)
                {
                    using var cmd3 = new OracleCommand(insertLineSql, conn);
                    cmd3.BindByName = true;
                    cmd3.Parameters.Add(new OracleParameter("hId", order.Id));
                    cmd3.Parameters.Add(new OracleParameter("pId", line.ProductId));
                    cmd3.Parameters.Add(new OracleParameter("qty", line.Quantity));
                    await cmd3.ExecuteNonQueryAsync();
                }

                trans.Commit();
                return true;
            }
            catch (Exception)
            {
                // Rolls back the header update, the delete and any inserted lines together, then
                // rethrows.
                trans.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Deletes the header row only and returns whether any row matched; an unknown ID returns
        /// false.
        /// </summary>
        public async Task<bool> DeleteMovementOrderAsync(int orderId)
        {
            using var conn = new OracleConnection(ConnectionString);
            string sql = "DELETE FROM TEL_MOVEMENT_ORDER WHERE ID = :id";
            using var cmd = new OracleCommand(sql, conn);
            cmd.Parameters.Add("id", OracleDbType.Int32).Value = orderId;
            await conn.OpenAsync();
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
        /// <summary>
        /// Sums invoice totals and taxes per currency under optional filters, each adding one AND
        /// condition and, where needed, one bound parameter. Empty or whitespace filters are
        /// ignored.
        /// </summary>
        public List<TelInvoiceCurrencyTotal> GetGrandTotalsByCurrency(string roleColumn = null, string roleValue = null, string buyerFilter = null, string buyerTinFilter = null, string statusFilter = null, string invoiceNoFilter = null, string userFilter = null, DateTime? from = null, DateTime? to = null)
        {
            var result = new List<TelInvoiceCurrencyTotal>();

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                // WHERE 1=1 lets every filter be appended uniformly as AND.
                string whereClause = " WHERE 1=1";
                using (var cmd = new OracleCommand { Connection = conn, BindByName = true })
                {
                    // 1. الفلاتر الأساسية
                    if (!string.IsNullOrWhiteSpace(roleColumn) && !string.IsNullOrWhiteSpace(roleValue))
                    {
                        // The column name cannot be bound as a parameter and is inserted into the
                        // SQL text, so it is limited to letters, digits and underscores and must
                        // not start with a digit; the value itself is still bound.
                        if (!Regex.IsMatch(roleColumn, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                            throw new ArgumentException("اسم العمود غير صالح.", nameof(roleColumn));
                        // A role column is applied only when both the column and its value are
                        // given.
                        whereClause += $" AND ti.{roleColumn} = :roleVal";
                        cmd.Parameters.Add("roleVal", OracleDbType.Varchar2).Value = roleValue;
                    }

                    if (!string.IsNullOrWhiteSpace(invoiceNoFilter))
                    {
                        // With BindByName one parameter fills both occurrences of :invNo. The
                        // wrapping percent signs make it a contains match: a filter of 123 matches
                        // any invoice number or reference containing 123.
                        whereClause += " AND (ti.INVOICE_NO LIKE :invNo OR ti.INVOICE_REF LIKE :invNo)";
                        cmd.Parameters.Add("invNo", OracleDbType.Varchar2).Value = $"%{invoiceNoFilter}%";
                    }
                    if (!string.IsNullOrWhiteSpace(userFilter))
                    {
                        // Both sides are lowered, so name matching ignores letter case; the user
                        // name comes from the left-joined user table.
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
                        whereClause += " AND (ti.BUYER_TIN LIKE :tin OR ti.BUYER_NAT_ID LIKE :tin)";
                        cmd.Parameters.Add("tin", OracleDbType.Varchar2).Value = $"%{buyerTinFilter}%";
                    }

                    // 2. فلتر الحالة المخصص
                    if (!string.IsNullOrWhiteSpace(statusFilter))
                    {
                        // ALL_EXCEPT_CANCEL is a marker value, not a stored status: it excludes
                        // cancelled invoices instead of matching one status.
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

                    if (from.HasValue)
                    {
                        // The from bound is inclusive and keeps any time part of the given value.
                        whereClause += " AND ti.CREATE_DATE >= :fromD";
                        cmd.Parameters.Add("fromD", OracleDbType.Date).Value = from.Value;
                    }
                    if (to.HasValue)
                    {
                        whereClause += " AND ti.CREATE_DATE < :toD";
                        // Makes the to date inclusive of its whole day: a to value on day X at any
                        // time becomes midnight starting day X+1, compared with less-than.
                        cmd.Parameters.Add("toD", OracleDbType.Date).Value = to.Value.Date.AddDays(1);
                    }

                    // Invoices with no matching currency form a NULL group that the NVL calls
                    // label as the Sudanese pound. With Oracle's default ascending order that
                    // group sorts after named currencies.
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
                            // GetString and GetDecimal need no null checks because every column is
                            // wrapped in NVL.
                            result.Add(new TelInvoiceCurrencyTotal
                            {
                                CurrencyCode = reader.GetString(0),
                                CurrencySymbol = reader.GetString(1),
                                CurrencyNameAr = reader.GetString(2),
                                TotalAmount = reader.GetDecimal(3),
                                TotalTax = reader.GetDecimal(4)
                            });
                        }
                    }
                }
            }
            // No matching invoices gives an empty list, since GROUP BY yields no rows at all.
            return result;
        }
        /// <summary>
        /// Lists one seller's entries from TEL_SERVICE with CAT_TYPE 1, sorted by name, mapping ID
        /// and SERVICE_NAME to CategoryItem.
        /// </summary>
        public async Task<List<CategoryItem>> GetAllCategoriesAsync(int sellerId)
        {
            var categories = new List<CategoryItem>();
            string sql = "SELECT ID, SERVICE_NAME FROM TEL_SERVICE WHERE SELLER_ID = :sellerId and CAT_TYPE = 1 ORDER BY SERVICE_NAME";

            using var conn = new OracleConnection(ConnectionString);
            using var cmd = new OracleCommand(sql, conn);
            // The single parameter binds by position, which matches the one placeholder.
            cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                categories.Add(new CategoryItem
                {
                    Id = reader.GetInt32(0),
                    NameAr = reader.GetString(1)
                });
            }
            // A seller with no such rows gets an empty list.
            return categories;
        }
    }
}
