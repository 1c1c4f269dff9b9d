/*
 * Data access for an invoicing terminal on Oracle through ODP.NET. It issues invoices and their
 * line items, looks up services, products, tax rates, buyers, seller quotas and currencies, and
 * reads invoices back for display. Each method opens its own short-lived connection and binds
 * parameters. Many methods hand their result back through public fields such as srbuyer,
 * FoundBuyersList, invoItem, rat, mul1, div1, p_price or seller_seq, which callers read after the
 * call. The InsertInvoiceWithDetails methods write header and details in one transaction;
 * InsertItems, GereateInvoiceNo and AddInvoiceItems do the same work as separate calls on separate
 * connections. Error handling differs per method: some show an ErrorToast and return a default,
 * others throw a generic Exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Models;
using taxpayer_terminal.View;

namespace taxpayer_terminal.Services
{
    /// <summary>
    /// Holds both the query methods and the state they fill. Results land in shared instance
    /// fields, so a later call of the same kind on the same instance overwrites the earlier output.
    /// Read each field right after the call that sets it, before making another lookup.
    /// </summary>
    public class InvoiceService
    {
        #region Properties

        
        /// <summary>
        /// Copies of mul and div, taken at the end of GetTaxRate. They start at 1, the neutral
        /// value for multiplying and dividing, until a GetTaxRate call overwrites them. That call
        /// writes 0 when the rate row holds nulls.
        /// </summary>
        public int mul1 = 1;
        public int div1 = 1;
        /// <summary>
        /// Unit price of the product last read by GetProduct_item, zero when the price column is
        /// null. It keeps the previous product's price when the lookup finds no row.
        /// </summary>
        public decimal p_price;

        /// <summary>
        /// Set together by GetSerId: the service name (a single space when the column is null), its
        /// category type and its sub-category id. All three keep the previous service's values when
        /// a lookup finds no row or fails.
        /// </summary>
        public string ser_name;
        public string p_unit;
        public string prod_name;
        /// <summary>
        /// last_index of the seller's quota row, written by Sellerquota and Get_invoice_next_seq. A
        /// null column is stored as 0; when no quota row matches, the value is left as it was.
        /// </summary>
        public int seller_seq;
        /// <summary>
        /// Set to true by the TIN searches when the buyer comes from a registry source rather than
        /// the local buyer table with status 'U'. No method in this class sets it back to false, so
        /// it stays true for the rest of the instance's life.
        /// </summary>
        public bool newbuyer;
        /// <summary>
        /// Tax rate value of the last GetTaxRate call. It is 0 when no rate row was found or the
        /// lookup failed, and unchanged when that call returned early for an empty id.
        /// </summary>
        public int rat;
        public int ctype;
        /// <summary>
        /// Raw mult and div columns of the last rate row GetTaxRate read; mul1 and div1 receive
        /// copies of them. When no rate row exists they keep the previous values.
        /// </summary>
        public int mul;
        public int div;
        /// <summary>
        /// Sums of AMOUNT and TAX_AMOUNT over the items last passed to AddInvoiceItems or
        /// AddInvoiceItems_v2. They are computed before any item is written, so they hold these
        /// sums even when the insert later fails.
        /// </summary>
        public decimal totalamount;
        public decimal totaltaxamount;
        /// <summary>
        /// Set to 4 by the name searches when the local query and the first registry query found
        /// nothing but the wider all_tin table has a matching name. It is only ever assigned 4 in
        /// this class and is never cleared here.
        /// </summary>
        public int srch_name;
        /// <summary>
        /// Outcome of the last InsertInvoiceWithDetails call: true only after its transaction
        /// committed, false after a rollback or a caught OracleException.
        /// </summary>
        public bool isSave;
        public int sub_id;
        /// <summary>
        /// Set from the generated number when an invoice is issued successfully through
        /// InsertInvoiceWithDetails_online or _offline.
        /// </summary>
        public string invoice_no = "";
        /// <summary>
        /// Buyer filled by the TIN and national-id searches on a match; replaced by a new object
        /// each time a search finds a buyer.
        /// </summary>
        public TelBuyer srbuyer = new TelBuyer();

         /// <summary>
         /// The single match of the last name search. It is reset to an empty buyer at the start of
         /// every name search, so it is only meaningful when that search returned 1.
         /// </summary>
         public TelBuyer srbuyers { get; set; } = new TelBuyer();
         /// <summary>
         /// All matches of the last name search, cleared at its start and filled in query order.
         /// </summary>
         public List<TelBuyer> FoundBuyersList { get; set; } = new List<TelBuyer>();

        /// <summary>
        /// Line items loaded by the LoadInvoiceItems methods. The collection is cleared before each
        /// load and filled row by row. Being an ObservableCollection, it notifies bound views of
        /// each added row.
        /// </summary>
        public ObservableCollection<InvoiceDetail> invoItem { get; set; } = new ObservableCollection<InvoiceDetail>();
        /// <summary>
        /// Read from DbConfig when the instance is created; every method builds a new
        /// OracleConnection from this string.
        /// </summary>
        private readonly string ConnectionString = DbConfig.ConnectionString;

        public object CATNAME { get; private set; }
        #endregion

        #region Invoice DML
        /// <summary>
        /// Inserts an invoice header through the CREATE_INVOICE procedure. It returns
        /// ExecuteNonQuery's value, or 0 after showing the error when the call fails. Issue status
        /// 1 is sent as ISSUED with the server's current time, and status 2 as OFFLINE with the
        /// caller's CreateDate. Any other status sends an empty status text and keeps the server
        /// time.
        /// </summary>
        public async Task<int> InsertItems(InvoiceDataModel inv)
        {

            int returnVal = 0;
            // Fetched before the connection below is opened. GetOracleServerDate throws a generic
            // exception when the server can't be reached, and nothing here catches it. That
            // failure therefore reaches the caller through the returned task rather than as a
            // toast.
            DateTime date = GetOracleServerDate();
            string options = "";
            if (inv.IusseStatus == 1)
            {
                options = "ISSUED";
            }
            else if (inv.IusseStatus == 2)
            {
                date = inv.CreateDate;
                options = "OFFLINE";
            }



            using (var con = new OracleConnection(ConnectionString))
            {
                using (var cmd = new OracleCommand("CREATE_INVOICE", con))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // Arguments are matched to the procedure's parameters by name, so the order of
                    // the Add calls below doesn't matter. Each name must match a parameter of
                    // CREATE_INVOICE.
                    cmd.BindByName = true;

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


                    // Carries the date chosen above: server time for issued invoices, the caller's
                    // date for offline ones.
                    cmd.Parameters.Add("p_create_date", OracleDbType.Date).Value = date;
                    cmd.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = inv.Phone;
                    cmd.Parameters.Add("p_note", OracleDbType.Varchar2).Value = inv.Note;
                    cmd.Parameters.Add("p_discount", OracleDbType.Int32).Value = inv.DisCount;
                    cmd.Parameters.Add("p_total_dis", OracleDbType.Decimal).Value = inv.Totaldis;
                    cmd.Parameters.Add("p_iusse_status", OracleDbType.Int32).Value = inv.IusseStatus;
                    cmd.Parameters.Add("p_status", OracleDbType.Varchar2).Value = options;


                    try
                    {
                        con.Open();
                        returnVal = cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Errors are shown to the user and swallowed. returnVal then stays 0,
                        // which is what the caller receives.
                        ErrorToast.Show(ex.Message);
                    }

                
                }
            }

            return returnVal;
        }// Create invoice issued 

        /// <summary>
        /// Runs any caller-supplied query and maps each row to a LookupItem. Column 0 becomes the
        /// display text D and column 1 is kept as the raw value R, so the query must return at
        /// least two columns. On failure the error is shown and the rows read so far are returned,
        /// possibly none.
        /// </summary>
        public List<LookupItem> FetchLookup(string sql, List<OracleParameter> parameters = null)
        {
            var result = new List<LookupItem>();

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {
                    // Parameters are optional; when given, they are added in list order and bound
                    // by position, since BindByName is left false.
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters.ToArray());

                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A null first column becomes an empty string. R keeps the provider's
                            // object as is, which is DBNull.Value for a null second column, so
                            // callers must allow for that when reading R.
                            result.Add(new LookupItem
                            {
                                D = reader[0]?.ToString() ?? string.Empty,
                                R = reader[1]
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }

            return result;
        }

        //Gereate invoice  id
        public async Task<string> GereateInvoiceNo(string ivT, string sel, int iuss_ty)
        {
            // Calls the CREATE_INVOICE_ID_V2 function for an invoice type, seller and issue
            // status, and returns the invoice number it produces. It returns an empty string when
            // the call throws, or when ExecuteNonQuery reports a non-negative value.
            string return_val = "";
            using (var con = new OracleConnection(ConnectionString))
            {
                using (var cmd = new OracleCommand("CREATE_INVOICE_ID_V2", con))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.BindByName = true;
                    cmd.Parameters.Add("inv_tp", OracleDbType.Int32).Value = ivT;
                    cmd.Parameters.Add("sel_id", OracleDbType.Int32).Value = sel;
                    cmd.Parameters.Add("iusse_status", OracleDbType.Int32).Value = iuss_ty;



                    // The function result comes back through a ReturnValue parameter; Size 50
                    // limits how long the returned text can be.
                    var returnParam = new OracleParameter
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

                        // The number is read only when ExecuteNonQuery reports a negative value;
                        // otherwise return_val stays empty.
                        if (cmd.ExecuteNonQuery() < 0)
                        {
                            // Read by name from the parameter collection after execution; ToString
                            // turns the provider value into the invoice-number text.
                            return_val = cmd.Parameters["RETURN_VALUE"].Value.ToString();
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


            return return_val;
        } // First Solution

        /// <summary>
        /// Same call and same handling as GereateInvoiceNo; the function name differs only in
        /// letter case.
        /// </summary>
        public async Task<string> GereateInvoiceNo_v2(string ivT, string sel, int iuss_ty)
        {
            string return_val = "";
            using (var con = new OracleConnection(ConnectionString))
            {
                using (var cmd = new OracleCommand("CREATE_INVOICE_ID_v2", con))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.BindByName = true;
                    cmd.Parameters.Add("inv_tp", OracleDbType.Int32).Value = ivT;
                    cmd.Parameters.Add("sel_id", OracleDbType.Int32).Value = sel;
                    cmd.Parameters.Add("iusse_status", OracleDbType.Int32).Value = iuss_ty;

                    var returnParam = new OracleParameter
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

                        if (cmd.ExecuteNonQuery() < 0)
                        {
                            return_val = cmd.Parameters["RETURN_VALUE"].Value.ToString();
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


            return return_val;
        } // version2

        /// <summary>
        /// Finds the numeric id of an invoice from its number and seller. It returns 0 when no row
        /// matches or the query fails; if several rows match, the last one read wins.
        /// AddInvoiceItems and Detele_invoice_item use it to turn an invoice number into the id the
        /// detail rows refer to.
        /// </summary>
        public int GetInvoiceid(string iv, string sel)
        {
            int id = 0;
            string sql = "select id from tel_invoice where invoice_no=:iv and saler_id=:sel";
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // BindByName is left false, so binding is by position: the first parameter
                    // fills :iv and the second fills :sel, whatever names are given here.
                    cmd.Parameters.Add("iv", OracleDbType.Varchar2).Value = iv;
                    cmd.Parameters.Add("saler_id", OracleDbType.Varchar2).Value =  sel;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                            // A null id maps to 0, the same result as a missing row.
                            id = dt.IsDBNull(0) ? 0 : Convert.ToInt32(dt.GetValue(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors show a fixed connection-error toast and are otherwise swallowed, so
                // callers can't tell a failure from a missing invoice.
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }

            return id;
        }

        /// <summary>
        /// Counts the seller's invoices of one type created in the same month and year as the
        /// database clock. Both dates are formatted as mm-yyyy text, so any day and time in that
        /// month matches. A non-numeric vip throws FormatException before the query, which the
        /// async method places in its returned task. Database errors become a generic exception
        /// with a fixed message.
        /// </summary>
        public async Task<int> InvoiceIssuedMonthly(string sell_id, string vip)
        {
            int invo_c = 0;
            int type = int.Parse(vip);
            string sql = "select count(*)  inv_c from tel_invoice where SALER_ID=:sell_id and INVOICE_TYPE=:pt and to_char(create_date,'mm-yyyy')= to_char(sysdate,'mm-yyyy')";
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("sell_id", OracleDbType.Varchar2).Value = sell_id;
                    // Bound by position to :pt, carrying the integer parsed from vip.
                    cmd.Parameters.Add("INVOICE_TYPE", OracleDbType.Varchar2).Value = type;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                            invo_c = dt.IsDBNull(0) ? 0 : Convert.ToInt32(dt.GetValue(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is dropped, so callers see only the fixed message and
                // lose the Oracle error details.
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }

            return invo_c;
        }

        /// <summary>
        /// Reads the seller's quota row for an invoice type. It returns the quota and, as a side
        /// effect, stores last_index in seller_seq. When no row exists it returns 0 and leaves
        /// seller_seq unchanged. Errors become a generic exception.
        /// </summary>
        public async Task<int> Sellerquota(string sell_id, string tp)
        {
            int invo_c = 0;
            int type = int.Parse(tp);
            string sql = "select quota,last_index  from TEL_seller_quota where seller_ID=:sell_id and invoice_type=:tp";
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Bound by position: sell_id fills :sell_id and the raw tp text fills :tp.
                    cmd.Parameters.Add("sell_id", OracleDbType.Varchar2).Value = sell_id;
                    cmd.Parameters.Add("invoice_type", OracleDbType.Int32).Value = tp;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                            // If more than one quota row exists for the pair, the last row read
                            // sets both the returned quota and seller_seq.
                            invo_c = dt.IsDBNull(0) ? 0 : Convert.ToInt32(dt.GetValue(0));
                            seller_seq = dt.IsDBNull(1) ? 0 : Convert.ToInt32(dt.GetValue(1));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("خطا في الاتصال بالسيرفر");
            }

            return invo_c;
        }   //  get quota

        /// <summary>
        /// Loads a service's name, category type and sub-category id into ser_name, ctype and
        /// sub_id, and returns the name. When no service matches, or the query fails after a toast,
        /// the fields keep what earlier calls left. The returned name can then belong to a previous
        /// service.
        /// </summary>
        public string GetSerId(object ser)
        {
            int id = 0;
            string sql = "select service_name,cat_type,SUB_CAT_ID from tel_service where id=:ser";
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("ser", OracleDbType.Varchar2).Value = ser;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                           // A null name is stored as a single space, not an empty string. The
                           // cast requires the column to come back as text; anything else throws
                           // and ends in the catch.
                           ser_name = (string)(dt.IsDBNull(0) ? " " : dt.GetValue(0)); 
                         ctype = dt.IsDBNull(1) ? 0 : Convert.ToInt32(dt.GetValue(1));
                             sub_id= dt.IsDBNull(2) ? 0 : Convert.ToInt32(dt.GetValue(2));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }

            return ser_name;
        }

        /// <summary>
        /// Returns only the cat_type of a service: 0 when it is null, when no service matches, or
        /// when the query fails. Unlike GetSerId, it writes no fields.
        /// </summary>
        public int GetCatType(object ser)
        {
            int id = 0;
            string sql = "select cat_type from tel_service where id=:ser";
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("ser", OracleDbType.Varchar2).Value = ser;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                            id = dt.IsDBNull(0) ? 0 : Convert.ToInt32(dt.GetValue(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }

            return id;
        }

        /// <summary>
        /// Reads the tax rate of a service and its mult and div factors by joining the service to
        /// its rate row. The rate is returned and also stored in rat; the factors go to mul and div
        /// and their copies mul1 and div1. GetProduct_item calls this first, so afterwards the tax
        /// fields describe the service passed there.
        /// </summary>
        public int GetTaxRate(object ser_id)
        {
            int rate = 0;
            string sql = "SELECT r.rate_value, r.id, r.div, r.mult FROM tel_service s, tel_rate r WHERE s.rate_id = r.id AND s.id = :ser_id";

            try
            {
                // A null or empty id returns 0 at once, before rat, mul1 and div1 are assigned, so
                // in that case they keep their previous values.
                if (ser_id == null || string.IsNullOrEmpty(ser_id.ToString()))
                    return 0;

                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;

                    // A non-numeric id throws here. The catch shows a toast, and the method still
                    // falls through to set rat to 0 and copy the old mul and div.
                    int id_ser = Convert.ToInt32(ser_id);

                    cmd.Parameters.Add(":ser_id", OracleDbType.Int32).Value = id_ser;

                    conn.Open();

                    using (var dt = cmd.ExecuteReader())
                    {
                        // Only the first row is read; each null column becomes 0.
                        if (dt.Read())
                        {
                         
                            // Convert.ToInt32 rounds a fractional rate to the nearest integer,
                            // with halves going to the even neighbour: a stored 2.5 reads as 2, a
                            // stored 3.5 as 4.
                            rate = dt["rate_value"] == DBNull.Value ? 0 : Convert.ToInt32(dt["rate_value"]);
                            if (dt["id"] != DBNull.Value)
                                Convert.ToInt32(dt["id"]);
                            // When no rate row exists, mul and div aren't assigned here and keep
                            // the previous call's values, which are then copied to mul1 and div1.
                            div = dt["div"] == DBNull.Value ? 0 : Convert.ToInt32(dt["div"]);
                            mul = dt["mult"] == DBNull.Value ? 0 : Convert.ToInt32(dt["mult"]);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            // Reached both after success and after a caught error. The copies let callers read the
            // factors from mul1 and div1 even after mul and div change again.
            rat = rate;
            mul1=mul;
            div1=div;
            return rate;
        }

        /// <summary>
        /// Loads price, unit name and product name into p_price, p_unit and prod_name. The product
        /// must satisfy CATEGORY_ID = s_id and id = p_id and have a unit row; otherwise these
        /// fields keep their previous values. GetTaxRate runs first with the same s_id, so the tax
        /// fields are refreshed for that id before the product is read.
        /// </summary>
        public void GetProduct_item(object  p_id, object s_id)
        {

            // Runs on its own connection before the product query. A failure there only shows a
            // toast and doesn't stop the product lookup.
            GetTaxRate(s_id);
              string sql = "SELECT p.price,u.UNIT_NAME,PRODUCT_NAME FROM tel_PRODUCT p,TEL_MEASURING_UNIT u WHERE p.CATEGORY_ID = :prid and p.id =:prid1 and p.unit=u.id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Binding is positional: s_id fills :prid, compared with CATEGORY_ID, and p_id
                    // fills :prid1, compared with the product id.
                    cmd.Parameters.Add("prid", OracleDbType.Int32).Value = s_id;
                    cmd.Parameters.Add("prid1", OracleDbType.Int32).Value = p_id;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {

                    
                        // If several rows match, the last one read sets the three product fields.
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
        /// Inserts the line items of an existing invoice through InsertItemDetails_v3 in one
        /// transaction. The invoice is found by number and the session's seller, and the item
        /// totals are stored in totalamount and totaltaxamount. Then one procedure call is made per
        /// item. A failing item rolls back every item and the exception is rethrown. The return
        /// value is the last call's result, or 0 for an empty list.
        /// </summary>
        public int AddInvoiceItems_v2(ObservableCollection<InvoiceDetail> inDet, string iv)
        {
            int invId = 0;
            int result = 0;



            // The header must already exist. When GetInvoiceid finds nothing, 0 is sent as the
            // invoice id for every item.
            invId = GetInvoiceid(iv, SessionService.SellerId);



            // Example: items with AMOUNT 100 and 50 and TAX_AMOUNT 17 and 8.5 give totalamount 150
            // and totaltaxamount 25.5.
            decimal totamount = inDet.Sum(i => i.AMOUNT);
            decimal tottax = inDet.Sum(i => i.TAX_AMOUNT);
            totalamount = totamount;
            totaltaxamount = tottax;

            using (var con = new OracleConnection(ConnectionString))
            {
                using (var cmd = new OracleCommand("InsertItemDetails_v3", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    con.Open();

                    using (var atrans = con.BeginTransaction())
                    {

                        // An empty collection returns 0 here, after the connection and transaction
                        // have been opened. The transaction is disposed without a commit, and
                        // nothing has been written.
                        if (inDet == null || inDet.Count == 0)
                            return 0;
                        cmd.Transaction = atrans;
                        try
                        {
                            foreach (var item in inDet)
                            {
                                // The same command object is reused for every item, so its
                                // parameters are cleared before the next item is bound.
                                cmd.Parameters.Clear();

                                // BindByName is not set on this command, so parameters bind by
                                // position. The order of the Add calls below must match the
                                // argument order of InsertItemDetails_v3.
                                cmd.Parameters.Add("invId", OracleDbType.Varchar2).Value = invId;
                                cmd.Parameters.Add("serId", OracleDbType.Varchar2).Value = item.SERVICEID;
                                cmd.Parameters.Add("amount", OracleDbType.Varchar2).Value = item.AMOUNT;
                                cmd.Parameters.Add("Tamount", OracleDbType.Varchar2).Value = item.TAX_AMOUNT;
                                cmd.Parameters.Add("qnty", OracleDbType.Varchar2).Value = item.Quantity;
                                cmd.Parameters.Add("price", OracleDbType.Varchar2).Value = item.Price;
                                cmd.Parameters.Add("prodId", OracleDbType.Varchar2).Value = item.ProdId;
                                cmd.Parameters.Add("cat_type", OracleDbType.Int32).Value = item.CATID;
                                cmd.Parameters.Add("disCount", OracleDbType.Decimal).Value = item.DisCount;
                                cmd.Parameters.Add("totaldis", OracleDbType.Decimal).Value = item.Totaldis;
                                cmd.Parameters.Add("DIS_PERCENT", OracleDbType.Decimal).Value = item.DIS_PERCENT;
                                cmd.Parameters.Add("DIS_TYPE", OracleDbType.Int32).Value = item.DIS_TYPE;


                                cmd.Parameters.Add("BPT_AMOUNT", OracleDbType.Decimal).Value = item.BPTAMOUNT;
                                cmd.Parameters.Add("STAMP_AMOUNT", OracleDbType.Decimal).Value = item.STAMPAMOUNT;
                                cmd.Parameters.Add("FINAL_AMOUNT", OracleDbType.Decimal).Value = item.FINALAMOUNT;
                                cmd.Parameters.Add("FEES_AMOUNT", OracleDbType.Decimal).Value = item.FEESAMOUNT;
                                cmd.Parameters.Add("TAX1_AMOUNT", OracleDbType.Decimal).Value = item.TAX1PREAMOUNT;

                                result = cmd.ExecuteNonQuery();


                            }

                            // Committed once, after every item has succeeded, so the items of one
                            // call are stored all together or not at all.
                            atrans.Commit();

                        }
                        catch (Exception ex)
                        {
                            // The rollback undoes every item inserted in this call. The original
                            // exception is then rethrown with its stack trace intact.
                            atrans.Rollback();

                            throw;
                        }
                    }


                }
            }




            return result;


        }  // v2 insert items

        /// <summary>
        /// Same flow as AddInvoiceItems_v2, but through the InsertItemDetails procedure. It passes
        /// only the base amount, tax, quantity, price, product, category and discount fields. The
        /// discount type, discount percent and extra tax amounts are not sent.
        /// </summary>
        public int AddInvoiceItems(ObservableCollection<InvoiceDetail> inDet, string iv)
        {
            int invId = 0;
            int result = 0;



            // Resolved through the session's seller id, so the invoice must belong to the seller
            // currently in the session.
            invId = GetInvoiceid(iv, SessionService.SellerId);



            decimal totamount = inDet.Sum(i => i.AMOUNT);
            decimal tottax = inDet.Sum(i => i.TAX_AMOUNT);
            totalamount = totamount;
            totaltaxamount = tottax;

            using (var con = new OracleConnection(ConnectionString))
            {
                using (var cmd = new OracleCommand("InsertItemDetails", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    con.Open();

                    using (var atrans = con.BeginTransaction())
                    {

                        // As in the v2 method, an empty list returns 0 without committing
                        // anything.
                        if (inDet == null || inDet.Count == 0)
                            return 0;
                        cmd.Transaction = atrans;
                        try
                        {
                            foreach (var item in inDet)
                            {
                                cmd.Parameters.Clear();

                                // Positional binding applies here too: the Add order below must
                                // follow InsertItemDetails' argument order.
                                cmd.Parameters.Add("invId", OracleDbType.Varchar2).Value = invId;
                                cmd.Parameters.Add("serId", OracleDbType.Varchar2).Value = item.SERVICEID;
                                cmd.Parameters.Add("amount", OracleDbType.Varchar2).Value = item.AMOUNT;
                                cmd.Parameters.Add("Tamount", OracleDbType.Varchar2).Value = item.TAX_AMOUNT;
                                cmd.Parameters.Add("qnty", OracleDbType.Varchar2).Value = item.Quantity;
                                cmd.Parameters.Add("price", OracleDbType.Varchar2).Value = item.Price;
                                cmd.Parameters.Add("prodId", OracleDbType.Varchar2).Value = item.ProdId;
                                cmd.Parameters.Add("cat_type", OracleDbType.Int32).Value = item.CATID;
                                cmd.Parameters.Add("disCount", OracleDbType.Decimal).Value = item.DisCount;
                                cmd.Parameters.Add("totaldis", OracleDbType.Decimal).Value = item.Totaldis;



                                
                                result = cmd.ExecuteNonQuery();


                            }

                            // A single commit covers every item inserted in this call.
                            atrans.Commit();

                        }
                        catch (Exception ex)
                        {
                            atrans.Rollback();
                            
                            throw;
                        }
                    }


                }
            }




            return result;


        }  // old insert items

        /// <summary>
        /// Returns the next value of the seq_invoice_id sequence. Each call consumes one value,
        /// which the sequence won't hand out again even if the caller never uses it. The result is
        /// 0 only when the query yields no value; errors aren't caught and reach the caller.
        /// </summary>
        public int GetNextSequenceValue(string sequenceName)
        {
            int nextVal = 0;
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                // سيتم بناء امر sql للحصول على الرقم المسلسل التالي
                string sql = $"SELECT seq_invoice_id.NEXTVAL FROM dual";

                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {

                    conn.Open();
                    object result = cmd.ExecuteScalar();   //هذا الامر يعمل بشكل مباشر  لجلب الرقم المسلسل
                    if (result != null)
                    {
                        nextVal = Convert.ToInt32(result);
                    }
                }
            }
            return nextVal;
        }

        /// <summary>
        /// Reads last_index of the quota row for the session's seller and invoice type, stores it
        /// in seller_seq and returns it. FOR UPDATE NOWAIT makes Oracle raise an error at once,
        /// instead of waiting, when another session holds a lock on that row. That error is not
        /// caught here.
        /// </summary>
        public int Get_invoice_next_seq()
        {
            int maxid = 0;
            string sql = "select last_index from tel_seller_quota where seller_id=:sellerId and invoice_type=:ctype FOR UPDATE NOWAIT";
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(sql, conn))
            {
                
                // Binding is positional, so this value fills :sellerId and the next one fills
                // :ctype, whatever names the Add calls use.
                cmd.Parameters.Add("seller_id", OracleDbType.Varchar2).Value = SessionService.SellerId;   // ":seller_id"
                cmd.Parameters.Add("invoice_type", OracleDbType.Varchar2).Value = SessionService.InvoiceTpye;  // ":ctype"
                
                conn.Open();
                using (OracleDataReader dt = cmd.ExecuteReader())
                {
                    while (dt.Read())
                    {
                        // A null last_index becomes 0 in both the return value and seller_seq;
                        // with no matching row, both keep their starting values.
                        maxid = dt.IsDBNull(0) ? 0 : Convert.ToInt32(dt.GetValue(0));
                        seller_seq = maxid;
                    }
                }
            }
            return maxid;
        }
        #endregion



        /// <summary>
        /// Asks the database function NUM_AR to write out an amount in words and returns that text.
        /// A null result becomes "0". The single parameter binds by position to :amount despite its
        /// different name, and any failure becomes a generic exception.
        /// </summary>
        public string GetAmountInWords(decimal amount)
        {
            string totword = string.Empty;

            try
            {
                string sql = "SELECT NUM_AR(:amount)  totword FROM dual";
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("P_inp_num", Oracle.ManagedDataAccess.Client.OracleDbType.Decimal).Value = amount;
                    
                    conn.Open();

                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                            // The cast requires the function to return text; a null result is
                            // reported as the string "0" rather than an empty one.
                            totword = dt.IsDBNull(0) ? "0" : (string)dt.GetValue(0);
                        }
                        conn.Close();
                    }


                }
            }
            catch (Exception ex)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }

            return totword;
        }




        #region  Buyer Query
        /// <summary>
        /// Looks a buyer up by TIN, but only when the session's creation type is "1"; otherwise
        /// nothing is queried and 0 is returned. It returns 1 for a buyer in the local buyer table
        /// with status 'U'. It returns 2 for a buyer found only in the registry source, which also
        /// sets newbuyer. For 1 and 2 the buyer is copied into srbuyer. Errors are shown, and the
        /// result reached so far is returned.
        /// </summary>
        public int BuyerSearchTin2(string tin)
        {
            int bus_count = 0;
            TelBuyer b = new TelBuyer();

            using (OracleConnection con = new OracleConnection(ConnectionString))
            {
                try
                {
                    con.Open();

                    // Every lookup depends on the session's creation type. For any value other
                    // than "1" the method returns 0 without touching srbuyer.
                    if (SessionService.InvoCreateTp == "1")
                    {
                        string sql = "SELECT BUYER_NAME,BUYER_NAME_EN, phone, BUYER_TIN,address FROM tel_invoice_buyer WHERE BUYER_TIN = :tin and status='U'";

                        // The registry query accepts only taxpayers with an ACTIVE registration
                        // who hold an active registered tax type with uid 1 or 9. Oracle treats
                        // substr from position 0 as position 1, so the first 12 characters of
                        // creg06_fin are compared with the TIN. The phone is cleaned in SQL:
                        // non-digits are removed, a leading 249 is dropped and a 0 is prefixed, so
                        // "+249 123 456" becomes "0123456".
                        string sql1 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM stc.all_tin a
                       WHERE  a.creg01_status='ACTIVE' and  TIN = :tin 
                         and   EXISTS (SELECT 1  FROM TACS.treg06_registered_taxtype t
                       WHERE substr(t.creg06_fin,0,12) = a.tin
                         AND t.cret09_taxtype_uid IN (1, 9)
                        and t.creg06_status='ACTIVE')";



                        // The local table is checked first; the registry is queried only when the
                        // TIN isn't there with status 'U'.
                        using (OracleDataReader reader = new OracleCommand(sql, con) { Parameters = { new OracleParameter("tin", tin) } }.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string BUYER_NAME = reader["BUYER_NAME"].ToString();
                                string BUYER_NAME_EN = reader["BUYER_NAME_EN"].ToString();
                                string PHONE = reader["phone"].ToString();
                                string ADDRESS = reader["address"].ToString();


                                srbuyer = new TelBuyer
                                {
                                    BUYER_TIN = tin,
                                    BUYER_NAME = BUYER_NAME,
                                    BUYER_NAME_EN = BUYER_NAME_EN,
                                    PHONE = PHONE,
                                    ADDRESS = ADDRESS,
                                };
                                bus_count = 1;

                            }
                            else
                            {
                                
                                // The fallback runs on the same open connection. The registry's
                                // names, phone and address fill srbuyer, and NAT_ID is set to an
                                // empty string.
                                OracleCommand com = new OracleCommand(sql1, con);
                                com.Parameters.Add("tin", tin);
                                using (OracleDataReader read = com.ExecuteReader())
                                {
                                    if (read.Read())
                                {


                                        // newbuyer marks that this buyer came from the registry
                                        // and has no local row with status 'U'.
                                        newbuyer=true;

                                        string BUYER_NAME = read["AR_NAME"].ToString();
                                        string BUYER_NAME_EN = read["EN_NAME"].ToString();
                                        string PHONE = read["PHONE"].ToString();
                                        string ADDRESS = read["PHYSICAL_ADDRESS"].ToString();


                                        srbuyer = new TelBuyer
                                        {
                                            BUYER_TIN = tin,
                                            BUYER_NAME = BUYER_NAME,
                                            BUYER_NAME_EN = BUYER_NAME_EN,
                                            PHONE = PHONE,
                                            NAT_ID = "",
                                            ADDRESS = ADDRESS,
                                        };
                                        bus_count = 2;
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
                    con.Dispose();
                }

            }

            return bus_count;
        }//بحث  بالرقم المميز

        /// <summary>
        /// Extended TIN search, gated like BuyerSearchTin2 on the session's creation type being
        /// "1". It returns 1 for the local buyer table with status 'U'. It returns 2 when the
        /// V_INV_TIN view has the TIN, which fills srbuyer and sets newbuyer. It returns 4 when
        /// only the unfiltered all_tin table has the TIN; in that case srbuyer is left untouched.
        /// It returns 0 when nothing matches.
        /// </summary>
        public int BuyerSearchTin(string tin)
        {
            int bus_count = 0; bool exist=false;
            TelBuyer b = new TelBuyer();

            using (OracleConnection con = new OracleConnection(ConnectionString))
            {
                try
                {
                    con.Open();

                    if (SessionService.InvoCreateTp == "1")
                    {

                        string sql = "SELECT BUYER_NAME,BUYER_NAME_EN, phone, BUYER_TIN,address FROM tel_invoice_buyer WHERE BUYER_TIN = :tin and status='U'";
                        // Unlike the other registry queries, this one has no status or tax-type
                        // condition. It is used only to learn whether the TIN exists at all.
                        string sql1 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a
                       WHERE    TIN = :tin ";
                        string sql2 = "select AR_NAME,EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(phone, '[^0-9]', ''), '^249', ''  ) PHONE, TIN , PHYSICAL_ADDRESS from V_INV_TIN where TIN = :tin";

                        using (OracleDataReader reader = new OracleCommand(sql, con) { Parameters = { new OracleParameter("tin", tin) } }.ExecuteReader())
                        {
                            if (reader.Read())
                            {

                                string BUYER_NAME = reader["BUYER_NAME"].ToString();
                                string BUYER_NAME_EN = reader["BUYER_NAME_EN"].ToString();
                                string PHONE = reader["phone"].ToString();
                                string ADDRESS = reader["address"].ToString();


                                srbuyer = new TelBuyer
                                {
                                    BUYER_TIN = tin,
                                    BUYER_NAME = BUYER_NAME,
                                    BUYER_NAME_EN = BUYER_NAME_EN,
                                    PHONE = PHONE,
                                    ADDRESS = ADDRESS,
                                };
                                bus_count = 1;
                              
                            }
                            else
                            {
                                // The view is tried before the unfiltered all_tin table; only its
                                // rows are copied into srbuyer.
                                OracleCommand com = new OracleCommand(sql2, con);
                                com.Parameters.Add("tin", tin);
                                using (OracleDataReader read = com.ExecuteReader())
                                {
                                    // HasRows is taken before reading and decides whether the last
                                    // fallback runs.
                                    exist = read.HasRows;
                                    if (read.Read())
                                    {

                                        newbuyer = true;
                                        string BUYER_NAME = read["AR_NAME"].ToString();
                                        string BUYER_NAME_EN = read["EN_NAME"].ToString();
                                        string PHONE = read["PHONE"].ToString();
                                        string ADDRESS = read["PHYSICAL_ADDRESS"].ToString();


                                        srbuyer = new TelBuyer
                                        {
                                            BUYER_TIN = tin,
                                            BUYER_NAME = BUYER_NAME,
                                            BUYER_NAME_EN = BUYER_NAME_EN,
                                            PHONE = PHONE,
                                            NAT_ID = "",
                                            ADDRESS = ADDRESS,
                                        };
                                        bus_count = 2;
                                    }
                                }

                                if (!exist)
                                {
                                    // The last check opens its own connection and only tests
                                    // whether any row exists; no buyer data is read from it.
                                    using (var connn = new OracleConnection(ConnectionString))
                                    {
                                        using (var cmd2 = new OracleCommand(sql1, connn))
                                        {
                                            cmd2.Parameters.Add("tin", tin);
                                            connn.Open();
                                            using (OracleDataReader read2 = cmd2.ExecuteReader())
                                            {
                                            if (read2.HasRows)
                                            {
                                                // 4 is returned with srbuyer unchanged, so it still
                                                // holds whatever an earlier search left there.
                                                bus_count = 4;
                                                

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
                    con.Dispose();
                }

            }

            return bus_count;
        }
        /// <summary>
        /// Checks only the local buyer table, with no status filter, so buyers of any status are
        /// found. It returns 1 and fills srbuyer on a match, and 0 otherwise. Like the other TIN
        /// searches, it does nothing unless the session's creation type is "1".
        /// </summary>
        public int Buyer_Search_tin_inv(string tin)
        {
            int bus_count = 0;
            TelBuyer b = new TelBuyer();

            using (OracleConnection con = new OracleConnection(ConnectionString))
            {
                try
                {
                    con.Open();

                    if (SessionService.InvoCreateTp == "1")
                    {


                        // Without the status condition, the first matching row is taken, whatever
                        // its status.
                        string sql = "SELECT BUYER_NAME,BUYER_NAME_EN, phone, BUYER_TIN,address FROM tel_invoice_buyer WHERE BUYER_TIN = :tin";

                        using (OracleDataReader reader = new OracleCommand(sql, con) { Parameters = { new OracleParameter("tin", tin) } }.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string BUYER_NAME = reader["BUYER_NAME"].ToString();
                                string BUYER_NAME_EN = reader["BUYER_NAME_EN"].ToString();
                                string PHONE = reader["phone"].ToString();
                                string ADDRESS = reader["address"].ToString();


                                srbuyer = new TelBuyer
                                {
                                    BUYER_TIN = tin,
                                    BUYER_NAME = BUYER_NAME,
                                    BUYER_NAME_EN = BUYER_NAME_EN,
                                    PHONE = PHONE,
                                    ADDRESS = ADDRESS,
                                };
                                bus_count = 1;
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
                    con.Dispose();
                }

            }

            return bus_count;
        }
        /// <summary>
        /// Finds a buyer by national id among rows whose status isn't 'D', and copies it into
        /// srbuyer with an empty TIN. In SQL a null status fails the != test, so rows without a
        /// status aren't found either. It returns true on a match; a failure shows the error and
        /// returns false.
        /// </summary>
        public bool BuyerSearchNat(string nat)
        {

            string bus_name, bus_enname, bus_phone, bus_addrs;
            bool buyer_record = false;
            TelBuyer b = new TelBuyer();
            OracleConnection con = new OracleConnection(ConnectionString);

            try
            {

                con.Open();

                // The single parameter binds by position to :nat, so its different name doesn't
                // matter.
                using (OracleDataReader reader = new OracleCommand("SELECT BUYER_NAME, BUYER_NAME_EN,phone,address FROM TEL_INVOICE_BUYER WHERE NAT_ID = :nat and status !='D'", con) { Parameters = { new OracleParameter("NAT_ID", nat) } }.ExecuteReader())

                {
                    if (reader.Read())
                    {
                        bus_name = reader["BUYER_NAME"].ToString();
                        // Optional columns that are null become empty strings. A null BUYER_NAME
                        // already reads as empty through DBNull's ToString.
                        bus_enname = reader["BUYER_NAME_EN"] != DBNull.Value ? reader["BUYER_NAME_EN"].ToString() : "";
                        bus_phone = reader["PHONE"] != DBNull.Value ? reader["PHONE"].ToString() : "";
                        bus_addrs = reader["ADDRESS"] != DBNull.Value ? reader["ADDRESS"].ToString() : "";

                        srbuyer = new TelBuyer
                        {
                            NAT_ID = nat,
                            BUYER_NAME = bus_name,
                            BUYER_NAME_EN = bus_enname,
                            BUYER_TIN = "",
                            PHONE = bus_phone,
                            ADDRESS = bus_addrs,
                        };
                        buyer_record = true;
                    }
                    else {                      
                        buyer_record = false; 
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في الاتصال: " + ex.Message);
            }

            finally
            {
                con.Dispose();
            }

            return buyer_record;
        }

        /// <summary>
        /// Mirror of BuyerSearchNat, limited to rows whose status is 'D'. It fills srbuyer the same
        /// way and returns true only for such a row. Together the two calls tell a 'D' record apart
        /// from no record at all.
        /// </summary>
        public bool BuyerSearchNatNotActive(string nat)
        {

            string bus_name, bus_enname, bus_phone, bus_addrs;
            bool buyer_record = false;
            TelBuyer b = new TelBuyer();
            OracleConnection con = new OracleConnection(ConnectionString);

            try
            {

                con.Open();

                using (OracleDataReader reader = new OracleCommand("SELECT BUYER_NAME, BUYER_NAME_EN,phone,address FROM TEL_INVOICE_BUYER WHERE NAT_ID = :nat and status ='D'", con) { Parameters = { new OracleParameter("NAT_ID", nat) } }.ExecuteReader())

                {
                    if (reader.Read())
                    {
                        bus_name = reader["BUYER_NAME"].ToString();
                        bus_enname = reader["BUYER_NAME_EN"] != DBNull.Value ? reader["BUYER_NAME_EN"].ToString() : "";
                        bus_phone = reader["PHONE"] != DBNull.Value ? reader["PHONE"].ToString() : "";
                        bus_addrs = reader["ADDRESS"] != DBNull.Value ? reader["ADDRESS"].ToString() : "";

                        srbuyer = new TelBuyer
                        {
                            NAT_ID = nat,
                            BUYER_NAME = bus_name,
                            BUYER_NAME_EN = bus_enname,
                            BUYER_TIN = "",
                            PHONE = bus_phone,
                            ADDRESS = bus_addrs,
                        };
                        buyer_record = true;
                    }
                    else {                      
                        buyer_record = false; 
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في الاتصال: " + ex.Message);
            }

            finally
            {
                con.Dispose();
            }

            return buyer_record;
        }


        /// <summary>
        /// Backing list that LoadDataGrid replaces with a new list on each call. Lists returned by
        /// earlier calls are therefore not affected by later loads.
        /// </summary>
        private List<TelBuyer> _allBuyersMasterList = new List<TelBuyer>();

        /// <summary>
        /// Loads every buyer with status 'U' that has a national id, into a fresh master list, and
        /// returns it. Null columns become empty strings. On an Oracle or other error, a toast is
        /// shown and the rows read before the failure are returned.
        /// </summary>
        public List<TelBuyer> LoadDataGrid()
        {
            string sql = @"SELECT buyer_name, buyer_name_en, nat_id, PHONE, ADDRESS FROM tel_invoice_buyer where status='U' and nat_id is not null";

            // 1. تهيئة القائمة المركزية (Data Model)
            _allBuyersMasterList = new List<TelBuyer>();

            try
            {
                using (OracleConnection con = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, con))
                {
                    con.Open();
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // 2. تحويل السطر إلى كائن TelBuyer
                            TelBuyer buyer = new TelBuyer
                            {
                                NAT_ID = reader["NAT_ID"] != DBNull.Value ? reader["NAT_ID"].ToString() : string.Empty,
                                BUYER_NAME = reader["BUYER_NAME"] != DBNull.Value ? reader["BUYER_NAME"].ToString() : string.Empty,
                                BUYER_NAME_EN = reader["BUYER_NAME_EN"] != DBNull.Value ? reader["BUYER_NAME_EN"].ToString() : string.Empty,
                                PHONE = reader["PHONE"] != DBNull.Value ? reader["PHONE"].ToString() : string.Empty,
                                ADDRESS = reader["ADDRESS"] != DBNull.Value ? reader["ADDRESS"].ToString() : string.Empty
                            };

                            // 3. الإضافة إلى القائمة الرئيسية
                            _allBuyersMasterList.Add(buyer);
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
        /// Searches buyers by partial name, ignoring case, in both the Arabic and English names.
        /// iv_t 2 searches local buyers that have a national id; any other value searches local
        /// buyers that have a TIN. Rows with status 'D' are skipped. It returns 0, 1 (with srbuyers
        /// set) or 2 for several matches, which stay in FoundBuyersList.
        /// </summary>
        public int BuyerSearchName2(string buyerName,int iv_t)
        {
            FoundBuyersList.Clear();
            srbuyers = new TelBuyer();
            string sql1 = string.Empty; bool count_name = false;

            try
            {
                  string sql = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS 
             FROM tel_invoice_buyer 
             WHERE  nat_id is not null and ( lower(BUYER_NAME) LIKE lower(:Name) OR 
                    lower(BUYER_NAME_EN) LIKE lower(:Name))  and status!='D'";

                string sql3 = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS 
             FROM tel_invoice_buyer 
             WHERE  buyer_tin is not null and (lower(BUYER_NAME) LIKE lower(:Name) OR 
                    lower(BUYER_NAME_EN) LIKE lower(:Name))   and status!='D' ";

                // The first registry fallback keeps only ACTIVE registrations holding an active
                // tax type with uid 1 or 9, and cleans the phone as in the TIN search. For
                // example, "249 55 123" becomes "055123".
                string sql4 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a
                       WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) and a.creg01_status='ACTIVE'  
                         and   EXISTS (SELECT 1  FROM TACS.treg06_registered_taxtype t
                       WHERE substr(t.creg06_fin,0,12) = a.tin
                         AND t.cret09_taxtype_uid IN (1, 9) and t.creg06_status='ACTIVE')";

                string sql5 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a
                       WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) " ;


                // Example: iv_t 2 selects the national-id query. iv_t 1, 3 or any other value
                // selects the TIN query, but only iv_t 1 goes on to the registry fallback.
                sql1 = iv_t == 2 ? sql : sql3;

                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql1, conn) { BindByName = true })
                {
                    // The input is wrapped in % on both sides and both sides are lowered, so "ab"
                    // matches "CABLE". A % or _ typed by the user also acts as a LIKE wildcard,
                    // and an empty name matches every non-null name.
                    cmd.Parameters.Add("Name", $"%{buyerName}%");
                    conn.Open();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var buyer = new TelBuyer
                            {
                                BUYER_NAME = reader["BUYER_NAME"]?.ToString(),
                                BUYER_NAME_EN = reader["BUYER_NAME_EN"]?.ToString(),
                                BUYER_TIN = reader["BUYER_TIN"]?.ToString(),
                                NAT_ID = reader["NAT_ID"]?.ToString(),
                                PHONE = reader["PHONE"]?.ToString(),
                                ADDRESS = reader["ADDRESS"]?.ToString()
                            };

                            // 👈 إضافة كل عنصر يتم قراءته إلى القائمة
                            FoundBuyersList.Add(buyer);
                        }
                    }
                }

                // The registry fallback runs only for iv_t 1 and only when the local query found
                // nothing, so registry rows are never mixed with local ones.
                if ( FoundBuyersList.Count == 0  && iv_t == 1)
                {



                    using (var conn = new OracleConnection(ConnectionString))
                    using (var cmd = new OracleCommand(sql4, conn) { BindByName = true })
                    {
                        cmd.Parameters.Add("Name", $"%{buyerName}%");
                        conn.Open();

                        using (var reader = cmd.ExecuteReader())
                        {
                            // HasRows is recorded before the rows are read; it alone decides
                            // whether the wider all_tin check below runs.
                            if (reader.HasRows == true)
                            {
                                count_name = true;
                            }
                            
                            while (reader.Read())
                            {
                                // Registry rows carry a TIN but no national id, so NAT_ID is set
                                // to null on them.
                                var buyer = new TelBuyer
                                {
                                    BUYER_NAME = reader["AR_NAME"]?.ToString(),
                                    BUYER_NAME_EN = reader["EN_NAME"]?.ToString(),
                                    BUYER_TIN = reader["TIN"]?.ToString(),
                                    NAT_ID = null,
                                    PHONE = reader["PHONE"]?.ToString(),
                                    ADDRESS = reader["PHYSICAL_ADDRESS"]?.ToString()
                                };

                                // 👈 إضافة كل عنصر يتم قراءته إلى القائمة
                                FoundBuyersList.Add(buyer);
                            }
                        }
                    }


                    // The wider query ignores registration status and tax type. It adds no rows to
                    // FoundBuyersList and only flags, through srch_name, that the name exists
                    // somewhere.
                    if (!count_name)
                    {
                        using (var conn = new OracleConnection(ConnectionString))
                        using (var cmd = new OracleCommand(sql5, conn) { BindByName = true })
                        {
                            cmd.Parameters.Add("Name", $"%{buyerName}%");
                            conn.Open();

                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    srch_name = 4;
                                }

                            }
                        }
                    }


                }

                // Result codes: 0 for no match, 1 for exactly one (copied to srbuyers), 2 for more
                // than one, left in FoundBuyersList for the caller to choose from.
                if (FoundBuyersList.Count == 0)
                    return 0;
                else if (FoundBuyersList.Count == 1)
                {
                    srbuyers = FoundBuyersList[0];
                    return 1;
                }

                return 2;



            }
            catch (Exception ex)
            {
                // Any failure, including one from the fallback queries, is rethrown as a generic
                // exception that carries the original message.
                throw new Exception("خطأ في الاتصال بقاعدة البيانات أثناء البحث بالاسم: " + ex.Message);
            }

        }

        /// <summary>
        /// Same flow and result codes as BuyerSearchName2, except for the first registry fallback.
        /// Here it reads the V_INV_TIN view with only the name condition.
        /// </summary>
        public int BuyerSearchName(string buyerName, int iv_t)
        {
            FoundBuyersList.Clear();
            srbuyers = new TelBuyer();
            string sql1 = string.Empty; bool count_name=false;

            try
            {
                string sql = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS 
             FROM tel_invoice_buyer 
             WHERE  nat_id is not null and ( lower(BUYER_NAME) LIKE lower(:Name) OR 
                    lower(BUYER_NAME_EN) LIKE lower(:Name))  and status!='D'";

                string sql3 = @"SELECT buyer_name, buyer_name_en, buyer_tin, nat_id, PHONE, ADDRESS 
             FROM tel_invoice_buyer 
             WHERE  buyer_tin is not null and (lower(BUYER_NAME) LIKE lower(:Name) OR 
                    lower(BUYER_NAME_EN) LIKE lower(:Name))   and status!='D' ";

                // Matches on the Arabic or English name only; rows it returns fill FoundBuyersList
                // exactly as in BuyerSearchName2.
                string sql4 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM v_inv_tin a
                       WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) ";

                // Wider check on all_tin with only the name condition. Any row sets srch_name to 4
                // without adding buyers.
                string sql5 = @"SELECT a.AR_NAME,a.EN_NAME,'0'|| REGEXP_REPLACE(REGEXP_REPLACE(a.phone, '[^0-9]', ''), '^249', ''  ) phone, a.TIN , a.PHYSICAL_ADDRESS  FROM all_tin a
                       WHERE (lower(a.ar_NAME) LIKE lower(:Name)  OR lower(a.en_NAME) LIKE lower(:Name) ) ";


                sql1 = iv_t == 2 ? sql : sql3;

                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(sql1, conn) { BindByName = true })
                {
                    cmd.Parameters.Add("Name", $"%{buyerName}%");
                    conn.Open();

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var buyer = new TelBuyer
                            {
                                BUYER_NAME = reader["BUYER_NAME"]?.ToString(),
                                BUYER_NAME_EN = reader["BUYER_NAME_EN"]?.ToString(),
                                BUYER_TIN = reader["BUYER_TIN"]?.ToString(),
                                NAT_ID = reader["NAT_ID"]?.ToString(),
                                PHONE = reader["PHONE"]?.ToString(),
                                ADDRESS = reader["ADDRESS"]?.ToString()
                            };

                            // 👈 إضافة كل عنصر يتم قراءته إلى القائمة
                            FoundBuyersList.Add(buyer);
                        }
                    }
                }

                if ((FoundBuyersList.Count == 0 && iv_t == 1))
                {
                                      


                    using (var conn = new OracleConnection(ConnectionString))
                    using (var cmd = new OracleCommand(sql4, conn) { BindByName = true })
                    {
                        cmd.Parameters.Add("Name", $"%{buyerName}%");
                        conn.Open();

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows == true)
                            {
                                count_name = true;
                            }
                            while (reader.Read())
                            {
                                var buyer = new TelBuyer
                                {
                                    BUYER_NAME = reader["AR_NAME"]?.ToString(),
                                    BUYER_NAME_EN = reader["EN_NAME"]?.ToString(),
                                    BUYER_TIN = reader["TIN"]?.ToString(),
                                    NAT_ID = null,
                                    PHONE =reader["PHONE"]?.ToString(),
                                    ADDRESS = reader["PHYSICAL_ADDRESS"]?.ToString()
                                };

                                // 👈 إضافة كل عنصر يتم قراءته إلى القائمة
                                FoundBuyersList.Add(buyer);
                            }
                        }
                    }


                    if (!count_name)
                    {
                        using (var conn = new OracleConnection(ConnectionString))
                        using (var cmd = new OracleCommand(sql5, conn) { BindByName = true })
                        {
                            cmd.Parameters.Add("Name", $"%{buyerName}%");
                            conn.Open();

                            using (var reader = cmd.ExecuteReader())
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
                    return 0;
                else if (FoundBuyersList.Count == 1)
                {
                    srbuyers = FoundBuyersList[0];
                    return 1;
                }

                return 2;



            }
            catch (Exception ex)
            {
                throw new Exception("خطأ في الاتصال بقاعدة البيانات أثناء البحث بالاسم: " + ex.Message);
            }

        }
        #endregion

        #region Buyer DML

        /// <summary>
        /// Saves a buyer through the Add_buyer_info_v2 procedure, passing national id, both names,
        /// TIN, phone and address by name. It returns ExecuteNonQuery's value unchanged. Failures
        /// become a generic exception, so the Oracle error isn't passed on.
        /// </summary>
        public int BuyerAdd(TelBuyer b)
        {
            int retVal = 0;
            using (OracleConnection con = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand("Add_buyer_info_v2", con))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.BindByName = true;         // لربط المعاملات حسب الاسم في الإجراء المخزن
                cmd.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;
                cmd.Parameters.Add("p_buyer_ar_name", OracleDbType.Varchar2).Value = b.BUYER_NAME;
                cmd.Parameters.Add("p_buyer_en_name", OracleDbType.Varchar2).Value = b.BUYER_NAME_EN;
                cmd.Parameters.Add("p_buyer_tin", OracleDbType.Varchar2).Value = b.BUYER_TIN;
                cmd.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = b.PHONE;
                cmd.Parameters.Add("p_Address", OracleDbType.Varchar2).Value = b.ADDRESS;

                try
                {
                    con.Open();
                    // The provider's result goes straight to the caller, which decides what counts
                    // as success.
                    retVal = cmd.ExecuteNonQuery();
                }

                catch (Exception ex)
                {
                    // Replaces every error, including the procedure's own, with a fixed
                    // connection-error message.
                    throw new Exception("خطأ  في الاتصال بالسيرفر");
                }

            }
            return retVal;
        }

        /// <summary>
        /// Updates a buyer through Update_buyer_info with the national id, both names, phone and
        /// address; the TIN isn't sent. Errors are shown and the method returns 0.
        /// </summary>
        public int UpdateBuyer(TelBuyer b)
        {
            int retVal = 0;
            using (var con = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand("Update_buyer_info", con))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.BindByName = true;
                cmd.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;
                cmd.Parameters.Add("p_buyer_ar_name", OracleDbType.Varchar2).Value = b.BUYER_NAME;
                cmd.Parameters.Add("p_buyer_en_name", OracleDbType.Varchar2).Value = b.BUYER_NAME_EN;
                cmd.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = b.PHONE;
                cmd.Parameters.Add("p_Address", OracleDbType.Varchar2).Value = b.ADDRESS;

                try
                {
                    con.Open();
                    retVal = cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {

                    ErrorToast.Show(ex.Message);
                }

            }
            return retVal;
        }
     
        /// <summary>
        /// Removes a buyer through Delete_buyer_info_v2, identified only by national id. Errors are
        /// shown and the method returns 0.
        /// </summary>
        public int DeteleBuyer(TelBuyer b)
        {
            int retVal = 0;
            using (var con = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand("Delete_buyer_info_v2", con))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.BindByName = true;

                cmd.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;

                try
                {
                    con.Open();
                    retVal = cmd.ExecuteNonQuery();
                    // The success toast is shown only when ExecuteNonQuery reports a negative
                    // value; the same value is returned to the caller.
                    if (retVal < 0)
                    {
                        SuccessToast.Show("تم حذف بيانات المشتري بنجاح");
                    }
                }
                
                catch (Exception ex)
                {
                    ErrorToast.Show(ex.Message);
                }

            }

            return retVal;
        }

        /// <summary>
        /// Calls the same Add_buyer_info_v2 procedure as BuyerAdd. It returns true whenever the
        /// call doesn't throw, ignoring ExecuteNonQuery's value. Failures become a generic
        /// exception.
        /// </summary>
        public bool addBuyerTin(TelBuyer b)
        {
            bool retVal = false; ;
            using (OracleConnection con = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand("Add_buyer_info_v2", con))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.BindByName = true;         // لربط المعاملات حسب الاسم في الإجراء المخزن

                cmd.Parameters.Add("p_buyer_nat_id", OracleDbType.Varchar2).Value = b.NAT_ID;
                cmd.Parameters.Add("p_buyer_ar_name", OracleDbType.Varchar2).Value = b.BUYER_NAME;
                cmd.Parameters.Add("p_buyer_en_name", OracleDbType.Varchar2).Value = b.BUYER_NAME_EN;
                cmd.Parameters.Add("p_buyer_tin", OracleDbType.Varchar2).Value = b.BUYER_TIN;
                cmd.Parameters.Add("p_phone", OracleDbType.Varchar2).Value = b.PHONE;
                cmd.Parameters.Add("p_address", OracleDbType.Varchar2).Value = b.ADDRESS;


                try
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    // Reached only if ExecuteNonQuery didn't throw; its result isn't examined.
                    retVal = true;

                }
                
                catch (Exception ex)
                {
                    throw new Exception("خطأ  في الاتصال بالسيرفر");
                }

            }
            return retVal;
        }

        #endregion

        #region TEL SELLER Query

        /// <summary>
        /// Passes the invoice type, seller id and new sequence number to the update_invoice_seq
        /// procedure. It returns true only when ExecuteNonQuery reports a negative value; errors
        /// show a toast and return false.
        /// </summary>
        public bool update_nextVal(string tp, string sid, int se)
        {
            bool isTrue = false;

            using (OracleConnection con = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand("update_invoice_seq", con))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.BindByName = true;         // لربط المعاملات حسب الاسم في الإجراء المخزن

                cmd.Parameters.Add("p_invoice_type", OracleDbType.Int32).Value = tp; 
                cmd.Parameters.Add("p_seller_id", OracleDbType.Int32).Value = sid;   
                cmd.Parameters.Add("p_seq", OracleDbType.Int32).Value = se;


                try
                {
                    con.Open();

                    int result = cmd.ExecuteNonQuery();

                    // Any zero or positive result leaves isTrue false, even though the call
                    // completed without error.
                    if (result < 0)
                    {
                        isTrue = true;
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

            return isTrue;
        }


        #endregion

        #region Invoice Query

        /// <summary>
        /// Returns every column of all the seller's invoices in a DataTable, highest id first.
        /// Errors aren't caught and reach the caller.
        /// </summary>
        public DataTable GetInvoices(string sid)
        {
            var dt = new DataTable();
            using (OracleConnection con = new OracleConnection(ConnectionString))
            {
                OracleDataAdapter da = new OracleDataAdapter("SELECT * FROM TEL_INVOICE  where SALER_ID = :sid ORDER BY ID DESC", con);
                da.SelectCommand.Parameters.Add("sid", OracleDbType.Varchar2).Value = sid;

                // Fill opens the closed connection itself and closes it again when done, so no
                // explicit Open is needed.
                da.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// Returns the seller's invoice row with the given number as a DataTable, empty when none
        /// matches. Errors are shown, and the empty or partly filled table is returned.
        /// </summary>
        public DataTable Get_invoice_details(string sid,string inv_no)
        {
            var dt = new DataTable();
            var b = new TelBuyer();
            try
            {
                using (OracleConnection con = new OracleConnection(ConnectionString))
                {
                    OracleDataAdapter da = new OracleDataAdapter("SELECT * FROM TEL_INVOICE WHERE saler_id = :sid and invoice_no=:inv_no", con);
                    da.SelectCommand.Parameters.Add("sid", OracleDbType.Varchar2).Value = sid;
                    da.SelectCommand.Parameters.Add("inv_no", OracleDbType.Varchar2).Value = inv_no;
                    da.Fill(dt);
                    con.Open();
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في الاتصال: " + ex.Message);
            }

            return dt;
        }

        /// <summary>
        /// Reads the seller's TIN, stores it in SessionService.seller_tin and returns it. The
        /// session value is written even when the lookup fails or finds nothing, in which case it
        /// becomes an empty string.
        /// </summary>
        public string Get_seller_tin(string sel)
        {
            string seller_tin = "";
            string sql = "select seller_tin from tel_invoice_seller where id=:saler_id";
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("saler_id", OracleDbType.Varchar2).Value = sel;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                            // A null seller_tin makes GetString throw, which lands in the catch;
                            // with several rows the last one wins.
                            seller_tin = dt.GetString(dt.GetOrdinal("seller_tin"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطا في الاتصال بالسيرفر");
            }
            // Runs after the catch as well, so a failed lookup overwrites any TIN already held in
            // the session with an empty string.
            SessionService.seller_tin = seller_tin;
            return seller_tin;
        }

        /// <summary>
        /// Loads an invoice by seller and number but keeps only its number and buyer TIN in the
        /// returned model. The model is also stored in SessionService.getInv. When no row exists, a
        /// toast is shown and null is both returned and stored. Errors aren't caught; the finally
        /// block only disposes the connection.
        /// </summary>
        public InvoiceDataModel Get_Invoice_details(string iv, string sel)
        {


            InvoiceDataModel returnDT = null;

            // Define the SQL query to fetch the data
            string sql = "select  invoice_no,buyer_name,buyer_name_en,buyer_tin,buyer_nat_id,create_date,amount,invoice_type,note,phone,tax_amount from tel_invoice where SALER_ID =:sel and INVOICE_NO=:iv";

            // Create the Oracle connection
            OracleConnection conn = new OracleConnection(ConnectionString);

            try
            {
                // Create the Oracle command for executing the query
                using OracleCommand cmd = new OracleCommand(sql, conn);
                cmd.BindByName = true;
                // Add parameters
                cmd.Parameters.Add(":sel", OracleDbType.Varchar2).Value = sel;
                cmd.Parameters.Add(":iv", OracleDbType.Varchar2).Value = iv;

                // Open the connection
                conn.Open();

                // Execute the query and retrieve the data
                using OracleDataReader dataReader = cmd.ExecuteReader();

                // HasRows is checked only to warn. The loop below then runs no times, and returnDT
                // stays null.
                if (!dataReader.HasRows)
                {
                    ErrorToast.Show("No data found");
                }

                // If several rows match, the last one read is kept.
                while (dataReader.Read())
                {
                    string inv = dataReader["INVOICE_NO"].ToString();
                    string tin = dataReader["BUYER_TIN"].ToString();


                    returnDT = new InvoiceDataModel
                    {
                        INVOICENO = inv,
                        Buyertin = tin,
                    };
                }
                // Written even when null, so a failed lookup clears any invoice held in the
                // session.
                SessionService.getInv = returnDT;

                return returnDT;
            }
            finally
            {
                conn.Dispose();
            }

        } // get data sheat

        /// <summary>
        /// Reads the detail rows of an invoice id but returns only the last row as an
        /// InvoiceDetail, or an empty one when there are no rows. Columns are parsed from their
        /// text form, so a null column makes the parse throw. The catch then shows a toast and
        /// returns whatever was built before that row.
        /// </summary>
        public InvoiceDetail Get_Invoice_items(int iv)
        {
            var inDet = new InvoiceDetail();
            string sql = "select id,service_id,cat_type,product_id,amount ,tax_amount,price,quentity from tel_invoice_detail where  invoice_id=:iv";
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            using (OracleCommand cmd = new OracleCommand(sql, conn))
            {
                try
                {

                    // Bound by position to :iv.
                    cmd.Parameters.Add("invoice_id", OracleDbType.Int32).Value = iv;
                    conn.Open();
                    using (OracleDataReader dt = cmd.ExecuteReader())
                    {
                        while (dt.Read())
                        {
                            // Each row replaces inDet, so only the last row read reaches the
                            // caller.
                            inDet = new InvoiceDetail()
                            {
                                id = int.Parse(dt["id"].ToString()),
                                SERVICEID = int.Parse(dt["SERVICE_ID"].ToString()),
                                CATID = int.Parse(dt["CAT_TYPE"].ToString()),
                                ProdId = int.Parse(dt["PRODUCT_ID"].ToString()),
                                Price = decimal.Parse(dt["PRICE"].ToString()),
                                Quantity = decimal.Parse(dt["QUENTITY"].ToString()),
                                TAX_AMOUNT = decimal.Parse(dt["TAX_AMOUNT"].ToString()),
                                AMOUNT = decimal.Parse(dt["AMOUNT"].ToString()),


                            };

                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("خطا في الاتصال بالسيرفر");
                }
                finally { conn.Close(); }


            }
            return inDet;
        }

        /// <summary>
        /// Reads one invoice header for display and returns it as a TelInvoice, or null when the
        /// seller has no invoice with that number. Null amounts and discounts become 0. Database
        /// errors aren't caught here.
        /// </summary>
        public TelInvoice GetInvoice(string iv, string sel)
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
                // sel is parsed outside any try, so a non-numeric seller id throws FormatException
                // straight to the caller.
                cmd.Parameters.Add(":sel", OracleDbType.Int32).Value = int.Parse(sel);
                cmd.Parameters.Add(":iv", OracleDbType.Varchar2).Value = iv;

                conn.Open();

                using (OracleDataReader r = cmd.ExecuteReader())
                {
                    // Only the first matching row is used.
                    if (!r.Read()) return null;

                    // The creation date is passed on as the DateTime's default text form, which
                    // depends on the current culture rather than a fixed pattern.
                    string rawDate = r["CREATE_DATE"].ToString();

                    return new TelInvoice
                    {
                        InvoiceNo = r["INVOICE_NO"]?.ToString(),
                        BuyerName = r["BUYER_NAME"]?.ToString(),
                        Buyerenname = r["BUYER_NAME_EN"]?.ToString(),
                        BuyerTin = r["BUYER_TIN"]?.ToString(),
                        BuyerNatId = r["BUYER_NAT_ID"]?.ToString(),
                        ShowDate = rawDate,
                        AMOUNT = r["AMOUNT"] != DBNull.Value ? Convert.ToDecimal(r["AMOUNT"]) : 0,
                        TaxAmount = r["TAX_AMOUNT"] != DBNull.Value ? Convert.ToDecimal(r["TAX_AMOUNT"]) : 0,
                        invoiceTypes = r["INVOICE_TYPE"]?.ToString(),
                        Note = r["NOTE"]?.ToString(),
                        Phone = r["PHONE"]?.ToString(),
                        DisCount = r["dis_count"] != DBNull.Value ? Convert.ToInt32(r["dis_count"]) : 0,
                        Totaldis = r["total_dis"] != DBNull.Value ? Convert.ToDecimal(r["total_dis"]) : 0,
                    };
                }
            }
        }

        /// <summary>
        /// Same as GetInvoice, plus the BPT, stamp, final, fees and TAX1 totals, each 0 when null;
        /// the same parsing of sel applies.
        /// </summary>
        public TelInvoice GetInvoice_v2(string iv, string sel)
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

                using (OracleDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;

                    string rawDate = r["CREATE_DATE"].ToString();

                    return new TelInvoice
                    {
                        InvoiceNo = r["INVOICE_NO"]?.ToString(),
                        BuyerName = r["BUYER_NAME"]?.ToString(),
                        Buyerenname = r["BUYER_NAME_EN"]?.ToString(),
                        BuyerTin = r["BUYER_TIN"]?.ToString(),
                        BuyerNatId = r["BUYER_NAT_ID"]?.ToString(),
                        ShowDate = rawDate,
                        AMOUNT = r["AMOUNT"] != DBNull.Value ? Convert.ToDecimal(r["AMOUNT"]) : 0,
                        TaxAmount = r["TAX_AMOUNT"] != DBNull.Value ? Convert.ToDecimal(r["TAX_AMOUNT"]) : 0,
                        invoiceTypes = r["INVOICE_TYPE"]?.ToString(),
                        Note = r["NOTE"]?.ToString(),
                        Phone = r["PHONE"]?.ToString(),
                        DisCount = r["dis_count"] != DBNull.Value ? Convert.ToInt32(r["dis_count"]) : 0,
                        Totaldis = r["total_dis"] != DBNull.Value ? Convert.ToDecimal(r["total_dis"]) : 0,
                        BPTTOTAL = r["BPT_TOTAL"] != DBNull.Value ? Convert.ToDecimal(r["BPT_TOTAL"]) : 0,
                        STAMPTOTAL = r["STAMP_TOTAL"] != DBNull.Value ? Convert.ToDecimal(r["STAMP_TOTAL"]) : 0,
                        FINALTOTAL = r["FINAL_TOTAL"] != DBNull.Value ? Convert.ToDecimal(r["FINAL_TOTAL"]) : 0,
                        FEESTOTAL = r["FEES_TOTAL"] != DBNull.Value ? Convert.ToDecimal(r["FEES_TOTAL"]) : 0,
                        TAX1PRETOTAL = r["TAX1_TOTAL"] != DBNull.Value ? Convert.ToDecimal(r["TAX1_TOTAL"]) : 0
            };
                }
            }
        }

        /// <summary>
        /// Replaces invoItem with the line items of an invoice, joined to their service, product,
        /// category, unit and rate rows. Because these are inner joins, an item whose service,
        /// product, category, unit or rate row is missing isn't loaded. If reading fails part-way,
        /// the error is shown and the items added so far stay in the collection.
        /// </summary>
        public void LoadInvoiceItems_v2(int invoiceId)
        {
            // Define the SQL query to fetch the data
            invoItem.Clear();
            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                {

                    conn.Open();
                    string sql = @"select i.id,i.service_id,i.cat_type,i.product_id,i.amount ,i.tax_amount,
                i.price,i.QUENTITY,s.service_name,p.product_name,r.rate_value,r.id,u.unit_name,r.div,r.mult,i.dis_count,i.total_dis,i.dis_type,i.dis_percent
                from tel_invoice_detail i, Tel_service s,TEL_PRODUCT p,cat_type t,TEL_MEASURING_UNIT u,TEL_RATE r
                where i.service_id=s.id and i.product_id=p.id and i.cat_type=t.id and u.id=p.unit and r.id=s.rate_id
                and invoice_id = :vi";

                    using (var conn1 = new OracleConnection(ConnectionString))
                    using (OracleCommand cmd = new OracleCommand(sql, conn))
                    {
                        // BindByName is false, so this single parameter fills :vi by position
                        // despite its name.
                        cmd.Parameters.Add(":iv", invoiceId);

                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The displayed rate is rate_value × mult ÷ div, rounded to one
                                // decimal with halves away from zero: 15 × 1 ÷ 1 gives 15.0, 5 × 1
                                // ÷ 2 gives 2.5, and 1 × 1 ÷ 3 gives 0.3. A div of 0 throws
                                // DivideByZeroException and ends the load. Category 1 is labelled
                                // as goods and every other value as services. Discount type 1 is
                                // labelled as a percentage and every other value as a fixed
                                // amount.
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
                                    TaxRate = Math.Round(
                                                 reader.GetDecimal(10) *
                                                 reader.GetDecimal(14) /
                                                 reader.GetDecimal(13),
                                                 1,
                                                 MidpointRounding.AwayFromZero
                                             ),
                                    DisCount = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                                    Totaldis = reader.IsDBNull(16) ? decimal.Zero : reader.GetDecimal(16),
                                    DIS_TYPE = reader.IsDBNull(17) ? 0 : reader.GetInt32(17),
                                    DIS_PERCENT = reader.IsDBNull(18) ? decimal.Zero : reader.GetDecimal(18),
                                    DIS_TYPES = (reader.IsDBNull(17) ? 0 : reader.GetInt32(17)) == 1 ? "نسبة" : "قيمة"






                                });




                            }
                        }
                        conn.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);


            }



        }

        /// <summary>
        /// Same as LoadInvoiceItems_v2, with five more amounts per item (BPT, stamp, final, fees
        /// and TAX1), read from columns 19 to 23, each 0 when null.
        /// </summary>
        public void LoadInvoiceItems_v3(int invoiceId)
        {
            // Define the SQL query to fetch the data
            invoItem.Clear();
            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                {

                    conn.Open();
                    string sql = @"select i.id,i.service_id,i.cat_type,i.product_id,i.amount ,i.tax_amount,
                i.price,i.QUENTITY,s.service_name,p.product_name,r.rate_value,r.id,u.unit_name,r.div,r.mult,i.dis_count,i.total_dis,i.dis_type,i.dis_percent,
                i.BPT_AMOUNT,STAMP_AMOUNT,FINAL_AMOUNT,FEES_AMOUNT,TAX1_AMOUNT
                from tel_invoice_detail i, Tel_service s,TEL_PRODUCT p,cat_type t,TEL_MEASURING_UNIT u,TEL_RATE r
                where i.service_id=s.id and i.product_id=p.id and i.cat_type=t.id and u.id=p.unit and r.id=s.rate_id
              and invoice_id = :vi";

                    using (var conn1 = new OracleConnection(ConnectionString))
                    using (OracleCommand cmd = new OracleCommand(sql, conn))
                    {
                        // Bound by position to :vi, as in the v2 method.
                        cmd.Parameters.Add(":iv", invoiceId);

                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Ordinals are fixed, so any change to the select list has to
                                // shift the indexes used here to match.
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
                                    TaxRate = Math.Round(
                                                 reader.GetDecimal(10) *
                                                 reader.GetDecimal(14) /
                                                 reader.GetDecimal(13),
                                                 1,
                                                 MidpointRounding.AwayFromZero
                                             ),
                                    DisCount = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                                    Totaldis = reader.IsDBNull(16) ? decimal.Zero : reader.GetDecimal(16),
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

            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);


            }



        }

        /// <summary>
        /// Variant that reads only the base item and discount columns. It reads the rate factors as
        /// integers and converts to decimal before dividing, so 1 × 1 ÷ 3 still gives 0.3 rather
        /// than 0.
        /// </summary>
        public void LoadInvoiceItems(int invoiceId)
        {
            // Define the SQL query to fetch the data
            invoItem.Clear();
            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                {

                    conn.Open();
                    string sql = @"select i.id,i.service_id,i.cat_type,i.product_id,i.amount ,i.tax_amount,
                i.price,i.QUENTITY,s.service_name,p.product_name,r.rate_value,r.id,u.unit_name,r.div,r.mult,i.dis_count,i.total_dis
                from tel_invoice_detail i, Tel_service s,TEL_PRODUCT p,cat_type t,TEL_MEASURING_UNIT u,TEL_RATE r
                where i.service_id=s.id and i.product_id=p.id and i.cat_type=t.id and u.id=p.unit and r.id=s.rate_id
                and invoice_id = :vi";

                    using (var conn1 = new OracleConnection(ConnectionString))
                    using (OracleCommand cmd = new OracleCommand(sql, conn))
                    {
                        cmd.Parameters.Add(":iv", invoiceId);

                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Same mapping as the v2 method for columns 0 to 16, except that
                                // the rate and total discount are read as integers.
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
                                    TaxRate = Math.Round(
                                                 (decimal)(reader.GetInt32(10) *
                                                 reader.GetInt32(14)) /
                                                 (decimal)reader.GetInt32(13),
                                                 1,
                                                 MidpointRounding.AwayFromZero
                                             ),
                                    DisCount = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                                    Totaldis = reader.IsDBNull(16) ? decimal.Zero : reader.GetInt32(16),





                                });




                            }
                        }
                        conn.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);


            }



        }

        /// <summary>
        /// Counts the seller's offline invoices (issue status 2) whose invoice_ref equals invo; a
        /// result above 0 means that reference is already stored for the seller. Errors show a
        /// toast and return 0.
        /// </summary>
        public async Task<int> check_invoice_offline(string sell_id, string vip,string invo, DateTime inv_date)
        {
            int invo_c = 0;
            // A null vip becomes 0. A non-numeric vip throws FormatException before the try, which
            // the async method places in the returned task.
            int type = vip == null?0:int.Parse(vip);
            DateTime my_d = inv_date;
            string date = my_d.ToString("yyyy-MM-dd");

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

                    cmd.BindByName = true;

                    conn.Open();
                    using (OracleDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        // count(*) always yields one row, so a single read gets the count.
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
        /// Sets the phone of every buyer whose TIN or national id equals buyer_id; the same value
        /// is bound to both placeholders. It returns true when at least one row changed. Errors
        /// become a generic exception.
        /// </summary>
        public bool update_phone(string ph, string buyer_id)
        {
            bool istru = false;

            string btin = buyer_id;
            // With BindByName set below, each Add is matched to its placeholder by name, so the
            // order of the Add calls doesn't matter.
            string sql = "update tel_invoice_buyer set phone =:ph where buyer_tin=:btin or nat_id=:buyer_id";
            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.Parameters.Add("ph", OracleDbType.Varchar2).Value = ph;
                    cmd.Parameters.Add("buyer_id", OracleDbType.Varchar2).Value = buyer_id;
                    cmd.Parameters.Add("btin", OracleDbType.Varchar2).Value = btin;
                    cmd.BindByName = true;
                    conn.Open();
                    // ExecuteNonQuery returns the number of updated rows here, so 0 means no buyer
                    // matched either identifier.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        var tr = new CommittableTransaction();
                        tr.Commit();
                        istru = true;
                    }
                    else
                    {
                        istru = false;
                    }

                }
            }
            catch (Exception ex)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }
            return istru;
        }

        /// <summary>
        /// Returns the database server's current time converted to this machine's local time zone.
        /// The server formats SYSTIMESTAMP together with its offset, and ParseExact reads it back
        /// with the invariant culture. Example: a server time of 10:00 at +02:00 becomes 11:00 on a
        /// machine at +03:00. Any error becomes a generic exception.
        /// </summary>
        public DateTime GetOracleServerDate()
        {
            try
            {
                // توقع أن السيرفر يعيد تاريخاً مع توقيت منطقة (الـ OFFSE)، مما يتطلب تحويله إلى DateTimeOffset

                using (OracleConnection conn = new OracleConnection(ConnectionString))
                // نطلب التوقيت بالصيغة التي تتضمن منطقة التوقيت (Time Zone Offset)
                using (OracleCommand cmd = new OracleCommand("SELECT TO_CHAR(SYSTIMESTAMP, 'YYYY-MM-DD HH24:MI:SS TZH:TZM') FROM DUAL", conn))
                {
                    conn.Open();

                    // استدعاء السيرفر لإعادة التاريخ المنسق كسلسلة نصية
                    string result = cmd.ExecuteScalar()?.ToString( );

                    // The pattern must match the server format exactly: HH24:MI:SS corresponds to
                    // HH:mm:ss and TZH:TZM to zzz.
                    if (!string.IsNullOrEmpty(result))
                    {
                        // 1. **التحويل الحاسم:** تحليل السلسلة النصية من السيرفر
                        // نستخدم ParseExact لنقول لـ .NET أن السلسلة النصية الواردة تحتوي على المنطقة الزمنية (+00:00)
                        DateTimeOffset serverDateTimeOffset = DateTimeOffset.ParseExact(result, "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

                        // 2. التحويل النهائي: استخراج الوقت في توقيت الجهاز المحلي
                        return serverDateTimeOffset.LocalDateTime;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }
            // Reached only when the server returned null or an empty string; the local clock is
            // then used as is.
            return DateTime.Now;
        }

        /// <summary>
        /// Deletes an invoice header by seller and number inside its own transaction, committing
        /// only when a row was deleted. It returns the number of deleted rows, or 0 after a toast
        /// on error. The invoice's detail rows are found through the header id, so delete them
        /// first with Detele_invoice_item. Once the header is gone, that method can no longer
        /// resolve the id and deletes nothing.
        /// </summary>
        public int Detele_invoice_data(string iv, string selle)
        {

            int retVal = 0;
            string sql = "DELETE FROM tel_invoice WHERE saler_id = :selle AND invoice_no = :iv";
            using (var con = new OracleConnection(ConnectionString))
            {
                try
                {
                

                    con.Open();

                    //  بدء المعاملة باستخدام OracleTransaction
                    using (var transaction = con.BeginTransaction())
                    {
                        using (var cmd = new OracleCommand(sql, con))
                        {
                            cmd.Transaction = transaction;  // ربط الأمر بالمعاملة

                            cmd.BindByName = true;

                            cmd.Parameters.Add("selle", OracleDbType.Varchar2).Value = selle;
                            cmd.Parameters.Add("iv", OracleDbType.Varchar2).Value = iv;
                            // retVal is the number of deleted headers; 0 rolls back and is
                            // returned as is.
                            retVal = cmd.ExecuteNonQuery();

                            // تنفيذ الأمر
                            if (retVal > 0)
                            {
                                transaction.Commit();
                            }
                            else
                            {


                                transaction.Rollback();
                            }

                        }
                    }




                }
                catch (Exception ex)
                {
                    ErrorToast.Show("خطا في الاتصال بالسيرفر");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Resolves the invoice id from number and seller through GetInvoiceid, then deletes all
        /// its detail rows. The deletion runs in a transaction that commits only if at least one
        /// row was deleted. When the header can't be found, the id is 0, the delete matches no rows
        /// and 0 is returned.
        /// </summary>
        public int Detele_invoice_item(string iv, string selle)
        {

            int retVal = 0;

            // Runs on a separate connection before the delete; it must run while the header still
            // exists.
            int invId = GetInvoiceid(iv, selle);
            string sql = "DELETE FROM tel_invoice_detail WHERE invoice_id = :iv_id";
            using (var con = new OracleConnection(ConnectionString))
            {
                try
                {
              

                    con.Open();

                    //  بدء المعاملة باستخدام OracleTransaction
                    using (var transaction = con.BeginTransaction())
                    {
                        using (var cmd = new OracleCommand(sql, con))
                        {
                            cmd.Transaction = transaction;  // ربط الأمر بالمعاملة

                            cmd.BindByName = true;
                            cmd.Parameters.Add("iv_id", OracleDbType.Varchar2).Value = invId;
                            retVal = cmd.ExecuteNonQuery();

                            // تنفيذ الأمر
                            if (retVal > 0)
                            {
                                transaction.Commit();
                            }
                            else
                            {


                                transaction.Rollback();
                            }

                        }
                    }




                }
                catch (Exception ex)
                {
                    ErrorToast.Show("خطا في الاتصال بالسيرفر");
                }
            }
            return retVal;
        }
       
        
        /// <summary>
        /// Issues an online invoice in a single transaction. It gets the next invoice number from
        /// CREATE_INVOICE_ID_V2, inserts the header with status ISSUED and reads the new id back
        /// through RETURNING. It then inserts one detail row per item against that id. It commits
        /// only if the header returned an id and one row was inserted per item; otherwise it rolls
        /// back and shows a failure toast.
        /// </summary>
        public void InsertInvoiceWithDetails_online(InvoiceDataModel inv,ObservableCollection<InvoiceDetail> details)
        {

            string iv_ty = inv.IusseStatus == 1 ? "online" : "offline";

            

           
            string invNo = "";
            bool result = false;
            bool dresult = false;
            // detailsExpected is 0 for a null or empty list. With an empty list the loop inserts
            // nothing, 0 equals 0, and the header alone is committed. A null list skips the detail
            // block, leaves dresult false and rolls back.
            string options = "ISSUED"; int detailsExpected = details != null && details.Count > 0 ? details.Count : 0;
            int detailsInserted = 0;
            long newInvoiceId = 0;

            using (var con = new OracleConnection(ConnectionString))
            {
                con.Open();
                using (var trans = con.BeginTransaction())
                {
                    try
                    {
                        // 1️⃣  الحصول على invoice_no
                        using (OracleCommand cmd = new OracleCommand("CREATE_INVOICE_ID_V2", con))
                        {
                            // The command joins the transaction opened above, so the number is
                            // produced in the same session and transaction as the inserts that
                            // follow.
                            cmd.Transaction = trans;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.BindByName = true;
                            // Each step has a short limit: 10 seconds for the number and 15 for
                            // each insert, after which the provider stops the command with an
                            // error.
                            cmd.CommandTimeout = 10; // مدة التنفيذ بالثواني
                            cmd.Parameters.Add("inv_tp", OracleDbType.Int32).Value = inv.invoiceTypes;
                            cmd.Parameters.Add("sel_id", OracleDbType.Int32).Value = inv.Sellerids;
                            cmd.Parameters.Add("iusse_status", OracleDbType.Int32).Value = inv.IusseStatus;

                            OracleParameter returnParam = new OracleParameter
                            {
                                ParameterName = "RETURN_VALUE",
                                OracleDbType = OracleDbType.Varchar2,
                                Size = 50,
                                Direction = ParameterDirection.ReturnValue
                            };
                            cmd.Parameters.Add(returnParam);

                            cmd.ExecuteNonQuery();
                            if (returnParam.Value != null && returnParam.Value != DBNull.Value)
                            {
                                invNo = returnParam.Value.ToString();  // invoice_no
                            }
                        }


                        // 2️⃣  إدخال رأس الفاتورة
                        using (var cmd = new OracleCommand(@"INSERT INTO tel_invoice 
                        (invoice_no, user_id, STATUS, buyer_tin, buyer_name, buyer_name_en, saler_id, amount, tax_amount, invoice_type, buyer_nat_id, phone, note, dis_count, total_dis, iusse_status, BPT_TOTAL, STAMP_TOTAL, FINAL_TOTAL, FEES_TOTAL, TAX1_TOTAL, TOTAL_TAX, TOTAL_EXTRA_TAX, TOTAL_INVOICE, TOTAL_IN_WORD, currency_id, app_ver, invoice_ref)
                        VALUES 
                        (:p_invoice_no, :p_user_id, :p_status, :p_buyer_tin, :p_buyer_ar_name, :p_buyer_en_name, :p_seller_id, :p_pay_amount, :p_tax_amount, :p_invoice_type, :p_buyer_nat_id, :p_phone, :p_note, :p_discount, :p_total_dis, :p_iusse_status, :v_BPT_TOTAL, :v_STAMP_TOTAL, :v_FINAL_TOTAL, :v_FEES_TOTAL, :v_TAX1_TOTAL, :v_TOTAL_tax, :v_TOTAL_ex_tax, :v_TOTAL_inv, :v_TOTAL_in_word, :v_currency_id, :v_app_ver, :v_invoice_ref)
                        RETURNING ID INTO :newInvoiceId", con))
                        {
                            cmd.Transaction = trans;     // ربط الأمر بالمعاملة
                            cmd.BindByName = true;       // الربط حسب الاسم
                            cmd.CommandTimeout = 15;     // مهلة تنفيذ الاستعلام (بالثواني)

                            // إضافة المعاملات
                            cmd.Parameters.Add(new OracleParameter("p_invoice_no", invNo));
                            // The header insert doesn't list create_date, so that column gets
                            // whatever value the table assigns on insert.
                            cmd.Parameters.Add(new OracleParameter("p_buyer_tin", inv.Buyertin));
                            cmd.Parameters.Add(new OracleParameter("p_buyer_nat_id", inv.BuyerNatId));
                            cmd.Parameters.Add(new OracleParameter("p_buyer_ar_name", inv.Buyerarname));
                            cmd.Parameters.Add(new OracleParameter("p_buyer_en_name", inv.Buyerenname));
                            cmd.Parameters.Add(new OracleParameter("p_seller_id", inv.Sellerids));
                            cmd.Parameters.Add(new OracleParameter("p_pay_amount", inv.Payamount));
                            cmd.Parameters.Add(new OracleParameter("p_tax_amount", inv.Taxamount));
                            cmd.Parameters.Add(new OracleParameter("p_user_id", inv.Userids));
                            cmd.Parameters.Add(new OracleParameter("p_invoice_type", inv.invoiceTypes));
                      
                            cmd.Parameters.Add(new OracleParameter("p_phone", inv.Phone));
                            cmd.Parameters.Add(new OracleParameter("p_note", inv.Note));
                            cmd.Parameters.Add(new OracleParameter("p_discount", inv.DisCount));
                            cmd.Parameters.Add(new OracleParameter("p_total_dis", inv.Totaldis));
                            cmd.Parameters.Add(new OracleParameter("p_iusse_status", inv.IusseStatus));
                            cmd.Parameters.Add(new OracleParameter("p_status", options));

                            cmd.Parameters.Add(new OracleParameter("v_BPT_TOTAL", inv.BPTTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_STAMP_TOTAL", inv.STAMPTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_FINAL_TOTAL", inv.FINALTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_FEES_TOTAL", inv.FEESTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_TAX1_TOTAL", inv.TAX1PRETOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_tax", inv.Total_tax));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_ex_tax", inv.Total_extra_tax));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_inv", inv.Total_invoice));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_in_word", inv.Total_in_word));
                            cmd.Parameters.Add(new OracleParameter("v_currency_id", inv.currency_id));
                            cmd.Parameters.Add(new OracleParameter("v_app_ver", inv.App_ver));
                            cmd.Parameters.Add(new OracleParameter("v_invoice_ref", inv.invoice_ref));

                            // The header's new ID comes back through this output parameter from
                            // the RETURNING clause; result becomes true only when it holds a
                            // value.
                            OracleParameter outParam = new OracleParameter("NewInvoiceId", OracleDbType.Int64)
                            {
                                Direction = ParameterDirection.Output
                            };
                            cmd.Parameters.Add(outParam);

                            cmd.ExecuteNonQuery();

                            if (outParam.Value != null && outParam.Value != DBNull.Value)
                            {
                                result = true;
                                newInvoiceId = Convert.ToInt64(outParam.Value.ToString());
                            }

                        }

                        // 3️⃣  إدخال التفاصيل
                        string sqlDetails = @"INSERT INTO TEL_INVOICE_DETAIL 
                        (INVOICE_ID, SERVICE_ID, AMOUNT, TAX_AMOUNT, QUENTITY, PRICE, PRODUCT_ID, cat_type, DIS_COUNT, TOTAL_DIS, DIS_PERCENT, dis_type, BPT_AMOUNT, STAMP_AMOUNT, FINAL_AMOUNT, FEES_AMOUNT, TAX1_AMOUNT, rate_value)
                        VALUES 
                        (:invId, :serId, :amount, :Tamount, :qnty, :price, :prodId, :cat_type, :v_discount, :v_tot_dis, :v_dis_percent, :v_dis_type, :V_BPT_AMOUNT, :V_STAMP_AMOUNT, :V_FINAL_AMOUNT, :V_FEES_AMOUNT, :V_TAX1_AMOUNT, :v_rate_value)";

                        if (details != null)
                        {
                            foreach (var item in details)
                            {
                                using (var cmd = new OracleCommand(sqlDetails, con))
                                {
                                    cmd.Transaction = trans;
                                    cmd.BindByName = true;
                                    cmd.CommandTimeout = 15; // مدة التنفيذ بالثواني

                                    // Every detail refers to the id just returned for the header.
                                    // The item's TaxRate is stored in rate_value next to its
                                    // amounts.
                                    cmd.Parameters.Add(new OracleParameter("invId", newInvoiceId));
                                    cmd.Parameters.Add(new OracleParameter("serId", item.SERVICEID));
                                    cmd.Parameters.Add(new OracleParameter("amount", item.AMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("Tamount", item.TAX_AMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("qnty", item.Quantity));
                                    cmd.Parameters.Add(new OracleParameter("price", item.Price));
                                    cmd.Parameters.Add(new OracleParameter("prodId", item.ProdId));
                                    cmd.Parameters.Add(new OracleParameter("cat_type", item.CATID));
                                    cmd.Parameters.Add(new OracleParameter("v_discount", item.DisCount));
                                    cmd.Parameters.Add(new OracleParameter("v_tot_dis", item.Totaldis));
                                    cmd.Parameters.Add(new OracleParameter("v_dis_percent", item.DIS_PERCENT));
                                    cmd.Parameters.Add(new OracleParameter("v_dis_type", item.DIS_TYPE));
                                    cmd.Parameters.Add(new OracleParameter("V_BPT_AMOUNT", item.BPTAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_STAMP_AMOUNT", item.STAMPAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_FINAL_AMOUNT", item.FINALAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_FEES_AMOUNT", item.FEESAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_TAX1_AMOUNT", item.TAX1PREAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("v_rate_value", item.TaxRate));



                                    // An INSERT with VALUES adds one row, so each call adds 1.
                                    // After the loop the sum is compared with the item count.
                                    detailsInserted += cmd.ExecuteNonQuery();
                                }
                            }
                            dresult = (detailsInserted == detailsExpected);
                        }
                        // التحقق النهائي
                        if (result && dresult)
                        {
                            // The only place where header and details are committed, always
                            // together.
                            trans.Commit();
                            isSave = true;
                            invoice_no = invNo;
                            SuccessToast.Show("تم اصدار الفاتورة بنجاح");
                        }
                        else
                        {
                            // A missing id or a short detail count rolls back everything,
                            // including the header, so no header is stored without its items.
                            trans.Rollback();
                            isSave = false;
                            ErrorToast.Show("فشل في اصدار الفاتورة  ");
                        }
                    }
                    catch (OracleException odb)
                    {
                        // Only OracleException is caught here: the transaction is rolled back,
                        // isSave is cleared and a generic exception with a fixed message is
                        // thrown. Other exception types leave the method without passing through
                        // this handler.
                        trans.Rollback();
                        isSave = false;
                        throw new Exception("خطأ  في الاتصال بالسيرفر");
                    }
                }
            } 
        }

        /// <summary>
        /// Stores an invoice issued while offline, in one transaction like the online path, but
        /// without asking the database for a number. The header takes the caller's INVOICENO,
        /// status OFFLINE and the caller's CreateDate. The same detail insert and the same commit
        /// condition apply: an id must come back and one row must be inserted per item.
        /// </summary>
        public void InsertInvoiceWithDetails_offline(InvoiceDataModel inv,ObservableCollection<InvoiceDetail> details)
        {

            string iv_ty = inv.IusseStatus == 1 ? "online" : "offline";

            
            
            string invNo = "";
            DateTime date1 = inv.CreateDate;
            bool result = false;
            bool dresult = false;
            string options = "OFFLINE"  ; int detailsExpected = details != null && details.Count > 0 ? details.Count : 0;
            int detailsInserted = 0;
            long newInvoiceId = 0;

            // The creation time is formatted with the machine's local offset (zzz on a DateTime)
            // and parsed back into a DateTimeOffset. The header thus receives the caller's clock
            // time together with that offset.
            DateTimeOffset date=DateTimeOffset.ParseExact(
    string.Format(date1.ToString("yyyy-MM-dd HH:mm:ss zzz")),
    "yyyy-MM-dd HH:mm:ss zzz",
    CultureInfo.InvariantCulture
);

            using (var con = new OracleConnection(ConnectionString))
            {
                con.Open();
                using (var trans = con.BeginTransaction())
                {
                    try
                    {
                       
                        using (var cmd = new OracleCommand(@"INSERT INTO tel_invoice 
                        (invoice_no, create_date, user_id, STATUS, buyer_tin, buyer_name, buyer_name_en, saler_id, amount, tax_amount, invoice_type, buyer_nat_id, phone, note, dis_count, total_dis, iusse_status, BPT_TOTAL, STAMP_TOTAL, FINAL_TOTAL, FEES_TOTAL, TAX1_TOTAL, TOTAL_TAX, TOTAL_EXTRA_TAX, TOTAL_INVOICE, TOTAL_IN_WORD, currency_id, app_ver, invoice_ref)
                        VALUES 
                        (:p_invoice_no, :p_create_date, :p_user_id, :p_status, :p_buyer_tin, :p_buyer_ar_name, :p_buyer_en_name, :p_seller_id, :p_pay_amount, :p_tax_amount, :p_invoice_type, :p_buyer_nat_id, :p_phone, :p_note, :p_discount, :p_total_dis, :p_iusse_status, :v_BPT_TOTAL, :v_STAMP_TOTAL, :v_FINAL_TOTAL, :v_FEES_TOTAL, :v_TAX1_TOTAL, :v_TOTAL_tax, :v_TOTAL_ex_tax, :v_TOTAL_inv, :v_TOTAL_in_word, :v_currency_id, :v_app_ver, :v_invoice_ref)
                        RETURNING ID INTO :newInvoiceId", con))
                        {
                            cmd.Transaction = trans;     // ربط الأمر بالمعاملة
                            cmd.BindByName = true;       // الربط حسب الاسم
                            cmd.CommandTimeout = 15;     // مهلة تنفيذ الاستعلام (بالثواني)

                            // إضافة المعاملات
                            cmd.Parameters.Add(new OracleParameter("p_invoice_no", inv.INVOICENO));
                            cmd.Parameters.Add(new OracleParameter("p_buyer_tin", inv.Buyertin));
                            cmd.Parameters.Add(new OracleParameter("p_buyer_nat_id", inv.BuyerNatId));
                            cmd.Parameters.Add(new OracleParameter("p_buyer_ar_name", inv.Buyerarname));
                            cmd.Parameters.Add(new OracleParameter("p_buyer_en_name", inv.Buyerenname));
                            cmd.Parameters.Add(new OracleParameter("p_seller_id", inv.Sellerids));
                            cmd.Parameters.Add(new OracleParameter("p_pay_amount", inv.Payamount));
                            cmd.Parameters.Add(new OracleParameter("p_tax_amount", inv.Taxamount));
                            cmd.Parameters.Add(new OracleParameter("p_user_id", inv.Userids));
                            cmd.Parameters.Add(new OracleParameter("p_invoice_type", inv.invoiceTypes));
                            // create_date is sent explicitly here, unlike the online insert, which
                            // leaves it to the table.
                            cmd.Parameters.Add(new OracleParameter("p_create_date", date));
                            cmd.Parameters.Add(new OracleParameter("p_phone", inv.Phone));
                            cmd.Parameters.Add(new OracleParameter("p_note", inv.Note));
                            cmd.Parameters.Add(new OracleParameter("p_discount", inv.DisCount));
                            cmd.Parameters.Add(new OracleParameter("p_total_dis", inv.Totaldis));
                            cmd.Parameters.Add(new OracleParameter("p_iusse_status", inv.IusseStatus));
                            cmd.Parameters.Add(new OracleParameter("p_status", options));

                            cmd.Parameters.Add(new OracleParameter("v_BPT_TOTAL", inv.BPTTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_STAMP_TOTAL", inv.STAMPTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_FINAL_TOTAL", inv.FINALTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_FEES_TOTAL", inv.FEESTOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_TAX1_TOTAL", inv.TAX1PRETOTAL));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_tax", inv.Total_tax));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_ex_tax", inv.Total_extra_tax));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_inv", inv.Total_invoice));
                            cmd.Parameters.Add(new OracleParameter("v_TOTAL_in_word", inv.Total_in_word));
                            cmd.Parameters.Add(new OracleParameter("v_currency_id", inv.currency_id));
                            cmd.Parameters.Add(new OracleParameter("v_app_ver", inv.App_ver));
                            cmd.Parameters.Add(new OracleParameter("v_invoice_ref", inv.invoice_ref));

                            OracleParameter outParam = new OracleParameter("NewInvoiceId", OracleDbType.Int64)
                            {
                                Direction = ParameterDirection.Output
                            };
                            cmd.Parameters.Add(outParam);

                            cmd.ExecuteNonQuery();

                            if (outParam.Value != null && outParam.Value != DBNull.Value)
                            {
                                result = true;
                                newInvoiceId = Convert.ToInt64(outParam.Value.ToString());
                            }

                        }

                        // 3️⃣  إدخال التفاصيل
                        string sqlDetails = @"INSERT INTO TEL_INVOICE_DETAIL 
                        (INVOICE_ID, SERVICE_ID, AMOUNT, TAX_AMOUNT, QUENTITY, PRICE, PRODUCT_ID, cat_type, DIS_COUNT, TOTAL_DIS, DIS_PERCENT, dis_type, BPT_AMOUNT, STAMP_AMOUNT, FINAL_AMOUNT, FEES_AMOUNT, TAX1_AMOUNT, rate_value)
                        VALUES 
                        (:invId, :serId, :amount, :Tamount, :qnty, :price, :prodId, :cat_type, :v_discount, :v_tot_dis, :v_dis_percent, :v_dis_type, :V_BPT_AMOUNT, :V_STAMP_AMOUNT, :V_FINAL_AMOUNT, :V_FEES_AMOUNT, :V_TAX1_AMOUNT, :v_rate_value)";

                        if (details != null)
                        {
                            foreach (var item in details)
                            {
                                using (var cmd = new OracleCommand(sqlDetails, con))
                                {
                                    cmd.Transaction = trans;
                                    cmd.BindByName = true;
                                    cmd.CommandTimeout = 15; // مدة التنفيذ بالثواني

                                    cmd.Parameters.Add(new OracleParameter("invId", newInvoiceId));
                                    cmd.Parameters.Add(new OracleParameter("serId", item.SERVICEID));
                                    cmd.Parameters.Add(new OracleParameter("amount", item.AMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("Tamount", item.TAX_AMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("qnty", item.Quantity));
                                    cmd.Parameters.Add(new OracleParameter("price", item.Price));
                                    cmd.Parameters.Add(new OracleParameter("prodId", item.ProdId));
                                    cmd.Parameters.Add(new OracleParameter("cat_type", item.CATID));
                                    cmd.Parameters.Add(new OracleParameter("v_discount", item.DisCount));
                                    cmd.Parameters.Add(new OracleParameter("v_tot_dis", item.Totaldis));
                                    cmd.Parameters.Add(new OracleParameter("v_dis_percent", item.DIS_PERCENT));
                                    cmd.Parameters.Add(new OracleParameter("v_dis_type", item.DIS_TYPE));
                                    cmd.Parameters.Add(new OracleParameter("V_BPT_AMOUNT", item.BPTAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_STAMP_AMOUNT", item.STAMPAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_FINAL_AMOUNT", item.FINALAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_FEES_AMOUNT", item.FEESAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("V_TAX1_AMOUNT", item.TAX1PREAMOUNT));
                                    cmd.Parameters.Add(new OracleParameter("v_rate_value", item.TaxRate));




                                    detailsInserted += cmd.ExecuteNonQuery();
                                }
                            }
                            // Same check as the online path: a null list keeps dresult false, and
                            // an empty list passes with 0 rows.
                            dresult = (detailsInserted == detailsExpected);
                        }
                        // التحقق النهائي
                        if (result && dresult)
                        {
                            trans.Commit();
                            isSave = true;
                            invoice_no = invNo;
                            
                            SuccessToast.Show("تم اصدار الفاتورة بنجاح");
                        }
                        else
                        {
                            trans.Rollback();
                            isSave = false;
                            ErrorToast.Show("فشل في اصدار الفاتورة  ");
                        }
                    }
                    catch (OracleException odb)
                    {
                        trans.Rollback();
                        isSave = false;
                        throw new Exception("خطأ  في الاتصال بالسيرفر");
                    }
                }
            }



        }




        /// <summary>
        /// Counts online invoices (issue status 1) of the seller and type with the given number
        /// whose creation falls in the same month and year as inv_date. The day and time of
        /// inv_date don't matter. A non-numeric vip throws before the query; database errors show a
        /// toast and return 0.
        /// </summary>
        public async Task<int> check_invoice_online(string sell_id, string vip, string invo, DateTime inv_date)
        {
            int invo_c = 0;
            int type = int.Parse(vip);
            DateTime my_d = inv_date;
            string date = my_d.ToString("yyyy-MM-dd");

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
                    cmd.Parameters.Add("pt", OracleDbType.Varchar2).Value = type;

                    cmd.Parameters.Add("invo", OracleDbType.Varchar2).Value = invo;

                    // Bound once and used in both EXTRACT conditions; with BindByName true, one
                    // named parameter serves every :inv_date placeholder.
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
        #endregion

        #region Tax Rate;
        /// <summary>
        /// Returns the extra rates attached to a service, each with its rate value, mult, div and
        /// tax type. Every error is swallowed without a message, so an empty list can mean either
        /// no extra rates or a failed query. A null in any read column makes GetInt32 throw, and
        /// the list ends at that row.
        /// </summary>
        public List<ExtraRateData> GetExtraRate(int serv_id)
        {
            List<ExtraRateData> rates = new List<ExtraRateData>();

            string sql = "SELECT e.ID, e.SERVICE_ID, e.RATE_ID, e.USER_ID, e.CREATE_DATE,r.RATE_VALUE,r.MULT,r.DIV,r.TAX_TYPE_ID " +
                         "FROM TEL_SERVICE_EXTRA_RATE e,tel_rate r where e.rate_id=r.id and e.SERVICE_ID=:serv_id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // إضافة معامل لمعرف الخدمة
                    cmd.Parameters.Add("SERVICE_ID", serv_id);

                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns are looked up by name, so their order in the select list
                            // doesn't matter; each must be numeric and non-null.
                            ExtraRateData e = new ExtraRateData
                            {
                                Id = reader.GetInt32(reader.GetOrdinal("ID")),
                                ServiceId = reader.GetInt32(reader.GetOrdinal("SERVICE_ID")),
                                RateId = reader.GetInt32(reader.GetOrdinal("RATE_ID")),
                                TaxRate = reader.GetInt32(reader.GetOrdinal("RATE_VALUE")),
                                multi = reader.GetInt32(reader.GetOrdinal("MULT")),
                                divi = reader.GetInt32(reader.GetOrdinal("DIV")),
                                TaxTypeId = reader.GetInt32(reader.GetOrdinal("TAX_TYPE_ID")),
                            };

                            rates.Add(e);
                        }
                    }
                }
            }
            catch (OracleException ex)
            {
            }
            catch (Exception ex)
            {
            }

            return rates;
        }




        /// <summary>
        /// Loads the extra rates of all the seller's services at once and groups them by the
        /// SERVICE_ID stored on the extra-rate rows. The query matches that SERVICE_ID against each
        /// service's sub_cat_id. When several of the seller's services share a sub_cat_id, the join
        /// returns each extra rate once per such service, so that key's list holds repeats. Any
        /// error becomes a generic exception.
        /// </summary>
        public Dictionary<int, List<ExtraRateData>> GetSellerExtraRate(string sell_id)
        {
            Dictionary<int, List<ExtraRateData>> ratesMap = new Dictionary<int, List<ExtraRateData>>();

            // استعلام SQL لجلب جميع الضرائب الإضافية لجميع خدمات هذا البائع
            string sql = "SELECT e.ID, e.SERVICE_ID, e.RATE_ID, e.USER_ID, e.CREATE_DATE, r.RATE_VALUE, r.MULT, r.DIV, r.TAX_TYPE_ID " +
                         "FROM TEL_SERVICE_EXTRA_RATE e, tel_rate r, tel_service s " +
             "WHERE e.rate_id = r.id AND e.service_id = s.sub_cat_id AND s.seller_id = :sell_id";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {

                    // Bound by position to :sell_id, so the different parameter name doesn't
                    // matter.
                    cmd.Parameters.Add("SELLER_ID", sell_id);

                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ExtraRateData e = new ExtraRateData
                            {
                                Id = reader.GetInt32(reader.GetOrdinal("ID")),
                                ServiceId = reader.GetInt32(reader.GetOrdinal("SERVICE_ID")),
                                RateId = reader.GetInt32(reader.GetOrdinal("RATE_ID")),
                                TaxRate = reader.GetInt32(reader.GetOrdinal("RATE_VALUE")),
                                multi = reader.GetInt32(reader.GetOrdinal("MULT")),
                                divi = reader.GetInt32(reader.GetOrdinal("DIV")),
                                TaxTypeId = reader.GetInt32(reader.GetOrdinal("TAX_TYPE_ID"))
                            };

                            // تجميع الضرائب حسب معرف الخدمة
                            if (!ratesMap.ContainsKey(e.ServiceId))
                            {
                                // The first rate for a key creates its list; later rates for the
                                // same key are appended in read order.
                                ratesMap[e.ServiceId] = new List<ExtraRateData>();
                            }
                            ratesMap[e.ServiceId].Add(e);
                        }
                    }
                }
            }
            catch (OracleException ex)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }
            catch (Exception ex)
            {
                throw new Exception("خطأ  في الاتصال بالسيرفر");
            }

            return ratesMap;
        }
        #endregion

        #region

        /// <summary>
        /// Returns the seller's active currencies as lookup items, with the currency id in R and
        /// the Arabic name in D. Errors are shown and then rethrown unchanged to the caller.
        /// </summary>
        public List<LookupItem> get_seller_currency(string seller_id)
        {
            List<LookupItem> rates = new List<LookupItem>();

            string sql = "select c.id,c.name_ar,c.name_en from tel_seller_currency s,tel_currency c where s.CURRENCY_ID=c.id and s.seller_id=:seller_id and c.is_active='Y'";

            try
            {
                using (OracleConnection conn = new OracleConnection(ConnectionString))
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    // Bound by position to :seller_id.
                    cmd.Parameters.Add("SELLER_ID", seller_id);

                    conn.Open();

                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var e = new LookupItem
                            {
                               R = reader.GetInt32(reader.GetOrdinal("ID")),
                               D = reader.GetString(reader.GetOrdinal("name_ar")),
                            };

                            rates.Add(e);
                        }
                    }
                }
            }
            catch (OracleException ex)
            {
                 ErrorToast.Show(ex.Message);
                // The bare throw keeps the original exception and its stack trace after the toast
                // has been shown.
                throw ;
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
                throw;
            }

            return rates;
        }

        #endregion
    }
}
