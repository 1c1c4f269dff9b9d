/*
 * Oracle data access for the app's version check, for printing goods movement orders and invoices,
 * and for linking a seller to currencies. Each method opens its own connection from DbConfig, runs
 * parameterised SQL against views or tables, and maps the rows into model objects by column name.
 * The print views return one row per line item and repeat the header fields on every row. The two
 * currency methods let a screen load every active currency with its assignment flag, then save the
 * edited flags back in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using Oracle.ManagedDataAccess.Client;
using QuestPDF.Infrastructure;
using taxpayer_terminal.Models;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.Services
{
    public partial class DatabaseService
    {
        // =====================================================
        // CONNECTION STRING
        // =====================================================
        private readonly string ConnectionString = DbConfig.ConnectionString;

        // =====================================================
        // VERSION CONTROL
        // =====================================================
        public async Task<VersionControlInfo?> GetVersionControlAsync()
        {
            // Only the row with the highest id is read, so the newest configuration row wins over
            // older ones.
            string sql = @"SELECT CURRENT_VERSION, MIN_REQUIRED_VERSION, UPDATE_URL, IS_MAINTENANCE 
                   FROM TEL_APP_VERSION_CONTROL order by id desc
                   FETCH FIRST 1 ROWS ONLY";

            using var conn = new OracleConnection(ConnectionString);
            // Any failure to connect or read is swallowed here, so an unreachable database falls
            // through to the default result at the end instead of throwing.
            try
            {
                await conn.OpenAsync();
                using var cmd = new OracleCommand(sql, conn);
                using var reader = await cmd.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    // Null columns fall back field by field: the versions become 1.0.0, the URL an
                    // empty string and the maintenance flag N, so this path fills all four fields
                    // with non-null values.
                    return new VersionControlInfo
                    {
                        CURRENT_VERSION = reader.IsDBNull(0) ? "1.0.0" : reader.GetString(0),
                        MIN_REQUIRED_VERSION = reader.IsDBNull(1) ? "1.0.0" : reader.GetString(1),
                        UPDATE_URL = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        IS_MAINTENANCE = reader.IsDBNull(3) ? "N" : reader.GetString(3)
                    };
                }
            }
            catch (Exception)
            {
            }

            // Reached when the query throws or returns no row. Only MIN_REQUIRED_VERSION and
            // IS_MAINTENANCE are set here, so the other properties keep VersionControlInfo's own
            // defaults.
            return new VersionControlInfo { MIN_REQUIRED_VERSION = "1.0.5", IS_MAINTENANCE = "N" };
        }

        // =====================================================
        // GOODS MOVEMENT ORDERS (V_MOVE_ORDER_DETAIL)
        // =====================================================
        public MovementOrderPrintModel? GetMovementOrderForPrint(int orderId)
        {
            // Stays null when the view has no rows for the id, and that null is what the method
            // returns.
            MovementOrderPrintModel? order = null;

            using (var conn = new OracleConnection(ConnectionString))
            {
                string sql = "SELECT * FROM V_MOVE_ORDER_DETAIL WHERE ORDER_ID = :id";
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add(new OracleParameter("id", orderId));
                    conn.Open();

                    using (var reader = cmd.ExecuteReader())
                    {
                        // The view yields one row per product line and repeats the header columns
                        // on each row. The header is therefore built from the first row only, and
                        // every row adds one item; for example, an order with three products gives
                        // three rows, one header and three Items.
                        while (reader.Read())
                        {
                            if (order == null)
                            {
                                order = new MovementOrderPrintModel
                                {
                                    OrderId = Convert.ToInt32(reader["ORDER_ID"]),
                                    CreateDate = Convert.ToDateTime(reader["CREATE_DATE"]),
                                    CarNo = reader["CAR_NO"].ToString(),
                                    TrailerNo = reader["TRAILER_NO"].ToString(),
                                    OrderNote = reader["ORDER_NOTE"].ToString(),
                                    SellerTin = reader["SELLER_TIN"].ToString(),
                                    SellerName = reader["SELLER_NAME"].ToString(),
                                    SellerAddress = reader["ADDRESS"].ToString(),
                                    ToSailpointName = reader["TO_SAILPOINT_NAME"].ToString(),
                                    StateName = reader["STATE_NAME"].ToString(),
                                    CityName = reader["CITY_NAME"].ToString(),
                                    TotalOrderQty = Convert.ToDecimal(reader["TOTAL_ORDER_QTY"]),
                                    PrintCopy = Convert.ToInt32(reader["PRINT_COPY"]),
                                    FullName = reader["FULL_NAME"].ToString()
                                };
                            }

                            order.Items.Add(new PrintLineItem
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

            return order;
        }


        /// <summary>
        /// Returns one DTO per row of the print view for the invoice. An invoice with several lines
        /// yields several entries that carry the same header and totals, and an unknown id gives an
        /// empty list.
        /// </summary>
        public List<InvoicePrintDto> GetInvoiceForPrint(int invoiceId, int userId)
        {
            var list = new List<InvoicePrintDto>();

            using var conn = new OracleConnection(ConnectionString);
            conn.Open();

            using var cmd = new OracleCommand(@"
     SELECT *
     FROM V_INVOICE_PRINT_4
     WHERE INVOICE_ID = :invoiceId ", conn);

            cmd.Parameters.Add("invoiceId", invoiceId);

            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // A null text column becomes an empty string through ToString. PRINT_COUNT maps
                // null to 0, but the other numeric columns go straight to Convert, which throws on
                // a null. CREATE_DATE is unboxed as a DateTimeOffset and only its DateTime part is
                // kept.
                list.Add(new InvoicePrintDto
                {
                    InvoiceId = Convert.ToInt32(reader["INVOICE_ID"]),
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
                    QuantityNo = Convert.ToDecimal(reader["QUANTITY_NO"]),
                    Amount = Convert.ToDecimal(reader["AMOUNT"]),
                    TaxAmount = Convert.ToDecimal(reader["TAX_AMOUNT"]),
                    FullName = reader["FULL_NAME"]?.ToString(),
                    InvoiceTypeName = reader["INVOICE_TYPE_NAME"]?.ToString(),
                    PrintCount = reader["PRINT_COUNT"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PRINT_COUNT"]),
                    Discount = Convert.ToDecimal(reader["DISCOUNT"]),
                    Total_Discount = Convert.ToDecimal(reader["TOTAL_DIS"]),
                    PrintCopyPremission = reader["PRINT_COPY"]?.ToString(),
                    Total_Amount = Convert.ToDecimal(reader["TOTAL_AMOUNT"]),
                    Total_Tax = Convert.ToDecimal(reader["TOTAL_Tax"]),
                    Address = reader["ADDRESS"]?.ToString(),
                    Note = reader["NOTE"]?.ToString(),
                    SellerAddress = reader["SELLER_ADDRESS"]?.ToString(),
                    ProductCode = reader["PRODUCT_CODE"]?.ToString(),
                    CanPrintCopy = reader["PRINT_COPY"]?.ToString(),
                    SellerPrintMax = Convert.ToInt32(reader["PRINT_MAX"]),
                    status = reader["STATUS"]?.ToString(),
                    CurrencyName = reader["CURRENCY_NAME_AR"]?.ToString(),
                    SubUnitAr = reader["SUB_UNIT_AR"]?.ToString(),
                    BptAmount = Convert.ToDecimal(reader["BPT_AMOUNT"]),
                    FeesAmount = Convert.ToDecimal(reader["FEES_AMOUNT"]),
                    FinalAmount = Convert.ToDecimal(reader["FINAL_AMOUNT"]),
                    PreTaxAmount = Convert.ToDecimal(reader["TAX1_AMOUNT"]),
                    StampAmount = Convert.ToDecimal(reader["STAMP_AMOUNT"]),
                    TotalInvoiceTax = Convert.ToDecimal(reader["TOTAL_INVOICE_TAX"]),
                    TotalInvoice = Convert.ToDecimal(reader["TOTAL_INVOICE"]),
                    ProductDiscount = Convert.ToDecimal(reader["PRODUCT_DISCOUNT"]),
                    AmountAfterDiscount = Convert.ToDecimal(reader["AMOUNT_AFTER_DISCOUNT"])
                });
            }

            return list;
        }


        // =====================================================
        // HELPERS
        // =====================================================
        internal static string GetInvoiceNowString(OracleDataReader reader)
        {
            int invoiceNoIndex = GetOrdinalSafe(reader, "INVOICE_NO");
            int invoiceRefIndex = GetOrdinalSafe(reader, "INVOICE_REF");

            if (invoiceNoIndex >= 0 && !reader.IsDBNull(invoiceNoIndex))
                return reader.GetString(invoiceNoIndex);

            if (invoiceRefIndex >= 0 && !reader.IsDBNull(invoiceRefIndex))
                return reader.GetString(invoiceRefIndex);

            return string.Empty;
        }




        /// <summary>
        /// Reads the value held by a named command parameter as an int. DBNull gives 0, any other
        /// value is parsed from its text form, and text that is not an integer throws
        /// FormatException.
        /// </summary>
        private int GetInt(OracleCommand cmd, string name)
        {
            if (cmd.Parameters[name].Value != DBNull.Value)
                return int.Parse(cmd.Parameters[name].Value.ToString());
            return 0;
        }




        /// <summary>
        /// Returns every active currency whether or not it is assigned, with IsAssigned marking
        /// those linked to this seller, in a collection a view can bind to.
        /// </summary>
        public async Task<ObservableCollection<SellerCurrencyItem>> GetCurrenciesForSellerAsync(string sellerId)
        {
            var list = new ObservableCollection<SellerCurrencyItem>();

            // جلب العملات الأساسية وحالة ارتباطها بالتاجر (إن وجد)
            string query = @"
                SELECT c.ID, c.CURRENCY_CODE, c.NAME_AR, c.NAME_EN, c.SYMBOL, c.IS_LOCAL,
                       CASE WHEN sc.SELLER_ID IS NOT NULL THEN 'Y' ELSE 'N' END AS IS_ASSIGNED
                FROM tel_currency c
                LEFT JOIN tel_seller_currency sc 
                  ON c.ID = sc.CURRENCY_ID AND sc.SELLER_ID = :SellerId
                WHERE c.IS_ACTIVE = 'Y'
                ORDER BY c.IS_LOCAL DESC, c.CURRENCY_CODE ASC";
            // The seller filter sits in the ON clause rather than in WHERE, so currencies without
            // a link still come back with IS_ASSIGNED set to N. IS_LOCAL DESC places Y before N,
            // which puts the local currencies first.
            using (var conn = new OracleConnection(ConnectionString))
            {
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
            }
            return list;
        }

        /// <summary>
        /// Applies the edited flags in one transaction. Each assigned currency gets a link if it
        /// lacks one, each unassigned non-local currency loses its link, and unassigned local
        /// currencies are left unchanged.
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
                                // استخدام MERGE أو INSERT ONLY IF NOT EXISTS
                                string sql = @"
                            MERGE INTO tel_seller_currency target
                            USING (SELECT :SellerId AS s_id, :CurrencyId AS c_id FROM dual) source
                            ON (target.seller_id = source.s_id AND target.currency_id = source.c_id)
                            WHEN NOT MATCHED THEN
                            INSERT (seller_id, currency_id, is_preferred) VALUES (source.s_id, source.c_id, 'N')";
                                // WHEN NOT MATCHED with no matched branch makes this an
                                // insert-if-absent. Saving twice adds no duplicate, an existing
                                // link keeps its is_preferred value, and new links start as N.
                                using (var cmd = new OracleCommand(sql, conn))
                                {
                                    cmd.Parameters.Add(new OracleParameter("SellerId", sellerId));
                                    cmd.Parameters.Add(new OracleParameter("CurrencyId", item.Currency.CurrencyId));
                                    await cmd.ExecuteNonQueryAsync();
                                }
                            }
                            else if (!item.Currency.IsLocal)
                            {
                                // مسح الارتباط (ما عدا المحلية للحفاظ عليها من الحذف الكلي)
                                string sql = "DELETE FROM tel_seller_currency WHERE seller_id = :SellerId AND currency_id = :CurrencyId";
                                // Deleting a link that does not exist affects zero rows and raises
                                // no error, so unassigned currencies that were never linked are
                                // harmless.
                                using (var cmd = new OracleCommand(sql, conn))
                                {
                                    cmd.Parameters.Add(new OracleParameter("SellerId", sellerId));
                                    cmd.Parameters.Add(new OracleParameter("CurrencyId", item.Currency.CurrencyId));
                                    await cmd.ExecuteNonQueryAsync();
                                }
                            }
                        }
                        // The commit runs only after every item has succeeded. On any exception
                        // the catch rolls back the inserts and deletes made by this call and
                        // rethrows, so the links stay as they were.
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

    }
}
