using Oracle.ManagedDataAccess.Client;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Shapes;
using taxpayer_terminal.Models;
using taxpayer_terminal.View;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.Services
{
    /// <summary>
    /// Holds no connection between calls; its state is the set of public fields below, filled as
    /// side effects by the lookup and save methods. One instance keeps the values of its last
    /// calls, so any code sharing an instance also shares that state.
    /// </summary>
    public class InvoiceService
    {
        #region parameters initialize
        /// <summary>
        /// Price, unit name and product name of the last product read by either GetProduct_item
        /// overload; a lookup that matches no row leaves the earlier values in place.
        /// </summary>
        public decimal p_price = 0;
        public string p_unit;
        public string prod_name;
        public string ser_name;
        /// <summary>
        /// Rate value from the last GetTaxRate call: -1 before any call and when the lookup finds
        /// no row or fails, 0 when the rate row has a null value. An empty service ID returns
        /// before this field is touched.
        /// </summary>
        public int rat = -1;
        /// <summary>
        /// Last used index for the seller and invoice type, written by Sellerquota and
        /// Get_invoice_next_seq from the quota table's last_index column, 0 when that column is
        /// null.
        /// </summary>
        public int seller_seq = 0;
        /// <summary>
        /// Copies of mul and div written at the end of GetTaxRate; they start at 1 but then take
        /// whatever mul and div hold, which is -1 if no rate row has been read yet or the column
        /// was null.
        /// </summary>
        public int mul1 = 1;
        public int div1 = 1;
        /// <summary>
        /// Multiplier and divisor of the service's rate as read by GetTaxRate, -1 when the column
        /// is null; a call that finds no row keeps the values of the previous service.
        /// </summary>
        public int mul = -1;
        public int div = -1;
        /// <summary>
        /// Buyer filled by the TIN and national-ID searches when they find a row; a search that
        /// finds nothing leaves the previous buyer here, so the search's return value has to be
        /// checked before this is read.
        /// </summary>
        public TelBuyer srbuyer = new TelBuyer();
        /// <summary>
        /// Invoice number stored after an InsertInvoiceWithDetails_* call commits.
        /// </summary>
        public string invoice_no = "";
        /// <summary>
        /// Single match of BuyerSearchName and BuyerSearchName2; reset to an empty buyer at the
        /// start of each name search and set only when exactly one buyer matches.
        /// </summary>
        public TelBuyer srbuyers { get; set; } = new TelBuyer();
        /// <summary>
        /// All buyers found by the last name search; cleared at its start.
        /// </summary>
        public List<TelBuyer> FoundBuyersList { get; set; } = new List<TelBuyer>();
        /// <summary>
        /// Lines of the invoice last loaded by a LoadInvoiceItems* method, which clears it first;
        /// as an ObservableCollection, a bound view sees each Clear and Add as it happens.
        /// </summary>
        public ObservableCollection<InvoiceDetail> invoItem { get; set; } = new ObservableCollection<InvoiceDetail>();
        /// <summary>
        /// Replaced by a new list on each LoadDataGrid call and returned to the caller, so a list
        /// returned earlier is not changed by a later load.
        /// </summary>
        List<TelBuyer> _allBuyersMasterList = new List<TelBuyer>();
        /// <summary>
        /// Set when a TIN search finds the buyer only in the registry and not in the local buyer
        /// table; nothing in this class sets it back to false, so it stays true for later searches
        /// on the same instance.
        /// </summary>
        public bool newbuyer = false;

        /// <summary>
        /// Category type of the service last read by GetSerId, 0 when null.
        /// </summary>
        public int ctype;
        /// <summary>
        /// Sums of AMOUNT and TAX_AMOUNT over the lines passed to the last AddInvoiceItems* call;
        /// for example lines of 100 and 50 with tax 17 and 8.5 give 150 and 25.5.
        /// </summary>
        public decimal totalamount = 0, totaltaxamount = 0;

        private InvoiceDataModel dt;
        /// <summary>
        /// Set to 4 by a name search that found nothing in the buyer table or the first registry
        /// query but found a name match in the broader all_tin query; the class never resets it.
        /// </summary>
        public int srch_name = 0;
        /// <summary>
        /// True after the last InsertInvoiceWithDetails_* call committed, false after it rolled
        /// back.
        /// </summary>
        public bool isSave = false;
        /// <summary>
        /// Sub-category ID of the service last read by GetSerId, 0 when null.
        /// </summary>
        public int sub_id = 0;
        public object CATNAME { get; private set; }

        /// <summary>
        /// Connection string used by every query in this class, read from DbConfig when the
        /// instance is created.
        /// </summary>
        private readonly string ConnectionString = DbConfig.ConnectionString;


        
        #endregion

        #region API Service

        // Connection String
        private const string ConnectionString1 = "User Id=invoice;Password=<password>;Pooling=true;Validate connection=true;Min Pool Size=5;Max Pool Size=50;Connection Timeout=15;Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=192.168.56.101)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=db2pdb)));";
        private const string ConnectionString3 = "User Id=stc;Password=<password>;Pooling=true;Validate connection=true;Min Pool Size=5;Max Pool Size=50;Connection Timeout=15;Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=localhost)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=tacs)));";
        private const string ConnectionString2 = "User Id=invoice;Password=<password>;Pooling=true;Validate connection=true;Min Pool Size=5;Max Pool Size=50;Connection Timeout=15;Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=192.168.56.101)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=db2pdb)));";
        private const string V = "test";



        /// <summary>
        /// Creates an invoice header through the CREATE_INVOICE procedure. IusseStatus 1 gives
        /// status ISSUED with the database server's time, 2 gives OFFLINE with the caller's
        /// inv.CreateDate, and any other value sends an empty status with the server time. The body
        /// has no await, so all work finishes before the Task is returned.
        /// </summary>
        public async Task<int> InsertItems(InvoiceDataModel inv)
        {
            int c = 0;
            // The server time is fetched before the status check, so it runs even for offline
            // invoices, and the exception GetOracleServerDate throws on failure leaves this method
            // before anything is inserted.
            var currentTime = GetOracleServerDate();
            string invoice_status = "";
            if (inv.IusseStatus == 1)
            {
                invoice_status = "ISSUED";
            }
            else if (inv.IusseStatus == 2)
            {
                currentTime = inv.CreateDate;
                invoice_status = "OFFLINE";
            }
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand("CREATE_INVOICE", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // With BindByName the parameters below match the procedure's argument names,
                    // so the order of the Add calls does not matter.
                    cmd.BindByName = true;

                    // Add parameters
                    cmd.Parameters.Add("p_invoice_no", OracleDbType.Varchar2).Value = inv.INVOICENO;
                    cmd.Parameters.Add("p_buyer_tin", OracleDbType.Varchar2).Value = inv.Buyertin;
                    cmd.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = inv.BuyerNatId;
                    cmd.Parameters.Add("p_buyer_ar_name", OracleDbType.Varchar2).Value = inv.Buyerarname;
                    cmd.Parameters.Add("p_buyer_en_name", OracleDbType.Varchar2).Value = inv.Buyerenname;
                    cmd.Parameters.Add("p_seller_id", OracleDbType.Varchar2).Value = inv.Sellerids;
                    cmd.Parameters.Add("p_pay_amount", OracleDbType.Decimal).Value = inv.Payamount;
                    cmd.Parameters.Add("p_tax_amount", OracleDbType.Decimal).Value = inv.Taxamount;
                    cmd.Parameters.Add("p_user_id", OracleDbType.Varchar2).Value = inv.Userids;
                    cmd.Parameters.Add("p_invoice_type", OracleDbType.Varchar2).Value = inv.invoiceTypes;
                    cmd.Parameters.Add("p_create_date", OracleDbType.Date).Value = currentTime;
                    cmd.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = inv.Phone;
                    cmd.Parameters.Add("p_note", OracleDbType.Varchar2).Value = inv.Note;
                    cmd.Parameters.Add("p_discount", OracleDbType.Int32).Value = inv.DisCount;
                    cmd.Parameters.Add("p_total_dis", OracleDbType.Decimal).Value = inv.Totaldis;
                    cmd.Parameters.Add("p_iusse_status", OracleDbType.Int32).Value = inv.IusseStatus;
                    // The status sent is the one chosen from IusseStatus above, not a field of
                    // inv.
                    cmd.Parameters.Add("p_status", OracleDbType.Varchar2).Value = invoice_status;
                    try
                    {
                        // Execute
                        conn.Open();
                        // c holds what ODP.NET reports for the procedure call; after a failure the
                        // toast is shown and c stays 0.
                        c = cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorToast.Show(ex.Message);
                    }
                }
            }
            return c;
        }

        /// <summary>
        /// Runs the given SELECT and turns each row into a LookupItem whose display text is column
        /// 0 and whose return value is column 1, so the query must yield at least two columns.
        /// BindByName is left at its default, so the parameters bind by position and must be listed
        /// in the order their placeholders appear. On any error the toast is shown and the rows
        /// read so far are returned.
        /// </summary>
        public List<LookupItem> FetchLookup(string sql, List<OracleParameter>? parameters = null)
        {
            List<LookupItem> results = new List<LookupItem>();
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn))
                    {
                        if (parameters != null)
                            cmd.Parameters.AddRange(parameters.ToArray());

                        conn.Open();

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A null column 0 becomes an empty string through DBNull's
                                // ToString; column 1 is stored as the raw object, so a null there
                                // arrives as DBNull.Value.
                                results.Add(new LookupItem
                                {
                                    D = reader[0]?.ToString() ?? string.Empty,   // Display
                                    R = reader[1]            // Return
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Asks the stored function CREATE_INVOICE_ID_V5 for a new invoice number for the invoice
        /// type, seller and issue status, and returns it, or an empty string when the call fails.
        /// The number comes back through a ReturnValue parameter of up to 50 characters.
        /// </summary>
        public async Task<string> GereateInvoiceNo(string ivT, string sel, int iuss_ty)
        {
            string newId = "";
            using (OracleConnection con = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand("CREATE_INVOICE_ID_V5", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.BindByName = true;

                    // Input parameters
                    cmd.Parameters.Add("inv_tp", OracleDbType.Int32).Value = ivT;
                    // ivT and sel arrive as strings but are declared Int32, so ODP.NET converts
                    // them when binding; a value that is not a number makes the call fail and ends
                    // in the catch.
                    cmd.Parameters.Add("sel_id", OracleDbType.Int32).Value = sel;
                    cmd.Parameters.Add("iusse_status", OracleDbType.Int32).Value = iuss_ty;
                    OracleParameter returnParam = new OracleParameter
                    {
                        ParameterName = "RETURN_VALUE",
                        OracleDbType = OracleDbType.Varchar2,
                        Size = 50,
                        Direction = ParameterDirection.ReturnValue
                    };
                    cmd.Parameters.Add(returnParam);
                    try
                    {
                        con.Open();

                        // Get the return value
                        if (cmd.ExecuteNonQuery() < 0)
                        {
                            // ODP.NET reports -1 rather than a row count for a procedure or
                            // function call, so a negative result is the normal outcome, and only
                            // then is the returned number read.
                            newId = cmd.Parameters["RETURN_VALUE"].Value.ToString();
                        }

                    }
                    catch (Exception ex)
                    {
                        ErrorToast.Show(ex.Message);
                    }
                    finally
                    {
                        con.Close();
                    }
                }
            }
            return newId;
        }

        /// <summary>
        /// Same as GereateInvoiceNo except that it calls CREATE_INVOICE_ID_v2; both return an empty
        /// string on failure, so callers must check for it before using the number.
        /// </summary>
        public async Task<string> GereateInvoiceNo_v2(string ivT, string sel, int iuss_ty)
        {
            string newId = "";
            using (OracleConnection con = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand("CREATE_INVOICE_ID_v2", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.BindByName = true;

                    // Input parameters
                    cmd.Parameters.Add("inv_tp", OracleDbType.Int32).Value = ivT;
                    cmd.Parameters.Add("sel_id", OracleDbType.Int32).Value = sel;
                    cmd.Parameters.Add("iusse_status", OracleDbType.Int32).Value = iuss_ty;
                    OracleParameter returnParam = new OracleParameter
                    {
                        ParameterName = "RETURN_VALUE",
                        OracleDbType = OracleDbType.Varchar2,
                        Size = 50,
                        Direction = ParameterDirection.ReturnValue
                    };
                    cmd.Parameters.Add(returnParam);
                    try
                    {
                        con.Open();
                        // Get the return value
                        if (cmd.ExecuteNonQuery() < 0)
                        {
                            newId = cmd.Parameters["RETURN_VALUE"].Value.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorToast.Show(ex.Message);
                    }
                    finally
                    {
                        con.Close();
                    }
                }
            }
            return newId;
        }

        /// <summary>
        /// Looks up the internal ID of an invoice from its number and seller. Binding is by
        /// position, so the first added value fills :iv and the second :sel, whatever their names.
        /// Returns 0 when no row matches, the ID is null or the query fails; with several matches
        /// the last row read wins.
        /// </summary>
        public int GetInvoiceid(string iv, string sel)
        {
            int id = 0;
            string sql = "select id from tel_invoice where invoice_no=:iv and saler_id=:sel";
            try
            {
                using (OracleConnection con = new OracleConnection(ConnectionString))
                {

                    using (OracleCommand cmd = new OracleCommand(sql, con))
                    {
                        cmd.Parameters.Add("iv", OracleDbType.Varchar2).Value = iv;
                        cmd.Parameters.Add("saler_id", OracleDbType.Varchar2).Value = sel;
                        con.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                id = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            return id;
        }

        /// <summary>
        /// Counts the seller's invoices of one type created in the current calendar month,
        /// comparing month and year as 'mm-yyyy' strings against sysdate, so the month is the
        /// database server's, not the client's. Any database error is replaced by a new Exception
        /// with a fixed message, without the original as inner exception.
        /// </summary>
        public async Task<int> InvoiceIssuedMonthly(string sell_id, string vip)
        {
            int invo_c = 0;
            // vip must be numeric: int.Parse sits outside the try, so a bad value throws
            // FormatException straight to the caller.
            int pt = int.Parse(vip);
            string sql = "select count(*)  inv_c from tel_invoice where SALER_ID=:sell_id and INVOICE_TYPE=:pt and to_char(create_date,'mm-yyyy')= to_char(sysdate,'mm-yyyy')";
            try
            {
                using (OracleConnection conn2 = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn2))
                    {
                        // Positional binding: sell_id fills :sell_id and the parsed pt fills :pt,
                        // whatever the parameter names say.
                        cmd.Parameters.Add("sell_id", OracleDbType.Varchar2).Value = sell_id;
                        cmd.Parameters.Add("INVOICE_TYPE", OracleDbType.Varchar2).Value = pt;
                        conn2.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                invo_c = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                            }
                        }

                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }
            return invo_c;
        }

        /// <summary>
        /// Reads the seller's quota for an invoice type and returns it, also storing the row's
        /// last_index in seller_seq; nulls in either column give 0. int.Parse(tp) throws
        /// FormatException for a non-numeric tp before the query, while the value bound is tp
        /// itself. When no quota row exists it returns 0 and seller_seq keeps its earlier value.
        /// </summary>
        public async Task<int> Sellerquota(string sell_id, string tp)
        {
            int q = 0;
            int pt = int.Parse(tp);
            string sql = "select quota,last_index  from TEL_seller_quota where seller_ID=:sell_id and invoice_type=:tp";
            try
            {
                using (OracleConnection conn2 = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn2))
                    {
                        cmd.Parameters.Add("sell_id", OracleDbType.Varchar2).Value = sell_id;
                        cmd.Parameters.Add("invoice_type", OracleDbType.Int32).Value = tp;

                        conn2.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                q = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                                seller_seq = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                            }
                        }

                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("خطا في الاتصال بالسيرفر");
            }
            return q;
        }
        /// <summary>
        /// Reads a service's name, category type and sub-category ID into ser_name, ctype and
        /// sub_id and returns the name, with a null name turned into a single space. When no row
        /// matches or the query fails, the three fields keep what an earlier call left, and that
        /// earlier name is what is returned.
        /// </summary>
        public string GetSerId(object ser)
        {
            var ser_id = ser;
            string sql = "select service_name,cat_type,SUB_CAT_ID from tel_service where id=:ser";
            try
            {
                using (OracleConnection conn2 = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn2))
                    {
                        cmd.Parameters.Add("ser", OracleDbType.Varchar2).Value = ser_id;

                        conn2.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ser_name = (string)(reader.IsDBNull(0) ? " " : reader.GetValue(0));
                                ctype = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                                sub_id = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            return ser_name;
        }
        /// <summary>
        /// Returns the category type of a service, or 0 when the row is missing, the column is null
        /// or the query fails. Unlike GetSerId it writes no fields.
        /// </summary>
        public int GetCatType(object ser)
        {
            var ser_id = ser;
            int cat_type = 0;
            string sql = "select cat_type from tel_service where id=:ser";
            try
            {
                using (OracleConnection conn2 = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn2))
                    {
                        cmd.Parameters.Add("ser", OracleDbType.Varchar2).Value = ser_id;

                        conn2.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                cat_type = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            return cat_type;
        }
        /// <summary>
        /// Reads the rate row linked to a service through tel_service.rate_id. It returns the rate
        /// value and also stores rat, mul, div, mul1 and div1 for callers that compute tax
        /// afterwards. -1 means no rate was found or the lookup failed; a null rate value gives 0,
        /// and a null multiplier or divisor gives -1.
        /// </summary>
        public int GetTaxRate(object ser_id)
        {
            int rt = -1;
            // SQL query to retrieve the rate value based on the service ID
            string sql = @"SELECT r.rate_value, r.id, r.div, r.mult FROM tel_service s, tel_rate r WHERE s.rate_id = r.id AND s.id = :ser_id";
            try
            {
                // Ensure the ser_id is not null or empty
                if (ser_id == null || string.IsNullOrEmpty(ser_id.ToString()))
                {
                    // This early exit skips the assignments at the end, so for an empty ID rat,
                    // mul1 and div1 keep their previous values while -1 is returned.
                    return rt;
                }

                // Create the connection and command objects
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Named binding is on; the ID is then converted to an integer, and a value
                    // that is not a number throws, is caught below and leaves rt at -1. Only the
                    // first row read is used.
                    cmd.BindByName = true; // Ensure named parameters are used

                    // Convert ser_id to an integer
                    int serviceId = Convert.ToInt32(ser_id);

                    // Add the parameter using the :param_name syntax
                    cmd.Parameters.Add(":ser_id", OracleDbType.Int32).Value = serviceId;
                    conn.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            rt = reader["rate_value"] == DBNull.Value ? 0 : Convert.ToInt32(reader["rate_value"]);
                            int rt_id = reader["id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["id"]);
                            div = reader["div"] == DBNull.Value ? -1 : Convert.ToInt32(reader["div"]);
                            mul = reader["mult"] == DBNull.Value ? -1 : Convert.ToInt32(reader["mult"]);
                        }
                    }
                }
            }
            catch (Exception)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            // Runs after the catch too, so rat becomes -1 whenever nothing was read; mul1 and div1
            // take mul and div, which still hold the previous service's values if no row was read.
            rat = rt;
            mul1 = mul;
            div1 = div;
            return rt;
        }
        /// <summary>
        /// Loads price, unit name and product name for a product in one currency into p_price,
        /// p_unit and prod_name, after calling GetTaxRate for the service so the rate fields
        /// describe the same service. Only prices with status 'Y' in the given currency are read,
        /// and the product must belong to category s_id. When several price rows match the last one
        /// read is kept; when none match, the three fields keep their earlier values.
        /// </summary>
        public void GetProduct_item(object p_id, object s_id, int se_curr)
        {
            GetTaxRate(s_id);

            string sql = @" SELECT r.price,u.UNIT_NAME,PRODUCT_NAME
                
                       FROM tel_PRODUCT p,tel_product_price r,TEL_MEASURING_UNIT u
                      WHERE r.product_id=p.id and p.CATEGORY_ID = :prid and p.id =:prid1 and p.unit=u.id
                      and r.currency_id=:c and r.status ='Y'";


            // Create the connection and command objects
            try
            {

                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {

                    // Binding is positional: s_id fills :prid, p_id fills :prid1 and se_curr fills
                    // :c, so the Add order must follow the placeholders' order in the SQL.
                    cmd.Parameters.Add("prid", OracleDbType.Int32).Value = s_id;
                    cmd.Parameters.Add("prid1", OracleDbType.Int32).Value = p_id;

                    cmd.Parameters.Add("currency_id", OracleDbType.Int32).Value = se_curr;
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            p_price = reader.IsDBNull(0) ? decimal.Zero : Convert.ToDecimal(reader.GetValue(0));
                            var mny = reader.IsDBNull(1) ? "" : reader.GetValue(1).ToString();
                            p_unit = mny;
                            prod_name = reader.IsDBNull(2) ? "" : reader.GetValue(2).ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
        }

        /// <summary>
        /// Currency-free variant: the price comes from the product row itself rather than from
        /// tel_product_price, with the same GetTaxRate call first and the same rules for several or
        /// no matching rows.
        /// </summary>
        public void GetProduct_item(object  p_id, object s_id)
        {

            GetTaxRate(s_id);
              string sql = "SELECT p.price,u.UNIT_NAME,PRODUCT_NAME FROM tel_PRODUCT p,TEL_MEASURING_UNIT u WHERE p.CATEGORY_ID = :prid and p.id =:prid1 and p.unit=u.id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("prid", OracleDbType.Int32).Value = s_id;
                    cmd.Parameters.Add("prid1", OracleDbType.Int32).Value = p_id;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {

                    
                        while (dt.Read())
                        {
                           
                            p_price = (dt.IsDBNull(0) ? decimal.Zero : Convert.ToDecimal(dt.GetValue(0)));
                            string unit = dt.IsDBNull(1) ? "" : dt.GetValue(1).ToString();
                            p_unit = unit;
                            prod_name = dt.IsDBNull(2) ? "" : dt.GetValue(2).ToString() ;

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
        }

        /// <summary>
        /// Writes each invoice line through the InsertItemDetails_v3 procedure, all inside one
        /// transaction on one connection, after finding the header's ID with GetInvoiceid using the
        /// session's seller. Before any database write it stores the totals of AMOUNT and
        /// TAX_AMOUNT in totalamount and totaltaxamount. Compared with AddInvoiceItems it also
        /// sends the discount percent and type and the BPT, stamp, final, fees and extra-tax
        /// amounts of each line.
        /// </summary>
        public int AddInvoiceItems_v2(ObservableCollection<InvoiceDetail> inDet, string iv)
        {
            int invId = 0, d = 0;
            // If the header is not found, invId is 0 and the lines are sent with that ID, so the
            // header must exist before this call.
            invId = GetInvoiceid(iv, SessionService.SellerId);
            // Sum runs before the empty check below, so inDet must not be null here.
            decimal tot = inDet.Sum(i => i.AMOUNT);
            decimal tax = inDet.Sum(i => i.TAX_AMOUNT);
            totalamount = tot;
            totaltaxamount = tax;
            using (OracleConnection conn2 = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd2 = new OracleCommand("InsertItemDetails_v3", conn2))
                {
                    cmd2.CommandType = CommandType.StoredProcedure;
                    conn2.Open();
                    using (OracleTransaction transaction = conn2.BeginTransaction())
                    {
                        // Returning inside the using disposes the transaction without a commit; no
                        // command has run yet, so nothing is written and 0 is returned.
                        if (inDet == null || inDet.Count == 0)
                            return 0;
                        cmd2.Transaction = transaction;
                        try
                        {
                            foreach (InvoiceDetail obj in inDet)
                            {

                                // The same command is reused for every line, so its parameters are
                                // cleared first. BindByName is left off, so the values bind to the
                                // procedure's arguments in the order they are added, and this
                                // order must follow the procedure's parameter list.
                                cmd2.Parameters.Clear();
                                cmd2.Parameters.Add("invId", OracleDbType.Varchar2).Value = invId;
                                cmd2.Parameters.Add("serId", OracleDbType.Varchar2).Value = obj.SERVICEID;
                                cmd2.Parameters.Add("amount", OracleDbType.Varchar2).Value = obj.AMOUNT;
                                cmd2.Parameters.Add("Tamount", OracleDbType.Varchar2).Value = obj.TAX_AMOUNT;
                                cmd2.Parameters.Add("qnty", OracleDbType.Varchar2).Value = obj.Quantity;
                                cmd2.Parameters.Add("price", OracleDbType.Varchar2).Value = obj.Price;
                                cmd2.Parameters.Add("prodId", OracleDbType.Varchar2).Value = obj.ProdId;
                                cmd2.Parameters.Add("cat_type", OracleDbType.Int32).Value = obj.CATID;
                                cmd2.Parameters.Add("disCount", OracleDbType.Decimal).Value = obj.DisCount;
                                cmd2.Parameters.Add("totaldis", OracleDbType.Decimal).Value = obj.Totaldis;
                                cmd2.Parameters.Add("DIS_PERCENT", OracleDbType.Decimal).Value = obj.DIS_PERCENT;
                                cmd2.Parameters.Add("DIS_TYPE", OracleDbType.Int32).Value = obj.DIS_TYPE;
                                cmd2.Parameters.Add("BPT_AMOUNT", OracleDbType.Decimal).Value = obj.BPTAMOUNT;
                                cmd2.Parameters.Add("STAMP_AMOUNT", OracleDbType.Decimal).Value = obj.STAMPAMOUNT;
                                cmd2.Parameters.Add("FINAL_AMOUNT", OracleDbType.Decimal).Value = obj.FINALAMOUNT;
                                cmd2.Parameters.Add("FEES_AMOUNT", OracleDbType.Decimal).Value = obj.FEESAMOUNT;
                                cmd2.Parameters.Add("TAX1_AMOUNT", OracleDbType.Decimal).Value = obj.TAX1PREAMOUNT;
                                // d keeps only what the last call reports, not a total across
                                // lines.
                                d = cmd2.ExecuteNonQuery();

                            }
                            // The commit happens once, after every line went through; any
                            // exception rolls back all lines of this call and is rethrown to the
                            // caller.
                            transaction.Commit();
                        }
                        catch (Exception)
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }

            }
            return d;
        }

        /// <summary>
        /// Line writer using the InsertItemDetails procedure with only the amount, tax, quantity,
        /// price, product, category and discount fields; the transaction, totals and return value
        /// work as in AddInvoiceItems_v2.
        /// </summary>
        public int AddInvoiceItems(ObservableCollection<InvoiceDetail> inDet, string iv)
        {
            int invId = 0, d = 0;
            invId = GetInvoiceid(iv, SessionService.SellerId);
            decimal tot = inDet.Sum(i => i.AMOUNT);
            decimal tax = inDet.Sum(i => i.TAX_AMOUNT);
            totalamount = tot;
            totaltaxamount = tax;
            using (OracleConnection conn2 = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd2 = new OracleCommand("InsertItemDetails", conn2))
                {
                    cmd2.CommandType = CommandType.StoredProcedure;
                    conn2.Open();
                    using (OracleTransaction transaction = conn2.BeginTransaction())
                    {
                        if (inDet == null || inDet.Count == 0)
                            return 0;
                        cmd2.Transaction = transaction;
                        try
                        {
                            foreach (InvoiceDetail obj in inDet)
                            {

                                // Parameters are cleared and rebound per line in positional order,
                                // as in AddInvoiceItems_v2.
                                cmd2.Parameters.Clear();
                                cmd2.Parameters.Add("invId", OracleDbType.Varchar2).Value = invId;
                                cmd2.Parameters.Add("serId", OracleDbType.Varchar2).Value = obj.SERVICEID;
                                cmd2.Parameters.Add("amount", OracleDbType.Varchar2).Value = obj.AMOUNT;
                                cmd2.Parameters.Add("Tamount", OracleDbType.Varchar2).Value = obj.TAX_AMOUNT;
                                cmd2.Parameters.Add("qnty", OracleDbType.Varchar2).Value = obj.Quantity;
                                cmd2.Parameters.Add("price", OracleDbType.Varchar2).Value = obj.Price;
                                cmd2.Parameters.Add("prodId", OracleDbType.Varchar2).Value = obj.ProdId;
                                cmd2.Parameters.Add("cat_type", OracleDbType.Int32).Value = obj.CATID;
                                cmd2.Parameters.Add("disCount", OracleDbType.Decimal).Value = obj.DisCount;
                                cmd2.Parameters.Add("totaldis", OracleDbType.Decimal).Value = obj.Totaldis;
                                d = cmd2.ExecuteNonQuery();

                            }
                            transaction.Commit();
                        }
                        catch (Exception)
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }

            }
            return d;
        }

        /// <summary>
        /// Draws the next value of the invoice ID sequence and returns it as an int, or 0 if the
        /// query yields nothing. Each call consumes a value even if the caller discards it, since
        /// Oracle sequences are not rolled back. There is no catch, so connection errors reach the
        /// caller.
        /// </summary>
        public int GetNextSequenceValue(string sequenceName)
        {
            int returned = 0;
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand("SELECT seq_invoice_id.NEXTVAL FROM dual", conn))
                {
                    conn.Open();
                    object result = cmd.ExecuteScalar();
                    if (result != null)
                    {
                        returned = Convert.ToInt32(result);
                    }
                }
            }

            return returned;
        }

        /// <summary>
        /// Reads last_index for the session's seller and invoice type, returns it and copies it
        /// into seller_seq; the two values bind by position to :sellerId and :ctype. FOR UPDATE
        /// NOWAIT asks for a row lock and makes Oracle raise an error at once if another session
        /// already holds it; nothing here catches that error. Returns 0 when no quota row exists,
        /// leaving seller_seq unchanged.
        /// </summary>
        public int Get_invoice_next_seq()
        {
            int q = 0;
            string sql = "select last_index from tel_seller_quota where seller_id=:sellerId and invoice_type=:ctype FOR UPDATE NOWAIT";
            using (OracleConnection conn2 = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand(sql, conn2))
                {
                    cmd.Parameters.Add("seller_id", OracleDbType.Varchar2).Value = SessionService.SellerId;
                    cmd.Parameters.Add("invoice_type", OracleDbType.Varchar2).Value = SessionService.InvoiceTpye;
                    conn2.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            q = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                            seller_seq = q;
                        }

                    }

                }
            }

            return q;
        }

        /// <summary>
        /// Converts an amount to words with the one-argument form of the database function NUM_AR.
        /// A null result becomes "0"; any failure is rethrown as an Exception with a fixed message.
        /// </summary>
        public string GetAmountInWords(decimal amount)
        {
            string totalamount_in_word = string.Empty;
            try
            {
                string amount_in_word = "SELECT NUM_AR(:amount)  totword FROM dual";
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(amount_in_word, conn))
                {

                    cmd.Parameters.Add("P_inp_num", OracleDbType.Decimal).Value = amount;
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            totalamount_in_word = reader.IsDBNull(0) ? "0" : (String)reader.GetValue(0);
                        }
                        conn.Close();
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }
            return totalamount_in_word;
        }
        /// <summary>
        /// Looks a buyer up by TIN, but only when SessionService.InvoCreateTp is "1"; otherwise it
        /// returns 0 without querying. It returns 1 when the buyer is in tel_invoice_buyer with
        /// status 'U', and 2 when it is not but all_tin has an ACTIVE entry for that TIN with an
        /// ACTIVE registered tax type whose uid is 1 or 9, in which case newbuyer is also set.
        /// Either match fills srbuyer; 0 means not found or an error shown as a toast.
        /// </summary>
        public int BuyerSearchTin2(string tin)
        {
            string BUYER_NAME, BUYER_NAME_EN, PHONE, ADDRESS;
            int found = 0;
            TelBuyer b = new TelBuyer();
            // The connection is opened inside the try and disposed in finally, so it is released
            // on every path, including the one where InvoCreateTp is not "1".
            OracleConnection conn = new OracleConnection(ConnectionString);

            try
            {
                conn.Open();
                if (SessionService.InvoCreateTp == "1")
                {
                    string sql = "SELECT BUYER_NAME,BUYER_NAME_EN, phone, BUYER_TIN,address FROM tel_invoice_buyer WHERE BUYER_TIN = :tin and status='U'";
                    // The registry phone is normalised in SQL: non-digits are stripped, a leading
                    // 249 is removed and a 0 is put in front, so "249-55-66" becomes "2495566",
                    // then "5566", then "05566".
                    string sql_all = "SELECT a.AR_NAME,a.EN_NAME, '0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM stc.all_tin a WHERE  a.creg01_status='ACTIVE' and  TIN = :tin  and   EXISTS ( SELECT 1 FROM TACS.treg06_registered_taxtype t   WHERE substr(t.creg06_fin,0,12) = a.tin AND t.cret09_taxtype_uid IN (1, 9) and t.creg06_status='ACTIVE')";

                    // This first reader stays open while the registry query in the else branch
                    // runs on the same connection.
                    using (OracleDataReader reader = new OracleCommand(sql, conn)
                    { Parameters = { { "tin", tin } } }.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            BUYER_NAME = reader["BUYER_NAME"].ToString();
                            BUYER_NAME_EN = reader["BUYER_NAME_EN"].ToString();
                            PHONE = reader["phone"].ToString();
                            ADDRESS = reader["address"].ToString();
                            srbuyer = new TelBuyer
                            {
                                BUYER_TIN = tin,
                                BUYER_NAME = BUYER_NAME,
                                BUYER_NAME_EN = BUYER_NAME_EN,
                                PHONE = PHONE,
                                ADDRESS = ADDRESS
                            };

                            found = 1;
                        }
                        else
                        {
                            // Reached only when the local table has no row for the TIN.
                            OracleCommand cmd = new(sql_all, conn);
                            cmd.Parameters.Add("tin", tin);
                            using (OracleDataReader reader2 = cmd.ExecuteReader())
                            {
                                if (reader2.Read())
                                {
                                    newbuyer = true;
                                    BUYER_NAME = reader2["AR_NAME"].ToString();
                                    BUYER_NAME_EN = reader2["EN_NAME"].ToString();
                                    PHONE = reader2["PHONE"].ToString();
                                    ADDRESS = reader2["PHYSICAL_ADDRESS"].ToString();
                                    srbuyer = new TelBuyer
                                    {
                                        BUYER_TIN = tin,
                                        BUYER_NAME = BUYER_NAME,
                                        BUYER_NAME_EN = BUYER_NAME_EN,
                                        PHONE = PHONE,
                                        NAT_ID = "", // Assuming NAT_ID is not available in the reader
                                        ADDRESS = ADDRESS
                                    };
                                    found = 2;
                                }


                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
            finally
            {
                conn.Dispose();
            }
            return found;

        }

        /// <summary>
        /// TIN lookup with three stages and four outcomes: 1 for a local buyer with status 'U', 2
        /// for a match in the V_INV_TIN view (newbuyer set, srbuyer filled), 4 when the view has
        /// nothing but all_tin has any row for the TIN regardless of status, and 0 otherwise. Code
        /// 4 fills no buyer data, so srbuyer keeps its earlier value. As in BuyerSearchTin2,
        /// nothing runs unless InvoCreateTp is "1".
        /// </summary>
        public int BuyerSearchTin(string tin)
        {
            string BUYER_NAME, BUYER_NAME_EN, PHONE, ADDRESS;
            int found = 0;
            bool hasrow = false;
            TelBuyer b = new TelBuyer();
            OracleConnection conn = new OracleConnection(ConnectionString);

            try
            {
                conn.Open();
                if (SessionService.InvoCreateTp == "1")
                {
                    string sql = "SELECT BUYER_NAME,BUYER_NAME_EN, phone, BUYER_TIN,address FROM tel_invoice_buyer WHERE BUYER_TIN = :tin and status='U'";
                    string sql_all = "SELECT a.AR_NAME,a.EN_NAME, '0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a WHERE    TIN = :tin ";
                    string sql_tan = "select AR_NAME,EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(phone, '[^0-9]', ''), '^249', ''  ) PHONE, TIN , PHYSICAL_ADDRESS from V_INV_TIN where TIN = :tin";

                    using (OracleDataReader reader = new OracleCommand(sql, conn)
                    { Parameters = { { "tin", tin } } }.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            BUYER_NAME = reader["BUYER_NAME"].ToString();
                            BUYER_NAME_EN = reader["BUYER_NAME_EN"].ToString();
                            PHONE = reader["phone"].ToString();
                            ADDRESS = reader["address"].ToString();
                            srbuyer = new TelBuyer
                            {
                                BUYER_TIN = tin,
                                BUYER_NAME = BUYER_NAME,
                                BUYER_NAME_EN = BUYER_NAME_EN,
                                PHONE = PHONE,
                                ADDRESS = ADDRESS
                            };

                            found = 1;
                        }
                        else
                        {
                            OracleCommand cmd = new(sql_tan, conn);
                            cmd.Parameters.Add("tin", tin);
                            using (OracleDataReader reader2 = cmd.ExecuteReader())
                            {
                                // HasRows is taken before Read, so the all_tin fallback below
                                // depends only on whether the view returned anything at all.
                                hasrow = reader2.HasRows;
                                if (reader2.Read())
                                {
                                    newbuyer = true;
                                    BUYER_NAME = reader2["AR_NAME"].ToString();
                                    BUYER_NAME_EN = reader2["EN_NAME"].ToString();
                                    PHONE = reader2["PHONE"].ToString();
                                    ADDRESS = reader2["PHYSICAL_ADDRESS"].ToString();
                                    srbuyer = new TelBuyer
                                    {
                                        BUYER_TIN = tin,
                                        BUYER_NAME = BUYER_NAME,
                                        BUYER_NAME_EN = BUYER_NAME_EN,
                                        PHONE = PHONE,
                                        NAT_ID = "", // Assuming NAT_ID is not available in the reader
                                        ADDRESS = ADDRESS
                                    };
                                    found = 2;
                                }
                                // The all_tin check uses its own connection while reader2 is still
                                // open on the first one; it tests for existence and reads no
                                // columns.
                                if (!hasrow)
                                {
                                    using (OracleConnection conn2 = new OracleConnection(ConnectionString))
                                    {
                                        using (OracleCommand cmd2 = new OracleCommand(sql_all, conn2))
                                        {
                                            cmd2.Parameters.Add("tin", tin);
                                            conn2.Open();
                                            using (OracleDataReader reader3 = cmd2.ExecuteReader())
                                            {
                                                if (reader3.HasRows)
                                                {
                                                    found = 4;
                                                }
                                            }
                                        }
                                    }
                                }



                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
            finally
            {
                conn.Dispose();
            }
            return found;

        }

        /// <summary>
        /// Plain TIN lookup in tel_invoice_buyer with no status filter and no registry fallback:
        /// returns 1 and fills srbuyer on a match, else 0, and likewise runs only when InvoCreateTp
        /// is "1".
        /// </summary>
        public int Buyer_Search_tin_inv(string tin)
        {
            string BUYER_NAME, BUYER_NAME_EN, PHONE, ADDRESS;
            int found = 0;
            TelBuyer b = new TelBuyer();
            OracleConnection conn = new OracleConnection(ConnectionString);

            try
            {
                conn.Open();
                if (SessionService.InvoCreateTp == "1")
                {
                    string sql = "SELECT BUYER_NAME,BUYER_NAME_EN, phone, BUYER_TIN,address FROM tel_invoice_buyer WHERE BUYER_TIN = :tin";

                    using (OracleDataReader reader = new OracleCommand(sql, conn)
                    { Parameters = { { "tin", tin } } }.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            BUYER_NAME = reader["BUYER_NAME"].ToString();
                            BUYER_NAME_EN = reader["BUYER_NAME_EN"].ToString();
                            PHONE = reader["phone"].ToString();
                            ADDRESS = reader["address"].ToString();
                            srbuyer = new TelBuyer
                            {
                                BUYER_TIN = tin,
                                BUYER_NAME = BUYER_NAME,
                                BUYER_NAME_EN = BUYER_NAME_EN,
                                PHONE = PHONE,
                                ADDRESS = ADDRESS
                            };

                            found = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
            finally
            {
                conn.Dispose();
            }
            return found;

        }
        /// <summary>
        /// Finds a buyer by national ID among rows whose status is not 'D' and fills srbuyer with
        /// an empty TIN. Returns false both when nothing matches and when the query fails; a
        /// failure is visible only through the toast.
        /// </summary>
        public bool BuyerSearchNat(string nat)
        {
            string BUYER_NAME, BUYER_NAME_EN, PHONE, ADDRESS;
            TelBuyer b = new TelBuyer();

            OracleConnection conn = new OracleConnection(ConnectionString);
            bool exists = false;
            try
            {
                conn.Open();

                string sql = "SELECT BUYER_NAME, BUYER_NAME_EN,phone,address FROM TEL_INVOICE_BUYER WHERE NAT_ID = :nat and status !='D'";

                // BindByName is not set, so the value binds by position to :nat whatever the
                // parameter is called.
                using (OracleDataReader reader = new OracleCommand(sql, conn) { Parameters = { { "NAT_ID", nat } } }.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Optional columns fall back to empty strings; BUYER_NAME does too, since
                        // ToString on DBNull gives an empty string.
                        BUYER_NAME = reader["BUYER_NAME"].ToString();
                        BUYER_NAME_EN = reader["BUYER_NAME_EN"] != DBNull.Value ? reader["BUYER_NAME_EN"].ToString() : "";
                        PHONE = reader["PHONE"] != DBNull.Value ? reader["PHONE"].ToString() : "";
                        ADDRESS = reader["ADDRESS"] != DBNull.Value ? reader["ADDRESS"].ToString() : "";
                        srbuyer = new TelBuyer
                        {
                            NAT_ID = nat,
                            BUYER_NAME = BUYER_NAME,
                            BUYER_NAME_EN = BUYER_NAME_EN,
                            BUYER_TIN = "",
                            PHONE = PHONE,
                            ADDRESS = ADDRESS
                        };

                        exists = true;
                    }
                    else { exists = false; }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في الاتصال: " + ex.Message);
            }
            finally { conn.Dispose(); }
            return exists;

        }
        /// <summary>
        /// Returns every column of the seller's invoices, newest ID first, as a DataTable. Fill
        /// opens and closes the connection itself; there is no catch, so errors reach the caller.
        /// </summary>
        public DataTable GetInvoices(string sid)
        {

            DataTable dataTable = new DataTable();
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                string sql = "SELECT * FROM TEL_INVOICE  where SALER_ID = :sid ORDER BY ID DESC";
                OracleDataAdapter dataAdapter = new OracleDataAdapter(sql, conn);
                dataAdapter.SelectCommand.Parameters.Add("sid", OracleDbType.Varchar2).Value = sid;
                dataAdapter.Fill(dataTable);
            }
            return dataTable;
        }

        /// <summary>
        /// Adds a buyer through Add_buyer_info_v2 with named parameters and returns what ODP.NET
        /// reports for the call. Failures become an Exception with a fixed message.
        /// </summary>
        public int BuyerAdd(TelBuyer b)
        {
            int d = 0;
            using (OracleConnection conn3 = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd3 = new OracleCommand("Add_buyer_info_v2", conn3))
                {
                    cmd3.CommandType = CommandType.StoredProcedure;
                    cmd3.BindByName = true;

                    cmd3.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;
                    cmd3.Parameters.Add("p_buyer_ar_name", OracleDbType.Varchar2).Value = b.BUYER_NAME;
                    cmd3.Parameters.Add("p_buyer_en_name", OracleDbType.Varchar2).Value = b.BUYER_NAME_EN;
                    cmd3.Parameters.Add("p_buyer_tin", OracleDbType.Varchar2).Value = b.BUYER_TIN;
                    cmd3.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = b.PHONE;
                    cmd3.Parameters.Add("p_Address", OracleDbType.Varchar2).Value = b.ADDRESS;
                    try
                    {

                        conn3.Open();
                        d = cmd3.ExecuteNonQuery();

                    }
                    catch (Exception)
                    {
                        throw new Exception("خطأ  في الاتصال بالسيرفر");
                    }
                    finally
                    {

                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Calls Update_buyer_info with the national ID, names, phone and address; the TIN is not
        /// passed. Errors show a toast and return 0.
        /// </summary>
        public int UpdateBuyer(TelBuyer b)
        {
            int d = 0;
            using (OracleConnection conn3 = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd3 = new OracleCommand("Update_buyer_info", conn3))
                {
                    cmd3.CommandType = CommandType.StoredProcedure;
                    cmd3.BindByName = true;

                    cmd3.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;
                    cmd3.Parameters.Add("p_buyer_ar_name", OracleDbType.Varchar2).Value = b.BUYER_NAME;
                    cmd3.Parameters.Add("p_buyer_en_name", OracleDbType.Varchar2).Value = b.BUYER_NAME_EN;
                    cmd3.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = b.PHONE;
                    cmd3.Parameters.Add("p_Address", OracleDbType.Varchar2).Value = b.ADDRESS;
                    try
                    {
                        conn3.Open();
                        d = cmd3.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        ErrorToast.Show(ex.Message);
                    }
                }

            }
            return d;

        }
        /// <summary>
        /// Calls Delete_buyer_info_v2 with only the buyer's national ID. A negative result, which
        /// is what a procedure call reports, shows the success toast; errors show the error toast
        /// and return 0.
        /// </summary>
        public int DeteleBuyer(TelBuyer b)
        {
            int result = 0;
            using (OracleConnection conn3 = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd3 = new OracleCommand("Delete_buyer_info_v2", conn3))
                {
                    cmd3.CommandType = CommandType.StoredProcedure;
                    cmd3.BindByName = true;
                    cmd3.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;

                    try
                    {
                        conn3.Open();
                        result = cmd3.ExecuteNonQuery();
                        if (result < 0)
                        {

                            SuccessToast.Show("تم حذف بيانات المشتري بنجاح");
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorToast.Show(ex.Message);
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Same procedure and arguments as BuyerAdd, but returns true once the call completes;
        /// every failure is rethrown with a fixed message, so the method never returns false.
        /// </summary>
        public bool addBuyerTin(TelBuyer b)
        {
            bool buy = false;
            using (OracleConnection conn3 = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd3 = new OracleCommand("Add_buyer_info_v2", conn3))
                {
                    cmd3.CommandType = CommandType.StoredProcedure;
                    cmd3.BindByName = true;

                    cmd3.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;
                    cmd3.Parameters.Add("p_buyer_ar_name", OracleDbType.Varchar2).Value = b.BUYER_NAME;
                    cmd3.Parameters.Add("p_buyer_en_name", OracleDbType.Varchar2).Value = b.BUYER_NAME_EN;
                    cmd3.Parameters.Add("p_buyer_tin", OracleDbType.Varchar2).Value = b.BUYER_TIN;
                    cmd3.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = b.PHONE;
                    cmd3.Parameters.Add("p_address", OracleDbType.Varchar2).Value = b.ADDRESS;

                    try
                    {
                        conn3.Open();
                        cmd3.ExecuteNonQuery();
                        buy = true;
                    }
                    catch (Exception)
                    {
                        throw new Exception("خطأ  في الاتصال بالسيرفر");
                    }

                }
            }
            return buy;
        }

        /// <summary>
        /// Stores a new sequence value for a seller and invoice type through update_invoice_seq;
        /// returns true when the call reports a negative count, the normal result for a procedure
        /// call, and false when it fails.
        /// </summary>
        public bool update_nextVal(string tp, string sid, int se)
        {
            bool done = false;
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand("update_invoice_seq", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.BindByName = true;

                    cmd.Parameters.Add("p_invoice_type", OracleDbType.Int32).Value = tp;
                    cmd.Parameters.Add("p_seller_id", OracleDbType.Int32).Value = sid;
                    cmd.Parameters.Add("p_seq", OracleDbType.Int32).Value = se;
                    try
                    {
                        conn.Open();
                        if (cmd.ExecuteNonQuery() < 0)
                        {
                            done = true;

                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorToast.Show(ex.Message);
                    }

                    finally
                    {
                        conn.Close();
                    }
                }
            }
            return done;
        }


        /// <summary>
        /// Fetches the seller's invoice rows with a given number, all columns, into a DataTable;
        /// Fill manages the connection by itself. Errors are shown as a toast and leave the table
        /// empty or partly filled.
        /// </summary>
        public DataTable Get_invoice_details(string sid, string inv_no)
        {
            DataTable dataTable = new DataTable();
            TelBuyer b = new TelBuyer();
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    string sql = "SELECT * FROM TEL_INVOICE WHERE saler_id = :sid and invoice_no=:inv_no";
                    OracleDataAdapter dataAdapter = new OracleDataAdapter(sql, conn);
                    dataAdapter.SelectCommand.Parameters.Add("sid", OracleDbType.Varchar2).Value = sid;
                    dataAdapter.SelectCommand.Parameters.Add("inv_no", OracleDbType.Varchar2).Value = inv_no;
                    dataAdapter.Fill(dataTable);
                    conn.Open();
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في الاتصال: " + ex.Message);
            }
            finally
            {

            }
            return dataTable;

        }

        /// <summary>
        /// Reads an invoice header for a seller and number but builds an InvoiceDataModel holding
        /// only its number and buyer TIN. The result, null when no row exists, is also stored in
        /// SessionService.getInv, replacing any earlier value. With no rows a "No data found" toast
        /// is shown; query errors are not caught and reach the caller after the connection is
        /// disposed.
        /// </summary>
        public InvoiceDataModel Get_Invoice_details(string iv, string sel)
        {
            InvoiceDataModel? dt = null;
            string invoiceNo;
            string buyerTin;
            string sql = "select  invoice_no,buyer_name,buyer_name_en,buyer_tin,buyer_nat_id,create_date,amount,invoice_type,note,phone,tax_amount from tel_invoice where SALER_ID =:sel and INVOICE_NO=:iv";
            OracleConnection conn = new OracleConnection(ConnectionString);
            try
            {


                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;
                    cmd.Parameters.Add(":sel", OracleDbType.Varchar2).Value = sel;
                    cmd.Parameters.Add(":iv", OracleDbType.Varchar2).Value = iv;
                    conn.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            ErrorToast.Show("No data found");
                        }
                        else
                        {
                            while (reader.Read())
                            {
                                invoiceNo = reader["INVOICE_NO"].ToString();
                                buyerTin = reader["BUYER_TIN"].ToString();
                                dt = new InvoiceDataModel
                                {
                                    INVOICENO = invoiceNo,
                                    Buyertin = buyerTin
                                };


                            }

                        }
                        SessionService.getInv = dt;

                    }

                }
            }
            finally
            {
                conn.Dispose();
            }
            return dt;

        }
        /// <summary>
        /// Reads the lines of one invoice but keeps only the last row as its result; with no rows
        /// it returns a new empty InvoiceDetail. Columns are parsed from their string form, so a
        /// null becomes an empty string and makes the parse throw, which is caught and shown, and
        /// the last line fully built before it is returned.
        /// </summary>
        public InvoiceDetail Get_Invoice_items(int iv)
        {
            InvoiceDetail IT = new InvoiceDetail();
            string sql = "select id,service_id,cat_type,product_id,amount ,tax_amount,price,quentity from tel_invoice_detail where  invoice_id=:iv";
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    try
                    {


                        // The single value binds by position to :iv.
                        cmd.Parameters.Add("invoice_id", OracleDbType.Int32).Value = iv;

                        conn.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                IT = new InvoiceDetail
                                {
                                    id = int.Parse(reader["id"].ToString()),
                                    SERVICEID = int.Parse(reader["SERVICE_ID"].ToString()),
                                    CATID = int.Parse(reader["CAT_TYPE"].ToString()),
                                    ProdId = int.Parse(reader["PRODUCT_ID"].ToString()),
                                    Price = decimal.Parse(reader["PRICE"].ToString()),
                                    Quantity = decimal.Parse(reader["QUENTITY"].ToString()),
                                    TAX_AMOUNT = decimal.Parse(reader["TAX_AMOUNT"].ToString()),
                                    AMOUNT = decimal.Parse(reader["AMOUNT"].ToString())

                                };

                            }
                        }
                    }
                    catch (Exception)
                    {
                        ErrorToast.Show("خطا في الاتصال بالسيرفر");
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
            return IT;
        }
        /// <summary>
        /// Reads an invoice header into a TelInvoice, or returns null when the seller has no
        /// invoice with that number. sel must be numeric, since int.Parse runs on it before the
        /// query. Null amounts and discounts become 0. There is no catch, so database errors reach
        /// the caller.
        /// </summary>
        public TelInvoice? GetInvoice(string iv, string sel)
        {
            string sql = @"
                                select invoice_no,
                                       buyer_name,
                                       buyer_name_en,
                                       buyer_tin,
                                       buyer_nat_id,
                                       create_date,
                                       amount,
                                       invoice_type,
                                       note,
                                       phone,
                                       tax_amount,dis_count,total_dis
                                from tel_invoice
                                where saler_id   = :sel
                                and   invoice_no = :iv";
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(sql, conn))
            {

                cmd.BindByName = true;
                cmd.Parameters.Add(":sel", OracleDbType.Int32).Value = int.Parse(sel);
                cmd.Parameters.Add(":iv", OracleDbType.Varchar2).Value = iv;

                conn.Open();

                // Only the first matching row is used; the reader and connection are disposed when
                // the method returns, including through the null return.
                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                    return null;

                // CREATE_DATE is turned into text with the current culture's format, so the layout
                // of ShowDate depends on the machine's regional settings.
                var dbdate = reader["CREATE_DATE"].ToString();

                return new TelInvoice
                {
                    InvoiceNo = reader["INVOICE_NO"]?.ToString(),
                    BuyerName = reader["BUYER_NAME"]?.ToString(),
                    Buyerenname = reader["BUYER_NAME_EN"]?.ToString(),
                    BuyerTin = reader["BUYER_TIN"]?.ToString(),
                    BuyerNatId = reader["BUYER_NAT_ID"]?.ToString(),
                    ShowDate = dbdate,
                    AMOUNT = reader["AMOUNT"] != DBNull.Value
                                     ? Convert.ToDecimal(reader["AMOUNT"])
                                     : 0,
                    TaxAmount = reader["TAX_AMOUNT"] != DBNull.Value
                                     ? Convert.ToDecimal(reader["TAX_AMOUNT"])
                                     : 0,
                    invoiceTypes = reader["INVOICE_TYPE"]?.ToString(),
                    Note = reader["NOTE"]?.ToString(),
                    Phone = reader["PHONE"]?.ToString(),
                    DisCount = reader["dis_count"] != DBNull.Value
                                     ? Convert.ToInt32(reader["dis_count"])
                                     : 0,
                    Totaldis = reader["total_dis"] != DBNull.Value
                                     ? Convert.ToDecimal(reader["total_dis"])
                                     : 0
                };
            }

        }
        /// <summary>
        /// Same as GetInvoice, also reading the BPT, stamp, final, fees and extra-tax totals, each
        /// 0 when null.
        /// </summary>
        public TelInvoice? GetInvoice_v2(string iv, string sel)
        {
            string sql = @"
                               select invoice_no,
       buyer_name,
       buyer_name_en,
       buyer_tin,
       buyer_nat_id,
       create_date,
       amount,
       invoice_type,
       note,
       phone,
       tax_amount,dis_count,total_dis,BPT_TOTAL,STAMP_TOTAL,FINAL_TOTAL,FEES_TOTAL,TAX1_TOTAL
from tel_invoice
where saler_id   = :sel
and   invoice_no = :iv";
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(sql, conn))
            {

                cmd.BindByName = true;
                cmd.Parameters.Add(":sel", OracleDbType.Int32).Value = int.Parse(sel);
                cmd.Parameters.Add(":iv", OracleDbType.Varchar2).Value = iv;

                conn.Open();

                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                    return null;

                var dbdate = reader["CREATE_DATE"].ToString();

                return new TelInvoice
                {
                    InvoiceNo = reader["INVOICE_NO"]?.ToString(),
                    BuyerName = reader["BUYER_NAME"]?.ToString(),
                    Buyerenname = reader["BUYER_NAME_EN"]?.ToString(),
                    BuyerTin = reader["BUYER_TIN"]?.ToString(),
                    BuyerNatId = reader["BUYER_NAT_ID"]?.ToString(),
                    ShowDate = dbdate,
                    AMOUNT = reader["AMOUNT"] != DBNull.Value
                                     ? Convert.ToDecimal(reader["AMOUNT"])
                                     : 0,
                    TaxAmount = reader["TAX_AMOUNT"] != DBNull.Value
                                     ? Convert.ToDecimal(reader["TAX_AMOUNT"])
                                     : 0,
                    invoiceTypes = reader["INVOICE_TYPE"]?.ToString(),
                    Note = reader["NOTE"]?.ToString(),
                    Phone = reader["PHONE"]?.ToString(),
                    DisCount = reader["dis_count"] != DBNull.Value
                                     ? Convert.ToInt32(reader["dis_count"])
                                     : 0,
                    Totaldis = reader["total_dis"] != DBNull.Value
                                     ? Convert.ToDecimal(reader["total_dis"])
                                     : 0,
                    BPTTOTAL = reader["BPT_TOTAL"]!= DBNull.Value
                                     ? Convert.ToDecimal(reader["BPT_TOTAL"])
                                     : 0,
                    STAMPTOTAL = reader["STAMP_TOTAL"]!= DBNull.Value
                                     ? Convert.ToDecimal(reader["STAMP_TOTAL"])
                                     : 0,
                    FINALTOTAL = reader["FINAL_TOTAL"]!= DBNull.Value
                                     ? Convert.ToDecimal(reader["FINAL_TOTAL"])
                                     : 0,
                    FEESTOTAL = reader["FEES_TOTAL"]!= DBNull.Value
                                     ? Convert.ToDecimal(reader["FEES_TOTAL"])
                                     : 0,
                    TAX1PRETOTAL = reader["TAX1_TOTAL"]!= DBNull.Value
                                     ? Convert.ToDecimal(reader["TAX1_TOTAL"])
                                     : 0,

                };
            }

        }

        /// <summary>
        /// Clears invoItem and refills it with the invoice's lines inner-joined to their service,
        /// product, category, unit and rate rows, so a line whose join partner is missing is left
        /// out. Each line's tax rate is rate_value times mult divided by div, rounded to one
        /// decimal with halves away from zero: 25 × 1 / 2 gives 12.5, and 5 × 1 / 3 gives 1.666…,
        /// which becomes 1.7. Any error stops loading with a toast, and lines added before it stay
        /// in invoItem.
        /// </summary>
        public void LoadInvoiceItems_v2(int invoiceId)
        {
            invoItem.Clear();
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    conn.Open();


                    string query = @"select i.id,i.service_id,i.cat_type,i.product_id,i.amount ,i.tax_amount,
                i.price,i.QUENTITY,s.service_name,p.product_name,r.rate_value,r.id,u.unit_name,r.div,r.mult,i.dis_count,i.total_dis,i.dis_type,i.dis_percent
                from tel_invoice_detail i, Tel_service s,TEL_PRODUCT p,cat_type t,TEL_MEASURING_UNIT u,TEL_RATE r
                where i.service_id=s.id and i.product_id=p.id and i.cat_type=t.id and u.id=p.unit and r.id=s.rate_id
                and invoice_id = :vi";

                    using OracleConnection connection = new OracleConnection(ConnectionString);
                    using OracleCommand command = new OracleCommand(query, conn);
                    // With positional binding this value fills :vi whatever the parameter is
                    // called.
                    command.Parameters.Add(":iv", invoiceId);
                    using (var reader = command.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            // CATNAME and DIS_TYPES each give one fixed label for the value 1 and
                            // the other label for any other value.
                            invoItem.Add(new InvoiceDetail
                            {
                                id = reader.GetInt32(0),
                                SERVICEID = reader.GetInt32(1),
                                CATID = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                                ProdId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                AMOUNT = reader.IsDBNull(4) ? decimal.Zero : reader.GetDecimal(4),
                                TAX_AMOUNT = reader.IsDBNull(5) ? decimal.Zero : reader.GetDecimal(5),
                                Price = reader.IsDBNull(6) ? decimal.Zero : reader.GetDecimal(6),
                                Quantity = reader.IsDBNull(7) ? decimal.Zero : reader.GetDecimal(7),
                                SERVICENAME = reader.IsDBNull(8) ? "" : reader.GetString(8),
                                PRODUCTNAME = reader.IsDBNull(9) ? "" : reader.GetString(9),
                                CATNAME = reader.GetInt32(2) == 1 ? "سلع" : "خدمات",
                                UNITId = reader.GetString(11),
                                UNITNAME = reader.GetString(12),
                                multi = reader.GetInt32(14),
                                divi = reader.GetInt32(13),
                                TaxRate = Math.Round(reader.GetDecimal(10) * reader.GetDecimal(14) / reader.GetDecimal(13), 1, MidpointRounding.AwayFromZero),
                                DisCount = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                                Totaldis = reader.IsDBNull(16) ? 0 : reader.GetDecimal(16),
                                DIS_TYPE= reader.IsDBNull(17) ? 0 : reader.GetInt32(17),
                                DIS_PERCENT=reader.IsDBNull(18) ? decimal.Zero : reader.GetDecimal(18),
                                DIS_TYPES= (reader.IsDBNull(17) ? 0 : reader.GetInt32(17)) == 1 ? "نسبة" : "قيمة"
                            });
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }
        /// <summary>
        /// Same as LoadInvoiceItems_v2, also reading each line's BPT, stamp, final, fees and
        /// extra-tax amounts from columns 19 to 23, each 0 when null.
        /// </summary>
        public void LoadInvoiceItems_v3(int invoiceId)
        {
            invoItem.Clear();
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                {
                    conn.Open();


                    string query = @"select i.id,i.service_id,i.cat_type,i.product_id,i.amount ,i.tax_amount,
                i.price,i.QUENTITY,s.service_name,p.product_name,r.rate_value,r.id,u.unit_name,r.div,r.mult,i.dis_count,i.total_dis,i.dis_type,i.dis_percent,
                i.BPT_AMOUNT,STAMP_AMOUNT,FINAL_AMOUNT,FEES_AMOUNT,TAX1_AMOUNT
                from tel_invoice_detail i, Tel_service s,TEL_PRODUCT p,cat_type t,TEL_MEASURING_UNIT u,TEL_RATE r
                where i.service_id=s.id and i.product_id=p.id and i.cat_type=t.id and u.id=p.unit and r.id=s.rate_id
              and invoice_id = :vi";

                    using OracleConnection connection = new OracleConnection(ConnectionString);
                    using OracleCommand command = new OracleCommand(query, conn);
                    command.Parameters.Add(":iv", invoiceId);
                    using (var reader = command.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            invoItem.Add(new InvoiceDetail
                            {
                                id = reader.GetInt32(0),
                                SERVICEID = reader.GetInt32(1),
                                CATID = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                                ProdId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                AMOUNT = reader.IsDBNull(4) ? decimal.Zero : reader.GetDecimal(4),
                                TAX_AMOUNT = reader.IsDBNull(5) ? decimal.Zero : reader.GetDecimal(5),
                                Price = reader.IsDBNull(6) ? decimal.Zero : reader.GetDecimal(6),
                                Quantity = reader.IsDBNull(7) ? decimal.Zero : reader.GetDecimal(7),
                                SERVICENAME = reader.IsDBNull(8) ? "" : reader.GetString(8),
                                PRODUCTNAME = reader.IsDBNull(9) ? "" : reader.GetString(9),
                                CATNAME = reader.GetInt32(2) == 1 ? "سلع" : "خدمات",
                                UNITId = reader.GetString(11),
                                UNITNAME = reader.GetString(12),
                                multi = reader.GetInt32(14),
                                divi = reader.GetInt32(13),
                                TaxRate = Math.Round(reader.GetDecimal(10) * reader.GetDecimal(14) / reader.GetDecimal(13), 1, MidpointRounding.AwayFromZero),
                                DisCount = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                                Totaldis = reader.IsDBNull(16) ? 0 : reader.GetDecimal(16),
                                DIS_TYPE = reader.IsDBNull(17) ? 0 : reader.GetInt32(17),
                                DIS_PERCENT = reader.IsDBNull(18) ? decimal.Zero : reader.GetDecimal(18),
                                DIS_TYPES = (reader.IsDBNull(17) ? 0 : reader.GetInt32(17)) == 1 ? "نسبة" : "قيمة",
                                BPTAMOUNT = reader.IsDBNull(19) ? decimal.Zero : reader.GetDecimal(19),
                                STAMPAMOUNT = reader.IsDBNull(20) ? decimal.Zero : reader.GetDecimal(20),
                                FINALAMOUNT = reader.IsDBNull(21) ? decimal.Zero : reader.GetDecimal(21),
                                FEESAMOUNT = reader.IsDBNull(22) ? decimal.Zero : reader.GetDecimal(22),
                                TAX1PREAMOUNT = reader.IsDBNull(23) ? decimal.Zero : reader.GetDecimal(23)
                            });
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// Line loader without discount type, discount percent or the extra amounts. Rate value,
        /// multiplier and divisor are read with GetInt32, and the product rate_value × mult is
        /// formed as an integer before the decimal division, e.g. 17 × 1 = 17, divided by 1 gives
        /// 17.0.
        /// </summary>
        public void LoadInvoiceItems(int invoiceId)
            {
                invoItem.Clear();
                try
                {
                    using (OracleConnection conn = new OracleConnection(ConnectionString))
                    {
                        conn.Open();
                   

                        string query = @"select i.id,i.service_id,i.cat_type,i.product_id,i.amount ,i.tax_amount,
                i.price,i.QUENTITY,s.service_name,p.product_name,r.rate_value,r.id,u.unit_name,r.div,r.mult,i.dis_count,i.total_dis
                from tel_invoice_detail i, Tel_service s,TEL_PRODUCT p,cat_type t,TEL_MEASURING_UNIT u,TEL_RATE r
                where i.service_id=s.id and i.product_id=p.id and i.cat_type=t.id and u.id=p.unit and r.id=s.rate_id
                and invoice_id = :vi";

                    using OracleConnection connection = new OracleConnection(ConnectionString);
                    using OracleCommand command = new OracleCommand(query, conn);
                    command.Parameters.Add(":iv", invoiceId);
                    using (var reader = command.ExecuteReader())
                    {  

                        while (reader.Read())
                        {
                            invoItem.Add(new InvoiceDetail
                            {
                                id = reader.GetInt32(0),
                                SERVICEID = reader.GetInt32(1),
                                CATID = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                                ProdId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                AMOUNT = reader.IsDBNull(4) ? decimal.Zero : reader.GetDecimal(4),
                                TAX_AMOUNT = reader.IsDBNull(5) ? decimal.Zero : reader.GetDecimal(5),
                                Price = reader.IsDBNull(6) ? decimal.Zero : reader.GetDecimal(6),
                                Quantity = reader.IsDBNull(7) ? decimal.Zero : reader.GetDecimal(7),
                                SERVICENAME = reader.IsDBNull(8) ? "" : reader.GetString(8),
                                PRODUCTNAME = reader.IsDBNull(9) ? "" : reader.GetString(9),
                                CATNAME = reader.GetInt32(2) == 1 ? "سلع" : "خدمات",
                                UNITId = reader.GetString(11),
                                UNITNAME = reader.GetString(12),
                                multi= reader.GetInt32(14),
                                divi=reader.GetInt32(13),
                                TaxRate = Math.Round((decimal)(reader.GetInt32(10) * reader.GetInt32(14)) / reader.GetInt32(13),1, MidpointRounding.AwayFromZero),
                                DisCount = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                                Totaldis = reader.IsDBNull(16) ? 0 : reader.GetInt32(16),
                            });
                        }
                    }
                    conn.Close();
                }
            }
                catch (Exception ex)
                {
                    ErrorToast.Show(ex.Message);
                }
            }

        /// <summary>
        /// Counts the seller's offline invoices (IUSSE_STATUS 2) whose invoice_ref equals invo, so
        /// a count above 0 shows that this reference already exists for the seller. Errors show a
        /// toast and give 0.
        /// </summary>
        public async Task<int> check_invoice_offline(string sell_id, string vip,string invo, DateTime inv_date)
        {

            int invo_c = 0;
            int pt = vip == null ? 0 : int.Parse(vip);
            var byear = inv_date.ToString("yyyy-MM-dd");

            string sql = @"select count(*) from tel_invoice 
                where SALER_ID = :sell_id 
                and IUSSE_STATUS = 2 
                and invoice_ref = :invo";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                   
                    cmd.Parameters.Add("sell_id", OracleDbType.Varchar2).Value = sell_id;
                    cmd.Parameters.Add("invo", OracleDbType.Varchar2).Value = invo;
                    // BindByName is set after the Adds, which is enough since it applies when the
                    // command runs; the names sell_id and invo match the placeholders.
                    cmd.BindByName = true;
                    conn.Open();
                    // The reader calls are awaited, so this method yields while the query runs;
                    // the Open above is still synchronous.
                    using (OracleDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            invo_c = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            return invo_c;
        }

        /// <summary>
        /// Sets the phone of every buyer row whose TIN or national ID equals buyer_id and returns
        /// true when at least one row changed. No OracleTransaction is open, so ODP.NET commits the
        /// update as it runs. Errors become an Exception with a fixed message.
        /// </summary>
        public bool update_phone(string ph, string buyer_id)
        {

            bool done = false;
             string btin = buyer_id;
            string sql = "update tel_invoice_buyer set phone =:ph where buyer_tin=:btin or nat_id=:buyer_id";
            try
            {
                using (OracleConnection conn2 = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn2))
                    {
                        cmd.Parameters.Add("ph", OracleDbType.Varchar2).Value = ph;
                        // Names are bound, so the order of these Adds does not matter; btin and
                        // buyer_id carry the same value.
                        cmd.Parameters.Add("buyer_id", OracleDbType.Varchar2).Value = buyer_id;
                        cmd.Parameters.Add("btin", OracleDbType.Varchar2).Value = btin;
                        cmd.BindByName = true;
                        conn2.Open();
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            CommittableTransaction tran = new CommittableTransaction();
                            tran.Commit();
                            done = true;
                        }
                        else { done = false; }

                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }
            return done;
        }

        /// <summary>
        /// Counts the seller's online invoices (IUSSE_STATUS 1) of type vip and number invo created
        /// in the same month and year as inv_date; both parts are compared with EXTRACT on the
        /// bound date, so the day and time of inv_date play no part. vip must be numeric, as
        /// int.Parse runs before the try. Errors show a toast and give 0.
        /// </summary>
        public async Task<int> check_invoice_online(string sell_id, string vip, string invo, DateTime inv_date)
        {

            int invo_c = 0;
            int pt = int.Parse(vip);
            var byear = inv_date.ToString("yyyy-MM-dd");

            string sql = @"select count(*) from tel_invoice 
         where SALER_ID = :sell_id 
         and INVOICE_TYPE = :pt 
         and EXTRACT(MONTH FROM create_date) = EXTRACT(MONTH FROM :inv_date)
         and EXTRACT(YEAR FROM create_date) = EXTRACT(YEAR FROM :inv_date)
         and IUSSE_STATUS = 1 
         and invoice_no = :invo";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("sell_id", OracleDbType.Varchar2).Value = sell_id;
                    cmd.Parameters.Add("pt", OracleDbType.Varchar2).Value = pt;
                    cmd.Parameters.Add("invo", OracleDbType.Varchar2).Value = invo;
                    cmd.Parameters.Add("inv_date", OracleDbType.Date).Value = inv_date;
                    cmd.BindByName = true;
                    conn.Open();
                    using (OracleDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            invo_c = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            return invo_c;
        }

        /// <summary>
        /// Reads the database server's current timestamp with its time-zone offset as text and
        /// converts it to the client's local time: a server value of 12:00:00 +03:00 becomes
        /// 11:00:00 on a machine whose local offset is +02:00. A failed query is rethrown as an
        /// Exception with a fixed message; an empty result falls back to the client clock.
        /// </summary>
        public DateTime GetOracleServerDate()
        {
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand("SELECT TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:MI:SS TZH:TZM') FROM DUAL", conn))
                {
                    conn.Open();
                    string? result = cmd.ExecuteScalar()?.ToString();

                    if (!string.IsNullOrEmpty(result))
                    {
                        // The .NET format mirrors the SQL mask: HH24:MI:SS TZH:TZM is read as
                        // HH:mm:ss zzz, so the two must change together.
                        DateTimeOffset dto = DateTimeOffset.ParseExact(result, "yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                        return dto.LocalDateTime; // or dto if you want to keep offset
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }

            return DateTime.Now; // fallback
        }

        /// <summary>
        /// Deletes an invoice header by seller and number in its own transaction and returns the
        /// number of rows deleted, 0 on no match or error. Detele_invoice_item must run first,
        /// because it finds the lines through GetInvoiceid, which needs the header row still
        /// present.
        /// </summary>
        public int Detele_invoice_data(string iv, string selle)
        {
            int result = 0;

            string deleteQuery = "DELETE FROM tel_invoice WHERE saler_id = :selle AND invoice_no = :iv";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                try
                {
                    conn.Open();
                    using (OracleTransaction transaction = conn.BeginTransaction())
                    {
                        // Now delete from main table
                        using (OracleCommand cmdMaster = new OracleCommand(deleteQuery, conn))
                        {
                            cmdMaster.Transaction = transaction;
                            cmdMaster.BindByName = true;
                            cmdMaster.Parameters.Add("selle", OracleDbType.Varchar2).Value = selle;
                            cmdMaster.Parameters.Add("iv", OracleDbType.Varchar2).Value = iv;

                            result = cmdMaster.ExecuteNonQuery();

                            // A count of 0 means no invoice with that number exists for this
                            // seller, and the empty transaction is rolled back.
                            if (result > 0)
                                transaction.Commit();
                            else
                                transaction.Rollback();
                        }

                        
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("خطا في الاتصال بالسيرفر");
                }
            }

            return result;
        }
        /// <summary>
        /// Deletes all lines of an invoice, located by looking up the header ID from number and
        /// seller. If the header is not found, invId is 0 and the delete targets invoice_id 0.
        /// Commits only when rows were deleted; returns the count, 0 on error.
        /// </summary>
        public int Detele_invoice_item(string iv, string selle)
        {
            int result = 0;
            int invId = GetInvoiceid(iv, selle);
            string deleteQueryitem = "DELETE FROM tel_invoice_detail WHERE invoice_id = :iv_id";

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                try
                {
                    conn.Open();
                    using (OracleTransaction transaction = conn.BeginTransaction())
                    {
                        // then delete from details table
                        using (OracleCommand cmdDetails = new OracleCommand(deleteQueryitem, conn))
                        {
                            cmdDetails.Transaction = transaction;
                            cmdDetails.BindByName = true;
                            cmdDetails.Parameters.Add("iv_id", OracleDbType.Varchar2).Value = invId;
                            result = cmdDetails.ExecuteNonQuery();

                            if (result > 0)
                                transaction.Commit();
                            else
                                transaction.Rollback();
                        }

                       
                    }
                }

                catch (Exception ex)
                {
                    ErrorToast.Show("خطا في الاتصال بالسيرفر");
                }
            }
           
            return result;
        }

        /// <summary>
        /// Issues an online invoice in one transaction: it asks CREATE_INVOICE_ID_V2 for the next
        /// number, inserts the header with status ISSUED, takes the generated ID through RETURNING,
        /// then inserts every line with that ID. It commits only when the ID came back and the
        /// number of inserted lines equals details.Count; then isSave is true, invoice_no holds the
        /// new number and a success toast appears, otherwise it rolls back with isSave false. An
        /// OracleException rolls back and is rethrown with a fixed message; other exceptions leave
        /// through the using blocks, which dispose the transaction uncommitted.
        /// </summary>
        public void InsertInvoiceWithDetails_online(InvoiceDataModel inv, ObservableCollection<InvoiceDetail> details)
        {
            int invoiceTypeNumeric = inv.IusseStatus; // 1 for Online, 2 for Offline

            string invoiceNumber = "";

            bool isInvSaveSuccess = false;
            // Flag to track if ALL details were confirmed successfully added to the DB context

            bool areDetailsSaveSuccess = false;
            string invoice_status = "ISSUED";


            // 2. Check for master data validity
            int detailCount = (details != null && details.Count > 0) ? details.Count : 0;
            // detailCount is 0 for a null or empty list. With an empty list 0 equals 0 and the
            // header alone is committed; with a null list the line block is skipped,
            // areDetailsSaveSuccess stays false and the header is rolled back. For three lines
            // each insert adds 1, and 3 == 3 allows the commit.
            int currentDetailCount = 0;
            long insertedInvoiceId = 0;

            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (OracleTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {

                        // --- START: Logic to Generate and Insert Invoice Header Data and Retrieve ID ---

                        using (OracleCommand cmdMaster = new OracleCommand("CREATE_INVOICE_ID_V2", conn))
                        {
                            // The number request runs on the same connection and inside the same
                            // transaction as the inserts that follow.
                            cmdMaster.Transaction = transaction; // Enlist in the transaction
                            cmdMaster.CommandType = CommandType.StoredProcedure;
                            cmdMaster.BindByName = true;
                            cmdMaster.CommandTimeout = 10; // Timeout for the invoice generation SP
                                                           // Input parameters
                            cmdMaster.Parameters.Add("inv_tp", OracleDbType.Int32).Value = inv.invoiceTypes;
                            cmdMaster.Parameters.Add("sel_id", OracleDbType.Int32).Value = inv.Sellerids;
                            cmdMaster.Parameters.Add("iusse_status", OracleDbType.Int32).Value = inv.IusseStatus;
                            OracleParameter returnParam = new OracleParameter
                            {
                                ParameterName = "RETURN_VALUE",
                                OracleDbType = OracleDbType.Varchar2,
                                Size = 50,
                                Direction = ParameterDirection.ReturnValue
                            };
                            cmdMaster.Parameters.Add(returnParam);
                            cmdMaster.ExecuteNonQuery();
                            // If the function returns null, invoiceNumber stays empty and the
                            // header is inserted with that empty number.
                            if (returnParam.Value != null && returnParam.Value != DBNull.Value)
                            {
                                invoiceNumber = returnParam.Value.ToString()!;
                            }
                        }
                        // --- 1. Insert Master Invoice Record (TEL_INVOICE) ---
                        // The RETURNING clause must request the auto-generated ID column (often named ID or INVOICE_ID)
                        using (OracleCommand cmdMaster = new OracleCommand(
                             @"INSERT INTO tel_invoice 
                        (invoice_no, user_id, STATUS, buyer_tin, buyer_name, buyer_name_en, saler_id, amount, tax_amount, invoice_type, buyer_nat_id, phone, note, dis_count, total_dis, iusse_status, BPT_TOTAL, STAMP_TOTAL, FINAL_TOTAL, FEES_TOTAL, TAX1_TOTAL, TOTAL_TAX, TOTAL_EXTRA_TAX, TOTAL_INVOICE, TOTAL_IN_WORD, currency_id, app_ver, invoice_ref)
                        VALUES 
                        (:p_invoice_no, :p_user_id, :p_status, :p_buyer_tin, :p_buyer_ar_name, :p_buyer_en_name, :p_seller_id, :p_pay_amount, :p_tax_amount, :p_invoice_type, :p_buyer_nat_id, :p_phone, :p_note, :p_discount, :p_total_dis, :p_iusse_status, :v_BPT_TOTAL, :v_STAMP_TOTAL, :v_FINAL_TOTAL, :v_FEES_TOTAL, :v_TAX1_TOTAL, :v_TOTAL_tax, :v_TOTAL_ex_tax, :v_TOTAL_inv, :v_TOTAL_in_word, :v_currency_id, :v_app_ver, :v_invoice_ref)
                        RETURNING ID INTO :newInvoiceId",
                            conn
                                           ))
                        {
                            cmdMaster.Transaction = transaction; // Enlist in the transaction
                            // Parameters bind by name, so their order need not follow the column
                            // list.
                            cmdMaster.BindByName = true;
                            cmdMaster.CommandTimeout = 15; // Timeout for the main master insert
                                                           // Bind all master parameters
                            cmdMaster.Parameters.Add(new OracleParameter("p_invoice_no", invoiceNumber));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_tin", inv.Buyertin));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_nat_id", inv.BuyerNatId));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_ar_name", inv.Buyerarname));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_en_name", inv.Buyerenname));
                            cmdMaster.Parameters.Add(new OracleParameter("p_seller_id", inv.Sellerids));
                            cmdMaster.Parameters.Add(new OracleParameter("p_pay_amount", inv.Payamount));
                            cmdMaster.Parameters.Add(new OracleParameter("p_tax_amount", inv.Taxamount));
                            cmdMaster.Parameters.Add(new OracleParameter("p_user_id", inv.Userids));
                            cmdMaster.Parameters.Add(new OracleParameter("p_invoice_type", inv.invoiceTypes));
                            cmdMaster.Parameters.Add(new OracleParameter("p_phone", inv.Phone));
                            cmdMaster.Parameters.Add(new OracleParameter("p_note", inv.Note));
                            cmdMaster.Parameters.Add(new OracleParameter("p_discount", inv.DisCount));
                            cmdMaster.Parameters.Add(new OracleParameter("p_total_dis", inv.Totaldis));
                            cmdMaster.Parameters.Add(new OracleParameter("p_iusse_status", inv.IusseStatus));
                            cmdMaster.Parameters.Add(new OracleParameter("p_status", invoice_status));
                            cmdMaster.Parameters.Add(new OracleParameter("v_BPT_TOTAL", inv.BPTTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_STAMP_TOTAL", inv.STAMPTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_FINAL_TOTAL", inv.FINALTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_FEES_TOTAL", inv.FEESTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TAX1_TOTAL", inv.TAX1PRETOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_tax", inv.Total_tax));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_ex_tax", inv.Total_extra_tax));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_inv", inv.Total_invoice));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_in_word", inv.Total_in_word));
                            cmdMaster.Parameters.Add(new OracleParameter("v_currency_id", inv.currency_id));
                            cmdMaster.Parameters.Add(new OracleParameter("v_app_ver", inv.App_ver));
                            cmdMaster.Parameters.Add(new OracleParameter("v_invoice_ref", inv.invoice_ref));
                            // Setup Output Parameter for the newly generated Invoice ID
                            OracleParameter newInvoiceIdParam = new OracleParameter("NewInvoiceId", OracleDbType.Int64)
                            {
                                Direction = ParameterDirection.Output
                            };
                            // The generated ID comes back through this output parameter, bound to
                            // the placeholder of RETURNING ID INTO.
                            cmdMaster.Parameters.Add(newInvoiceIdParam);

                            // Execute the command
                            cmdMaster.ExecuteNonQuery();




                            // Retrieve the generated ID
                            if (newInvoiceIdParam.Value != null && newInvoiceIdParam.Value != DBNull.Value)
                            {
                                // A. ELIGIBILITY CHECK: If we are here, the ID was successfully retrieved.
                                isInvSaveSuccess = true;

                                // B. ID RETRIEVAL: Convert the value
                                insertedInvoiceId = Convert.ToInt64(newInvoiceIdParam.Value.ToString());
                            }

                           

                            // --- END: Logic to Insert Invoice Header Data and Retrieve ID ---


                        }

                        // --- 2. Insert Detail Line Items (TEL_INVOICE_DETAILS) ---
                        string itemInsertSql = @"INSERT INTO TEL_INVOICE_DETAIL 
                        (INVOICE_ID, SERVICE_ID, AMOUNT, TAX_AMOUNT, QUENTITY, PRICE, PRODUCT_ID, cat_type, DIS_COUNT, TOTAL_DIS, DIS_PERCENT, dis_type, BPT_AMOUNT, STAMP_AMOUNT, FINAL_AMOUNT, FEES_AMOUNT, TAX1_AMOUNT, rate_value)
                        VALUES 
                        (:invId, :serId, :amount, :Tamount, :qnty, :price, :prodId, :cat_type, :v_discount, :v_tot_dis, :v_dis_percent, :v_dis_type, :V_BPT_AMOUNT, :V_STAMP_AMOUNT, :V_FINAL_AMOUNT, :V_FEES_AMOUNT, :V_TAX1_AMOUNT, :v_rate_value)";
                        if (details != null)
                        {
                            foreach (var item in details)
                            {
                                // Each line gets a fresh command on the same transaction; an
                                // insert normally reports 1 row, which is what the count check
                                // below relies on.
                                using (OracleCommand itemCmd = new OracleCommand(itemInsertSql, conn))
                                {
                                    itemCmd.Transaction = transaction;
                                    itemCmd.BindByName = true;
                                    itemCmd.CommandTimeout = 15; // Per-detail timeout
                                                                 // Bind parameters for each line item
                                    itemCmd.Parameters.Add(new OracleParameter("invId", insertedInvoiceId));
                                    itemCmd.Parameters.Add(new OracleParameter("serId", item.SERVICEID));
                                    itemCmd.Parameters.Add(new OracleParameter("amount", item.AMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("Tamount", item.TAX_AMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("qnty", item.Quantity));
                                    itemCmd.Parameters.Add(new OracleParameter("price", item.Price));
                                    itemCmd.Parameters.Add(new OracleParameter("prodId", item.ProdId));
                                    itemCmd.Parameters.Add(new OracleParameter("cat_type", item.CATID));
                                    itemCmd.Parameters.Add(new OracleParameter("v_discount", item.DisCount));
                                    itemCmd.Parameters.Add(new OracleParameter("v_tot_dis", item.Totaldis));
                                    itemCmd.Parameters.Add(new OracleParameter("v_dis_percent", item.DIS_PERCENT));
                                    itemCmd.Parameters.Add(new OracleParameter("v_dis_type", item.DIS_TYPE));
                                    itemCmd.Parameters.Add(new OracleParameter("V_BPT_AMOUNT", item.BPTAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_STAMP_AMOUNT", item.STAMPAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_FINAL_AMOUNT", item.FINALAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_FEES_AMOUNT", item.FEESAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_TAX1_AMOUNT", item.TAX1PREAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("v_rate_value", item.TaxRate));

                                    currentDetailCount += itemCmd.ExecuteNonQuery();
                                }
                            }

                            // Any shortfall, such as a line reporting 0 rows, makes this false and
                            // leads to the rollback below.
                            areDetailsSaveSuccess = (currentDetailCount == detailCount);

                        }
                        // Final check before committing
                        if (isInvSaveSuccess && areDetailsSaveSuccess)
                        {
                            transaction.Commit();
                            // isSave and invoice_no change only after the commit, so they never
                            // describe an invoice that was rolled back.
                            this.isSave = true;
                            invoice_no = invoiceNumber;
                            SuccessToast.Show("تم اصدار الفاتورة بنجاح");
                        }
                        else
                        {
                            transaction.Rollback();
                            this.isSave = false;
                            ErrorToast.Show("فشل في اصدار الفاتورة  ");
                        }

                    }
                    catch (OracleException ex)
                    {
                        // Only OracleException is caught here; the rollback discards the header
                        // and any lines already inserted.
                        transaction.Rollback();
                        this.isSave = false;
                        throw new Exception("خطأ  في الاتصال بالسيرفر");
                    }
                }
            }
        }

        /// <summary>
        /// Records an invoice written while offline with the same transaction and all-or-nothing
        /// rule as the online version, but no number is requested: the number comes from
        /// inv.INVOICENO, the status is OFFLINE, and create_date is supplied from inv.CreateDate, a
        /// column the online insert does not send.
        /// </summary>
        public void InsertInvoiceWithDetails_offline(InvoiceDataModel inv, ObservableCollection<InvoiceDetail> details)
        {
            int invoiceTypeNumeric = inv.IusseStatus; // 1 for Online, 2 for Offline

            string invoiceNumber = "";
            var currentTime = inv.CreateDate;
            bool isInvSaveSuccess = false;
            // Flag to track if ALL details were confirmed successfully added to the DB context

            bool areDetailsSaveSuccess = false;
            string invoice_status = "OFFLINE";
            

            // 2. Check for master data validity
            int detailCount = (details != null && details.Count > 0) ? details.Count : 0;
            int currentDetailCount = 0;
            long insertedInvoiceId = 0;

            // CreateDate is written out with an offset and parsed back, giving a DateTimeOffset
            // for the same moment. For a DateTime the zzz specifier prints the machine's local
            // offset, so a CreateDate of 09:30 on a +02:00 machine becomes 09:30 +02:00.
            DateTimeOffset parsedDate = DateTimeOffset.ParseExact(
                currentTime.ToString("yyyy-MM-dd HH:mm:ss zzz"),
                "yyyy-MM-dd HH:mm:ss zzz",
                System.Globalization.CultureInfo.InvariantCulture
            );
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (OracleTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // --- 1. Insert Master Invoice Record (TEL_INVOICE) ---
                        // The RETURNING clause must request the auto-generated ID column (often named ID or INVOICE_ID)
                        using (OracleCommand cmdMaster = new OracleCommand(
                             @"INSERT INTO tel_invoice 
                (invoice_no, create_date, user_id, STATUS, buyer_tin, buyer_name, buyer_name_en, saler_id, amount, tax_amount, invoice_type, buyer_nat_id, phone, note, dis_count, total_dis, iusse_status, BPT_TOTAL, STAMP_TOTAL, FINAL_TOTAL, FEES_TOTAL, TAX1_TOTAL, TOTAL_TAX, TOTAL_EXTRA_TAX, TOTAL_INVOICE, TOTAL_IN_WORD, currency_id, app_ver, invoice_ref)
                VALUES 
                (:p_invoice_no, :p_create_date, :p_user_id, :p_status, :p_buyer_tin, :p_buyer_ar_name, :p_buyer_en_name, :p_seller_id, :p_pay_amount, :p_tax_amount, :p_invoice_type, :p_buyer_nat_id, :p_phone, :p_note, :p_discount, :p_total_dis, :p_iusse_status, :v_BPT_TOTAL, :v_STAMP_TOTAL, :v_FINAL_TOTAL, :v_FEES_TOTAL, :v_TAX1_TOTAL, :v_TOTAL_tax, :v_TOTAL_ex_tax, :v_TOTAL_inv, :v_TOTAL_in_word, :v_currency_id, :v_app_ver, :v_invoice_ref)
                RETURNING ID INTO :newInvoiceId",
                            conn
                        ))
                        {
                            cmdMaster.Transaction = transaction; // Enlist in the transaction
                            cmdMaster.BindByName = true;
                            cmdMaster.CommandTimeout = 15; // Timeout for the main master insert
                                                           // Bind all master parameters
                            cmdMaster.Parameters.Add(new OracleParameter("p_invoice_no", inv.INVOICENO));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_tin", inv.Buyertin));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_nat_id", inv.BuyerNatId));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_ar_name", inv.Buyerarname));
                            cmdMaster.Parameters.Add(new OracleParameter("p_buyer_en_name", inv.Buyerenname));
                            cmdMaster.Parameters.Add(new OracleParameter("p_seller_id", inv.Sellerids));
                            cmdMaster.Parameters.Add(new OracleParameter("p_pay_amount", inv.Payamount));
                            cmdMaster.Parameters.Add(new OracleParameter("p_tax_amount", inv.Taxamount));
                            cmdMaster.Parameters.Add(new OracleParameter("p_user_id", inv.Userids));
                            cmdMaster.Parameters.Add(new OracleParameter("p_invoice_type", inv.invoiceTypes));
                            // create_date binds as the DateTimeOffset built above, carrying that
                            // offset.
                            cmdMaster.Parameters.Add(new OracleParameter("p_create_date", parsedDate));
                            cmdMaster.Parameters.Add(new OracleParameter("p_phone", inv.Phone));
                            cmdMaster.Parameters.Add(new OracleParameter("p_note", inv.Note));
                            cmdMaster.Parameters.Add(new OracleParameter("p_discount", inv.DisCount));
                            cmdMaster.Parameters.Add(new OracleParameter("p_total_dis", inv.Totaldis));
                            cmdMaster.Parameters.Add(new OracleParameter("p_iusse_status", inv.IusseStatus));
                            cmdMaster.Parameters.Add(new OracleParameter("p_status", invoice_status));
                            cmdMaster.Parameters.Add(new OracleParameter("v_BPT_TOTAL", inv.BPTTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_STAMP_TOTAL", inv.STAMPTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_FINAL_TOTAL", inv.FINALTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_FEES_TOTAL", inv.FEESTOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TAX1_TOTAL", inv.TAX1PRETOTAL));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_tax", inv.Total_tax));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_ex_tax", inv.Total_extra_tax));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_inv", inv.Total_invoice));
                            cmdMaster.Parameters.Add(new OracleParameter("v_TOTAL_in_word", inv.Total_in_word));
                            cmdMaster.Parameters.Add(new OracleParameter("v_currency_id", inv.currency_id));
                            cmdMaster.Parameters.Add(new OracleParameter("v_app_ver", inv.App_ver));
                            cmdMaster.Parameters.Add(new OracleParameter("v_invoice_ref", inv.invoice_ref));
                            // Setup Output Parameter for the newly generated Invoice ID
                            OracleParameter newInvoiceIdParam = new OracleParameter("NewInvoiceId", OracleDbType.Int64)
                            {
                                Direction = ParameterDirection.Output
                            };
                            cmdMaster.Parameters.Add(newInvoiceIdParam);

                            // Execute the command
                            cmdMaster.ExecuteNonQuery();




                            // Retrieve the generated ID
                            if (newInvoiceIdParam.Value != null && newInvoiceIdParam.Value != DBNull.Value)
                            {
                                // A. ELIGIBILITY CHECK: If we are here, the ID was successfully retrieved.
                                isInvSaveSuccess = true;

                                // B. ID RETRIEVAL: Convert the value
                                insertedInvoiceId = Convert.ToInt64(newInvoiceIdParam.Value.ToString());
                            }



                            // --- END: Logic to Insert Invoice Header Data and Retrieve ID ---


                        }

                        // --- 2. Insert Detail Line Items (TEL_INVOICE_DETAILS) ---
                        string itemInsertSql = @"INSERT INTO TEL_INVOICE_DETAIL 
                (INVOICE_ID, SERVICE_ID, AMOUNT, TAX_AMOUNT, QUENTITY, PRICE, PRODUCT_ID, cat_type, DIS_COUNT, TOTAL_DIS, DIS_PERCENT, dis_type, BPT_AMOUNT, STAMP_AMOUNT, FINAL_AMOUNT, FEES_AMOUNT, TAX1_AMOUNT, rate_value)
                VALUES 
                (:invId, :serId, :amount, :Tamount, :qnty, :price, :prodId, :cat_type, :v_discount, :v_tot_dis, :v_dis_percent, :v_dis_type, :V_BPT_AMOUNT, :V_STAMP_AMOUNT, :V_FINAL_AMOUNT, :V_FEES_AMOUNT, :V_TAX1_AMOUNT, :v_rate_value)";
                        if (details != null)
                        {
                            foreach (var item in details)
                            {
                                using (OracleCommand itemCmd = new OracleCommand(itemInsertSql, conn))
                                {
                                    itemCmd.Transaction = transaction;
                                    itemCmd.BindByName = true;
                                    itemCmd.CommandTimeout = 15; // Per-detail timeout
                                                                 // Bind parameters for each line item
                                    itemCmd.Parameters.Add(new OracleParameter("invId", insertedInvoiceId));
                                    itemCmd.Parameters.Add(new OracleParameter("serId", item.SERVICEID));
                                    itemCmd.Parameters.Add(new OracleParameter("amount", item.AMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("Tamount", item.TAX_AMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("qnty", item.Quantity));
                                    itemCmd.Parameters.Add(new OracleParameter("price", item.Price));
                                    itemCmd.Parameters.Add(new OracleParameter("prodId", item.ProdId));
                                    itemCmd.Parameters.Add(new OracleParameter("cat_type", item.CATID));
                                    itemCmd.Parameters.Add(new OracleParameter("v_discount", item.DisCount));
                                    itemCmd.Parameters.Add(new OracleParameter("v_tot_dis", item.Totaldis));
                                    itemCmd.Parameters.Add(new OracleParameter("v_dis_percent", item.DIS_PERCENT));
                                    itemCmd.Parameters.Add(new OracleParameter("v_dis_type", item.DIS_TYPE));
                                    itemCmd.Parameters.Add(new OracleParameter("V_BPT_AMOUNT", item.BPTAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_STAMP_AMOUNT", item.STAMPAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_FINAL_AMOUNT", item.FINALAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_FEES_AMOUNT", item.FEESAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("V_TAX1_AMOUNT", item.TAX1PREAMOUNT));
                                    itemCmd.Parameters.Add(new OracleParameter("v_rate_value", item.TaxRate));

                                    // Same per-line row count as the online version, compared
                                    // against detailCount below.
                                    currentDetailCount += itemCmd.ExecuteNonQuery();
                                }
                            }

                            areDetailsSaveSuccess = (currentDetailCount == detailCount);

                        }
                        // Final check before committing
                        if (isInvSaveSuccess && areDetailsSaveSuccess)
                        {
                            transaction.Commit();
                            this.isSave = true;
                            invoice_no = invoiceNumber;
                            SuccessToast.Show("تم اصدار الفاتورة بنجاح");
                        }
                        else
                        {
                            transaction.Rollback();
                            this.isSave = false;
                            ErrorToast.Show("فشل في اصدار الفاتورة  ");
                        }

                    }
                    catch (OracleException ex)
                    {
                        transaction.Rollback();
                        this.isSave = false;
                        throw new Exception("خطأ  في الاتصال بالسيرفر");
                    }
                }
            }
        }


        /// <summary>
        /// Searches buyers by part of their Arabic or English name, case-insensitively. iv_t 2
        /// searches local buyers that have a national ID, any other value local buyers that have a
        /// TIN, both excluding status 'D'. When nothing is found and iv_t is 1, it searches all_tin
        /// for ACTIVE taxpayers with an ACTIVE registered tax type whose uid is 1 or 9; if that is
        /// empty too and all_tin has any name match, srch_name becomes 4 while the list stays
        /// empty. Returns 0 for no match, 1 with srbuyers set for exactly one, 2 for several.
        /// </summary>
        public int BuyerSearchName2(string buyerName, int iv_t)
        {
            // Both results are reset before any query, so after a failed, empty or multi-match
            // search srbuyers is an empty buyer rather than the previous match.
            FoundBuyersList.Clear();
            srbuyers = new TelBuyer();
            string sql = string.Empty;
            bool hasrows = false;
            try
            {
                string sql_0 = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS FROM tel_invoice_buyer WHERE  nat_id is not null and ( lower(BUYER_NAME) LIKE lower(:Name) OR  lower(BUYER_NAME_EN) LIKE lower(:Name)) and status!='D'";

                string sql_1 = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS FROM tel_invoice_buyer WHERE  buyer_tin is not null and (lower(BUYER_NAME) LIKE lower(:Name) OR lower(BUYER_NAME_EN) LIKE lower(:Name))   and status!='D' ";
                string sql_2 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) and a.creg01_status='ACTIVE'    and  EXISTS (SELECT 1  FROM TACS.treg06_registered_taxtype t   WHERE substr(t.creg06_fin,0,12) = a.tin     AND t.cret09_taxtype_uid IN (1, 9) and t.creg06_status='ACTIVE')";

                string sql_3 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) ";



                sql = iv_t == 2 ? sql_0 : sql_1;
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn) { BindByName = true })
                {
                    // The name is wrapped in % on both sides, so "abc" matches any name containing
                    // abc in any letter case; a % or _ typed by the user also acts as a LIKE
                    // wildcard.
                    cmd.Parameters.Add("Name", "%" + buyerName + "%");
                    conn.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TelBuyer m = new TelBuyer
                            {
                                BUYER_NAME = reader["BUYER_NAME"]?.ToString(),
                                BUYER_NAME_EN = reader["BUYER_NAME_EN"]?.ToString(),
                                BUYER_TIN = reader["BUYER_TIN"]?.ToString(),
                                NAT_ID = reader["NAT_ID"]?.ToString(),
                                PHONE = reader["PHONE"]?.ToString(),
                                ADDRESS = reader["ADDRESS"]?.ToString()
                            };
                            FoundBuyersList.Add(m);

                        }
                    }
                }
                // The registry fallback runs only for iv_t exactly 1; for any other value an empty
                // local result returns 0 directly.
                if (FoundBuyersList.Count == 0 && iv_t == 1)
                {
                    using (OracleConnection conn = new OracleConnection(ConnectionString))
                    using (OracleCommand cmd = new OracleCommand(sql_2, conn) { BindByName = true })
                    {
                        cmd.Parameters.Add("Name", "%" + buyerName + "%");
                        conn.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {

                            if (reader.HasRows)
                            {
                                hasrows = true;
                            }
                            while (reader.Read())
                            {
                                // Registry matches carry no national ID and take the phone already
                                // normalised in SQL.
                                TelBuyer m = new TelBuyer
                                {
                                    BUYER_NAME = reader["AR_NAME"]?.ToString(),
                                    BUYER_NAME_EN = reader["EN_NAME"]?.ToString(),
                                    BUYER_TIN = reader["TIN"]?.ToString(),
                                    NAT_ID = null,
                                    PHONE = reader["PHONE"]?.ToString(),
                                    ADDRESS = reader["PHYSICAL_ADDRESS"]?.ToString()
                                };
                                FoundBuyersList.Add(m);
                            }
                        }
                    }
                    if (!hasrows)
                    {
                        using (OracleConnection conn = new OracleConnection(ConnectionString))
                        using (OracleCommand cmd = new OracleCommand(sql_3, conn) { BindByName = true })
                        {
                            cmd.Parameters.Add("Name", "%" + buyerName + "%");
                            conn.Open();
                            using (OracleDataReader reader = cmd.ExecuteReader())
                            {

                                if (reader.HasRows)
                                {
                                    // Code 4 records a name match that is not added to the list,
                                    // so the method still returns 0 in that case.
                                    srch_name = 4;
                                }

                            }
                        }
                    }
                }

                if (FoundBuyersList.Count == 0)
                {
                    return 0;
                }
                // Only a single match is copied into srbuyers; with several, the caller has to
                // pick one from FoundBuyersList.
                if (FoundBuyersList.Count == 1)
                {
                    srbuyers = FoundBuyersList[0];
                    return 1;
                }
                else
                {
                    return 2;
                }
            }

            catch (Exception ex)
            {
                // All errors, including those from the registry queries, are rewrapped with a
                // fixed prefix plus the original message.
                throw new Exception("خطأ في الاتصال بقاعدة البيانات أثناء البحث بالاسم: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow and return codes as BuyerSearchName2, except that the first registry fallback
        /// reads the V_INV_TIN view with no status or tax-type filter.
        /// </summary>
        public int BuyerSearchName(string buyerName, int iv_t)
        {
            FoundBuyersList.Clear();
            srbuyers = new TelBuyer();
            string sql = string.Empty;
            bool hasrows = false;
            try
            {
                string sql_0 = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS FROM tel_invoice_buyer WHERE  nat_id is not null and ( lower(BUYER_NAME) LIKE lower(:Name) OR  lower(BUYER_NAME_EN) LIKE lower(:Name)) and status!='D'";

                string sql_1 = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS FROM tel_invoice_buyer WHERE  buyer_tin is not null and (lower(BUYER_NAME) LIKE lower(:Name) OR lower(BUYER_NAME_EN) LIKE lower(:Name))   and status!='D' ";
                string sql_2 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM v_inv_tin a WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) ";

                string sql_3 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) ";



                sql = iv_t == 2 ? sql_0 : sql_1;
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn) { BindByName = true })
                {
                    cmd.Parameters.Add("Name", "%" + buyerName + "%");
                    conn.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            TelBuyer m = new TelBuyer
                            {
                                BUYER_NAME = reader["BUYER_NAME"]?.ToString(),
                                BUYER_NAME_EN = reader["BUYER_NAME_EN"]?.ToString(),
                                BUYER_TIN = reader["BUYER_TIN"]?.ToString(),
                                NAT_ID = reader["NAT_ID"]?.ToString(),
                                PHONE = reader["PHONE"]?.ToString(),
                                ADDRESS = reader["ADDRESS"]?.ToString()
                            };
                            FoundBuyersList.Add(m);

                        }
                    }
                }
                if (FoundBuyersList.Count == 0 && iv_t == 1)
                {
                    using (OracleConnection conn = new OracleConnection(ConnectionString))
                    using (OracleCommand cmd = new OracleCommand(sql_2, conn) { BindByName = true })
                    {
                        cmd.Parameters.Add("Name", "%" + buyerName + "%");
                        conn.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {

                            if (reader.HasRows)
                            {
                                hasrows = true;
                            }
                            while (reader.Read())
                            {
                                TelBuyer m = new TelBuyer
                                {
                                    BUYER_NAME = reader["AR_NAME"]?.ToString(),
                                    BUYER_NAME_EN = reader["EN_NAME"]?.ToString(),
                                    BUYER_TIN = reader["TIN"]?.ToString(),
                                    NAT_ID = null,
                                    PHONE = reader["PHONE"]?.ToString(),
                                    ADDRESS = reader["PHYSICAL_ADDRESS"]?.ToString()
                                };
                                FoundBuyersList.Add(m);
                            }
                        }
                    }
                    if (!hasrows)
                    {
                        using (OracleConnection conn = new OracleConnection(ConnectionString))
                        using (OracleCommand cmd = new OracleCommand(sql_3, conn) { BindByName = true })
                        {
                            cmd.Parameters.Add("Name", "%" + buyerName + "%");
                            conn.Open();
                            using (OracleDataReader reader = cmd.ExecuteReader())
                            {

                                if (reader.HasRows)
                                {
                                    srch_name = 4;
                                }
                            }
                        }
                    }
                }
                if (FoundBuyersList.Count == 0)
                {
                    return 0;
                }
                if (FoundBuyersList.Count == 1)
                {
                    srbuyers = FoundBuyersList[0];
                    return 1;
                }
                else
                {
                    return 2;
                }
            }

            catch (Exception ex)
            {
                throw new Exception("خطأ في الاتصال بقاعدة البيانات أثناء البحث بالاسم: " + ex.Message);
            }
        }



        /// <summary>
        /// Loads every buyer with status 'U' and a national ID for the grid, turning nulls into
        /// empty strings. The list is built fresh on each call and also kept in
        /// _allBuyersMasterList. On an error a toast is shown, with one message for Oracle errors
        /// and another for the rest, and the rows read before the error are returned.
        /// </summary>
        public List<TelBuyer> LoadDataGrid()
        {
            string sql = @"SELECT buyer_name, buyer_name_en, nat_id, PHONE, ADDRESS FROM tel_invoice_buyer where status='U' and nat_id is not null";
            _allBuyersMasterList = new List<TelBuyer>();
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            TelBuyer b = new TelBuyer
                            {
                                NAT_ID = reader["NAT_ID"] != DBNull.Value ? reader["NAT_ID"].ToString()! : string.Empty,
                                BUYER_NAME = reader["BUYER_NAME"] != DBNull.Value ? reader["BUYER_NAME"].ToString()! : string.Empty,
                                BUYER_NAME_EN = reader["BUYER_NAME_EN"] != DBNull.Value ? reader["BUYER_NAME_EN"].ToString()! : string.Empty,
                                PHONE = reader["PHONE"] != DBNull.Value ? reader["PHONE"].ToString()! : string.Empty,
                                ADDRESS = reader["ADDRESS"] != DBNull.Value ? reader["ADDRESS"].ToString()! : string.Empty
                            };
                            _allBuyersMasterList.Add(b);

                        }

                    }
                }
            }
            catch (OracleException)
            {
                ErrorToast.Show("خطأ في الاتصال بقاعدة بيانات أوراكل");
            }
            catch (Exception)
            {
                ErrorToast.Show("حدث خطأ غير متوقع أثناء تحميل البيانات");
            }
            return _allBuyersMasterList;
        }

        /// <summary>
        /// Counterpart of BuyerSearchNat that matches only rows with status 'D'; on a match srbuyer
        /// is overwritten just as BuyerSearchNat would overwrite it.
        /// </summary>
        public bool BuyerSearchNatNotActive(string nat)
        {
            string BUYER_NAME, BUYER_NAME_EN, PHONE, ADDRESS;
            TelBuyer b = new TelBuyer();

            OracleConnection conn = new OracleConnection(ConnectionString);
            bool exists = false;
            try
            {
                conn.Open();

                string sql = "SELECT BUYER_NAME, BUYER_NAME_EN,phone,address FROM TEL_INVOICE_BUYER WHERE NAT_ID = :nat and status ='D'";

                using (OracleDataReader reader = new OracleCommand(sql, conn) { Parameters = { { "NAT_ID", nat } } }.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        BUYER_NAME = reader["BUYER_NAME"].ToString();
                        BUYER_NAME_EN = reader["BUYER_NAME_EN"] != DBNull.Value ? reader["BUYER_NAME_EN"].ToString() : "";
                        PHONE = reader["PHONE"] != DBNull.Value ? reader["PHONE"].ToString() : "";
                        ADDRESS = reader["ADDRESS"] != DBNull.Value ? reader["ADDRESS"].ToString() : "";
                        srbuyer = new TelBuyer
                        {
                            NAT_ID = nat,
                            BUYER_NAME = BUYER_NAME,
                            BUYER_NAME_EN = BUYER_NAME_EN,
                            BUYER_TIN = "",
                            PHONE = PHONE,
                            ADDRESS = ADDRESS
                        };

                        exists = true;
                    }
                    else { exists = false; }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في الاتصال: " + ex.Message);
            }
            finally { conn.Dispose(); }
            return exists;

        }

        /// <summary>
        /// Lists the extra rates set up for one service, with each rate's value, multiplier,
        /// divisor and tax type. Every exception is dropped without a message, so an empty list can
        /// mean either no extra rates or a failed query, and a failure part-way returns the rates
        /// read so far. Columns are read with GetInt32, so each must hold a non-null whole number.
        /// </summary>
        public List<ExtraRateData> GetExtraRate(int serv_id)
        {
            List<ExtraRateData> list = new List<ExtraRateData>();
            string sql = "SELECT e.ID, e.SERVICE_ID, e.RATE_ID, e.USER_ID, e.CREATE_DATE,r.RATE_VALUE,r.MULT,r.DIV,r.TAX_TYPE_ID FROM TEL_SERVICE_EXTRA_RATE e,tel_rate r where e.rate_id=r.id and e.SERVICE_ID=:serv_id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Bound by position to :serv_id.
                    cmd.Parameters.Add("SERVICE_ID", serv_id);
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ExtraRateData member = new ExtraRateData

                            {
                                Id = reader.GetInt32(reader.GetOrdinal("ID")),
                                ServiceId = reader.GetInt32(reader.GetOrdinal("SERVICE_ID")),
                                RateId = reader.GetInt32(reader.GetOrdinal("RATE_ID")),
                                TaxRate = reader.GetInt32(reader.GetOrdinal("RATE_VALUE")),
                                multi = reader.GetInt32(reader.GetOrdinal("MULT")),
                                divi = reader.GetInt32(reader.GetOrdinal("DIV")),
                                TaxTypeId = reader.GetInt32(reader.GetOrdinal("TAX_TYPE_ID"))

                            };


                            list.Add(member);
                        }
                    }
                }
            }
            catch (OracleException)
            {
            }
            catch (Exception)
            {
            }
            return list;
        }

        /// <summary>
        /// Collects the extra rates for all of a seller's services in one query and groups them by
        /// the extra-rate row's SERVICE_ID, which the join matches against tel_service.sub_cat_id.
        /// Rows with SERVICE_ID 7, 7 and 9 give {7: [first, second], 9: [third]}. When several of
        /// the seller's services share a sub-category, each extra rate joins once per such service
        /// and appears that many times in its list. Errors are rethrown as an Exception with a
        /// fixed message.
        /// </summary>
        public Dictionary<int,List<ExtraRateData>> GetSellerExtraRate(string sell_id)
        {
            Dictionary<int, List<ExtraRateData>> list = new Dictionary<int, List<ExtraRateData>>();
            
            string sql = @"SELECT e.ID, e.SERVICE_ID, e.RATE_ID, e.USER_ID, e.CREATE_DATE, 
               r.RATE_VALUE, r.MULT, r.DIV, r.TAX_TYPE_ID 
        FROM TEL_SERVICE_EXTRA_RATE e, tel_rate r, tel_service s
        WHERE e.rate_id = r.id 
          AND e.service_id = s.sub_cat_id 
          AND s.seller_id = :sell_id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Bind seller's ID
                    cmd.Parameters.Add("SELLER_ID", sell_id);
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var rate = new ExtraRateData
                            {
                                Id = reader.GetInt32(reader.GetOrdinal("ID")),
                                ServiceId = reader.GetInt32(reader.GetOrdinal("SERVICE_ID")),
                                RateId = reader.GetInt32(reader.GetOrdinal("RATE_ID")),
                                TaxRate = reader.GetInt32(reader.GetOrdinal("RATE_VALUE")),
                                multi = reader.GetInt32(reader.GetOrdinal("MULT")),
                                divi = reader.GetInt32(reader.GetOrdinal("DIV")),
                                TaxTypeId = reader.GetInt32(reader.GetOrdinal("TAX_TYPE_ID"))
                            };

                            // Group rates by service ID
                            if (!list.ContainsKey(rate.ServiceId))
                            {
                                list[rate.ServiceId] = new List<ExtraRateData>();
                            }

                            // A list is created the first time a service ID is seen, so every key
                            // holds at least one rate.
                            list[rate.ServiceId].Add(rate);
                        }
                    }
                }
            }
            catch (OracleException)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }
            catch (Exception)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }

            return list;
        }


        /// <summary>
        /// Returns the active currencies linked to the seller that have at least one active price
        /// on one of the seller's products, ordered by ID. A non-local currency (IS_LOCAL 'N')
        /// needs a non-zero price to qualify, while a local one qualifies with any price. Nulls
        /// become 0 or empty strings. Errors are shown and then rethrown unchanged.
        /// </summary>
        public List<CurrencyDataModel> get_seller_currency(string seller_id)
        {
            List<CurrencyDataModel> list = new List<CurrencyDataModel>();

            string sql = "select c.id,c.name_ar,c.name_en,c.sub_unit_ar,c.exchange_rate,c.is_local,c.currency_code  from tel_currency c,tel_seller_currency s where c.id=s.currency_id and s.seller_id=:seller_id and c.is_active='Y'  and c.id in  (select r.currency_id from tel_product_price r,tel_product pt,tel_currency c  where r.product_id=pt.id and pt.seller_id=s.seller_id    and r.currency_id=c.id and (c.IS_LOCAL='N' and r.price!=0 or c.IS_LOCAL='Y' ) and r.status='Y') order by c.id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Bind seller's ID
                    cmd.Parameters.Add("SELLER_ID", seller_id);
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Create a new currency object
                            var rate =new CurrencyDataModel
                            {
                                currency_id = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : reader.GetInt32(reader.GetOrdinal("id")),
                                name_ar = reader.IsDBNull(reader.GetOrdinal("name_ar")) ? string.Empty : reader.GetString(reader.GetOrdinal("name_ar")),
                                name_en = reader.IsDBNull(reader.GetOrdinal("name_en")) ? string.Empty : reader.GetString(reader.GetOrdinal("name_en")),
                                exchange_rate = reader.IsDBNull(reader.GetOrdinal("exchange_rate")) ? decimal.Zero : reader.GetDecimal(reader.GetOrdinal("exchange_rate")),
                                curr_code = reader.IsDBNull(reader.GetOrdinal("currency_code")) ? string.Empty : reader.GetString(reader.GetOrdinal("currency_code")),
                                is_local = reader.IsDBNull(reader.GetOrdinal("is_local")) ? string.Empty : reader.GetString(reader.GetOrdinal("is_local")),
                                sub_curr = reader.IsDBNull(reader.GetOrdinal("sub_unit_ar")) ? string.Empty : reader.GetString(reader.GetOrdinal("sub_unit_ar"))
                            };              
                            

                            list.Add(rate);
                        }
                    }
                }
            }
            catch (OracleException ex)
            {
                // Handle Oracle-specific exception
                ErrorToast.Show(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
                throw;
            }

            return list;
        }
        /// <summary>
        /// Reads the seller's TIN, stores it in SessionService.seller_tin and returns it. When no
        /// row exists or the read fails, both get an empty string; a null TIN makes GetString
        /// throw, which ends in that same path.
        /// </summary>
        public string Get_seller_tin(string sel)
        {
            string _seller_tin = "";
            string sql = "select seller_tin from tel_invoice_seller where id=:saler_id";
            try
            {
                using (OracleConnection conn2 = new OracleConnection(ConnectionString))
                {
                    using (OracleCommand cmd = new OracleCommand(sql, conn2))
                    {
                        cmd.Parameters.Add("saler_id", OracleDbType.Varchar2).Value = sel;

                        conn2.Open();
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                _seller_tin = (string)reader.GetString(reader.GetOrdinal("seller_tin"));
                            }

                        }

                    }
                }
            }
            catch (Exception)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            // Written after the try, so the session also receives the empty string after a
            // failure.
            SessionService.seller_tin = _seller_tin;
            return _seller_tin;
        }

        /// <summary>
        /// Calls the five-argument form of NUM_AR with the amount, the currency and sub-unit names,
        /// d and the language code, and returns the text. Binding is by position, so the Add order
        /// must match :amount, :curr_ty, :sub_curr, :d and :lan. A null result gives "0"; an error
        /// shows a toast and returns an empty string.
        /// </summary>
        public string GetAmountInWords_v2(decimal amount,string curr_ty,string sub_curr,int d,string lan)
        {
            string totalamount_in_word = string.Empty;
            try
            {
                string amount_in_word = @"SELECT NUM_AR(:amount,:curr_ty,:sub_curr,:d,:lan)  totword FROM dual";
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(amount_in_word, conn))
                {

                    cmd.Parameters.Add("P_inp_num", OracleDbType.Decimal).Value = amount;
                    cmd.Parameters.Add("v_ce", OracleDbType.Varchar2).Value = curr_ty;
                    cmd.Parameters.Add("v_de", OracleDbType.Varchar2).Value = sub_curr;
                    cmd.Parameters.Add("v_det", OracleDbType.Int32).Value = d;
                    cmd.Parameters.Add("v_lan", OracleDbType.Varchar2).Value = lan;
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            totalamount_in_word = reader.IsDBNull(0) ? "0" : (String)reader.GetValue(0);
                        }
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
            return totalamount_in_word;
        }

        /// <summary>
        /// Lists the seller's active products with each active, non-null price. The join yields one
        /// entry per price row, so a product priced in two currencies appears twice, told apart by
        /// ProductCurrency. status is the price row's status, which the filter fixes to 'Y'.
        /// </summary>
        public List<Tel_product_Detail> GetProduct_by_seller(string seller_id)
        {
            List<Tel_product_Detail> products = new List<Tel_product_Detail>();

            string sql = @"
        SELECT r.price, u.unit_name, p.unit, p.product_name, p.id, p.product_code, 
               p.seller_id, p.category_id, r.currency_id, r.status  
        FROM tel_product p
        JOIN tel_product_price r ON r.product_id = p.id
        JOIN tel_measuring_unit u ON p.unit = u.id
        WHERE p.status = 'Y' 
          AND r.status = 'Y' and r.price is not null
          AND p.seller_id = :seller_id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Convert.ToInt32 is inside the try, so a non-numeric seller_id shows the
                    // toast and returns an empty list.
                    cmd.Parameters.Add("seller_id", OracleDbType.Int32).Value = Convert.ToInt32(seller_id);

                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            products.Add(new Tel_product_Detail
                            {
                                price = reader.IsDBNull(reader.GetOrdinal("price")) ? 0 : reader.GetDecimal(reader.GetOrdinal("price")),
                                UnitName = reader.IsDBNull(reader.GetOrdinal("unit_name")) ? string.Empty : reader.GetString(reader.GetOrdinal("unit_name")),
                                Unit = reader.IsDBNull(reader.GetOrdinal("unit")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("unit"))),
                                ProductName = reader.IsDBNull(reader.GetOrdinal("product_name")) ? string.Empty : reader.GetString(reader.GetOrdinal("product_name")),
                                Id = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("id"))),
                                ProductCode = reader.IsDBNull(reader.GetOrdinal("product_code")) ? string.Empty : reader.GetString(reader.GetOrdinal("product_code")),
                                SellerId = reader.IsDBNull(reader.GetOrdinal("seller_id")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("seller_id"))),
                                CategoryId = reader.IsDBNull(reader.GetOrdinal("category_id")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("category_id"))),
                                ProductCurrency = reader.IsDBNull(reader.GetOrdinal("currency_id")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("currency_id"))),
                                status = reader.IsDBNull(reader.GetOrdinal("status")) ? 'N' : Convert.ToChar(reader.GetString(reader.GetOrdinal("status")))
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }

            return products;
        }

        /// <summary>
        /// Returns the seller's services, with their rate value, divisor and multiplier, that have
        /// at least one active product with an active, non-null price in any currency. Errors
        /// appear in a message box and leave the list empty or partly filled.
        /// </summary>
        public List<Tel_Service_Detail> Get_Services_Seller(string sellerId)
        {
            List<Tel_Service_Detail> services = new List<Tel_Service_Detail>();

            string sql = @"
        SELECT t2.id, t2.service_name, t2.service_name_en, t2.cat_type, t2.rate_id, 
               rt.rate_value, rt.div, rt.mult, t2.seller_id, t2.sub_cat_id, t2.main_cat_id 
        FROM tel_service t2 
        JOIN tel_rate rt ON t2.rate_id = rt.id 
        WHERE t2.seller_id = :sellerId 
          AND t2.id IN (
              SELECT p.category_id 
              FROM tel_product p
              JOIN tel_product_price r ON r.product_id = p.id
              JOIN tel_measuring_unit u ON p.unit = u.id
              JOIN tel_currency c ON r.currency_id = c.id
              WHERE p.seller_id = t2.seller_id 
                AND p.status = 'Y' 
                AND r.status = 'Y' and r.price is not null
               /* AND (
                    (c.is_local = 'N' AND r.price != 0) 
                    OR c.is_local = 'Y'
                )*/
          )";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = Convert.ToInt32(sellerId);
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            services.Add(new Tel_Service_Detail
                            {
                                ID = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                                ServiceName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                ServiceNameEn = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                CAT_TYPE = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)),
                                Rate_Id = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                                Rate_value = reader.IsDBNull(5) ? decimal.Zero : Convert.ToDecimal(reader.GetValue(5)),
                                Rate_div = reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6)),
                                Rate_mult = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7)),
                                SellerId = reader.IsDBNull(8) ? 0 : Convert.ToInt32(reader.GetValue(8)),
                                SUB_CAT_ID = reader.IsDBNull(9) ? 0 : Convert.ToInt32(reader.GetValue(9)),
                                MAIN_CAT_ID = reader.IsDBNull(10) ? 0 : Convert.ToInt32(reader.GetValue(10))
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error loading services: " + ex.Message);
            }

            return services;
        }
        /// <summary>
        /// Returns the distinct IDs of the seller's services that have an active product with an
        /// active, non-null price in the given currency; errors are handled with the same message
        /// box as Get_Services_Seller.
        /// </summary>
        public List<int> Get_Services_byCurrency(string sellerId,int currency_id)
        {
            List<int> services = new List<int>();

            string sql = @"
        SELECT DISTINCT t2.id 
        FROM tel_service t2
        JOIN tel_rate rt ON t2.rate_id = rt.id
        WHERE t2.seller_id = :sellerId 
          AND t2.id IN (
              SELECT p.category_id 
              FROM tel_product p
              JOIN tel_product_price r ON r.product_id = p.id
              JOIN tel_measuring_unit u ON p.unit = u.id
              JOIN tel_currency c ON r.currency_id = c.id
              WHERE r.currency_id = :currency_id 
                AND p.seller_id = t2.seller_id
                AND p.status = 'Y' 
                AND r.status = 'Y' and r.price is not null
               /* AND (
                    (c.is_local = 'N' AND r.price != 0) 
                    OR c.is_local = 'Y'
                )*/
          )";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = Convert.ToInt32(sellerId);
                    cmd.Parameters.Add("currency_id", OracleDbType.Int32).Value = currency_id;
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            services.Add(reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error loading services: " + ex.Message);
            }

            return services;
        }

        /// <summary>
        /// Returns the category types, ID as R and name as D, for which the seller has an active
        /// product priced in the given currency, ordered by ID. The product must also belong to a
        /// service of the same seller through category_id. Binding is by position, so currency_id
        /// is added first to fill :currency_id, which comes first in the SQL.
        /// </summary>
        public List<LookupItem> Get_CatType_bySeller(string sellerId, int currency_id)
        {
            List<LookupItem> catType = new List<LookupItem>();

            string sql = @"
        SELECT DISTINCT ty.cat_name, ty.id  
        FROM cat_type ty 
        WHERE ty.id IN (
            SELECT DISTINCT v.cat_type 
            FROM tel_service v
            JOIN tel_PRODUCT p ON v.id = p.category_id AND p.seller_id = v.seller_id
            JOIN tel_product_price r ON r.product_id = p.id
            JOIN TEL_MEASURING_UNIT u ON p.unit = u.id
            JOIN tel_currency c ON r.currency_id = c.id
            WHERE r.currency_id = :currency_id 
              AND p.seller_id = :sellerId 
              AND p.status = 'Y' 
              AND r.status = 'Y'  and r.price is not null
             /* AND (
                  (c.IS_LOCAL = 'N' AND r.price != 0) 
                  OR c.IS_LOCAL = 'Y'
              )*/
        ) order by ty.id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("currency_id", OracleDbType.Int32).Value = currency_id;
                    cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = Convert.ToInt32(sellerId);
                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            catType.Add(new LookupItem
                            {
                                R = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                                D = reader.IsDBNull(0) ? string.Empty : reader.GetString(0)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error loading services: " + ex.Message);
            }

            return catType;
        }


        #endregion

        /// <summary>
        /// Nested class that only stores the SQL text and connection passed to its constructor and
        /// has no members that use them; inside this class the name SqlCommand refers to it, not to
        /// an ADO.NET command type.
        /// </summary>
        internal class SqlCommand
        {
            private string pSql;
            private OracleConnection conn;

            public SqlCommand(string pSql, OracleConnection conn)
            {
                this.pSql = pSql;
                this.conn = conn;
            }
        }

    }
}
