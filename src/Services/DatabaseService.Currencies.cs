/*
 * Reads and writes seller data in Oracle for invoice printing, seller currency setup and
 * movement-order export. The query methods each open their own connection from the stored
 * connection string and dispose it before returning, so they share nothing else.
 * GetCurrenciesForSellerAsync and SaveSellerCurrenciesAsync work as a pair: the first marks which
 * active currencies the seller is linked to, and the second turns the edited marks back into
 * inserts and deletes inside one transaction. GetInt and GetInvoiceNo are small helpers that read
 * a command parameter or a reader column and fall back to 0 or an empty string.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Resources;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {

        /// <summary>
        /// Read once when the instance is built; DbConfig throws when the setting is missing, so
        /// constructing the service fails in that case.
        /// </summary>
        private readonly string ConnectionString = DbConfig.ConnectionString;


        /// <summary>
        /// Each row of the print view for the invoice becomes one DTO, so an invoice with several
        /// rows yields several entries, and an invoice with no rows yields an empty list.
        /// </summary>
        public List<InvoicePrintDto> GetInvoiceForPrint(int invoiceId, int userId)
        {
            var list = new List<InvoicePrintDto>();

            using (var conn = new OracleConnection(ConnectionString))
            {
                conn.Open();

                using (var cmd = new OracleCommand(@"
     SELECT *
     FROM V_INVOICE_PRINT_4
     WHERE INVOICE_ID = :invoiceId ", conn))
                {
                    cmd.Parameters.Add("invoiceId", invoiceId);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Numeric columns fall back to 0 on DBNull, and text columns read as
                            // DBNull turn into empty strings through ToString rather than null.
                            // CREATE_DATE is cast to DateTimeOffset, and only its clock time is
                            // kept, without the offset.
                            list.Add(new InvoicePrintDto()
                            {
                                CreateDate = ((DateTimeOffset)reader["CREATE_DATE"]).DateTime,
                                Invoice_Ref = reader["INVOICE_REF"]?.ToString(),
                                BuyerTin = reader["BUYER_TIN"]?.ToString(),
                                NatId = reader["NAT_ID"]?.ToString(),
                                BuyerName = reader["BUYER_NAME"]?.ToString(),
                                Invoice_No = reader["INVOICE_NO"]?.ToString(),
                                SellerTin = reader["SELLER_TIN"]?.ToString(),
                                SellerName = reader["SELLER_NAME"]?.ToString(),
                                ServiceName = reader["SERVICE_NAME"]?.ToString(),
                                ServiceDec = reader["SERVICE_DESC"]?.ToString(),
                                UnitName = reader["UNIT_NAME"]?.ToString(),
                                ProductName = reader["PRODUCT_NAME"]?.ToString(),
                                ProductPrice = reader["PRODUCT_PRICE"]?.ToString(),
                                FullName = reader["FULL_NAME"]?.ToString(),
                                InvoiceTypeName = reader["INVOICE_TYPE_NAME"]?.ToString(),
                                PrintCount = reader["PRINT_COUNT"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PRINT_COUNT"]),
                                PrintCopyPremission = reader["PRINT_COPY"]?.ToString(),
                                Address = reader["ADDRESS"]?.ToString(),
                                Note = reader["NOTE"]?.ToString(),
                                SellerAddress = reader["SELLER_ADDRESS"]?.ToString(),
                                ProductCode = reader["PRODUCT_CODE"]?.ToString(),
                                CanPrintCopy = reader["PRINT_COPY"]?.ToString(),
                                status = reader["STATUS"]?.ToString(),
                                CurrencyName = reader["CURRENCY_NAME_AR"]?.ToString(),

                                SubUnitAr = reader["SUB_UNIT_AR"]?.ToString(),
                                InvoiceId = reader["INVOICE_ID"] == DBNull.Value ? 0 : Convert.ToInt32(reader["INVOICE_ID"]),
                                QuantityNo = reader["QUANTITY_NO"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["QUANTITY_NO"]),
                                Amount = reader["AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["AMOUNT"]),
                                TaxAmount = reader["TAX_AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TAX_AMOUNT"]),

                                Discount = reader["DISCOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["DISCOUNT"]),

                                Total_Discount = reader["TOTAL_DIS"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TOTAL_DIS"]),
                                Total_Amount = reader["TOTAL_AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TOTAL_AMOUNT"]),
                                Total_Tax = reader["TOTAL_TAX"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TOTAL_TAX"]),

                                SellerPrintMax = reader["PRINT_MAX"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PRINT_MAX"]),

                                BptAmount = reader["BPT_AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["BPT_AMOUNT"]),
                                FeesAmount = reader["FEES_AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["FEES_AMOUNT"]),
                                FinalAmount = reader["FINAL_AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["FINAL_AMOUNT"]),
                                PreTaxAmount = reader["TAX1_AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TAX1_AMOUNT"]),
                                StampAmount = reader["STAMP_AMOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["STAMP_AMOUNT"]),
                                TotalInvoiceTax = reader["TOTAL_INVOICE_TAX"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TOTAL_INVOICE_TAX"]),
                                TotalInvoice = reader["TOTAL_INVOICE"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["TOTAL_INVOICE"]),
                                ProductDiscount = reader["PRODUCT_DISCOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["PRODUCT_DISCOUNT"]),
                                AmountAfterDiscount = reader["AMOUNT_AFTER_DISCOUNT"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["AMOUNT_AFTER_DISCOUNT"])
                            });
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reads a named parameter value, typically an output parameter after execution, and
        /// returns 0 when it is DBNull. Any other value goes through int.Parse, so text such as
        /// "12.5" throws a FormatException.
        /// </summary>
        private int GetInt(OracleCommand cmd, string name)
        {
            var val = cmd.Parameters[name].Value;

            return val != DBNull.Value
                ? int.Parse(val.ToString())
                : 0;
        }

        /// <summary>
        /// Returns every active currency, not just the seller's own, flagged with whether the
        /// seller is linked to it, so a screen can show the full list with ticks.
        /// </summary>
        public async Task<ObservableCollection<SellerCurrencyItem>> GetCurrenciesForSellerAsync(string sellerId)
        {
            var list = new ObservableCollection<SellerCurrencyItem>();
            // The LEFT JOIN keeps currencies that have no link row; IS_ASSIGNED is 'Y' only where
            // a tel_seller_currency row exists for this seller. Sorting IS_LOCAL DESC puts 'Y'
            // before 'N', so local currencies come first, then the rest by code.
            string query = @"
                SELECT c.ID, c.CURRENCY_CODE, c.NAME_AR, c.NAME_EN, c.SYMBOL, c.IS_LOCAL,
                       CASE WHEN sc.SELLER_ID IS NOT NULL THEN 'Y' ELSE 'N' END AS IS_ASSIGNED
                FROM tel_currency c
                LEFT JOIN tel_seller_currency sc 
                  ON c.ID = sc.CURRENCY_ID AND sc.SELLER_ID = :SellerId
                WHERE c.IS_ACTIVE = 'Y'
                ORDER BY c.IS_LOCAL DESC, c.CURRENCY_CODE ASC";

            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, conn))
            {
                cmd.Parameters.Add(new OracleParameter("SellerId", sellerId));
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var item = new SellerCurrencyItem
                        {
                            Currency = new Currency
                            {
                                CurrencyId = Convert.ToInt32(reader["ID"]),
                                CurrencyCode = reader["CURRENCY_CODE"].ToString(),
                                NameAr = reader["NAME_AR"].ToString(),
                                NameEn = reader["NAME_EN"].ToString(),
                                Symbol = reader["SYMBOL"].ToString(),
                                IsLocal = reader["IS_LOCAL"].ToString() == "Y"
                            },
                            IsAssigned = reader["IS_ASSIGNED"].ToString() == "Y"
                        };
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Applies the whole list in one transaction: ticked items get a link row, and unticked
        /// non-local items lose theirs. Unticked local currencies are skipped entirely.
        /// </summary>
        public async Task SaveSellerCurrenciesAsync(string sellerId, ObservableCollection<SellerCurrencyItem> items)
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                await conn.OpenAsync();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (var item in items)
                        {
                            if (item.IsAssigned)
                            {
                                // إدخال إذا لم يكن موجوداً
                                string mergeSql = @"
                            MERGE INTO tel_seller_currency target
                            USING (SELECT :SellerId AS s_id, :CurrencyId AS c_id FROM dual) source
                            ON (target.seller_id = source.s_id AND target.currency_id = source.c_id)
                            WHEN NOT MATCHED THEN
                            INSERT (seller_id, currency_id, is_preferred) VALUES (source.s_id, source.c_id, 'N')";

                                using (var cmd = new OracleCommand(mergeSql, conn))
                                {
                                    cmd.Parameters.Add(new OracleParameter("SellerId", sellerId));
                                    cmd.Parameters.Add(new OracleParameter("CurrencyId", item.Currency.CurrencyId));
                                    await cmd.ExecuteNonQueryAsync();
                                }
                            }
                            else if (!item.Currency.IsLocal) // لا يمكن إلغاء الارتباط بالعملة المحلية
                            {
                                string deleteSql = "DELETE FROM tel_seller_currency WHERE seller_id = :SellerId AND currency_id = :CurrencyId";
                                using (var cmd = new OracleCommand(deleteSql, conn))
                                {
                                    cmd.Parameters.Add(new OracleParameter("SellerId", sellerId));
                                    cmd.Parameters.Add(new OracleParameter("CurrencyId", item.Currency.CurrencyId));
                                    await cmd.ExecuteNonQueryAsync();
                                }
                            }
                        }
                        // Commit happens only after every item succeeded; any exception rolls back
                        // all earlier inserts and deletes, then rethrows so the caller sees the
                        // failure.
                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

     

        /// <summary>
        /// Returns the lines of the given movement orders for export, limited to the seller and,
        /// for users who are not seller_admin, to orders they created.
        /// </summary>
        public List<MovementOrderLine> GetMovementOrderExportLines(
    int sellerId,
    List<int> orderIds)
        {
            var result = new List<MovementOrderLine>();

            // Null or empty input returns an empty list before any connection is opened.
            if (orderIds == null || orderIds.Count == 0)
                return result;

            bool isSellerAdmin = taxpayer_terminal.Helpers.taxpayer_terminal.Helpers.UserSession.Role == "seller_admin";

            // Non-positive and repeated ids are dropped, so each order is queried once. For
            // example, [5, 5, 0, 7] becomes [5, 7].
            var cleanOrderIds = orderIds
                .Where(x => x > 0)
                .Distinct()
                .ToList();

            using (OracleConnection conn = new OracleConnection(this.ConnectionString))
            {
                conn.Open();

                // Ids are sent in chunks of 900 to keep each IN list under Oracle's
                // 1000-expression limit. With 2050 ids there are three queries: 900, 900 and 250
                // ids.
                for (int start = 0; start < cleanOrderIds.Count; start += 900)
                {
                    var chunk = cleanOrderIds.Skip(start).Take(900).ToList();

                    // Builds one placeholder per id in the chunk, for example ":orderId0,
                    // :orderId1, :orderId2" for three ids.
                    string bindNames = string.Join(", ", Enumerable.Range(0, chunk.Count).Select(i => ":orderId" + i));

                    // The :isSellerAdmin = 1 test lets admins see all of the seller's orders,
                    // while other users match only their own USER_ID. The unit join compares the
                    // unit id as text with the trimmed P.UNIT value, and the LEFT JOINs keep lines
                    // whose product or unit is missing.
                    string sql = @"
                SELECT
                    L.HEADER_ID AS ORDER_ID,
                    L.ID AS LINE_ID,
                    P.PRODUCT_NAME,
                    L.QUANTITY,
                    U.UNIT_NAME

                FROM TEL_MOVEMENT_ORDER_LINES L

                JOIN TEL_MOVEMENT_ORDER H
                    ON H.ID = L.HEADER_ID

                LEFT JOIN TEL_PRODUCT P
                    ON P.ID = L.PRODUCT_ID

                LEFT JOIN TEL_MEASURING_UNIT U
                    ON TO_CHAR(U.ID) = TRIM(P.UNIT)

                WHERE H.SELLER_ID = :sellerId

                  AND (
                        :isSellerAdmin = 1
                        OR H.USER_ID = :userId
                      )

                  AND L.HEADER_ID IN (" + bindNames + @")

                ORDER BY L.HEADER_ID, L.ID";

                    using (OracleCommand cmd = new OracleCommand(sql, conn))
                    {
                        // Parameters are matched to placeholders by name instead of by position.
                        cmd.BindByName = true;

                        cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;
                        cmd.Parameters.Add("isSellerAdmin", OracleDbType.Int32).Value = isSellerAdmin ? 1 : 0;
                        cmd.Parameters.Add("userId", OracleDbType.Int32).Value = Convert.ToInt32(taxpayer_terminal.Helpers.taxpayer_terminal.Helpers.UserSession.UserId);
                        for (int i = 0; i < chunk.Count; i++)
                        {
                            cmd.Parameters.Add("orderId" + i, OracleDbType.Int32).Value = chunk[i];
                        }

                        using (OracleDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // Rows are sorted by header and line within each chunk only, and
                                // chunks are appended in order. A missing product name, unit name
                                // or quantity becomes an empty string or 0.
                                result.Add(new MovementOrderLine
                                {
                                    HeaderId = Convert.ToInt32(rdr["ORDER_ID"]),
                                    ProductName = rdr["PRODUCT_NAME"] == DBNull.Value ? "" : rdr["PRODUCT_NAME"].ToString(),
                                    Quantity = rdr["QUANTITY"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["QUANTITY"]),
                                    UnitName = rdr["UNIT_NAME"] == DBNull.Value ? "" : rdr["UNIT_NAME"].ToString()
                                });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Prefers INVOICE_NO and falls back to INVOICE_REF. A negative index from GetOrdinalSafe
        /// is treated as an absent column, and an empty string is returned when neither column has
        /// a value.
        /// </summary>
        internal static string GetInvoiceNo(OracleDataReader reader)
        {
            int invoiceNoIndex = GetOrdinalSafe(reader, "INVOICE_NO");
            int invoiceRefIndex = GetOrdinalSafe(reader, "INVOICE_REF");

            if (invoiceNoIndex >= 0 && !reader.IsDBNull(invoiceNoIndex))
                return reader.GetString(invoiceNoIndex);

            if (invoiceRefIndex >= 0 && !reader.IsDBNull(invoiceRefIndex))
                return reader.GetString(invoiceRefIndex);

            return string.Empty;
        }
    }

}
