/*
 * Lets a seller record an invoice that was first issued on paper (offline), then stores it and
 * offers to print it. The line items live in the shared SessionService.ServItem collection. Every
 * change to that collection recalculates the summary boxes and rebuilds the five-row page shown in
 * the grid. Buyer details come from a TIN or national-id lookup, or from a name search, and are
 * kept in _db.srbuyer. Saving runs in a fixed order: extra rates are loaded first, then the form
 * is validated, then the invoice model is built, the lines are recomputed and the invoice is
 * inserted. A saved invoice can then be printed, and printing returns to the home screen.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel.Design.Serialization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Printing;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.ViewModels;
using MessageBox = System.Windows.MessageBox;

namespace taxpayer_terminal.View.UserControls
{
    public partial class InvoiceIusseOffLine : UserControl
    {
        #region Fields
        /// <summary>
        /// These three values are read from SessionService once, when the control is constructed. A
        /// later change to the session is not seen here unless the control is rebuilt.
        /// </summary>
        string _sellerId = SessionService.SellerId;
        string _userid = SessionService.UserId;
        string _invoiceType = SessionService.InvoiceTpye;
        private string inv_t_checked = "";
        private string Invoice_no;
        private string inv_tp;
        private DateTime cdate;
        public int seller_seq;
        private bool isupdates = false;
        private int seller_quota;
        private int seller_inv_c;
        /// <summary>
        /// Built by ButSaveInv_Click just before confirm_calculate runs, because confirm_calculate
        /// writes the tax totals into it. It is set back to null at the end of every save attempt.
        /// </summary>
        public InvoiceDataModel inv;
        /// <summary>
        /// Set only after a successful save, from the stored invoice number.
        /// PrintIusseInvoice_Click reads its Id, so printing depends on a save having completed
        /// first.
        /// </summary>
        public TelInvoice selected_invoice;
        /// <summary>
        /// A single InvoiceService instance shared by all handlers. Several calls leave state on it
        /// that later calls read: srbuyer (the current buyer), newbuyer, isSave after an insert,
        /// and mul1/div1, which are copied into recomputed lines.
        /// </summary>
        private InvoiceService _db = new();
        private taxpayer_terminal.Models.TelInvoice _selInv = new TelInvoice();
        private int buyer_type = 1; // default 
        private InvoiceViewModel inv_model = new();
        private readonly LoginResponse _userData;
        private readonly DatabaseService invoiceService = new DatabaseService();
        /// <summary>
        /// Number of lines per grid page. With 12 items, LoadPage computes Math.Ceiling(12 / 5.0) =
        /// 3 pages.
        /// </summary>
        private int PageSize = 5;
        private ObservableCollection<InvoiceDetail> AllServItems;
        /// <summary>
        /// A fresh copy of one page of SessionService.ServItem. Removing an item from this copy
        /// would not change the invoice; deletes go to SessionService.ServItem, and the handler
        /// rebuilds this copy.
        /// </summary>
        public ObservableCollection<InvoiceDetail> PagedServItems;
        private int CurrentPage = 1;
        /// <summary>
        /// Buyer state used by the save. BuyerSearchTin stores 1 or 2 here, and a name search
        /// resets it to 0. The save writes back the phone, or adds the buyer, depending on this
        /// value.
        /// </summary>
        private int buyer_sh = 0;
        private bool buyerNat_ad;
        /// <summary>
        /// The date day passed to every check_invoice_offline duplicate lookup. It starts at the
        /// server date and follows the picker through DatePicker_SelectedDateChanged.
        /// </summary>
        private DateTime dateValue;
        private decimal calculatedTotalTax1;
        private DocumentFormat.OpenXml.InkML.Timestamp timestamp;
        private bool invo_exist = false;
        private int TotalPages;
        private string _d_invoice_no;
        /// <summary>
        /// The server's date with the time part removed. It is the picker's starting value and the
        /// latest date a user may select.
        /// </summary>
        private DateTime invoice_date;
        /// <summary>
        /// Stored unchanged as IusseStatus on each invoice saved from this screen.
        /// </summary>
        private int _iuss_off = 2;
        #endregion

        #region Constructor
        public InvoiceIusseOffLine()
        {
            // InitializeComponent must run first, because every later step touches named controls
            // such as invo_date and ServItems.
            InitializeComponent();
            invoice_date = _db.GetOracleServerDate();
            invoice_date = invoice_date.Date;
            var fDate = new DateTimeOffset(invoice_date);
            dateValue = invoice_date.Date;
            invo_date.SelectedDate = invoice_date;
            // NewInvoiceIusse contains no await, so it finishes synchronously before the next line
            // runs. The returned task is discarded.
            _ = NewInvoiceIusse();
            // This binding is immediately replaced by LoadPage below, which binds the grid to a
            // paged copy instead.
            ServItems.ItemsSource = SessionService.ServItem;
            SessionService.ServItem.CollectionChanged += InvoiceItems_CollectionChanged;
            // Runs once by hand, because items left in the session collection before this
            // subscription raised no CollectionChanged here.
            CalculateInvoiceTotals();
            LoadPage();
            // Lets the same control instance be reused. It is reset whenever a new
            // complementary-invoice view model becomes its DataContext.
            this.DataContextChanged += InvoiceIusseOffLine_DataContextChanged;
        }

        /// <summary>
        /// "فاتورة تكميلية" reuses this control for each new InvoiceComViewModel, so the form starts
        /// again as a fresh invoice, unlocked after an earlier save.
        /// </summary>
        private void InvoiceIusseOffLine_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext value leaves the form and its items as they are.
            if (e.NewValue is InvoiceComViewModel)
            {
                clear_form();
                _ = NewInvoiceIusse();
                address.Text = "";
                buyer_sh = 0;
                Buyertin.IsEnabled = true;
                BuyerNatId.IsEnabled = true;
                Bserach_name.Visibility = Visibility.Visible;
                BtnClear.Visibility = Visibility.Hidden;
                PrintInvs.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        #region Load Pag
        public void LoadPage()
        {
            // Casting to double before dividing avoids integer division. Example: 5 items gives
            // exactly 1 page, and 6 items gives 2. An empty collection gives 0 pages, yet an empty
            // page is still bound.
            TotalPages = (int)Math.Ceiling((double)SessionService.ServItem.Count / PageSize);
            var pageItems = SessionService.ServItem
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();
            // Skip and Take with CurrentPage 1 select items 0 to 4. A page number beyond the data
            // yields an empty page rather than an error.
            PagedServItems = new ObservableCollection<InvoiceDetail>(pageItems);

            ServItems.ItemsSource = PagedServItems;
        }
        #endregion

        #region Calculate Invoice Totals
        private void CalculateInvoiceTotals()
        {
            // One accumulator for each summary box. All are decimal, so repeated additions of
            // two-place amounts do not drift the way double sums can.
            decimal totaltax = 0, normalTotalTax = 0, discount = 0, totaldis = 0;
            decimal bptTotal = 0;
            decimal feesTotal = 0;
            decimal stampTotal = 0;
            decimal finalTotal = 0;
            decimal tax1PreTotal = 0;
            try
            {
                // Sums the per-line figures as stored on each InvoiceDetail. These are the values
                // the item dialog computed; confirm_calculate recomputes them only at save time.
                foreach (var item in SessionService.ServItem)
                {
                    totaltax += item.TotalAMOUNT;
                    discount += item.DisCount;
                    totaldis += item.Totaldis;
                    normalTotalTax += item.TAX_AMOUNT;
                    bptTotal += item.BPTAMOUNT;
                    feesTotal += item.FEESAMOUNT;
                    stampTotal += item.STAMPAMOUNT;
                    finalTotal += item.FINALAMOUNT;
                    tax1PreTotal += item.TAX1PREAMOUNT;
                   
                }


                // N2 inserts group separators, so 1234.5 is shown as "1,234.50". The save parses
                // these boxes back with decimal.Parse, whose default style accepts the separators.
                Payamount.Text = totaltax.ToString("N2");
                Taxamount.Text = normalTotalTax.ToString("N2");
                Discount.Text = discount.ToString("N2");
                Payamount_dis.Text = totaldis.ToString("N2");
                BPTTOTAL.Text = (bptTotal).ToString("N2");
                FEESTOTAL.Text = (feesTotal).ToString("N2");
                FINALTOTAL.Text = (finalTotal).ToString("N2");
                TAX1PRETOTAL.Text = (tax1PreTotal).ToString("N2");
                STAMPTOTAL.Text = (stampTotal).ToString("N2");
                // These blocks only ever make an extra-tax row visible. Once shown, a row stays
                // visible even after its total drops back to 0.
                if (bptTotal > 0)
                {
                    BPTTOTAL.Visibility = Visibility.Visible;
                    bpt.Visibility = Visibility.Visible;
                }
                if (feesTotal > 0)
                {
                    FEESTOTAL.Visibility = Visibility.Visible;
                    feest.Visibility = Visibility.Visible;
                }
                if (finalTotal > 0)
                {
                    FINALTOTAL.Visibility = Visibility.Visible;
                    finalt.Visibility = Visibility.Visible;
                }
                if (stampTotal > 0)
                {
                    STAMPTOTAL.Visibility = Visibility.Visible;
                    stap.Visibility = Visibility.Visible;
                }
                if (tax1PreTotal > 0)
                {
                    TAX1PRETOTAL.Visibility = Visibility.Visible;
                    pret.Visibility = Visibility.Visible;
                }

                // The invoice totals are also stored in SessionService, where other code can read
                // them.
                SessionService.tptpay = totaltax;

                SessionService.totax = normalTotalTax;
                var totalTaxReal = bptTotal + feesTotal + stampTotal + finalTotal + tax1PreTotal;
                // Example: net after discount 90.00, tax 13.50, and extra taxes 0.90 give 104.40.
                // Only this rounded figure is turned into words.
                var totalrel = Math.Round(totaldis + normalTotalTax + totalTaxReal, 2, MidpointRounding.AwayFromZero);
                SessionService.totwords = _db.GetAmountInWords(totalrel);
                Totalinword.Text = SessionService.totwords;

                // The same sum is shown here without rounding, formatted with N2. This matches the
                // rounded words figure whenever each addend already has two places.
                InvTotal.Text = (totaldis + normalTotalTax + totalTaxReal).ToString("N2");
                decimal.TryParse(Payamount.Text, out decimal payamount);
                decimal.TryParse(Taxamount.Text, out decimal taxamount);
            }
            catch (Exception ex)
            {

                ErrorToast.Show(ex.Message);
            }

        }

        /// <summary>
        /// Raised for each add, remove, replace or clear on SessionService.ServItem. Totals are
        /// recalculated before the page is rebuilt, so both always reflect the same collection.
        /// </summary>
        private void InvoiceItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            CalculateInvoiceTotals();
            LoadPage();
        }
        #endregion

        #region Invoice Issue Events


        /// <summary>
        /// Parameterless form used by the constructor and the DataContext reset. It always passes
        /// this control's own grid.
        /// </summary>
        private Task NewInvoiceIusse()
        {
            return NewInvoiceIusse(ServItems);
        }
        #endregion

        #region Search Invoice

        private async void ButSearchInv_Click(object sender, RoutedEventArgs e)
        {
            // Show clear button if needed
            BtnClear.Visibility = Visibility.Visible;

            // Validate that invoice number, type, and date are provided before searching
            if (!Validateforsearch())
                return;
            // Prevent issuing invoice for the same seller
            if (Buyertin.Text == SessionService.seller_tin)
            {
                // A buyer TIN equal to the seller's TIN is refused, and the buyer fields are
                // cleared before returning.
                ErrorToast.Show("عفواً لا يمكن اصدار فاتورة لنفس البائع");
                Buyertin.Text = "";
                Buyerarname.Text = "";
                Buyerenname.Text = "";
                Phone.Text = "";
                return;
            }

            // Search by tin only if invoice type is B2B
            if (SessionService.InvoCreateTp == "1")
            {
                if (Buyertin.Text != null)
                {
                    // A result of 1 or 2 fills the form from _db.srbuyer, which the lookup leaves
                    // populated, and is kept in buyer_sh for the save. Any other result only shows
                    // a toast.
                    int bs = _db.BuyerSearchTin(Buyertin.Text);
                    if (bs == 1 || bs == 2)
                    {
                        buyer_sh = bs;
                        Buyerarname.Text = _db.srbuyer.BUYER_NAME;
                        Buyerenname.Text = _db.srbuyer.BUYER_NAME_EN;
                        Buyertin.Text = _db.srbuyer.BUYER_TIN;
                        Phone.Text = _db.srbuyer.PHONE;
                        update_phone.IsEnabled = true;
                      
                    }
                    else
                    {
                        ErrorToast.Show("فضلا يرجى مراجعة مكتب الضرائب");
                    }

                }

            }
            // Search by national Id only if invoice type is B2C
            else if (SessionService.InvoCreateTp == "2")
            {

                if (BuyerNatId.Text != null)
                {
                    // A true result means _db.srbuyer now holds the buyer. The id boxes are then
                    // locked so the loaded buyer cannot be swapped by editing them.
                    bool b = _db.BuyerSearchNat(BuyerNatId.Text);
                    if (b)
                    {
                        Buyerarname.Text = _db.srbuyer.BUYER_NAME;
                        Buyerenname.Text = _db.srbuyer.BUYER_NAME_EN;
                        BuyerNatId.Text = _db.srbuyer.NAT_ID;
                        Phone.Text = _db.srbuyer.PHONE;
                        update_phone.IsEnabled = true;
                        Buyertin.IsEnabled = false;
                        BuyerNatId.IsEnabled = false;
                       
                    }
                    else
                    {
                        update_phone.IsEnabled = false;
                        // An unknown national id opens a registration and search window pre-filled
                        // with the id; the buyer chosen there fills the form.
                        var setrWindow = new BuyerSearchWindow(BuyerNatId.Text);
                        // A dialog closed any way other than with a true result yields null, which
                        // leaves the form unchanged.
                        var rs = setrWindow.ShowDialog() == true ? setrWindow.SelectedBuyer : null;
                        if (rs != null)
                        {
                            Buyerarname.Text = rs.BUYER_NAME;
                            Buyerenname.Text = rs.BUYER_NAME_EN;
                            BuyerNatId.Text = rs.NAT_ID;
                            Phone.Text = rs.PHONE;
                            address.Text = rs.ADDRESS;
                            _db.srbuyer = rs; // the save compares and updates this buyer's phone
                            Buyertin.IsEnabled = false;
                            BuyerNatId.IsEnabled = false;
                        }
                    }
                }
            }

        }
        #endregion

        #region Save Invoice
        //save all invoice
        private async void ButSaveInv_Click(object sender, RoutedEventArgs e)
        {
            // Working totals for the invoice header. All four start at zero and are filled from
            // the summary boxes once validation passes.
            decimal current_total, totalExtraTax, totaltaxamount, discount;
            current_total = totalExtraTax = totaltaxamount = discount = 0;

            string totpay = "";
            ObservableCollection<InvoiceDetail> serv_items = new ObservableCollection<InvoiceDetail>();
            // Store the selected date
            Dictionary<int, List<ExtraRateData>> _item_exrate = new Dictionary<int, List<ExtraRateData>>();
            // get the version of the application
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            // The typed paper number is published to the session before any validation, so it is
            // set even when the save stops early.
            SessionService.Invoice_num = INVOICENO.Text;
            // Every exit from here on hides the spinner. A failed ValidateInvoice does this
            // itself, and other paths call AppSpinner.Hide directly.
            AppSpinner.Show();
            DateTime? invoiceDate = invo_date.SelectedDate;
       
            // Builds the stored invoice number from the picker date, or from the server date if
            // none is picked. See get_invoiceoffline_no for the layout.
            string gen_invo = get_invoiceoffline_no(invoiceDate ?? invoice_date, INVOICENO.Text, SessionService.InvoCreateTp);
            // Must run before confirm_calculate. It fills SessionService.item_ex_rate, and
            // confirm_calculate finds no extra taxes for any SUBCAT that is missing from it.
            GetExtraRateForGridItems();
           

            // Also checks the paper number for duplicates against dateValue. When validation fails
            // it shows the dialog and hides the spinner itself, so this return needs no cleanup.
            var validationResult = await ValidateInvoice();
            if (!validationResult)
            {
                return;
            }
            
            // Forces the grid to re-read item properties that may have changed without a
            // collection notification.
            ServItems.Items.Refresh();
            try
            {
                // Validate invoice number
                if (string.IsNullOrWhiteSpace(INVOICENO.Text))
                {
                    ErrorToast.Show("رقم الفاتورة مطلوب ولا يمكن تركه فارغاً");
                    INVOICENO.Focus();
                    AppSpinner.Hide();
                    return;
                }
                  
                    // Example: BPT 0.90 and the other four extras 0 give totaltaxamount 0.90. With
                    // Taxamount 13.50, totalExtraTax is 14.40. With a net after discount of 90.00,
                    // current_total is 104.40, the same figure CalculateInvoiceTotals shows.
                    totaltaxamount = decimal.Parse(BPTTOTAL.Text) + decimal.Parse(FEESTOTAL.Text) + decimal.Parse(FINALTOTAL.Text) + decimal.Parse(TAX1PRETOTAL.Text) + decimal.Parse(STAMPTOTAL.Text);

                    totalExtraTax = decimal.Parse(Taxamount.Text) + totaltaxamount;

                    discount = decimal.Parse(Payamount_dis.Text);

                    current_total = totalExtraTax + discount;


                    totpay = _db.GetAmountInWords(current_total);

                    // CreateDate reads SelectedDate.Value directly. ValidateInvoice has already
                    // rejected a missing date, so a value is present here.
                    inv = new InvoiceDataModel
                    {
                        INVOICENO = gen_invo,
                        invoice_ref = INVOICENO.Text,
                        Buyertin = Buyertin.Text,
                        Buyerarname = Buyerarname.Text,
                        Buyerenname = Buyerenname.Text,
                        BuyerNatId = BuyerNatId.Text,
                        Sellerids = SessionService.SellerId,
                        Payamount = decimal.Parse(Payamount.Text),
                        Taxamount = decimal.Parse(Taxamount.Text),
                        DisCount = decimal.Parse(Discount.Text),
                        Totaldis = decimal.Parse(Payamount_dis.Text),
                        Userids = SessionService.UserId,
                        IusseStatus = _iuss_off,
                        CreateDate = invo_date.SelectedDate.Value,
                        Phone = Phone.Text,
                        Note = Note.Text,
                        invoiceTypes = SessionService.InvoCreateTp,
                        BPTTOTAL = decimal.Parse(BPTTOTAL.Text),
                        FEESTOTAL = decimal.Parse(FEESTOTAL.Text),
                        FINALTOTAL = decimal.Parse(FINALTOTAL.Text),
                        TAX1PRETOTAL = decimal.Parse(TAX1PRETOTAL.Text),
                        STAMPTOTAL = decimal.Parse(STAMPTOTAL.Text),
                        Total_tax = totalExtraTax,
                        Total_extra_tax = totaltaxamount,
                        Total_invoice = current_total,
                        currency_id = 1,
                        Total_in_word = totpay,
                        App_ver = version
                    };
                  
                    // Captured before any write so that a phone edit can be detected. The
                    // comparison uses the phone held on the last looked-up or selected buyer.
                    string existingPhone = _db.srbuyer.PHONE;
                    if (SessionService.InvoCreateTp == "1")
                    {
                        // buyer_sh 2 from the TIN lookup: the edited phone is put on srbuyer, and
                        // the buyer is added through addBuyerTin when the service flagged it as
                        // new. That call runs on the thread pool and is awaited.
                        if (buyer_sh == 2)
                        {
                            _db.srbuyer.PHONE = Phone.Text;
                            if (_db.newbuyer)
                            {
                                 await Task.Run(() => _db.addBuyerTin(_db.srbuyer));
                            }
                        }
                        else if (buyer_sh == 1 && existingPhone != Phone.Text)
                        {
                            // buyer_sh 1: the phone is updated by TIN only when it differs from
                            // the stored one.
                            _db.update_phone(Phone.Text, _db.srbuyer.BUYER_TIN);

                        }
                    }
                    else if (SessionService.InvoCreateTp == "2")
                    {
                        // For B2C, the phone is keyed by national id instead, again only when it
                        // changed.
                        if (existingPhone != Phone.Text)
                            _db.update_phone(Phone.Text, _db.srbuyer.NAT_ID);
                    }
                    string bs_bntin = Buyertin.Text == null ? "" : Buyertin.Text;
                    if (bs_bntin != null)
                    {
                        // When this lookup returns 1, a buyer record built from the current form
                        // fields, including the address, is added.
                        var resBuyerTin = _db.Buyer_Search_tin_inv(bs_bntin);
                        TelBuyer _buyer = new TelBuyer
                        {
                            BUYER_TIN = bs_bntin,
                            BUYER_NAME = Buyerarname.Text,
                            BUYER_NAME_EN = Buyerenname.Text,
                            NAT_ID = BuyerNatId.Text == null ? "" : BuyerNatId.Text,
                            PHONE = Phone.Text,
                            ADDRESS = address.Text,

                        };
                        if (resBuyerTin == 1)
                        {
                            _db.BuyerAdd(_buyer);
                        }
                    }

                    // Recomputes every line and overwrites inv's tax and extra-tax totals, which
                    // until now came from the on-screen boxes. Total_tax, Total_extra_tax and
                    // Total_invoice keep the screen-derived values.
                    var exrate = SessionService.item_ex_rate;
                    serv_items = confirm_calculate(SessionService.ServItem, exrate);
                    // Compares the recomputed copies with the live items field by field. When they
                    // differ, the save stops here with no message.
                    var is_v = Check_inv_total(serv_items, SessionService.ServItem);
                    if (!is_v)
                    {
                        // Runs the recomputation once more before returning, so the live items
                        // carry the recomputed figures if the user saves again.
                        serv_items = confirm_calculate(SessionService.ServItem, SessionService.item_ex_rate);
                        AppSpinner.Hide();
                        return;
                    }
                    // The live session items, not the recomputed copies, are inserted with the
                    // header. The outcome is read back from _db.isSave.
                    _db.InsertInvoiceWithDetails_offline(inv, SessionService.ServItem);
                    // On success the screen is locked against further edits and offers the print.
                    // When isSave is false, nothing is reported here and the spinner is
                    // hidden after the try block.
                    if (_db.isSave)
                    {
                        // Locks searching, adding items, phone edits and type switching, so the
                        // saved invoice cannot be altered from this screen.
                        Bserach.Visibility = Visibility.Hidden;
                        Bserach_name.Visibility = Visibility.Hidden;
                        additem.IsEnabled = false;
                        update_phone.IsEnabled = false;
                        r_b2b.IsEnabled = false;
                        r_b2c.IsEnabled = false;
                        BtnClear.Visibility = Visibility.Hidden;
                        // The saved invoice is offered for printing; printing then goes home.
                        selected_invoice = new DatabaseService().GetInvoiceByNO(inv.INVOICENO);
                        // The save button is swapped for the print button, and printing uses
                        // selected_invoice fetched just above.
                        PrintInvs.Visibility = Visibility.Visible;
                        CreateInv.Visibility = Visibility.Collapsed;

                        AppSpinner.Hide();
                    }
                
            }
            catch (Exception)
            {
                // Any exception from parsing, the buyer calls or the insert ends here. The save
                // button stays available for another attempt.
                ErrorToast.Show("فشل في حفظ بيانات الفاتورة");
                CreateInv.Visibility = Visibility.Visible;
                AppSpinner.Hide();
            }
            // Cleared on every path, so a later confirm_calculate cannot reuse a model from an
            // earlier attempt.
            inv = null;
            AppSpinner.Hide();
        }
        #endregion

        #region Add Invoice Details
        //modle view reader
        //item details data

        private async void ButaddServ_Click(object sender, RoutedEventArgs e)
        {
            //if invoice number is null can not add item detail
            var validationResult = await Validateforservice();
            // Lines can be added only once the type, paper number, an unused date and number pair,
            // both buyer names and a valid phone are present.
            if (!validationResult)
            {
                return;
            }
            if (Buyertin.Text == SessionService.seller_tin)
            {
                ErrorToast.Show("عفواً لا يمكن اصدار فاتورة لنفس البائع");
                Buyertin.Text = "";
                Buyerarname.Text = "";
                Buyerenname.Text = "";
                Phone.Text = "";
                return;
            }
            try
            {
                // Disabled while the modal dialog is open and re-enabled in finally, so one click
                // cannot open a second dialog.
                additem.IsEnabled = false;
                // Any change the dialog makes to SessionService.ServItem reaches the totals and
                // the grid through InvoiceItems_CollectionChanged.
                InvoiceItemDetail invoice_item = new(_sellerId, Invoice_no, true);
                invoice_item.btn_save.IsEnabled = false;
                if (invoice_item.ShowDialog() == true)
                {
                    CreateInv.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                additem.IsEnabled = true;
                // Runs whether the dialog is confirmed or not, so the extra-tax columns match the
                // lines now shown.
                CheckAndHideColumns();
            }

        }

        private void ServItems_Loaded(object sender, RoutedEventArgs e)
        {
            CheckAndHideColumns();
        }

        /// <summary>
        /// Looks only at the items bound to the grid, which is the current page. A column is
        /// collapsed when every line on that page has zero in its amount. An empty page leaves
        /// every column as it was.
        /// </summary>
        private void CheckAndHideColumns()
        {
            // Get current items source from the grid
            var itemsSource = ServItems.ItemsSource as System.Collections.IEnumerable;
            // If there are no items, do nothing and return
            if (itemsSource != null)
            {
                // Convert items to list for easy checking
                var items = itemsSource.Cast<object>().ToList();

                if (items.Any())
                {

                    // Check if all items have STAMPAMOUNT = 0
                    bool allStampZero = items.All(item => ((dynamic)item).STAMPAMOUNT == 0);

                    // Check if all items have BPTAMOUNT = 0
                    bool allBPTZero = items.All(item => ((dynamic)item).BPTAMOUNT == 0);

                    // Check if all items have FEESAMOUNT = 0
                    bool allFEESZero = items.All(item => ((dynamic)item).FEESAMOUNT == 0);

                    // Check if all items have FINALAMOUNT = 0
                    bool allFinalZero = items.All(item => ((dynamic)item).FINALAMOUNT == 0);

                    // Check if all items have TAX1PREAMOUNT = 0
                    bool allTAX1PREZero = items.All(item => ((dynamic)item).TAX1PREAMOUNT == 0);

                    // Hide StampAmount column if all items are 0
                    StampAmount.Visibility = allStampZero ? Visibility.Collapsed : Visibility.Visible;

                    // Hide BPTAmount column if all items are 0
                    bptg.Visibility = allBPTZero ? Visibility.Collapsed : Visibility.Visible;

                    // Hide FEESAmount column if all items are 0
                    feesg.Visibility = allFEESZero ? Visibility.Collapsed : Visibility.Visible;

                    // Hide FinalAmount column if all items are 0
                    finalg.Visibility = allFinalZero ? Visibility.Collapsed : Visibility.Visible;

                    // Hide TAX1PREAmount column if all items are 0
                    preg.Visibility = allTAX1PREZero ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type T whose
        /// Name matches. It returns null when there is none.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject obj, string name) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T tChild && (child as FrameworkElement).Name == name)
                {
                    return tChild;
                }

                T result = FindVisualChild<T>(child, name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private void HideButtonsInRow(int rowIndex)
        {
            // ContainerFromIndex returns null for a row that has not been generated, such as one
            // scrolled out under virtualization, so nothing is hidden for such a row.
            DataGridRow row = (DataGridRow)ServItems.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            if (row != null)
            {
                var deleteButton = FindVisualChild<ToggleButton>(row, "Bdelitem");
                if (deleteButton != null)
                {
                    deleteButton.Visibility = Visibility.Collapsed;
                }

                var updateButton = FindVisualChild<ToggleButton>(row, "Bupitem");
                if (updateButton != null)
                {
                    updateButton.Visibility = Visibility.Collapsed;
                }
            }
        }
        #endregion

        #region Validate 
        /// <summary>
        /// Validate the all fealds are filled before search.
        /// يتحقق من أن الحقول المطلوبة ممتلئة
        /// </summary>
        /// <returns></returns>
        private bool Validateforsearch()
        {
            // Lighter check used before a buyer search. It needs only an invoice type, a paper
            // number from whichever number box is visible, and date text. Every failure is
            // collected and shown together in one dialog.
            var errors = new List<string>();
            bool isValid = true;

            // 1. نوع الفاتورة
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false)
            {
                errors.Add("يجب  نوع الفاتورة (B2B أو B2C).");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(InvoiceTypeBorder);
            }

            // 2. رقم الفاتورة
            if (string.IsNullOrWhiteSpace(INVOICENO.Visibility == Visibility.Visible ? INVOICENO.Text : INVOICENO2.Text))
            {
               
                // Only the box that is currently visible is highlighted, because INVOICENO and
                // INVOICENO2 are shown one at a time.
                errors.Add("رقم الفاتورة مطلوب.");
                isValid = false;

                if (INVOICENO.Visibility == Visibility.Visible)
                {
                    ValidationUIHandler.HighlightInvalid(INVOICENO);
                }
                else
                {
                    ValidationUIHandler.HighlightInvalid(INVOICENO2);
                }
            }
            else
            {
                if (INVOICENO.Visibility == Visibility.Visible)
                {
                    ValidationUIHandler.ClearHighlight(INVOICENO);
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(INVOICENO2);
                }
            }

            // 3. تاريخ الفاتورة
            if (string.IsNullOrWhiteSpace(invo_date.Text))
            {
                
                errors.Add("التاريخ مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(invo_date);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(invo_date);
            }
            // Show error dialog if there are validation errors
            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return isValid;

        }




        /// <summary>
        /// Validate the all fealds are filled before add invoice detail.
        /// يتحقق من أن الحقول المطلوبة ممتلئة
        /// </summary>
        /// <returns></returns>
        private async Task<bool> Validateforservice()
        {
            // Gate for opening the item dialog. It repeats the search checks, adds the duplicate
            // lookup, buyer names and phone format, and collects every failure before showing them
            // once.
            var errors = new List<string>();
            bool isValid = true;
            string invNo;
            // 1. نوع الفاتورة
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false)
            {
                errors.Add("يجب اختيار نوع  الفاتورة (B2B أو B2C).");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(InvoiceTypeBorder);
            }

            // 2. رقم الفاتورة

            invNo = INVOICENO.Visibility == Visibility.Visible ? INVOICENO.Text : INVOICENO2.Text;
            if (string.IsNullOrWhiteSpace(invNo))
            {
                errors.Add("رقم الفاتورة مطلوب.");
                isValid = false;

                if (INVOICENO.Visibility == Visibility.Visible)
                {
                    ValidationUIHandler.HighlightInvalid(INVOICENO);

                }
                else


                {
                    ValidationUIHandler.HighlightInvalid(INVOICENO2);
                }
            }
            else
            {
                if (INVOICENO.Visibility == Visibility.Visible)
                {
                    ValidationUIHandler.ClearHighlight(INVOICENO);
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(INVOICENO2);
                }
            }
            // The duplicate lookup below uses INVOICENO's text, while the emptiness check above
            // uses whichever number box is visible.
            string inv_no = INVOICENO.Text;
            // 3. تاريخ الفاتورة
            if (!string.IsNullOrEmpty(invNo))
            {
                if (invo_date.SelectedDate != null)
                {
                    // The database query runs on the thread pool, which keeps the UI responsive.
                    // Execution resumes on the UI thread after the await to touch controls.
                    var invrow = await Task.Run(() =>
            {
                return _db.check_invoice_offline(SessionService.SellerId, SessionService.InvoCreateTp, inv_no, dateValue);
            });
                    if (invrow > 0) // Returns true if exists
                    {

                        isValid = false; errors.Add("هذه الفاتورة مدخلة مسبقاً");
                        ValidationUIHandler.HighlightInvalid(INVOICENO); // Highlight fields red
                        Dispatcher.BeginInvoke(new Action(() => INVOICENO.Focus()));
                    }
                    else
                    {
                        ValidationUIHandler.ClearHighlight(INVOICENO);
                    }
                }
            }
            if (!string.IsNullOrEmpty(invNo))
            {
                if (invo_date.SelectedDate == null)
                {
                    isValid = false;
                    errors.Add("فضلا ادخل تاريخ الفاتورة");
                    invo_date.Focus();

                }
            }


            // Checks the picker's text rather than SelectedDate. An empty text adds "date
            // required" alongside the SelectedDate check above.
            if (string.IsNullOrWhiteSpace(invo_date.Text))
            {
                errors.Add("التاريخ مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(invo_date);
            }

            // 5. اسم العميل
            if (string.IsNullOrWhiteSpace(Buyerarname.Text))
            {
                errors.Add("الاسم العربي للعميل مطلوب.");
                ValidationUIHandler.HighlightInvalid(Buyerarname);
                isValid = false;
                // Focus is deferred at Background priority so it runs after the current handler
                // finishes. When several fields fail, the queued calls run in order, and the last
                // one decides where focus ends up.
                Dispatcher.InvokeAsync(() => {
                    Buyerarname.Focus();
                    Buyerarname.SelectAll();

                }, System.Windows.Threading.DispatcherPriority.Background);

            }
            else
                ValidationUIHandler.ClearHighlight(Buyerarname);

            // 6. اسم العميل باللغة الانجليزية
            if (string.IsNullOrWhiteSpace(Buyerenname.Text))
            {
                errors.Add("الاسم الانجليزي للعميل مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Buyerenname);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Buyerenname.Focus();
                    Buyerenname.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
                ValidationUIHandler.ClearHighlight(Buyerenname);

            // 7. رقم الهاتف
            if (!validate_form())
            {
                errors.Add("رقم الهاتف يجب أن يبدا 0 ويحتوي على 10 أرقام فقط");
                isValid = false;

                ValidationUIHandler.HighlightInvalid(Phone);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Phone.Focus();
                    Phone.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
                ValidationUIHandler.ClearHighlight(Phone);

            // Show error dialog if there are errors
            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return isValid;
        }

        /// <summary>
        /// Full check before saving. It covers at least one line, type, number, duplicate, date,
        /// buyer names, phone, and a national id or TIN of the right length. It also checks that
        /// every summary box parses, with positive amounts and non-negative taxes and discount.
        /// </summary>
        private async Task<bool> ValidateInvoice()
        {
            var errors = new List<string>();
            bool isValid = true;
            // كل الادارج مهما كان نوعها هي الاساس في الفاتورة
            if (SessionService.ServItem == null || SessionService.ServItem.Count == 0)
            {
                // The lines are the basis of the invoice, so an empty or missing collection fails
                // regardless of the header fields.
                errors.Add(" إضافة سلعة أو خدمة واحدة على الأقل");
                ValidationUIHandler.HighlightInvalid(ServItems);
                isValid = false;
            }
            else
            {
                ValidationUIHandler.ClearHighlight(ServItems);
            }
            // 1. نوع الفاتورة
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false)
            {
                errors.Add("يجب اختيار  الفاتورة (B2B أو B2C).");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
                isValid = false;
            }
            else
            {
                ValidationUIHandler.ClearHighlight(InvoiceTypeBorder);
            }
            // 2. رقم الفاتورة
            string invNo = INVOICENO.Visibility == Visibility.Visible ? INVOICENO.Text : INVOICENO2.Text;
            if (string.IsNullOrWhiteSpace(invNo))
            {
                errors.Add("رقم الفاتورة مطلوب.");
                isValid = false;

                if (INVOICENO.Visibility == Visibility.Visible)
                {
                    ValidationUIHandler.HighlightInvalid(INVOICENO);

                }
                else


                {
                    ValidationUIHandler.HighlightInvalid(INVOICENO2);
                }

            }
            else
            {
                if (INVOICENO.Visibility == Visibility.Visible)
                {
                    ValidationUIHandler.ClearHighlight(INVOICENO);
                }

                else
                {
                    ValidationUIHandler.ClearHighlight(INVOICENO2);
                }

            }

            // 3. تاريخ الفاتورة
            if (!string.IsNullOrEmpty(invNo))
            {
                if (invo_date.SelectedDate != null)
                {
                    // Here the lookup uses invNo from the visible box, checked against the date in
                    // dateValue.
                    var invrow = await Task.Run(() =>
            {
                return _db.check_invoice_offline(SessionService.SellerId, SessionService.InvoCreateTp, invNo, dateValue);
            });
                    // A positive row count means this seller has already stored this paper
                    // number.
                    if (invrow > 0) // Returns true if exists
                    {

                        isValid = false; errors.Add("هذه الفاتورة مدخلة مسبقاً");
                        ValidationUIHandler.HighlightInvalid(INVOICENO); // Highlight fields red
                        Dispatcher.BeginInvoke(new Action(() => INVOICENO.Focus()));
                    }
                    else
                    {
                        ValidationUIHandler.ClearHighlight(INVOICENO);
                    }
                }
            }
            if (!string.IsNullOrEmpty(invNo))
            {
                if (invo_date.SelectedDate == null)
                {
                    isValid = false;
                    errors.Add("فضلا ادخل تاريخ الفاتورة");
                    invo_date.Focus();

                }
            }


            if (string.IsNullOrWhiteSpace(invo_date.Text))
            {
                errors.Add("التاريخ مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(invo_date);
            }
            else
                ValidationUIHandler.ClearHighlight(invo_date);

            // 5. اسم العميل
            if (string.IsNullOrWhiteSpace(Buyerarname.Text))
            {
                errors.Add("الاسم العربي للعميل مطلوب.");
                ValidationUIHandler.HighlightInvalid(Buyerarname);
                isValid = false;
                Dispatcher.InvokeAsync(() => {
                    Buyerarname.Focus();
                    Buyerarname.SelectAll();

                }, System.Windows.Threading.DispatcherPriority.Background);

            }
            else
                ValidationUIHandler.ClearHighlight(Buyerarname);

            // 6. اسم العميل باللغة الانجليزية
            if (string.IsNullOrWhiteSpace(Buyerenname.Text))
            {
                errors.Add("الاسم الانجليزي للعميل مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Buyerenname);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Buyerenname.Focus();
                    Buyerenname.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
                ValidationUIHandler.ClearHighlight(Buyerenname);

            // 7. رقم الهاتف
            if (!validate_form())
            {
                errors.Add("رقم الهاتف يجب أن يبدا 0 ويحتوي على 10 أرقام فقط");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Phone);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Phone.Focus();
                    Phone.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
                ValidationUIHandler.ClearHighlight(Phone);

            // Check TaxAmount
            if (!decimal.TryParse(Taxamount.Text, out decimal taxAmount) || taxAmount < 0)
            {
                errors.Add("قيمة الضريبة يجب أن تكون موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Taxamount);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Taxamount.Focus();
                    Taxamount.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Taxamount);
            }
            if (r_b2c.IsChecked == true)
            {
                // B2C needs a national id of exactly 11 digits. For example, a 10-digit or partly
                // letter value fails, and the highlight and focus go to BuyerNatId.
                if (string.IsNullOrWhiteSpace(BuyerNatId.Text) || !BuyerNatId.Text.All(char.IsDigit) || BuyerNatId.Text.Length != 11)
                {

                    errors.Add("الرقم الوطني يجب أن يحتوي على 11 أرقام فقط");
                    isValid = false;
                    ValidationUIHandler.HighlightInvalid(BuyerNatId);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BuyerNatId.Focus();
                        BuyerNatId.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                    ValidationUIHandler.ClearHighlight(BuyerNatId);
            }

            else if (r_b2b.IsChecked == true)
            {

                // B2B needs a TIN of exactly 12 digits. The check applies only when the B2B radio
                // is the one checked.
                if (string.IsNullOrWhiteSpace(Buyertin.Text) || !Buyertin.Text.All(char.IsDigit) || Buyertin.Text.Length != 12)
                {
                    errors.Add("الرقم التعريفي يجب أن يحتوي على 12 أرقام فقط");
                    isValid = false;
                    ValidationUIHandler.HighlightInvalid(Buyertin);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Buyertin.Focus();
                        Buyertin.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                    ValidationUIHandler.ClearHighlight(Buyertin);
            }




            // Check Payamount
            if (!decimal.TryParse(Payamount.Text, out decimal payamount) || payamount <= 0)
            {
                // The gross amount and the net after discount must both be above zero. The
                // discount and each tax total may be zero but not negative.
                errors.Add("المبلغ الإجمالي يجب أن يكون أكبر من صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Payamount);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Payamount.Focus();
                    Payamount.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Payamount);
            }

            // Check Payamount_dis
            if (!decimal.TryParse(Payamount_dis.Text, out decimal payamountDis) || payamountDis <= 0)
            {
                errors.Add(" الإجمالي بعد الخصم يجب أن يكون أكبر من صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Payamount_dis);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Payamount_dis.Focus();
                    Payamount_dis.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Payamount_dis);
            }

            // Check Discount
            if (!decimal.TryParse(Discount.Text, out decimal discount) || discount < 0)
            {
                errors.Add(" قيمة الخصم يجب أن يكون أكبر من او تساوي صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Discount);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Discount.Focus();
                    Discount.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Discount);
            }

            // Check BPTTOTAL
            if (!decimal.TryParse(BPTTOTAL.Text, out decimal bptTotal) || bptTotal < 0)
            {
                errors.Add("اجمالي ارباح الاعمال يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(BPTTOTAL);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    BPTTOTAL.Focus();
                    BPTTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(BPTTOTAL);
            }

            // Check FEESTOTAL
            if (!decimal.TryParse(FEESTOTAL.Text, out decimal feesTotal) || feesTotal < 0)
            {
                errors.Add("اجمالي الرسوم يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(FEESTOTAL);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FEESTOTAL.Focus();
                    FEESTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(FEESTOTAL);
            }

            // Check FINALTOTAL
            if (!decimal.TryParse(FINALTOTAL.Text, out decimal finalTotal) || finalTotal < 0)
            {
                errors.Add("اجمالي الضريبة النهائية يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(FINALTOTAL);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FINALTOTAL.Focus();
                    FINALTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(FINALTOTAL);
            }

            // Check STAMPTOTAL
            if (!decimal.TryParse(STAMPTOTAL.Text, out decimal stampTotal) || stampTotal < 0)
            {
                errors.Add("اجمالي الدمغة يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(STAMPTOTAL);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    STAMPTOTAL.Focus();
                    STAMPTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(STAMPTOTAL);
            }

            // Check TAX1PRETOTAL
            if (!decimal.TryParse(TAX1PRETOTAL.Text, out decimal tax1PreTotal) || tax1PreTotal < 0)
            {
                errors.Add("اجمالي 1% يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TAX1PRETOTAL);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TAX1PRETOTAL.Focus();
                    TAX1PRETOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TAX1PRETOTAL);
            }

            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
                // Hidden here because ButSaveInv_Click shows the spinner before calling this and
                // returns without hiding it when validation fails.
                AppSpinner.Hide();
            }
            return isValid;
        }

        #endregion

        //create new invoice
        #region Create New Invoice
        private async Task NewInvoiceIusse(DataGrid servItems)
        {
            // Resets the screen for a new invoice. The items are emptied, which raises
            // CollectionChanged and so zeroes the totals. The typed number box is shown, and the
            // type radios are set from SessionService.InvoiceTpye.
            var date = SessionService.ItemIsup;
            SessionService.ServItem.Clear();
            INVOICENO.Visibility = Visibility.Visible;
            INVOICENO2.Visibility = Visibility.Hidden;
            CreateInv.Visibility = Visibility.Collapsed;
            CreateInv.Visibility = Visibility.Visible;
            CreateInv.IsEnabled = true;
            servItems.Visibility = Visibility.Visible;
            additem.Visibility = Visibility.Visible;
            additem.IsEnabled = true;
            r_b2b.IsEnabled = true;
            r_b2c.IsEnabled = true;
            var inv_type = SessionService.InvoiceTpye;
            INVOICENO.Text = string.Empty;
            INVOICENO.Text = string.Empty;

            // "1" forces B2B with the TIN box, and "2" forces B2C with the national id box. "3"
            // enables both radios, checks neither, and hides both id boxes until the user picks
            // one.
            if (SessionService.InvoiceTpye == "1")
            {
                r_b2b.IsEnabled = true;
                r_b2c.IsEnabled = false;
                r_b2b.IsChecked = true;
                Buyertin.Visibility = Visibility.Visible;
                BuyerTinLab.Visibility = Visibility.Visible;
                BuyerNatId.Visibility = Visibility.Collapsed;
                BuyerNatLab.Visibility = Visibility.Collapsed;
            }
            else if (SessionService.InvoiceTpye == "2")
            {
                r_b2b.IsEnabled = false;
                r_b2c.IsEnabled = true;
                r_b2c.IsChecked = true;
                Buyertin.Visibility = Visibility.Collapsed;
                BuyerTinLab.Visibility = Visibility.Collapsed;
                BuyerNatId.Visibility = Visibility.Visible;
                BuyerNatLab.Visibility = Visibility.Visible;
            }
            else if (SessionService.InvoiceTpye == "3")
            {
                r_b2b.IsEnabled = true;
                r_b2c.IsEnabled = true;
                Buyertin.Visibility = Visibility.Collapsed;
                BuyerTinLab.Visibility = Visibility.Collapsed;
                BuyerNatId.Visibility = Visibility.Collapsed;
                BuyerNatLab.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        #region UI Events
        //changing inv_type
        private async void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            string last_inv_no = "";


            // Switching type discards everything entered, including all lines, because clear_form
            // empties SessionService.ServItem.
            clear_form();
            CreateInv.IsEnabled = true;
            CreateInv.Visibility = Visibility.Visible;
            PrintInvs.Visibility = Visibility.Collapsed;
            additem.IsEnabled = true;
            Bserach_name.IsEnabled = true;


            Bserach_name.Visibility = Visibility.Visible;
            if (r_b2b.IsChecked == true)
            {
                // The B2B radio's Tag is stored in inv_t_checked.
                inv_t_checked = ((FrameworkElement)r_b2b).Tag.ToString();
                string sInvt = "1";
                INVOICENO.IsEnabled = true;
                INVOICENO2.IsEnabled = true;
                invo_date.IsEnabled = true;
                INVOICENO.Focus();
                INVOICENO2.Focus();
                Buyertin.IsEnabled = true;
                INVOICENO.Text = string.Empty;
               
                Invoice_no = last_inv_no;

                // InvoCreateTp drives the buyer search branch, the duplicate lookups, the stored
                // invoice number and the invoiceTypes saved with the invoice.
                SessionService.InvoCreateTp = sInvt;

            

                Buyertin.Visibility = Visibility.Visible;
                BuyerTinLab.Visibility = Visibility.Visible;
                BuyerNatId.Visibility = Visibility.Collapsed;
                BuyerNatLab.Visibility = Visibility.Collapsed;
            }
            else if (r_b2c.IsChecked == true)
            {
                
                INVOICENO.IsEnabled = true;
                INVOICENO2.IsEnabled = true;
                invo_date.IsEnabled = true;
                INVOICENO.Focus();
                INVOICENO2.Focus();
                BuyerNatId.IsEnabled = true;
                string sInvt = "2";
                INVOICENO.Text = string.Empty;

                Invoice_no = last_inv_no;

                // B2C sets type "2" and swaps the visible id box from TIN to national id.
                SessionService.InvoCreateTp = sInvt;

                Buyertin.Visibility = Visibility.Collapsed;
                BuyerTinLab.Visibility = Visibility.Collapsed;
                BuyerNatId.Visibility = Visibility.Visible;
                BuyerNatLab.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region Delete and Update Buttons


        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            {
                //جلب العنصر المرتبط بالزر
                var button = sender as ToggleButton;
                // The row's InvoiceDetail comes from the button's DataContext, which the grid row
                // supplies.
                var row = button?.DataContext as InvoiceDetail;

                //التحقق من أن العنصر المراد حذفه موجود
                if (row != null)
                {
                    bool result = ConfirmDialog.Show(" هل تريد حذف السلعة/ الخدمة المضافة");

                    if (result == false)
                    {
                        return;
                    }
                    // Removing from the session collection, not the paged copy, raises
                    // CollectionChanged, which recalculates the totals and rebuilds the page.
                    SessionService.ServItem.Remove(row); // حذف العنصر من المجموعة 
                }
            }
        }
        #endregion

        #region Calculate Summery

        private async void Discount_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty box means zero discount. Non-numeric text leaves the amounts as they are.
            decimal dis = 0;
            // TryParse sets dis to 0 when it fails, so the early return is what keeps non-numeric
            // text from being treated as zero.
            if (!string.IsNullOrWhiteSpace(Discount.Text) && !decimal.TryParse(Discount.Text, out dis))
                return;
            decimal total = decimal.Parse(Payamount.Text);
            Payamount_dis.Text = total.ToString("N2");
            Payamount_dis.Text = (total - dis).ToString("N2");
            // Example: Payamount 150.00, discount 10 and tax 21.00 give a net of 140.00 and an
            // invoice total of 161.00. Extra taxes are not included in this figure.
            InvTotal.Text = ((total - dis) + decimal.Parse(Taxamount.Text)).ToString("N2");
            Totalinword.Text = _db.GetAmountInWords((total - dis) + decimal.Parse(Taxamount.Text));
        }

        private void Discount_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Skipped while the view model is in display mode. Otherwise every keystroke
                // recomputes the net, the total and the words.
                if (!inv_model.is_display)
                {

                    if (!decimal.TryParse(Discount.Text, out decimal discount))
                    {
                        discount = 0;
                    }
                    if (!decimal.TryParse(Payamount.Text, out decimal payment))
                    {
                        // If parsing fails, exit
                        return;
                    }
                    if (!decimal.TryParse(Taxamount.Text, out decimal tax))
                    {
                        tax = 0;
                    }

                    // Calculation
                    var partialTotal = payment - discount;
                    // F2 has no group separators, unlike the N2 used by CalculateInvoiceTotals.
                    // Example: payment 1500, discount 100 gives "1400.00".
                    Payamount_dis.Text = partialTotal.ToString("F2");
                    var finalTotal = partialTotal + tax;

                    // UI Update
                    InvTotal.Text = (partialTotal + tax).ToString("F2");
                    string totwords = _db.GetAmountInWords(finalTotal).ToString();
                    Totalinword.Text = totwords;
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }
        #endregion

        #region Update Item Details


        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            bool single = true;
            // Get the toggle button from the event sender
            var toggleButton = sender as ToggleButton;
            // Opens the line editor as a non-modal window, passing the line's current position in
            // SessionService.ServItem. The position is -1 if the line is no longer in the
            // collection.
            if (toggleButton?.DataContext is InvoiceDetail invoiceDetail)
            {
                try
                {
                    // Store current invoice type
                    var inv_ty = SessionService.InvoiceTpye;

                    // Find the index of the selected invoice detail
                    int index = SessionService.ServItem.IndexOf(invoiceDetail);

                    // Create invoice item detail window with existing data
                    InvoiceItemDetail invoice_item = new(_sellerId, inv_ty, invoiceDetail, index, single);

                    // Open the window
                    invoice_item.Show();
                }
                catch (Exception ex)
                {
                    ErrorToast.Show(ex.Message);
                }
            }
        }

        #endregion

        #region Date and Invoice Validation
        /// <summary>
        /// A future date is reset to the server date, and a toast is shown. dateValue, and the
        /// duplicate lookup when an invoice number is typed, then take the date the picker shows.
        /// </summary>
        private async void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // The picker date is kept when it is not after the server date. A later date is
            // replaced by the server date before dateValue is set.
            DateTime? selectedDate = invo_date.SelectedDate;  // Get the selected date
            string invoiceNo = INVOICENO.Text;
            if (selectedDate.HasValue && !string.IsNullOrEmpty(invoiceNo))
            {
                var invo_date1 = selectedDate.Value.ToString("D");
                // The comparison uses the Date part of both values. Example: the server day itself
                // is accepted, and the next day is reset.
                if (selectedDate.Value.Date > invoice_date.Date)
                {
                    invo_date.SelectedDate = invoice_date;
                    ErrorToast.Show("فضلا التاريخ يجب ان لا يتعدى تاريخ اليوم");
                }
                DateTime selectedDateOnly = invo_date.SelectedDate.Value.Date;
                // dateValue is the date every duplicate check uses.
                dateValue = selectedDateOnly;
                // With a number already typed, a date change checks the seller, type, number and
                // date combination again. A positive count marks invo_exist and highlights the
                // number box.
                var invrow = await Task.Run(() =>
            {
                return _db.check_invoice_offline(SessionService.SellerId, SessionService.InvoCreateTp, invoiceNo, dateValue);
            });
                if (invrow > 0) // Returns true if exists
                {

                    invo_exist = true;
                    ErrorToast.Show("هذه الفاتورة مدخلة مسبقاً");
                    INVOICENO.BorderBrush = Brushes.Red;              // Highlight fields red
                    INVOICENO.BorderThickness = new Thickness(2);
                    Dispatcher.BeginInvoke(new Action(() => INVOICENO.Focus()));
                    return;
                }
            }
            else if (selectedDate.HasValue)
            {
                // With no number typed, invo_exist is cleared, so only the date is clamped and
                // stored, and no lookup runs.
                invo_exist = false;
                var invo_date1 = selectedDate.Value.ToString("d");
                if (selectedDate.Value.Date > invoice_date.Date)
                {
                    invo_date.SelectedDate = invoice_date;
                    ErrorToast.Show("فضلا التاريخ يجب ان لا يتعدى تاريخ اليوم");
                }
                DateTime selectedDateOnly = invo_date.SelectedDate.Value.Date;
                dateValue = selectedDateOnly;

                if (invo_exist)
                {
                    ErrorToast.Show("هذه الفاتورة مدخلة مسبقاً");
                    INVOICENO.BorderBrush = Brushes.Red;              // Highlight fields red
                    INVOICENO.BorderThickness = new Thickness(2);
                    Dispatcher.BeginInvoke(new Action(() => INVOICENO.Focus()));
                    return;
                }
            }
            else
            {
                // Reached when the picker has no date at all.
                ErrorToast.Show("يجب إدخال رقم الفاتورة وتاريخ الاصدار اولاً");
            }

        }
        #endregion

        #region Buyer TextChanged

        private void BuyerNatId_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The search button is shown and enabled only for exactly 11 digits. Any other text
            // hides it.
            var per = !string.IsNullOrWhiteSpace(BuyerNatId.Text)
                  && BuyerNatId.Text.Length == 11
                  && BuyerNatId.Text.All(char.IsDigit);
            Bserach.IsEnabled = per;
            Bserach.Visibility = per ? Visibility.Visible : Visibility.Hidden;
        }

        private void Buyertin_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The TIN counterpart, which needs exactly 12 digits.
            var per = !string.IsNullOrWhiteSpace(Buyertin.Text) &&
                      Buyertin.Text.Length == 12 && Buyertin.Text.All(char.IsDigit);

            Bserach.IsEnabled = per;
            Bserach.Visibility = per ? Visibility.Visible : Visibility.Hidden;
        }
        #endregion
        private void ButExitInv_Click(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// An empty national id falls back to the TIN, as in Button_Click, so a B2B buyer is found
        /// by its TIN. Each valid 10-digit phone is written to the database immediately.
        /// </summary>
        private void Phone_TextChanged(object sender, TextChangedEventArgs e)
        {
            string phone = Phone.Text;
            // The phone is keyed by national id when one is present, otherwise by TIN.
            string tin = string.IsNullOrWhiteSpace(BuyerNatId?.Text) ? Buyertin.Text : BuyerNatId.Text;
            // This check accepts any ten digits. validate_form, used on save, also requires a
            // leading 0.
            if (Phone.Text.Length != 10 || !Phone.Text.All(char.IsDigit))
            {
                PhoneEr.Visibility = Visibility.Visible;
                Phone.BorderBrush = Brushes.Red;
                Phone.Focus();

            }
            else
            {
                phone = Phone.Text;
                PhoneEr.Visibility = Visibility.Hidden;
                Phone.BorderBrush = Brushes.Green;
                // Each valid entry writes straight to the database, before and independently of
                // any invoice save.
                _db.update_phone(phone, tin);

            }
        }

        #region Invoice No Validations
        private void InvoiceNo_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty number is highlighted and focus is kept in the box. The type check below
            // runs in either case.
            if (string.IsNullOrEmpty(INVOICENO.Text))
            {
                ValidationUIHandler.HighlightInvalid(INVOICENO);
                INVOICENO.Focus();  // Return focus to the TextBox
            }
            // Return early if no invoice type is selected
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false )
            {
                ErrorToast.Show("يجب اختيار نوع الفاتورة (B2B أو B2C).");
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
                return;

            }
        }

        private async void INVOICENO_TextChanged(object sender, TextChangedEventArgs e)
        {
            string invn = "";
            // Clearing the box, as clear_form does, also lands here, which highlights and focuses
            // the number box.
            if (string.IsNullOrEmpty(INVOICENO.Text))
            {
                ValidationUIHandler.HighlightInvalid(INVOICENO);
                INVOICENO.Focus();  // Return focus to the TextBox
            }
            // Warn if no invoice type is selected
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false )
            {
                ErrorToast.Show("يجب اختيار نوع الفاتورة  (B2B أو B2C).");
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
            }

            if (!string.IsNullOrEmpty(INVOICENO.Text))
            {
                invn = INVOICENO.Text;

                // A lookup runs for each text change, using the current dateValue. Each lookup
                // posts its own toast when the number is already stored.
                var invrow = await Task.Run(() =>
            {
                return _db.check_invoice_offline(SessionService.SellerId, SessionService.InvoCreateTp, invn, dateValue);
            });
                if (invrow > 0) // Returns true if exists
                {

                    ErrorToast.Show("هذه الفاتورة مدخلة مسبقاً");
                    INVOICENO.BorderBrush = Brushes.Red;              // Highlight fields red
                    INVOICENO.BorderThickness = new Thickness(2);
                    Dispatcher.BeginInvoke(new Action(() => INVOICENO.Focus()));
                }
            }


        }
        #endregion

        // validation
        #region Validation
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that contains a non-digit, so only digits reach the box.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        ///it return true if phone number start with 0 and is ten number
        ///يتحقق من شكل الهاتف
        /// </summary>
        private bool validate_form()
        {
            // Exactly ten characters, starting with 0 and followed by nine digits. Spaces or
            // dashes fail it.
            string phonePattern = @"^0\d{9}$";
            if (!Regex.IsMatch(Phone.Text, phonePattern))
            {

                ValidationUIHandler.HighlightInvalid(Phone);
                return false;
            }
            return true;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {

            string phone = Phone.Text;
            // Same keying as Phone_TextChanged: national id first, otherwise TIN.
            string tin = string.IsNullOrWhiteSpace(BuyerNatId.Text) == true ? Buyertin.Text : BuyerNatId.Text;

            if ((validate_form()))
            {
                // The success toast appears only when update_phone reports true. A false result
                // shows nothing.
                if (_db.update_phone(phone, tin))
                {

                    SuccessToast.Show("تم تحديث رقم الهاتف بنجاح");
                }

            }
            else
            {
                ErrorToast.Show("رقم الهاتف يجب أن يبدا 0 ويحتوي على 10 أرقام فقط");
                Phone.Focus();
            }



        }
        #endregion

        /// <summary>
        /// Resets every header box and the summary boxes to "0.00". Clearing
        /// SessionService.ServItem raises CollectionChanged, so the totals and the grid recompute
        /// from an empty list.
        /// </summary>
        public void clear_form()
        {
            INVOICENO.Text = "";
            INVOICENO2.Text = "";
            Buyerarname.Text = "";
            Buyerenname.Text = "";
            Buyertin.Text = "";
            BuyerNatId.Text = "";
            Phone.Text = "";
            Note.Text = "";
            Payamount.Text = "0.00";
            Taxamount.Text = "0.00";
            Discount.Text = "0.00";
            Payamount_dis.Text = "0.00";
            BPTTOTAL.Text = "0.00";
            FEESTOTAL.Text = "0.00";
            FINALTOTAL.Text = "0.00";
            TAX1PRETOTAL.Text = "0.00";
            STAMPTOTAL.Text = "0.00";
            SessionService.ServItem.Clear();
        }

        private void INVOICENO2_KeyDown(object sender, KeyEventArgs e)
        {
            // Tab and Enter are marked handled so normal focus movement does not run. The date
            // picker is opened instead, making it the next step after the number.
            if (e.Key == Key.Tab || e.Key == Key.Enter)
            {
                e.Handled = true; // منع النظام من التقاط الحدث للتنقل
                invo_date.IsEnabled = true; // يفعل DatePicker
                invo_date.IsDropDownOpen = true; // يفتح التقويم تلقائياً
                invo_date.Focus(); // يذهب إلى DatePicker
            }
        }

        private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Allows digits and hyphens to be typed. Phone_TextChanged and validate_form then
            // reject any hyphen.
            Regex regex = new Regex("[^0-9-]+");
            e.Handled = regex.IsMatch(e.Text);
        }


        /// <summary>
        /// Recomputes every line from its price, quantity, discount and rates, independently of the
        /// values the item dialog stored. It returns new InvoiceDetail copies and also writes the
        /// recomputed figures back into an input item when any of them differs.
        /// It assigns the invoice-level tax totals to inv, so inv must already be built before this
        /// is called.
        /// </summary>
        private ObservableCollection<InvoiceDetail> confirm_calculate(ObservableCollection<InvoiceDetail> inv_items, Dictionary<int, List<ExtraRateData>> Item_exrate)
        {
            // Invoice-wide sums, accumulated across all lines and written into inv once the loop
            // ends.
            decimal totalbpt = 0;
            decimal totalfee = 0;
            decimal totalfinal = 0;
            decimal total_stamp = 0;
            decimal ttax1pre = 0;
            decimal amount = 0;
            decimal discount = 0;
            decimal totaltaxamount = 0;
            decimal taxRate = 0;
            decimal taxTotal = 0;
            decimal bpt = 0, fee = 0, final = 0, stamp = 0;
            decimal tax1 = 0;
            int subcat = 0;

            List<ExtraRateData> itemExtraRate = new List<ExtraRateData>();

            ObservableCollection<InvoiceDetail> ex_item = new ObservableCollection<InvoiceDetail>();
            InvoiceDetail new_item = new InvoiceDetail();

            foreach (var item in inv_items)
            {
                subcat = item.SUBCAT;
                // Example: Price 25 and Quantity 4 give an amount of 100.00. The product is
                // rounded away from zero, so 0.125 becomes 0.13.
                amount = (Math.Round((item.Price * item.Quantity), 2, MidpointRounding.AwayFromZero));
                discount = amount - item.DisCount;
                taxRate = item.TaxRate;
                // discount holds the net after the line discount, not the discount itself. A
                // DisCount of 10 gives a net of 90, and a TaxRate of 15 gives a tax of 13.50.
                taxTotal = Math.Round((discount * taxRate / 100), 2, MidpointRounding.AwayFromZero);

                // Lines without an entry for their SUBCAT in the rate dictionary get no extra
                // taxes.
                bool rate = Item_exrate.TryGetValue(subcat, out itemExtraRate);

                if (rate)
                {
                    foreach (var extra in itemExtraRate)
                    {
                        // Each extra rate applies to the net amount and is rounded on its own.
                        // Rates with TaxTypeId 6 or 13 add into stamp, 1 or 9 into bpt, 22 into
                        // fee, 12 or 5 into final, and 19 into tax1. Example: a type 1 rate of 1
                        // on a net of 90 adds 0.90 to bpt.
                        stamp += (extra.TaxTypeId == 6 || extra.TaxTypeId == 13) ? Math.Round((extra.TaxRate * discount) / 100, 2, MidpointRounding.AwayFromZero) : 0;
                        bpt += (extra.TaxTypeId == 1 || extra.TaxTypeId == 9) ? Math.Round((extra.TaxRate * discount) / 100, 2, MidpointRounding.AwayFromZero) : 0;
                        fee += (extra.TaxTypeId == 22) ? Math.Round((extra.TaxRate * discount) / 100, 2, MidpointRounding.AwayFromZero) : 0;
                        final += (extra.TaxTypeId == 12 || extra.TaxTypeId == 5) ? Math.Round((extra.TaxRate * discount) / 100, 2, MidpointRounding.AwayFromZero) : 0;
                        tax1 += (extra.TaxTypeId == 19) ? Math.Round((extra.TaxRate * discount) / 100, 2, MidpointRounding.AwayFromZero) : 0;

                    }
                }

                // The copy takes multi and divi from the service's mul1 and div1 as they are at
                // this moment.
                new_item = new InvoiceDetail
                {
                    Quantity = item.Quantity,
                    Price = item.Price,
                    AMOUNT = amount,
                    TAX_AMOUNT = taxTotal,
                    TaxRate = taxRate,
                    multi = _db.mul1,
                    divi = _db.div1,
                    DisCount = item.DisCount,
                    Totaldis = discount,
                    BPTAMOUNT = bpt,
                    FEESAMOUNT = fee,
                    FINALAMOUNT = final,
                    STAMPAMOUNT = stamp,
                    TAX1PREAMOUNT = tax1
                };

                // The empty branch is the case where every figure equals the stored one. Any
                // difference overwrites all eight stored figures with the recomputed ones, so that
                // Check_inv_total, which compares with exact equality, finds them equal.
                if (!(Math.Abs(amount - item.AMOUNT) > 0m ||
                    Math.Abs(taxTotal - item.TAX_AMOUNT) > 0m ||
                    Math.Abs(discount - item.Totaldis) > 0m ||
                    Math.Abs(bpt - item.BPTAMOUNT) > 0m ||
                    Math.Abs(stamp - item.STAMPAMOUNT) > 0m ||
                    Math.Abs(fee - item.FEESAMOUNT) > 0m ||
                    Math.Abs(final - item.FINALAMOUNT) > 0m ||
                    Math.Abs(tax1 - item.TAX1PREAMOUNT) > 0m))
                {

                }
                else
                {
                    item.AMOUNT = amount;
                    item.TAX_AMOUNT = taxTotal;
                    item.Totaldis = discount;
                    item.BPTAMOUNT = bpt;
                    item.FEESAMOUNT = fee;
                    item.FINALAMOUNT = final;
                    item.TAX1PREAMOUNT = tax1;
                    item.STAMPAMOUNT = stamp;
                }

                // The copy is added for every line, whether or not the live item was overwritten.
                ex_item.Add(new_item);
                totaltaxamount += taxTotal;
                totalbpt += bpt;
                totalfee += fee;
                totalfinal += final;
                total_stamp += stamp;
                ttax1pre += tax1;
                // Reset
                amount = 0;
                discount = 0;
                taxTotal = 0;
                taxRate = 0;
                // Clears the per-line accumulators, so that one line's extra taxes are not carried
                // into the next.
                bpt = fee = final = stamp = tax1 = 0;
                stamp = 0;
            }

            inv.Taxamount = totaltaxamount;
            inv.BPTTOTAL = totalbpt;
            inv.FEESTOTAL = totalfee;
            inv.FINALTOTAL = totalfinal;
            inv.STAMPTOTAL = total_stamp;
            inv.TAX1PRETOTAL = ttax1pre;
            
            calculatedTotalTax1 = totaltaxamount;
            return ex_item;
        }


        /// <summary>
        /// True only when both lists have the same non-zero count, no null entries, and all nine
        /// amount fields equal pairwise at each index. Two empty lists give false, because is_v is
        /// never set.
        /// </summary>
        private bool Check_inv_total(ObservableCollection<InvoiceDetail> inv_items1, ObservableCollection<InvoiceDetail> inv_items2)
        {
            bool is_v = false;
            // Ensure both collections are of the same size
            if (inv_items1.Count != inv_items2.Count)
            {
                return false; // Collections are of different sizes, so they cannot be equal
            }

            // Compare each corresponding item in the two collections
            for (int i = 0; i < inv_items1.Count; i++)
            {
                var item1 = inv_items1[i];
                var item2 = inv_items2[i];

                // Null checks to ensure no null objects are being compared
                if (item1 != null && item2 != null)
                {
                    // Check if specific properties are equal
                    if (item1.AMOUNT == item2.AMOUNT && item1.TAX_AMOUNT == item2.TAX_AMOUNT &&
                        item1.Totaldis == item2.Totaldis && item1.DisCount == item2.DisCount &&
                       item1.BPTAMOUNT == item2.BPTAMOUNT && item1.FEESAMOUNT == item2.FEESAMOUNT &&
                        item1.FINALAMOUNT == item2.FINALAMOUNT && item1.STAMPAMOUNT == item2.STAMPAMOUNT &&
                        item1.TAX1PREAMOUNT == item2.TAX1PREAMOUNT)
                    {
                        is_v = true;
                    }
                    else
                    {
                        return false; // Differences found for this pair of items
                    }
                }
                else
                {
                    return false; // One of the items is null, so they are not equal
                }
            }

            // is_v becomes true only inside the loop, so this return is reached as true only when
            // at least one pair was compared and all matched.
            return is_v; // No differences found in the entire collection
        }

        private void Bserach_name_Click(object sender, RoutedEventArgs e)
        {
            SearchBuyer sreachbyr;
            TelBuyer sr;

            // Snapshot of the current buyer fields, restored if the search dialog is cancelled.
            TelBuyer temp = new TelBuyer();
            BtnClear.Visibility = Visibility.Visible;
            if (!Validateforsearch())
                return;
            if (Buyerarname.Text != null && Buyerenname.Text != null && Phone.Text != null && address.Text != null
              && BuyerNatId.Text != null && Buyertin.Text != null)
            {
                temp.BUYER_TIN = Buyertin.Text;
                temp.NAT_ID = BuyerNatId.Text;
                temp.BUYER_NAME = Buyerarname.Text;
                temp.BUYER_NAME_EN = Buyerenname.Text;
                temp.PHONE = Phone.Text;
                temp.ADDRESS = address.Text;
            }

            Buyerarname.Text = "";
            Buyerenname.Text = "";
            Phone.Text = "";
            // The search dialog receives 1 when B2B is checked and 2 otherwise, including when
            // neither radio is checked.
            sreachbyr = new SearchBuyer((r_b2b.IsChecked ?? false) ? 1 : 2);
            bool? d = sreachbyr.ShowDialog();

            if (d == true)
            {
                sr = sreachbyr.SelectedBuyer;
                if (sr != null)
                {
                    BuyerNatId.Text = sr.NAT_ID;
                    Buyertin.Text = sr.BUYER_TIN;
                    Buyerarname.Text = sr.BUYER_NAME;
                    Buyerenname.Text = sr.BUYER_NAME_EN;
                    Phone.Text = sr.PHONE;
                    address.Text = sr.ADDRESS;
                    // The save treats this buyer as the searched one.
                    buyer_sh = 0;
                    _db.srbuyer = sr;
                }
                update_phone.Visibility = Visibility.Visible;
                update_phone.IsEnabled = true;

            }
            else
            {
                // On cancel, the fields cleared before the dialog are restored from the snapshot.
                BuyerNatId.Text = temp.NAT_ID;
                Buyertin.Text = temp.BUYER_TIN;
                Buyerarname.Text = temp.BUYER_NAME;
                Buyerenname.Text = temp.BUYER_NAME_EN;
                Phone.Text = temp.PHONE;
                address.Text = temp.ADDRESS;
                ErrorToast.Show("  لم يتم اختيار مشتري جديد");
            }
        }
        /// <summary>
        /// Clears the buyer fields and unlocks both id boxes for a new lookup. The address box is
        /// left as it is.
        /// </summary>
        public void clear_search()
        {
            Buyerarname.Text = "";
            Buyerenname.Text = "";
            Buyertin.Text = "";
            BuyerNatId.Text = "";
            Phone.Text = "";
            Buyertin.IsEnabled = true;
            BuyerNatId.IsEnabled = true;
        }
        private async void PrintIusseInvoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // selected_invoice is set by a successful save. Before that this read throws, and
                // the catch reports it.
                int invoiceId = selected_invoice.Id;
                // _userid was read from the session when the control was built. A non-numeric
                // value makes int.Parse throw into the catch below.
                int userId = int.Parse(_userid);


                var db = new DatabaseService();
                // Print rows for this invoice and user. Each permission and count check below
                // reads the first row only.
                var invoiceData = db.GetInvoiceForPrint(invoiceId, userId);

                if (invoiceData == null || !invoiceData.Any())
                {
                    ErrorToast.Show("لا توجد بيانات لهذه الفاتورة");
                    r_b2b.IsEnabled = true;
                    r_b2c.IsEnabled = true;
                    SimpleMessenger.Send("NavigateToHome");
                    return;
                }

                // Because && binds tighter than ||, printing is refused in three cases. The first
                // is a status other than "OFFLINE". The second is copy permission "N" with
                // PrintCount above 0 and equal to SellerPrintMax. The third is permission "N" with
                // PrintCount above SellerPrintMax. Example: count 2, max 2 and "N" are refused.
                if (invoiceData.First().PrintCount > 0 && invoiceData.First().PrintCopyPremission == "N" && invoiceData.First().PrintCount == invoiceData.First().SellerPrintMax ||
                    invoiceData.First().status != "OFFLINE" || invoiceData.First().PrintCount > invoiceData.First().SellerPrintMax && invoiceData.First().PrintCopyPremission == "N")
                {
                    ErrorToast.Show("لا يمكنك طباعة الفاتورة ..");
                }

                else
                {

                    // The PDF is built from the rows and shown in a preview. The counters change
                    // only when the preview reports that printing happened.
                    var IsPrinted = await PrintService.ShowPdfPreviewAndPrint(InvoicePdfGenerator.Generate(invoiceData), "معاينة الفاتورة");
                    if (IsPrinted)
                    {
                        // With copies allowed, a count below the maximum is incremented and
                        // printing stays available. Reaching the maximum records a copy print and
                        // disables the button instead.
                        if (invoiceData.First().CanPrintCopy == "Y")
                        {
                            if (invoiceData.First().PrintCount < invoiceData.First().SellerPrintMax)
                            {

                                PrintInvs.IsEnabled = true;
                                db.UpdateInvoicePrintCount(invoiceId);

                            }

                            else
                            {
                                PrintInvs.IsEnabled = false;
                                db.UpdateInvoicePrintCopy(invoiceId);
                            }
                        }
                        else
                        {

                            // Without copy permission, a print updates both the count and the copy
                            // record.
                            db.UpdateInvoicePrintCount(invoiceId);

                            db.UpdateInvoicePrintCopy(invoiceId);
                        }
                    }
                }

                    PrintInvs.IsEnabled = true;
            }
                catch (Exception ex)
                {
                    ErrorToast.Show("حدث خطأ أثناء الطباعة :  " + ex.Message);
                }
                    // Runs after every path, including errors, so each print attempt ends with the
                    // radios unlocked and a return to the home screen.
                    r_b2b.IsEnabled = true;
                    r_b2c.IsEnabled = true;
                    SimpleMessenger.Send("NavigateToHome");
        }

        private void GetExtraRateForGridItems()
        {
            // No lines means there are no rates to look up.
            if (SessionService.ServItem == null || SessionService.ServItem.Count == 0)
            {
                return;
            }
            foreach (var item in SessionService.ServItem)
            {
                int subcat = item.SUBCAT;
                int prodcut_no = item.ProdId;
                // The rate list is requested from the service for each line, even when the SUBCAT
                // is already cached.
                var exr_ls = _db.GetExtraRate(subcat);
                // Only the first list stored for a SUBCAT is kept. Entries already in the session
                // dictionary from an earlier invoice are not replaced.
                if (!SessionService.item_ex_rate.ContainsKey(item.SUBCAT))
                {
                    SessionService.item_ex_rate[item.SUBCAT] = exr_ls;
                }

            }
        }

        private void INVOICENO_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            string current = INVOICENO.Text;
            int caret = INVOICENO.SelectionStart;
            int selectLength = INVOICENO.SelectionLength;

            // Rebuilds the text as it would be after this keystroke: the selection is removed and
            // the typed text inserted at the caret. Example: "12345" with "3" selected and "9"
            // typed becomes "12945".
            string futureText = current.Remove(caret, selectLength).Insert(caret, e.Text);

            // The resulting text must be 0 to 18 characters, all digits or hyphens. Anything
            // longer or containing other characters is rejected.
            Regex regex = new Regex("^[0-9-]{0,18}$");
            e.Handled = !regex.IsMatch(futureText);
        }

        private string get_invoiceoffline_no(DateTime d, string sell_invo, string inv_type)
        {
            // The yyMM format gives four digits: the last two of the year, then the two-digit
            // month.
            string year = d.ToString("yyMM");
            string pad_id = _sellerId.PadLeft(5, '0');
            string pad_inv_no = INVOICENO.Text;
            // Reads INVOICENO and SessionService.InvoCreateTp directly. Example: seller id "123"
            // is padded to "00123", and with type "1" and paper number "45" the result is yyMM +
            // "2" + "00123" + "1" + "45".
            return year + "2" + pad_id + SessionService.InvoCreateTp + pad_inv_no;
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Only the buyer fields are cleared. The invoice number, date and lines are kept.
            clear_search();
        }
    }
}
