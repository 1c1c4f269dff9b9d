/*
 * Runs the screen for issuing a tax invoice and for acting on one already issued. For a new
 * invoice, the buyer is looked up by TIN, national ID or name into _db.srbuyer. Invoice lines are
 * kept in the shared Services.SessionService.ServItem list, which the grid is rebound to after the
 * InvoiceItemDetail dialog closes, and CalculateInvoiceTotals and LoadPage fill the total boxes
 * and a five-row grid page. ButSaveInv_Click validates the form, checks the monthly quota, builds
 * an InvoiceDataModel from the on-screen boxes, records buyer changes, recomputes every line with
 * the extra rates that GetExtraRateForGridItems cached, and saves through _db. For an opened
 * TelInvoice, the print handlers allow or refuse printing from the print counters, and
 * ExecuteRequest sends cancel, negative or reprint requests through a DatabaseService.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.ViewModels;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
namespace taxpayer_terminal.View.UserControls
{
    public partial class InvoiceIssueControl : UserControl
    {
        /// <summary>
        /// Number shown in INVOICENO before a save and passed to the item dialog; NewInvoiceIusse
        /// clears it only when the session invoice type is "1" or "2".
        /// </summary>
        private string Invoice_no;
        /// <summary>
        /// These three are read from the session when the control is built, and most constructors
        /// read the same session values again after InitializeComponent.
        /// </summary>
        private string? _sellerId = Services.SessionService.SellerId;
        private string? _userid = Services.SessionService.UserId;
        private string? _invoiceType = Services.SessionService.InvoiceTpye;
        private string inv_tp;
        /// <summary>
        /// Takes the Tag text of the B2B radio button when that type is checked for a new invoice.
        /// </summary>
        private string inv_t_checked = "";
        private DateTime cdate;
        public int seller_seq;
        /// <summary>
        /// One InvoiceService for the life of the control. Besides its queries it carries state
        /// between calls: isSave and invoice_no after a save, srbuyer and newbuyer after a buyer
        /// search or pick, and mul1 and div1, which confirm_calculate copies into each line.
        /// </summary>
        Services.InvoiceService _db = new Services.InvoiceService();
        /// <summary>
        /// The invoice handed to the (TelInvoice, bool) and five-argument constructors;
        /// SubscribeToInvoiceMessages copies its fields into the header. It is a blank TelInvoice
        /// in the other modes.
        /// </summary>
        TelInvoice _selInv = new TelInvoice();

        private bool isupdates;
        readonly LoginResponse _userData;
        int seller_quota;
        int seller_inv_c;
        LoginResponse userData = new LoginResponse();
        /// <summary>
        /// Header built by ButSaveInv_Click just before confirm_calculate, which then replaces its
        /// tax totals with recomputed sums; it is the header saved together with the session lines.
        /// </summary>
        public InvoiceDataModel inv;
        private ObservableCollection<InvoiceDetail> AllServItems;
        /// <summary>
        /// Page copy rebuilt by LoadPage; binding the grid to it replaces the binding to the
        /// session list until the grid is rebound.
        /// </summary>
        private ObservableCollection<InvoiceDetail> PagedServItems;
        private object _currentView;
        int buyer_type = 1;
        /// <summary>
        /// Only its is_display flag is read, by Discount_TextChanged, to skip recalculation.
        /// </summary>
        ViewModels.InvoiceViewModel inv_model = new ViewModels.InvoiceViewModel();
        int _iuss_on = 1;
        /// <summary>
        /// Result of the last buyer lookup that ButSaveInv_Click branches on for B2B: 1 or 2 from
        /// BuyerSearchTin, or 0 after a pick in Bserach_name_Click or a form reset. As an int field
        /// it also starts at 0.
        /// </summary>
        int buyer_sh;
        Boolean buyerNat_ad;
        /// <summary>
        /// Set only by the TelInvoice constructor. RadioButton_Checked and the ID TextChanged
        /// handlers treat null as a new invoice, while PrintInvoice_Click and the request handlers
        /// read its Id and status.
        /// </summary>
        public TelInvoice? selected_invoice;
        /// <summary>
        /// Separate DatabaseService used for print data and for cancel, negative and reprint
        /// requests, not for issuing.
        /// </summary>
        private readonly Services.DatabaseService invoiceService = new Services.DatabaseService();
        bool _inv_dis;


        /// <summary>
        /// VAT sum from the last confirm_calculate run; ButSaveInv_Click writes it into Taxamount
        /// after the save attempt.
        /// </summary>
        decimal calculatedTotalTax1 = 0;
        private bool inv_issue_b;
        private string _originalPhone = "";
        /// <summary>
        /// Phone of the buyer picked in Bserach_name_Click; ButSaveInv_Click compares the phone box
        /// with it when buyer_sh is 0.
        /// </summary>
        private string orgPhone_tin = "";
        /// <summary>
        /// Server date read once per construction; it does not advance while the control stays
        /// open, so the dates on screen stay those of the moment it was built.
        /// </summary>
        DateTime invoice_date;
        int TotalPages;
        private int PageSize = 5;
        private int CurrentPage = 1;
        private string _d_invoice_no;
        private Helpers.RelayCommand displayHome1;
        /// <summary>
        /// Wraps invoice_date for formatting; ShowDate and CreateDate are written from this value.
        /// </summary>
        private DateTimeOffset timestamp;

        private ICommand displayHome { get; }
        public object PhoneError { get; private set; }

        #region Constructors

        /// <summary>
        /// Opens the form for a given number string, which is only stored. It shows the name-search
        /// button in place of Bserach1 and reads the server date, but does not call
        /// NewInvoiceIusse, so session lines and button states are left as they are.
        /// </summary>
        public InvoiceIssueControl(string D_invoice_no)
        {

            InitializeComponent();
            _d_invoice_no = D_invoice_no;
            Bserach1.Visibility = Visibility.Hidden;
            Bserach1.IsEnabled = false;
            Bserach_name.Visibility = Visibility.Visible;
            // The date comes from _db's server-date call, not the local clock, and every
            // constructor does the same before building timestamp.
            invoice_date = _db.GetOracleServerDate();
            timestamp = new DateTimeOffset(invoice_date);

        }
        /// <summary>
        /// Opens an existing invoice for printing and requests. The print buttons are switched from
        /// the invoice's print counters, and the grid is hidden because no lines are loaded in this
        /// mode.
        /// </summary>
        public InvoiceIssueControl(TelInvoice D_invoice_no)
        {

            InitializeComponent();
            ServItems.Visibility = Visibility.Hidden;

            selected_invoice = D_invoice_no;
            invoice_date = _db.GetOracleServerDate();
            timestamp = new DateTimeOffset(invoice_date);
            var invoice_Print = new Services.DatabaseService();
            // Print rows are fetched for UserSession.UserId and only the first row's counters are
            // read. In the else-if below, && binds before ||, so PrintInv is disabled when a
            // printed invoice without copy permission ("N") has exactly reached SellerPrintMax, or
            // has passed it without permission. Example: PrintCount 2 and SellerPrintMax 2 with
            // "N" disables PrintInv and leaves RePrintInv enabled. The else-if is reached only
            // when the reprint condition was false.
            List<InvoicePrintDto> data = invoice_Print.GetInvoiceForPrint(selected_invoice.Id, UserSession.UserId);
            // Reprint stays disabled until the normal prints are used up: never printed, already
            // copied, no print rows, or below the seller maximum.
            if (Equals(selected_invoice.PRINT_COUNT, 0) || selected_invoice.PRINT_COPY == "Y" || data.Count == 0 || (data.First().PrintCount < data.First().SellerPrintMax))
                RePrintInv.IsEnabled = false;
            else if ((data.First().PrintCount > 0 && data.First().PrintCopyPremission == "N") &&
                data.First().PrintCount == data.First().SellerPrintMax ||
                data.First().PrintCount > data.First().SellerPrintMax && data.First().PrintCopyPremission == "N")
                PrintInv.IsEnabled = false;
            // Checked after the counter rules, so any status other than ISSUED turns off all four
            // action buttons, whatever was enabled above.
            if (selected_invoice.Status != "ISSUED")
            {
                PrintInv.IsEnabled = false;
                NegInv.IsEnabled = false;
                RePrintInv.IsEnabled = false;
                CanInv.IsEnabled = false;
            }

        }
        /// <summary>
        /// Starts a blank new invoice: the grid is bound to the session list, the list's change
        /// handler is attached, the server date is read and the form is reset. Only this
        /// constructor attaches InvoiceItems_CollectionChanged, so live totals and paging follow
        /// line changes only in this mode.
        /// </summary>
        public InvoiceIssueControl()
        {

            InitializeComponent();
            // NewInvoiceIusse returns a Task that is not awaited, but its body contains no await,
            // so it completes before the next line runs.
            NewInvoiceIusse();           
            _sellerId = Services.SessionService.SellerId;
            _userid = Services.SessionService.UserId;
            _invoiceType = Services.SessionService.InvoiceTpye;
            // Invoice_no was set by the call above only when the session invoice type is "1" or
            // "2".
            INVOICENO.Text = Invoice_no;

            Bserach1.Visibility = Visibility.Hidden;
            Bserach1.IsEnabled = false;
            Bserach_name.Visibility = Visibility.Visible;
            Bserach_name.IsEnabled = true;
            CreateInv.IsEnabled = true;
            INVOICENO.Visibility = Visibility.Hidden;
            INVOICENO2.Visibility = Visibility.Hidden;

            _db.isSave = false;
            // The grid shows the session list itself until LoadPage swaps in a page copy; the
            // handler keeps totals and paging in step with every change to that list.
            ServItems.ItemsSource = Services.SessionService.ServItem;
            Services.SessionService.ServItem.CollectionChanged += InvoiceItems_CollectionChanged;
            invoice_date = _db.GetOracleServerDate();
            timestamp = new DateTimeOffset(invoice_date);
            // Subscribe to the event
            this.DataContextChanged += InvoiceUserControl_DataContextChanged;
            // Both calls return at once on an empty list or an empty grid, so a fresh form is not
            // changed by them.
            CalculateInvoiceTotals();
            LoadPage();
            // Runs with the handler now attached, so its clearing of the session list passes
            // through InvoiceItems_CollectionChanged.
            NewInvoiceIusse();

        }
        /// <summary>
        /// Opens the form around a given TelInvoice kept in _selInv, storing isp in isupdates and
        /// setting _inv_dis. LoadPage runs before NewInvoiceIusse clears the lines, and the header
        /// is filled only later, by UserControl_Loadeds when the session ItemIsup flag is set.
        /// </summary>
        public InvoiceIssueControl(TelInvoice iv, bool isp)
        {
            InitializeComponent();
            _selInv = iv;
            isupdates = isp;
            _inv_dis = true;
            invoice_date = _db.GetOracleServerDate();
            timestamp = new DateTimeOffset(invoice_date);
            LoadPage();
            NewInvoiceIusse();

        }
        /// <summary>
        /// Copies _selInv's number, both names and TIN into the header and shows its amount and tax
        /// with two decimals; UserControl_Loadeds calls it when the session ItemIsup flag is set.
        /// </summary>
        private void SubscribeToInvoiceMessages()
        {

            INVOICENO.Text = _selInv.InvoiceNo.ToString();
            Buyerarname.Text = _selInv.BUYER_NAME;
            Buyerenname.Text = _selInv.BuyerName;
            Buyertin.Text = _selInv.BUYER_TIN;
            Payamount.Text = _selInv.Amount.ToString("N2");
            Taxamount.Text = _selInv.TaxAmount.ToString("N2");
        }
        /// <summary>
        /// Takes the invoice type from ivtp and the seller and user from the session; no reset
        /// runs, so session lines and buttons stay as they were.
        /// </summary>
        public InvoiceIssueControl(string sId, string uid, string ivtp)
        {
            InitializeComponent();

            _sellerId = Services.SessionService.SellerId;
            _userid = Services.SessionService.UserId;
            _invoiceType = ivtp;
            INVOICENO.Text = Invoice_no;
            invoice_date = _db.GetOracleServerDate();
            timestamp = new DateTimeOffset(invoice_date);
        }
        /// <summary>
        /// Opens the form with the type from ivtp and indat kept in _selInv, then resets it with
        /// NewInvoiceIusse. Any exception during this setup is shown as a toast instead of escaping
        /// the constructor.
        /// </summary>
        public InvoiceIssueControl(string sId, string ivtp, TelInvoice indat, int ind, bool is_up)
        {
            InitializeComponent();
            try
            {
                _selInv = indat;
                // The seller extra rate is fetched with _sellerId as captured when the fields were
                // initialized, before the next line reads the session seller again.
                Services.SessionService.seller_ex_rate = _db.GetSellerExtraRate(_sellerId);
                _sellerId = Services.SessionService.SellerId;
                _userid = Services.SessionService.UserId;
                _invoiceType = ivtp;

                INVOICENO.Visibility = Visibility.Hidden;
                INVOICENO2.Visibility = Visibility.Hidden;

                _originalPhone = Phone.Text;

                invoice_date = _db.GetOracleServerDate();
                timestamp = new DateTimeOffset(invoice_date);

                // Subscribe to the event
                this.DataContextChanged += InvoiceUserControl_DataContextChanged;

                NewInvoiceIusse();
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        #endregion
        #region Commands
        /// <summary>
        /// Adds a line through the modal InvoiceItemDetail dialog once the buyer checks pass. The
        /// type, date, names and phone must be valid before a line can be added, and the buyer TIN
        /// must differ from the seller's own.
        /// </summary>
        private void ButaddServ_Click(object sender, RoutedEventArgs e)
        {
            if (!Validateforservice())
            {
                return;
            }
            // A match with the seller's own TIN clears the buyer fields, so the buyer must be
            // entered again before adding lines.
            if (Buyertin.Text == Services.SessionService.seller_tin)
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
                // Disabled while the modal dialog is open; the finally block turns it back on even
                // if the dialog throws.
                additem.IsEnabled = false;
                // The dialog gets the seller, the current Invoice_no and true, and its save button
                // starts disabled.
                InvoiceItemDetail itminv = new InvoiceItemDetail(_sellerId, Invoice_no, true);
                itminv.btn_save.IsEnabled = false;
                if (itminv.ShowDialog() == true)

                {

                    // After an accepted dialog the grid is bound back to the whole session list,
                    // replacing any page copy, and CreateInv is shown.
                    ServItems.ItemsSource = Services.SessionService.ServItem;
                    CreateInv.Visibility = Visibility.Visible;
                }

            }
            finally
            {
                additem.IsEnabled = true;
                // Runs on every exit, so the extra-tax columns are shown or hidden from the
                // current lines whether the dialog was accepted or cancelled.
                CheckAndHideColumns();
            }


        }
        /// <summary>
        /// Issues the invoice. The order is: cache extra rates for the lines, validate the form,
        /// take type 1 or 2 from the radio buttons, check the monthly quota, build the header from
        /// the boxes, record buyer changes, recompute and compare the lines, then save. The spinner
        /// is hidden in finally on every path, including the quota refusal and the early return
        /// after a failed comparison.
        /// </summary>
        private async void ButSaveInv_Click(object sender, RoutedEventArgs e)
        {


            decimal invtotal = 0;
            string totwords = "";
            decimal invtotaldis = 0;
            ObservableCollection<InvoiceDetail> inter_inv_itm = new ObservableCollection<InvoiceDetail>();
            // The running assembly's version goes into App_ver; the fallback text is used when the
            // assembly has no version.
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version?.ToString() ?? "1.0.0";


            // Loads extra rates per line into item_ex_rate before anything else, because
            // confirm_calculate reads them; it runs even when the validation below then fails.
            GetExtraRateForGridItems();
            if (!ValidateInvoice())
            {
                return;
            }
            try
            {
                // The type saved comes from whichever radio button is checked, not from the
                // session's configured type, and is copied into InvoCreateTp once the quota allows
                // the save.
                string selectedInvoiceType = "";

                if (r_b2b.IsChecked == true)
                {
                    selectedInvoiceType = "1"; // Corresponds to r_b2b ControlType
                }
                else if (r_b2c.IsChecked == true)
                {
                    selectedInvoiceType = "2"; // Corresponds to r_b2c ControlType
                }
                else
                {
                    ErrorToast.Show("الرجاء اختيار نوع الفاتورة (B2B or B2C)");
                    return;
                }

                // If validation passes, show a loading indicator
                Services.AppSpinner.Show();
                // CreateInv is turned off here and turned back on only by the quota refusal or by
                // a form reset, so after a successful save it stays off.
                CreateInv.IsEnabled = false;
                // Both counts are for the session seller and the chosen type, and both calls are
                // awaited one after the other.
                var quotaStatus = await _db.Sellerquota(Services.SessionService.SellerId, selectedInvoiceType);
                var monthlyIssued = await _db.InvoiceIssuedMonthly(Services.SessionService.SellerId, selectedInvoiceType);
                // Saving goes ahead only while the issued count is strictly below the quota. With
                // a quota of 50, the 50th invoice is allowed (49 < 50) and the 51st is not. When
                // the quota is reached, the login's quota message is shown and the button is
                // enabled again.
                if (monthlyIssued < quotaStatus)
                {

                    decimal test_amount;
                    decimal online_amount;

                    // Stored in the session so the header's invoiceTypes field and the buyer
                    // branches below read the chosen type.
                    Services.SessionService.InvoCreateTp = selectedInvoiceType;
                    ServItems.Items.Refresh();

                    // Sum of the five extra-tax boxes parsed from their N2 text, which parses back
                    // with group separators under the same culture. With BPT 3.00, FEES 1.00,
                    // FINAL 0.00, TAX1PRE 0.50 and STAMP 2.00 it is 6.50.
                    test_amount = decimal.Parse(BPTTOTAL.Text) + decimal.Parse(FEESTOTAL.Text) + decimal.Parse(FINALTOTAL.Text) + decimal.Parse(TAX1PRETOTAL.Text) + decimal.Parse(STAMPTOTAL.Text);
                    // invtotal is VAT plus extras and invtotaldis adds the after-discount amount.
                    // With Taxamount 15.00, extras 6.50 and Payamount_dis 100.00, invtotal is
                    // 21.50 and invtotaldis 121.50, which is the amount spelled out in words.
                    invtotal = decimal.Parse(Taxamount.Text) + test_amount;
                    online_amount = decimal.Parse(Payamount_dis.Text);
                    invtotaldis = invtotal + online_amount;
                    totwords = _db.GetAmountInWords(invtotaldis);

                    // Header values are parsed from the on-screen boxes, so they reflect the last
                    // CalculateInvoiceTotals or discount edit. confirm_calculate later replaces
                    // the tax totals, but not Payamount, Totaldis, DisCount or the Total_* fields
                    // computed above.
                    inv = new InvoiceDataModel
                    {

                        INVOICENO = "",
                        invoice_ref = "",
                        Buyertin = Buyertin.Text == null ? "" : Buyertin.Text,
                        Buyerarname = Buyerarname.Text,
                        Buyerenname = Buyerenname.Text,
                        BuyerNatId = BuyerNatId.Text == null ? "" : BuyerNatId.Text,
                        Sellerids = Services.SessionService.SellerId,
                        Payamount = decimal.Parse(Payamount.Text),
                        Taxamount = decimal.Parse(Taxamount.Text),
                        DisCount = decimal.Parse(Discount.Text),
                        Totaldis = decimal.Parse(Payamount_dis.Text),
                        Userids = Services.SessionService.UserId,
                        IusseStatus = 1,
                        Phone = Phone.Text,
                        Note = Note.Text,
                        invoiceTypes = Services.SessionService.InvoCreateTp,
                        BPTTOTAL = decimal.Parse(BPTTOTAL.Text),
                        FEESTOTAL = decimal.Parse(FEESTOTAL.Text),
                        FINALTOTAL = decimal.Parse(FINALTOTAL.Text),
                        TAX1PRETOTAL = decimal.Parse(TAX1PRETOTAL.Text),
                        STAMPTOTAL = decimal.Parse(STAMPTOTAL.Text),
                        //add new fields
                        Total_tax = invtotal,
                        Total_extra_tax = test_amount,
                        Total_invoice = invtotaldis,
                        currency_id = 1,
                        Total_in_word = totwords,
                        App_ver = version
                    };

                    // Snapshot of the buyer boxes. It is added as a buyer when a name-picked
                    // buyer's phone changed, or when the TIN lookup below returns 1.
                    TelBuyer new_buyer = new TelBuyer
                    {
                        BUYER_TIN = Buyertin.Text,
                        BUYER_NAME = Buyerarname.Text,
                        BUYER_NAME_EN = Buyerenname.Text,
                        NAT_ID = BuyerNatId.Text == null ? "" : BuyerNatId.Text,
                        PHONE = Phone.Text,
                        ADDRESS = address.Text
                    };

                    // Baseline phone for the checks below, taken from the buyer that the last
                    // search or name pick left in _db.srbuyer.
                    string inv_org_phone = _db.srbuyer.PHONE;// get from search buyer function for two above


                    string inn = Buyertin.Text == null ? "" : Buyertin.Text;
                    // B2B branches on buyer_sh: 2 stores the typed phone and adds the buyer when
                    // the search flagged it as new, 1 updates the phone only if it changed, and 0
                    // handles a buyer picked by name.
                    if (Services.SessionService.InvoCreateTp == "1")
                    {

                        if (buyer_sh == 2)//buyer not registered
                        {
                            // The typed phone is written onto srbuyer first, so an added record
                            // carries the phone shown on screen.
                            _db.srbuyer.PHONE = Phone.Text;
                            if (_db.newbuyer)
                                await Task.Run(() => _db.addBuyerTin(_db.srbuyer));
                        }
                        else if (buyer_sh == 1)//buyer registered 
                        {

                            // A registered buyer gets a phone update only when the box differs
                            // from the phone the search returned.
                            if (inv_org_phone != Phone.Text)
                            {
                                _db.update_phone(Phone.Text, _db.srbuyer.BUYER_TIN);
                            }

                        }
                        else if (buyer_sh == 0)
                        {
                            // orgPhone_tin is the picked buyer's phone; a change adds the
                            // on-screen buyer and then updates the phone keyed by the TIN box
                            // text.
                            if (orgPhone_tin != Phone.Text)
                            {
                                _db.BuyerAdd(new_buyer);
                                _db.update_phone(Phone.Text, inn);
                            }
                        }

                    }
                    else if (Services.SessionService.InvoCreateTp == "2")
                    {
                        // For B2C the phone update is keyed by the national ID of the buyer held
                        // in srbuyer.
                        if (inv_org_phone != Phone.Text)
                        {
                            _db.update_phone(Phone.Text, _db.srbuyer.NAT_ID);
                        }
                    }

                    string inn1 = Buyertin.Text == null ? "" : Buyertin.Text;
                    // Runs for both types with the TIN box text; a result of 1 adds the on-screen
                    // buyer.
                    int adb = _db.Buyer_Search_tin_inv(inn1);
                    if (adb == 1)
                    {
                        _db.BuyerAdd(new_buyer);
                    }
                    // Recomputes every line from price, quantity, discount and rates. Lines that
                    // differ in any amount are overwritten in place, and inv's tax totals are
                    // replaced with the recomputed sums.
                    inter_inv_itm = confirm_calculate(Services.SessionService.ServItem, Services.SessionService.item_ex_rate);

                    // Compares the recomputed copies with the session lines field by field. On a
                    // mismatch the lines are recomputed once more and the save is abandoned with
                    // the spinner hidden; the form keeps its lines.
                    if (!Check_inv_total(inter_inv_itm, Services.SessionService.ServItem))
                    {
                        inter_inv_itm = confirm_calculate(Services.SessionService.ServItem, Services.SessionService.item_ex_rate);
                        Services.AppSpinner.Hide();
                        return;
                    }
                    // Saves inv with the session lines as confirm_calculate left them; success is
                    // read from _db.isSave and the new number from _db.invoice_no, not from a
                    // return value.
                    _db.InsertInvoiceWithDetails_online(inv, Services.SessionService.ServItem);

                    // On success the form locks: buyer search, item adding, phone update and the
                    // type choice are off, the row action columns collapse, and the print button
                    // and the new number appear.
                    if (_db.isSave)
                    {
                        INVOICENO.Text = _db.invoice_no;
                        Bserach1.Visibility = Visibility.Hidden;
                        Bserach_name.Visibility = Visibility.Hidden;
                        additem.IsEnabled = false;
                        update_phone.IsEnabled = false;
                        r_b2b.IsEnabled = false;
                        r_b2c.IsEnabled = false;
                        BtnClear.Visibility = Visibility.Hidden;
                        PrintInvs.Visibility = Visibility.Visible;
                        ActionsColumn.Visibility = Visibility.Collapsed;
                        ActionsColumn2.Visibility = Visibility.Collapsed;
                        INVOICENO.Visibility = Visibility.Visible;
                        invlab.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // A save that does not set the success flag, without throwing, discards
                        // the form, its lines and the cached rates.
                        ResetInvoiceFormForNewIssue();
                    }


                    // Runs after both outcomes; the boxes show confirm_calculate's sums, with
                    // Taxamount taken from calculatedTotalTax1.
                    Taxamount.Text = calculatedTotalTax1.ToString("N2");
                    BPTTOTAL.Text = inv.BPTTOTAL.ToString("N2");
                    FEESTOTAL.Text = inv.FEESTOTAL.ToString("N2");
                    FINALTOTAL.Text = inv.FINALTOTAL.ToString("N2");
                    TAX1PRETOTAL.Text = inv.TAX1PRETOTAL.ToString("N2");
                    STAMPTOTAL.Text = inv.STAMPTOTAL.ToString("N2");
                }
                else
                {
                    // Nothing is saved or reset on this path, so the entered lines stay on the
                    // form.
                    ErrorToast.Show("عفواً تم استهلاك الحزمة الشهرية المخصصة ! \n يمكنك مراجعة إدارة الفاتورة الضريبية ");
                    CreateInv.IsEnabled = true;
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a total box that does not parse, shows the message and
                // resets the form, which clears the entered lines.
                ErrorToast.Show($"فشل في إصدار الفاتورة   -  {ex.Message}");
                Services.AppSpinner.Hide();
                ResetInvoiceFormForNewIssue();

            }
            finally
            {
                // Runs on every exit, including the returns inside the try.
                Services.AppSpinner.Hide();
            }

        }
        /// <summary>
        /// Writes the constructor's server timestamp into CreateDate as a date and into ShowDate as
        /// date and time.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _db.GetOracleServerDate();

            CreateDate.Text = timestamp.ToString("yyyy/MM/dd");
            ShowDate.Text = timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        }
        /// <summary>
        /// With the session ItemIsup flag set it only fills the header from _selInv. Otherwise it
        /// clears the session lines, collapses the action buttons and sets the radio buttons from
        /// the session invoice type.
        /// </summary>
        private async void UserControl_Loadeds(object sender, RoutedEventArgs e)
        {
            if (Services.SessionService.ItemIsup)
            {
                SubscribeToInvoiceMessages();
            }
            else
            {
                // Removes lines left in the shared session list by an earlier form.
                Services.SessionService.ServItem.Clear();
                CreateInv.Visibility = Visibility.Collapsed;
                CreateInv.Visibility = Visibility.Collapsed;
                PrintInv.Visibility = Visibility.Collapsed;
                CanInv.Visibility = Visibility.Collapsed;
                RePrintInv.Visibility = Visibility.Collapsed;
                NegInv.Visibility = Visibility.Collapsed;
                // Types "1" and "2" check their own radio button and disable both, unlike
                // NewInvoiceIusse, which leaves the matching one enabled; type "3" enables both
                // and hides both ID boxes until a type is chosen.
                if (Services.SessionService.InvoiceTpye == "1")
                {
                    r_b2b.IsEnabled = false;
                    r_b2c.IsEnabled = false;
                    r_b2b.IsChecked = true;
                    Buyertin.Visibility = Visibility.Visible;
                    BuyerTinLab.Visibility = Visibility.Visible;
                    BuyerNatId.Visibility = Visibility.Collapsed;
                    BuyerNatLab.Visibility = Visibility.Collapsed;
                }
                else if (Services.SessionService.InvoiceTpye == "2")
                {
                    r_b2b.IsEnabled = false;
                    r_b2c.IsEnabled = false;
                    r_b2c.IsChecked = true;
                    Buyertin.Visibility = Visibility.Collapsed;
                    BuyerTinLab.Visibility = Visibility.Collapsed;
                    BuyerNatId.Visibility = Visibility.Visible;
                    BuyerNatLab.Visibility = Visibility.Visible;
                }
                else if (Services.SessionService.InvoiceTpye == "3")
                {
                    r_b2b.IsEnabled = true;
                    r_b2c.IsEnabled = true;
                    Buyertin.Visibility = Visibility.Collapsed;
                    BuyerTinLab.Visibility = Visibility.Collapsed;
                    BuyerNatId.Visibility = Visibility.Collapsed;
                    BuyerNatLab.Visibility = Visibility.Collapsed;
                }

            }

        }
        /// <summary>
        /// Clears the save flag and hides the number boxes, then delegates to the DataGrid overload
        /// with ServItems and returns its Task.
        /// </summary>
        private Task NewInvoiceIusse()
        {
            _db.isSave = false;
            INVOICENO.Visibility = Visibility.Hidden;
            INVOICENO2.Visibility = Visibility.Hidden;
            return NewInvoiceIusse(ServItems);

        }
        /// <summary>
        /// Resets for a fresh invoice: clears the session lines, shows the server date, shows
        /// CreateInv and the item button, hides the post-issue buttons and sets the radio buttons
        /// from the session invoice type. It is marked async but contains no await, so it runs to
        /// completion synchronously.
        /// </summary>
        private async Task NewInvoiceIusse(DataGrid servItems)
        {

            // Empties the shared lines first; where the change handler is attached this also
            // recomputes totals and reloads the page.
            Services.SessionService.ServItem.Clear();
            ShowDate.Text = timestamp.ToString("yyyy/MM/dd");
            string inn = "";


            INVOICENO.Visibility = Visibility.Hidden;
            INVOICENO2.Visibility = Visibility.Hidden;
            CreateInv.Visibility = Visibility.Collapsed;
            PrintInv.Visibility = Visibility.Collapsed;
            CreateInv.Visibility = Visibility.Visible;
            CreateInv.IsEnabled = true;
            servItems.Visibility = Visibility.Visible;
            additem.Visibility = Visibility.Visible;
            additem.IsEnabled = true;
            Bserach_name.IsEnabled = true;
            Bserach_name.Visibility = Visibility.Visible;
            ShowDate.Visibility = Visibility.Visible;
            CreateInv.IsEnabled = true;
            CanInv.Visibility = Visibility.Collapsed;
            RePrintInv.Visibility = Visibility.Collapsed;
            NegInv.Visibility = Visibility.Collapsed;

            // Types "1" and "2" check and enable only their own radio button and clear Invoice_no;
            // type "3" enables both, checks neither and leaves Invoice_no as it was.
            if (Services.SessionService.InvoiceTpye == "1")
            {
                r_b2b.IsEnabled = true;
                r_b2c.IsEnabled = false;
                r_b2b.IsChecked = true;
                Buyertin.Visibility = Visibility.Visible;
                BuyerTinLab.Visibility = Visibility.Visible;
                BuyerNatId.Visibility = Visibility.Collapsed;
                BuyerNatLab.Visibility = Visibility.Collapsed;
                Invoice_no = inn;
                INVOICENO.Text = inn;
            }
            else if (Services.SessionService.InvoiceTpye == "2")
            {
                r_b2b.IsEnabled = false;
                r_b2c.IsEnabled = true;
                r_b2c.IsChecked = true;
                Buyertin.Visibility = Visibility.Collapsed;
                BuyerTinLab.Visibility = Visibility.Collapsed;
                BuyerNatId.Visibility = Visibility.Visible;
                BuyerNatLab.Visibility = Visibility.Visible;
                Invoice_no = inn;
                INVOICENO.Text = inn;
            }
            else if (Services.SessionService.InvoiceTpye == "3")
            {
                r_b2b.IsEnabled = true;
                r_b2c.IsEnabled = true;
                Buyertin.Visibility = Visibility.Collapsed;
                BuyerTinLab.Visibility = Visibility.Collapsed;
                BuyerNatId.Visibility = Visibility.Collapsed;
                BuyerNatLab.Visibility = Visibility.Collapsed;
            }


        }

        /// <summary>
        /// Empties the number, buyer and note boxes, sets every amount box to "0.00" and clears the
        /// session lines; address, InvTotal and Totalinword keep their text.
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
            Payamount.Text = "0.00"; ;
            Taxamount.Text = "0.00";
            Discount.Text = "0.00";
            Payamount_dis.Text = "0.00";
            BPTTOTAL.Text = "0.00";
            FEESTOTAL.Text = "0.00";
            FINALTOTAL.Text = "0.00";
            TAX1PRETOTAL.Text = "0.00";
            STAMPTOTAL.Text = "0.00"; ;
            Services.SessionService.ServItem.Clear();
        }

        /// <summary>
        /// Any type change starts over: the form and lines are cleared, printing is hidden and
        /// phone update is turned off. Exceptions are shown as a toast.
        /// </summary>
        private async void RadioButton_Checked(object sender, RoutedEventArgs e)// إجراءات عند تغيير النوع 
        {
            clear_form();
            PrintInvs.Visibility = Visibility.Collapsed;
            update_phone.IsEnabled = false;
            additem.IsEnabled = true;
            Services.SessionService.ServItem.Clear();
            try
            {
                // A null selected_invoice marks a new invoice; only then do the ID boxes switch,
                // the chosen box get focus and InvoCreateTp change.
                if (r_b2b.IsChecked == true && selected_invoice == null)
                {
                    Buyertin.IsEnabled = true;
                    inv_t_checked = r_b2b.Tag.ToString();   
                    Services.SessionService.InvoCreateTp = "1";
                    Buyertin.Visibility = Visibility.Visible;
                    BuyerTinLab.Visibility = Visibility.Visible;
                    BuyerNatId.Visibility = Visibility.Collapsed;
                    BuyerNatLab.Visibility = Visibility.Collapsed;
                    Buyertin.Focus();



                }
                else if (r_b2c.IsChecked == true && selected_invoice == null)
                {
                    BuyerNatId.IsEnabled = true;
                    Services.SessionService.InvoCreateTp = "2";
                    Buyertin.Visibility = Visibility.Collapsed;
                    BuyerTinLab.Visibility = Visibility.Collapsed;
                    BuyerNatId.Visibility = Visibility.Visible;
                    BuyerNatLab.Visibility = Visibility.Visible;
                    BuyerNatId.Focus();

                }
                else if (r_b2c.IsChecked == true && selected_invoice != null)
                {
                    // For an opened invoice the B2C choice only hides the TIN box, though the form
                    // was still cleared above.
                    Buyertin.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }

        }

        /// <summary>
        /// Checks every rule before returning, so all problems are collected into one dialog; each
        /// failing field is highlighted and each passing field has its highlight cleared. The rules
        /// are: at least one line, a type, a date, both names, a phone of 0 plus nine digits, the
        /// right ID for the type, amounts above zero and taxes not below zero.
        /// </summary>
        private bool ValidateInvoice(

            )
        {
            var errors = new List<string>();
            bool isValid = true;

            //====inventry item  must add==//
            if (Services.SessionService.ServItem == null || Services.SessionService.ServItem.Count == 0)
            {
                // An empty or null line list fails; the grid is highlighted because there is no
                // text box to focus.
                errors.Add(" إضافة سلعة أو خدمة واحدة على الأقل");
                ValidationUIHandler.HighlightInvalid(ServItems);
                isValid = false;

            }
            else
            {
                ValidationUIHandler.ClearHighlight(ServItems);

            }

            // النوع مختارا 
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false)
            {
                errors.Add("يجب اختيار نوع الفاتورة (B2B أو B2C).");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(InvoiceTypeBorder);
            }
            // Only emptiness is checked, not the date's format.
            if (string.IsNullOrWhiteSpace(ShowDate.Text))
            {
                errors.Add("التاريخ مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(ShowDate);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(ShowDate);
            }
            // ------------------ 2. VALIDATE BUYER INFO ------------------ 
            // الاسم العربي مطلوبا 
            if (string.IsNullOrWhiteSpace(Buyerarname.Text))
            {
                errors.Add("الاسم العربي للعميل مطلوب.");
                ValidationUIHandler.HighlightInvalid(Buyerarname);
                isValid = false;
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Buyerarname.Focus();
                    Buyerarname.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Buyerarname);

            }

            //// الاسم الانجليزي مطلوبا 
            if (string.IsNullOrWhiteSpace(Buyerenname.Text))
            {
                errors.Add("الاسم الانجليزي للعميل مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Buyerenname);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Buyerenname.Focus();
                    Buyerenname.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Buyerenname);

            }

            // رقم الهاتف
            if (!validate_form())// نمط رقم هاتف
            {
                // validate_form applies the 0-plus-nine-digits rule and highlights Phone on its
                // own as well.
                errors.Add("رقم الهاتف يجب أن يبدا 0 ويحتوي على 10 أرقام فقط");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Phone);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Phone.Focus();
                    Phone.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Phone);
            }

            // TryParse uses the current culture with number style, so N2 text with group
            // separators passes; unparsable or negative text fails.
            if (!decimal.TryParse(Taxamount.Text, out decimal result2) || result2 < 0)
            {
                errors.Add("قيمة الضريبة يجب أن تكون موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Taxamount);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Taxamount.Focus();
                    Taxamount.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Taxamount);
            }




            // الرقم الوطني ( خاص ب B2C )
            if (r_b2c.IsChecked == true)
            {
                // Digits only and exactly 11 characters: "12345678901" passes, while "1234567890"
                // or "1234567890A" fails.
                if (string.IsNullOrWhiteSpace(BuyerNatId.Text) || !BuyerNatId.Text.All(char.IsDigit) || BuyerNatId.Text.Length != 11)
                {
                    errors.Add("الرقم الوطني يجب أن يحتوي على 11 أرقام فقط");
                    isValid = false;
                    ValidationUIHandler.HighlightInvalid(BuyerNatId);
                    // must ADd focus
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        BuyerNatId.Focus();
                        BuyerNatId.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(BuyerNatId);
                }
            }
            else if (r_b2b.IsChecked == true)
            {
                // Digits only and exactly 12 characters; an 11-digit national ID in this box fails
                // for B2B.
                if (string.IsNullOrWhiteSpace(Buyertin.Text) || !Buyertin.Text.All(char.IsDigit) || Buyertin.Text.Length != 12)
                {
                    errors.Add("الرقم التعريفي يجب أن يحتوي على 12 أرقام فقط");
                    isValid = false;
                    ValidationUIHandler.HighlightInvalid(Buyertin);
                    // must ADd focus
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Buyertin.Focus();
                        Buyertin.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(Buyertin);
                }
            }



            // The pre-discount amount must parse and be above zero, so a form whose lines sum to
            // 0.00 cannot be issued.
            if (!decimal.TryParse(Payamount.Text, out decimal result) || result <= 0)
            {
                errors.Add("المبلغ الإجمالي يجب أن يكون أكبر من صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Payamount);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Payamount.Focus();
                    Payamount.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Payamount);
            }

            // A discount equal to the whole amount leaves Payamount_dis at 0.00, which fails here,
            // while a zero discount itself is allowed.
            if (!decimal.TryParse(Payamount_dis.Text, out decimal result3) || result3 <= 0)
            {
                errors.Add(" الإجمالي بعد الخصم يجب أن يكون أكبر من صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Payamount_dis);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Payamount_dis.Focus();
                    Payamount_dis.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Payamount_dis);
            }


            if (!decimal.TryParse(Discount.Text, out decimal result4) || result4 < 0)
            {
                errors.Add(" قيمة الخصم يجب أن يكون أكبر من او تساوي صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Discount);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Discount.Focus();
                    Discount.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Discount);
            }

            // The five extra-tax boxes only need to parse and not be negative; zero passes.
            if (!decimal.TryParse(BPTTOTAL.Text, out decimal result5) || result5 < 0)
            {
                errors.Add("اجمالي ارباح الاعمال يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(BPTTOTAL);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    BPTTOTAL.Focus();
                    BPTTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(BPTTOTAL);
            }

            if (!decimal.TryParse(FEESTOTAL.Text, out decimal result6) || result6 < 0)
            {
                errors.Add("اجمالي الرسوم يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(FEESTOTAL);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FEESTOTAL.Focus();
                    FEESTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(FEESTOTAL);
            }

            if (!decimal.TryParse(FINALTOTAL.Text, out decimal result7) || result7 < 0)
            {
                errors.Add("اجمالي الضريبة النهائية يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(FINALTOTAL);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FINALTOTAL.Focus();
                    FINALTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(FINALTOTAL);
            }

            if (!decimal.TryParse(STAMPTOTAL.Text, out decimal result8) || result8 < 0)
            {
                errors.Add("اجمالي الدمغة يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(STAMPTOTAL);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    STAMPTOTAL.Focus();
                    STAMPTOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(STAMPTOTAL);
            }

            if (!decimal.TryParse(TAX1PRETOTAL.Text, out decimal result9) || result9 < 0)
            {
                errors.Add("اجمالي 1% يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TAX1PRETOTAL);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TAX1PRETOTAL.Focus();
                    TAX1PRETOTAL.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TAX1PRETOTAL);
            }

            // ------------------ 3. SHOW COMPILED ERROR REPORT ------------------ 
            if (!isValid)
            {
                // All collected messages go into one dialog in the order they were checked.
                ValidationErrorDialog.Show(errors);
            }

            return isValid;
        }
        /// <summary>
        /// Reduced check run before adding a line: type, date, both names and phone. The ID numbers
        /// and amounts are not checked at this stage.
        /// </summary>
        private bool Validateforservice(

            )
        {
            var errors = new List<string>();
            bool isValid = true;

            // النوع مختارا 
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false)
            {
                errors.Add("يجب اختيار نوع الفاتورة (B2B أو B2C).");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
                isValid = false;

            }
            else
            {
                ValidationUIHandler.ClearHighlight(InvoiceTypeBorder);
            }
            if (string.IsNullOrWhiteSpace(ShowDate.Text))
            {
                errors.Add("التاريخ مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(ShowDate);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(ShowDate);
            }
            // ------------------ 2. VALIDATE BUYER INFO ------------------ 
            // الاسم العربي مطلوبا 
            if (string.IsNullOrWhiteSpace(Buyerarname.Text))
            {
                errors.Add("الاسم العربي للعميل مطلوب.");
                ValidationUIHandler.HighlightInvalid(Buyerarname);
                isValid = false;
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Buyerarname.Focus();
                    Buyerarname.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Buyerarname);

            }

            //// الاسم الانجليزي مطلوبا 
            if (string.IsNullOrWhiteSpace(Buyerenname.Text))
            {
                errors.Add("الاسم الانجليزي للعميل مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Buyerenname);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Buyerenname.Focus();
                    Buyerenname.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Buyerenname);

            }

            // رقم الهاتف
            if (!validate_form())// نمط رقم هاتف
            {
                errors.Add("صيغة رقم الهاتف غير صحيحة. يجب أن يبدا 0 و يتكون من  10 أرقام ");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(Phone);
                // must ADd focus
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Phone.Focus();
                    Phone.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(Phone);
            }

            // ------------------ 3. SHOW COMPILED ERROR REPORT ------------------ 
            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return isValid;
        }

        /// <summary>
        /// Sums the session lines into the total boxes. It returns without touching the boxes when
        /// neither the grid nor the session list has rows, so old totals stay on screen after the
        /// last line is removed from a grid bound to the session list. A line added while the grid
        /// shows an empty page copy is still summed. The extra-tax boxes are only ever made visible
        /// here, never hidden again.
        /// </summary>
        private void CalculateInvoiceTotals()
        {
            if ((ServItems.Items == null || ServItems.Items.Count == 0) && Services.SessionService.ServItem.Count == 0)
                return;

            try
            {
                decimal totalVAT = 0;
                decimal totalTax = 0;
                decimal totalAdd = 0;
                decimal totalTaxBeforeVAT = 0;
                decimal total_bpt = 0;
                decimal total_fees = 0;
                decimal total_stamp = 0;
                decimal total_final = 0;
                decimal total_tax1 = 0;


                // Iterates the session list, not the grid rows, so lines on other pages still
                // count toward the totals.
                foreach (var item in Services.SessionService.ServItem)
                {
                    totalVAT += item.TotalAMOUNT;
                    totalAdd += item.DisCount;
                    totalTaxBeforeVAT += item.Totaldis;
                    totalTax += item.TAX_AMOUNT;

                    total_bpt += item.BPTAMOUNT;
                    total_fees += item.FEESAMOUNT;
                    total_stamp += item.STAMPAMOUNT;
                    total_final += item.FINALAMOUNT;
                    total_tax1 += item.TAX1PREAMOUNT;


                }

                // The sum of TotalAMOUNT goes into Payamount, of DisCount into Discount and of
                // Totaldis into Payamount_dis, each with two decimals.
                Payamount.Text = totalVAT.ToString("N2");
                Taxamount.Text = totalTax.ToString("N2");
                Discount.Text = totalAdd.ToString("N2");
                Payamount_dis.Text = totalTaxBeforeVAT.ToString("N2");

                // Display all extra components
                BPTTOTAL.Text = total_bpt.ToString("N2");
                FEESTOTAL.Text = total_fees.ToString("N2");
                STAMPTOTAL.Text = total_stamp.ToString("N2");
                FINALTOTAL.Text = total_final.ToString("N2");
                TAX1PRETOTAL.Text = total_tax1.ToString("N2");

                // Only a positive sum shows a box and its label; zero or negative sums leave them
                // as they were.
                if (total_bpt > 0)
                {
                    BPTTOTAL.Visibility = Visibility.Visible;
                    bpt.Visibility = Visibility.Visible;
                }
                if (total_fees > 0)
                {
                    FEESTOTAL.Visibility = Visibility.Visible;
                    feest.Visibility = Visibility.Visible;
                }
                if (total_final > 0)
                {
                    FINALTOTAL.Visibility = Visibility.Visible;
                    finalt.Visibility = Visibility.Visible;
                }
                if (total_stamp > 0)
                {
                    STAMPTOTAL.Visibility = Visibility.Visible;
                    stap.Visibility = Visibility.Visible;
                }
                if (total_tax1 > 0)
                {
                    TAX1PRETOTAL.Visibility = Visibility.Visible;
                    pret.Visibility = Visibility.Visible;
                }

                // ext_name appears as soon as any one of the five extra-tax sums is positive.
                if (total_bpt > 0 || total_final > 0 || total_stamp > 0 || total_tax1 > 0 || total_fees > 0)
                {
                    ext_name.Visibility = Visibility.Visible;
                }

                // Keeps the pre-discount sum and the VAT sum in the session.
                Services.SessionService.tptpay = totalVAT;
                Services.SessionService.totax = totalTax;

                decimal total_extra_tax = total_bpt + total_fees + total_stamp + total_final + total_tax1;

                // Grand total is the after-discount sum plus VAT plus extras. Example: Totaldis
                // 100.00, VAT 15.00 and extras 6.50 give 121.50; the words use this value rounded
                // half away from zero to two places, and InvTotal shows the same sum with two
                // decimals.
                decimal invtotaldis = Math.Round(totalTaxBeforeVAT + totalTax + total_extra_tax, 2, MidpointRounding.AwayFromZero);
                Services.SessionService.totwords = _db.GetAmountInWords(invtotaldis);
                Totalinword.Text = Services.SessionService.totwords;
                InvTotal.Text = (totalTaxBeforeVAT + totalTax + total_extra_tax).ToString("N2");

                decimal payAmountCheck = decimal.Parse(Payamount.Text);
                decimal taxAmountCheck = decimal.Parse(Taxamount.Text);
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }
        /// <summary>
        /// Looks up the buyer by TIN when InvoCreateTp is "1" or by national ID when it is "2",
        /// fills the buyer boxes and locks the ID box. InvoCreateTp is set by RadioButton_Checked
        /// or a save, so the branch follows that value, not the radio buttons directly.
        /// </summary>
        private async void ButSearchInv_Click(object sender, RoutedEventArgs e)
        {
            int data;
            bool Data;

            BtnClear.Visibility = Visibility.Visible;
            // Same seller-TIN refusal as when adding a line, checked before validation.
            if (Buyertin.Text == Services.SessionService.seller_tin)
            {
                ErrorToast.Show("عفواً لا يمكن اصدار فاتورة لنفس البائع");
                Buyertin.Text = "";
                Buyerarname.Text = "";
                Buyerenname.Text = "";
                Phone.Text = "";
                return;
            }
            if (!Validateforsearch())
            {
                return;
            }
            if (Services.SessionService.InvoCreateTp == "1")
            {
                if (Buyertin.Text == null && string.IsNullOrEmpty(Buyertin.Text))
                {
                    ErrorToast.Show("ادخل الرقم التعريفي ");
                    return;
                }
                if (Buyertin.Text != null)
                {
                    // Results 1 and 2 count as found and are kept in buyer_sh for the save. Any
                    // other result shows the tax-office message and leaves both ID boxes editable.
                    data = _db.BuyerSearchTin(Buyertin.Text);
                    if (data == 2 || data == 1) //2 buyer registred BUT not active 
                    {
                        buyer_sh = data;
                        Buyerarname.Text = _db.srbuyer.BUYER_NAME;
                        Buyerenname.Text = _db.srbuyer.BUYER_NAME_EN;
                        Buyertin.Text = _db.srbuyer.BUYER_TIN;
                        Phone.Text = _db.srbuyer.PHONE;
                        address.Text = _db.srbuyer.ADDRESS;
                        Buyertin.IsEnabled = false;
                        update_phone.IsEnabled = true;
                        // A buyer flagged as new is added on a worker thread right away; the save
                        // calls addBuyerTin again for buyer_sh 2 while newbuyer is still set.
                        if (_db.newbuyer)
                        {
                            Data = await Task.Run(() => _db.addBuyerTin(_db.srbuyer));
                            Buyertin.IsEnabled = false;
                            BuyerNatId.IsEnabled = false;
                        }
                    }
                    else
                    {
                        ErrorToast.Show("فضلا يرجى مراجعة مكتب الضرائب ");
                        Buyertin.IsEnabled = true;
                        BuyerNatId.IsEnabled = true;
                    }
                }
            }
            else if (Services.SessionService.InvoCreateTp == "2")
            {
                if (BuyerNatId.Text != null)
                {
                    // An active match fills the boxes and locks both ID boxes.
                    Data = _db.BuyerSearchNat(BuyerNatId.Text);

                    if (Data)
                    {
                        buyerNat_ad = Data;
                        Buyerarname.Text = _db.srbuyer.BUYER_NAME;
                        Buyerenname.Text = _db.srbuyer.BUYER_NAME_EN;
                        BuyerNatId.Text = _db.srbuyer.NAT_ID;
                        Phone.Text = _db.srbuyer.PHONE;
                        Buyertin.IsEnabled = false;
                        BuyerNatId.IsEnabled = false;
                        update_phone.IsEnabled = true;

                    }
                    else if (Data == false)
                    {
                        // Without an active match, an inactive one only shows a message; no match
                        // at all opens BuyerSearchWindow seeded with the typed ID.
                        if (_db.BuyerSearchNatNotActive(BuyerNatId.Text))
                        {
                            ErrorToast.Show("هذا المشتري غير نشط ");
                            Buyertin.IsEnabled = true;
                            BuyerNatId.IsEnabled = true;
                        }
                        else
                        {
                            buyerNat_ad = Data;
                            BuyerSearchWindow lv = new BuyerSearchWindow(BuyerNatId.Text);
                            lv.ShowDialog();
                            var ty = lv.DialogResult;
                            var rs = lv.SelectedBuyer;
                            // Only an accepted dialog with a selection fills the boxes; otherwise
                            // the typed values stay.
                            if (ty == true && rs != null)
                            {
                                Buyerarname.Text = rs.BUYER_NAME;
                                Buyerenname.Text = rs.BUYER_NAME_EN;
                                BuyerNatId.Text = rs.NAT_ID;
                                Phone.Text = rs.PHONE;
                                address.Text = rs.ADDRESS;
                                // The save compares and updates the phone of this buyer.
                                _db.srbuyer = rs;

                                Buyertin.IsEnabled = false;
                                BuyerNatId.IsEnabled = false;

                            }

                        }

                    }
                }
                else
                {
                    ErrorToast.Show("ادخل الرقم الوطني ");

                    update_phone.IsEnabled = false;
                    Buyertin.IsEnabled = true;
                    BuyerNatId.IsEnabled = true;

                }
            }
        }
        /// <summary>
        /// Opens the item dialog without blocking for the clicked row, passing the session type,
        /// the row, its index and the update flag. Any failure shows a generic error toast.
        /// </summary>
        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {

            bool is_up = true;
            var inv_tp = Services.SessionService.InvoiceTpye;

            var rowData = (sender as ToggleButton)?.DataContext as InvoiceDetail;

            try
            {

                if (rowData != null)
                {
                    // The page copy holds the same InvoiceDetail objects as the session list, so
                    // IndexOf finds the row's position across all pages.
                    int index = Services.SessionService.ServItem.IndexOf(rowData);

                    InvoiceItemDetail itminv = new InvoiceItemDetail(_sellerId, inv_tp, rowData, index, is_up);
                    // Disable save button to prevent duplicate entries
                    itminv.btn_save.IsEnabled = false;
                    itminv.Show();
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show($" error");
            }
        }
        /// <summary>
        /// Removes the clicked row's object from the session list after confirmation. The page copy
        /// shares the same objects, so Remove finds it, and the change handler, where attached,
        /// recomputes totals and reloads the page.
        /// </summary>
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            var rowData = (sender as ToggleButton)?.DataContext as InvoiceDetail;

            if (rowData != null && ConfirmDialog.Show(" هل تريد حذف السلعة/ الخدمة المضافة"))
            {
                Services.SessionService.ServItem.Remove(rowData);
            }

        }
        /// <summary>
        /// Recomputes the after-discount amount, grand total and words when the discount box loses
        /// focus.
        /// </summary>
        private async void Discount_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty box means zero discount. Non-numeric text leaves the amounts as they are.
            decimal newvalue = 0;
            if (!string.IsNullOrWhiteSpace(Discount.Text) && !decimal.TryParse(Discount.Text, out newvalue))
                return;
            // Without a numeric Payamount nothing is recalculated.
            if (!decimal.TryParse(Payamount.Text, out decimal typedCapital))
                return;

            Payamount_dis.Text = typedCapital.ToString("N2");

            // Payamount_dis becomes Payamount minus the discount, and the grand total adds VAT
            // only, without the extra-tax sums. Example: Payamount 100.00, discount 10 and VAT
            // 15.00 give 90.00 and 105.00.
            Payamount_dis.Text = (typedCapital - newvalue).ToString("N2");
            InvTotal.Text = ((typedCapital - newvalue) + decimal.Parse(Taxamount.Text)).ToString("N2");
            Totalinword.Text = _db.GetAmountInWords((typedCapital - newvalue) + decimal.Parse(Taxamount.Text)).ToString();

        }
        /// <summary>
        /// Rebinds the grid to a new page copy of the session list. It returns while the grid shows
        /// no rows, so paging starts only once the grid already displays items; after that the
        /// grid's row count is the page's.
        /// </summary>
        public void LoadPage()
        {
            if (ServItems.Items == null || ServItems.Items.Count == 0)
                return;

            TotalPages = (int)Math.Ceiling((double)Services.SessionService.ServItem.Count / PageSize);

            // Take items for current page
            var pagedData = Services.SessionService.ServItem
                            .Skip((CurrentPage - 1) * PageSize)
                            .Take(PageSize)
                            .ToList();  // convert to List

            // ToList copies references, so edits and removals made through a page row reach the
            // matching object in the session list.
            PagedServItems = new ObservableCollection<InvoiceDetail>(pagedData);

            // Bind to DataGrid
            ServItems.ItemsSource = PagedServItems;
        }
        /// <summary>
        /// TotalPages is set only by LoadPage, so Next does nothing until a page has been loaded.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                LoadPage();
            }
        }

        /// <summary>
        /// On the first page it reloads that same page rather than doing nothing.
        /// </summary>
        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                LoadPage();
            }
            else if (CurrentPage == 1)
            {
                LoadPage();
            }
        }

        #endregion


        private void Buyerarname_TextChanged(object sender, TextChangedEventArgs e)
        {

        }


        /// <summary>
        /// Attached only by the parameterless constructor. Totals are computed from the session
        /// list first, then the page is rebound.
        /// </summary>
        private void InvoiceItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Recalculate totals whenever items are added or removed
            CalculateInvoiceTotals();
            LoadPage();
        }

        /// <summary>
        /// Prints an opened invoice through a PDF preview and updates its print counters
        /// afterwards.
        /// </summary>
        private async void PrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var db = new Services.DatabaseService();
                int invoiceId = selected_invoice.Id;
                // _userid is parsed as an int and passed as sellerID; a null or non-numeric id
                // throws and is reported by the catch as a print error.
                int sellerID = int.Parse(_userid);
                var invoiceData = db.GetInvoiceForPrint(invoiceId, sellerID);

                // A null or empty result stops with a no-data toast before any counter is read.
                if (invoiceData == null || !invoiceData.Any())
                {
                    ErrorToast.Show("لا توجد بيانات لهذه الفاتورة");
                    return;
                }
                // && binds before ||, so printing is refused when PrintCount equals SellerPrintMax
                // with permission "N" and PrintCount above 0, when selected_invoice is not ISSUED,
                // or when PrintCount exceeds the maximum with permission "N".
                if (invoiceData.First().PrintCount > 0 && invoiceData.First().PrintCopyPremission == "N" &&
                    invoiceData.First().PrintCount == invoiceData.First().SellerPrintMax ||
                    selected_invoice.Status != "ISSUED" || invoiceData.First().PrintCount > invoiceData.First().SellerPrintMax
                    && invoiceData.First().PrintCopyPremission == "N")

                {
                    ErrorToast.Show("لا يمكنك طباعة الفاتورة ..");
                }
                else
                {
                    var pdf = Services.InvoicePdfGenerator.Generate(invoiceData);
                    // The counters change only when the preview reports true, so a cancelled
                    // preview leaves them as they were.
                    bool datastat = await Services.PrintService.ShowPdfPreviewAndPrint(pdf, "معاينة الفاتورة");



                    if (datastat == true)
                    {
                        // With CanPrintCopy "Y", a count below the maximum is incremented; at or
                        // above it the copy flag is set instead. Example: maximum 2 and count 1
                        // adds one print, count 2 sets the flag.
                        if (invoiceData.First().CanPrintCopy == "Y")//print copy shown
                        {
                            if (invoiceData.First().PrintCount < invoiceData.First().SellerPrintMax)//check if 1 or < max 2
                            {
                                PrintInv.IsEnabled = true;
                                db.UpdateInvoicePrintCount(invoiceId);// add first time print or update cound with print copy
                            }
                            else
                            {
                                PrintInv.IsEnabled = false;
                                db.UpdateInvoicePrintCopy(invoiceId);// locking coping flag
                            }
                        }
                        else         // print count shown
                        {
                            // Without copy permission a single print sets both the count and the
                            // copy flag.
                            db.UpdateInvoicePrintCount(invoiceId);
                            db.UpdateInvoicePrintCopy(invoiceId);
                        }
                    }
                }
                // Runs after every path that does not throw, so the button ends enabled; a later
                // click is held back by the refusal check, which reads fresh counters each time.
                PrintInv.IsEnabled = true;
            }
            catch (Exception ex)
            {

                ErrorToast.Show($"حدث خطأ أثناء الطباعة :  {ex.Message}");
            }
        }

        /// <summary>
        /// Routes cancel, negative and reprint requests from the clicked button's Tag. The invoice
        /// must be ISSUED, and a cancel is refused for an invoice older than 14 days; both errors
        /// are reported together before any confirmation.
        /// </summary>
        private async void ExecuteRequest(object sender, RoutedEventArgs e)
        {
            var errors = new List<string>();

           // The Tag text selects the request; a Tag matching no case passes the checks and
           // confirmation and then does nothing.
           string  requestType = ((Button)sender).Tag.ToString();

            if (selected_invoice.Status != "ISSUED")
                errors.Add("يجب ان تكون حالة الفاتورة مصدرة لمعالجة الطلب");

            // Both sides are cut to the date, so only whole days count: an invoice created 14 days
            // ago can still be cancelled, one created 15 days ago cannot. Today comes from the
            // local clock, not the server date.
            DateTime todayDate = DateTime.Now.Date;
            DateTime invtDate = selected_invoice.CreateDate.Date;
            TimeSpan diff = todayDate - invtDate;
            if (requestType == "CANCEL" && diff.TotalDays > 14)
                errors.Add("! هذه الفاتورة  تجاوزت 14 يوم من تاريخ الاصدار");
             if (errors.Any())
            {
                ValidationErrorDialog.Show(errors);
                return;
            }
            if (!ConfirmDialog.Show("هل أنت متأكد من تنفيذ الطلب للفاتورة رقم " + selected_invoice.InvoiceNo + "؟"))
                return;
            // The handlers are async void, so ExecuteRequest returns once each reaches its first
            // await.
            switch (requestType)
            {
                case "CANCEL":
                    HandleCancellation();
                    break;

                case "NEGATIVE":
                    HandleNegativeNotice();
                    break;

                case "REPRINT":
                    HandleReprintAsync();
                    break;
            }
        }
        /// <summary>
        /// Shows ReasonDialog with the given title and header and returns the typed text only when
        /// the dialog closes with true.
        /// </summary>
        private string? PromptForReason(string title, string content)
        {
            var inputDialog = new ReasonDialog();

            // Use your custom dialog properties
            inputDialog.WindowTitle = title;
            inputDialog.ContentHeader = content;

            if (inputDialog.ShowDialog() == true)
            {
                string reason = inputDialog.ResponseText;
                return reason;
            }

            return null; // Returns null if the user closed the dialog
        }
        /// <summary>
        /// Sends a NEGATIVE request with the reason on a worker thread. A null or empty reason
        /// sends nothing, and a false result shows no message.
        /// </summary>
        public async void HandleNegativeNotice()
        {
            var reason = PromptForReason("إصدار فاتوره عكسية", "أدخل  السبب لإصدار فاتوره عكسية:");
            if (!string.IsNullOrEmpty(reason))
            {
                try
                {
                    var success = await Task.Run(() =>invoiceService.SubmitInvoiceRequest( selected_invoice.Id, "NEGATIVE", UserSession.UserId, reason ));
                    if (success)
                    {
                        // Only the in-memory status changes; since ExecuteRequest requires ISSUED,
                        // further requests on this object are then refused.
                        selected_invoice.Status = "PEND_NEGATIVE";
                        SuccessToast.Show("تم إرسال طلب الفاتورة العكسية بنجاح");
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Same flow as the negative request with type REPRINT; on success the in-memory status
        /// becomes PEND_REPRINT.
        /// </summary>
        private async void HandleReprintAsync()
        {
            var reason = PromptForReason("إعادة طباعة الفاتورة", "أدخل  سبب إعادة الطباعة  :");
            if (!string.IsNullOrEmpty(reason))
            {
                try
                {
                    var success = await Task.Run(() =>
                                invoiceService.SubmitInvoiceRequest( selected_invoice.Id, "REPRINT", UserSession.UserId, reason ));
                    if (success)
                    {
                        selected_invoice.Status = "PEND_REPRINT";
                        SuccessToast.Show("تم إرسال طلب إعادة الطباعة بنجاح");
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Enables Bserach1 only for exactly 12 digits and shows it only for a new invoice;
        /// "12345678901" leaves it disabled until a twelfth digit arrives.
        /// </summary>
        private void Buyertin_TextChanged(object sender, TextChangedEventArgs e)
        {
            Bserach1.IsEnabled =
                !string.IsNullOrWhiteSpace(Buyertin.Text)
                && (Buyertin.Text.Length == 12)
                && Buyertin.Text.All(char.IsDigit);

            if (selected_invoice == null)
                Bserach1.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Same button rule for the national ID box, with exactly 11 digits.
        /// </summary>
        private void BuyerNatId_TextChanged(object sender, TextChangedEventArgs e)
        {


            Bserach1.IsEnabled =
                  !string.IsNullOrWhiteSpace(BuyerNatId.Text)
                  && (BuyerNatId.Text.Length == 11)
                  && BuyerNatId.Text.All(char.IsDigit);

            if (selected_invoice == null)
                Bserach1.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Recomputes as the discount is typed unless inv_model.is_display is set. Unparsable
        /// discount or VAT text counts as 0, and an unparsable Payamount stops the update;
        /// exceptions are shown as a toast.
        /// </summary>
        private void Discount_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (!inv_model.is_display)
                {

                    decimal newValue;
                    if (!decimal.TryParse(Discount.Text, out newValue))
                    {
                        newValue = 0;
                    }

                    decimal typedCapital;
                    if (!decimal.TryParse(Payamount.Text, out typedCapital))
                    {
                        return;
                    }
                    decimal typedCapital2;
                    if (!decimal.TryParse(Taxamount.Text, out typedCapital2))
                    {
                        typedCapital2 = 0;
                    }

                    // Payamount_dis is reduced from its current text, and text there that does not
                    // parse throws into the catch.
                    decimal results = (decimal.Parse(Payamount_dis.Text) - newValue);
                    Payamount_dis.Text = results.ToString("N2");
                    // The grand total and its words use Payamount minus the discount plus VAT,
                    // leaving out the extra-tax sums.
                    decimal new_pay = (typedCapital - newValue) + typedCapital2;


                    InvTotal.Text = ((typedCapital - newValue) + typedCapital2).ToString("N2");
                    string totwords = _db.GetAmountInWords(new_pay).ToString();
                    Totalinword.Text = totwords;
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// Stores the phone box for the current buyer, keyed by the national ID when that box has
        /// text and by the TIN otherwise. Only a phone of 0 plus nine digits is sent, and a false
        /// result shows no message.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string newPhone = Phone.Text;
            string identifier = string.IsNullOrWhiteSpace(BuyerNatId.Text)
                               ? Buyertin.Text
                               : BuyerNatId.Text;
            if (validate_form())
            {
                if (_db.update_phone(newPhone, identifier))
                {
                    SuccessToast.Show("تم تحديث رقم الهاتف بنجاح");
                }
            }
            else
            {
                ErrorToast.Show("رقم الهاتف غير صالح. يجب أن يبدا 0 ويتكون من  10 أرقام ");
                Phone.Focus();
            }
        }

        /// <summary>
        /// Same flow as the other requests with type CANCEL; on success the in-memory status
        /// becomes PEND_CANCEL.
        /// </summary>
        private async void HandleCancellation()
        {
            var reason = PromptForReason("إلغاء فاتورة", "أدخل سبب الإلغاء:");
            if (!string.IsNullOrEmpty(reason))
            {
                try
                {
                    var success = await Task.Run(() => invoiceService.SubmitInvoiceRequest(selected_invoice.Id, "CANCEL", UserSession.UserId, reason ));
                    if (success)
                    {
                        selected_invoice.Status = "PEND_CANCEL";
                        SuccessToast.Show("تم إرسال طلب الإلغاء بنجاح");
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
                }
            }
        }

        #region seller Extra Rates

        /// <summary>
        /// Minimal check before a buyer search: a type must be chosen and the date box must not be
        /// empty.
        /// </summary>
        private bool Validateforsearch(

             )
        {
            var errors = new List<string>();
            bool isValid = true;

            //// النوع مختارا 
            if (r_b2b.IsChecked == false && r_b2c.IsChecked == false)
            {
                errors.Add("يجب اختيار نوع الفاتورة (B2B أو B2C).");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(InvoiceTypeBorder);
                isValid = false;

            }
            else
            {
                ValidationUIHandler.ClearHighlight(InvoiceTypeBorder);
            }
            if (string.IsNullOrWhiteSpace(ShowDate.Text))
            {
                errors.Add("التاريخ مطلوب.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(ShowDate);
            }
            //// ------------------ 3. SHOW COMPILED ERROR REPORT ------------------ 
            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return isValid;
        }
        #endregion

        #region seller Extra Rates

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Allow only positive integers (0-9)
            Regex regex = new Regex("[^0-9]+");
            // Setting Handled drops any typed text that contains a character outside 0-9, so only
            // digits reach the box.
            e.Handled = regex.IsMatch(e.Text);
        }

        #endregion
        #region seller Extra Rates

        /// <summary>
        /// Colours the phone box green when, after spaces and dashes are removed, the text is a
        /// plus sign, a non-zero digit and 6 to 14 further digits; anything else turns red and gets
        /// the format tooltip.
        /// </summary>
        private void Phone_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Remove spaces/dashes before checking
            string clean = textBox.Text.Replace(" ", "").Replace("-", "");

            // Regex for phone numbers starting with +<digits>
            string pattern = @"^\+[1-9]\d{6,14}$";

            if (Regex.IsMatch(clean, pattern))
            {
                textBox.Foreground = System.Windows.Media.Brushes.Green;
                textBox.BorderBrush = System.Windows.Media.Brushes.Green;
                // Valid phone number
            }
            else
            {
                textBox.Foreground = System.Windows.Media.Brushes.Red;
                textBox.BorderBrush = System.Windows.Media.Brushes.Red;
                // Invalid phone number
                textBox.ToolTip = "Format: +[CountryCode][Number] (e.g. +15551234567)";
            }
        }
        private bool validate_form()
        {
            // Exactly ten digits starting with 0, with nothing else: "0123456789" passes, while
            // "012-345-6789" fails even though Phone_PreviewTextInput lets dashes be typed. Only
            // failure is highlighted here; the validators clear the highlight.
            string phonePattern = @"^0\d{9}$";

            // 2. Validate Number Phone
            if (!Regex.IsMatch(Phone.Text, phonePattern))
            {
                ValidationUIHandler.HighlightInvalid(Phone);
                return false;
            }
            return true;
        }
        #endregion
        #region Confirmtaion For Calclate Tax
        /// <summary>
        /// Recomputes every line from price, quantity, discount and rates. Base is Price × Quantity
        /// rounded half away from zero to two places, taxable is base minus DisCount, and VAT is
        /// taxable × TaxRate / 100 rounded the same way. Example: price 12.345 and quantity 2 give
        /// 24.69; discount 4.69 gives 20.00; a TaxRate of 15 gives 3.00. calculated_tax holds the
        /// base and calculated_stamp the VAT.
        /// </summary>
        private ObservableCollection<InvoiceDetail> confirm_calculate(
            ObservableCollection<InvoiceDetail> inv_items, Dictionary<int, List<ExtraRateData>> Item_exrate)
        {
            decimal total_tx = 0;
            decimal total_bpt = 0;
            decimal total_fees = 0;
            decimal total_stamp = 0;
            decimal total_final = 0;
            decimal total_tax1 = 0;
            int itemid = 0;
            decimal calculated_tax;
            decimal calculated_stamp;
            decimal calculated_bpt = 0, calculated_fees = 0, calculated_final = 0, calculated_tax1 = 0, calculated_ex_stamp = 0;
            List<ExtraRateData> exData = [];
            ObservableCollection<InvoiceDetail> inter_in_itms = new ObservableCollection<InvoiceDetail>();

            foreach (var itd in inv_items)
            {
                itemid = itd.SUBCAT;
                calculated_tax = Math.Round(itd.Price * itd.Quantity, 2, MidpointRounding.AwayFromZero);

                // Subtract discount ONLY
                decimal amountAfterDiscount = calculated_tax - itd.DisCount;

                // Calculate VAT
                decimal taxRate = itd.TaxRate;
                calculated_stamp = Math.Round((amountAfterDiscount * taxRate) / 100, 2, MidpointRounding.AwayFromZero);

                // A SUBCAT missing from the dictionary gets no extra taxes. Each rate found adds
                // taxable × rate / 100, rounded per rate, to one bucket by TaxTypeId: 6 or 13
                // stamp, 1 or 9 BPT, 22 fees, 12 or 5 final, 19 tax1; other ids add nothing.
                // Example: a type-1 rate of 2.5 on 20.00 adds 0.50 to BPT.
                if (Item_exrate.TryGetValue((int)itemid, out exData))
                {
                    foreach (var extraRate in exData)
                    {
                        calculated_ex_stamp += (extraRate.TaxTypeId == 6 || extraRate.TaxTypeId == 13)
                                     ? Math.Round((extraRate.TaxRate * amountAfterDiscount) / 100, 2, MidpointRounding.AwayFromZero)
                                     : 0;
                        calculated_bpt += (extraRate.TaxTypeId == 1 || extraRate.TaxTypeId == 9)
                                     ? Math.Round((extraRate.TaxRate * amountAfterDiscount) / 100, 2, MidpointRounding.AwayFromZero)
                                     : 0;
                        calculated_fees += (extraRate.TaxTypeId == 22)
                                     ? Math.Round((extraRate.TaxRate * amountAfterDiscount) / 100, 2, MidpointRounding.AwayFromZero)
                                     : 0;
                        calculated_final += (extraRate.TaxTypeId == 12 || extraRate.TaxTypeId == 5)
                                     ? Math.Round((extraRate.TaxRate * amountAfterDiscount) / 100, 2, MidpointRounding.AwayFromZero)
                                     : 0;
                        calculated_tax1 += (extraRate.TaxTypeId == 19)
                                     ? Math.Round((extraRate.TaxRate * amountAfterDiscount) / 100, 2, MidpointRounding.AwayFromZero)
                                     : 0;
                    }
                }

                // The copy keeps Quantity, Price and DisCount from the line and takes multi and
                // divi from _db; Check_inv_total does not compare multi and divi.
                InvoiceDetail item = new InvoiceDetail
                {
                    Quantity = itd.Quantity,
                    Price = itd.Price,
                    AMOUNT = calculated_tax,     // Pure base price applied
                    TAX_AMOUNT = calculated_stamp,
                    TaxRate = taxRate,
                    multi = _db.mul1,
                    divi = _db.div1,
                    DisCount = itd.DisCount,
                    Totaldis = amountAfterDiscount, // Independent TaxableAmount (Base - Discount)
                    BPTAMOUNT = calculated_bpt,
                    FEESAMOUNT = calculated_fees,
                    FINALAMOUNT = calculated_final,
                    STAMPAMOUNT = calculated_ex_stamp,
                    TAX1PREAMOUNT = calculated_tax1
                };

                // Any difference rewrites the original, so that Check_inv_total, which compares
                // with exact equality, finds it equal to its copy.
                if (!(
                    Math.Abs(calculated_tax - itd.AMOUNT) > 0m ||
                    Math.Abs(calculated_stamp - itd.TAX_AMOUNT) > 0m ||
                    Math.Abs(amountAfterDiscount - itd.Totaldis) > 0m ||
                    Math.Abs(calculated_bpt - itd.BPTAMOUNT) > 0m ||
                    Math.Abs(calculated_ex_stamp - itd.STAMPAMOUNT) > 0m ||
                    Math.Abs(calculated_fees - itd.FEESAMOUNT) > 0m ||
                    Math.Abs(calculated_final - itd.FINALAMOUNT) > 0m ||
                    Math.Abs(calculated_tax1 - itd.TAX1PREAMOUNT) > 0m
                    )) { }
                else
                {
                    // Only lines with a difference are overwritten, and DisCount, Price and
                    // Quantity are never changed.
                    itd.AMOUNT = calculated_tax;
                    itd.TAX_AMOUNT = calculated_stamp;
                    itd.Totaldis = amountAfterDiscount;
                    itd.BPTAMOUNT = calculated_bpt;
                    itd.FEESAMOUNT = calculated_fees;
                    itd.FINALAMOUNT = calculated_final;
                    itd.TAX1PREAMOUNT = calculated_tax1;
                    itd.STAMPAMOUNT = calculated_ex_stamp;
                }

                // The copies come back in the same order as the input, which Check_inv_total
                // relies on when it pairs them by position.
                inter_in_itms.Add(item);

                total_tx += calculated_stamp;
                total_bpt += calculated_bpt;
                total_fees += calculated_fees;
                total_final += calculated_final;
                total_stamp += calculated_ex_stamp;
                total_tax1 += calculated_tax1;

                // Reset accumulators for next loop item
                calculated_tax = 0m;
                // The extra-tax buckets are added to with += inside the rate loop, so zeroing them
                // here keeps one line's extras out of the next line.
                amountAfterDiscount = 0m;
                calculated_stamp = 0m;
                taxRate = 0m;
                calculated_bpt = 0m;
                calculated_fees = 0m;
                calculated_final = 0m;
                calculated_tax1 = 0m;
                calculated_ex_stamp = 0m;
            }
            // inv must already exist, because its six tax totals are replaced here with the
            // recomputed sums; calculatedTotalTax1 keeps the VAT sum for display.
            inv.Taxamount = total_tx;
            inv.BPTTOTAL = total_bpt;
            inv.FEESTOTAL = total_fees;
            inv.FINALTOTAL = total_final;
            inv.STAMPTOTAL = total_stamp;
            inv.TAX1PRETOTAL = total_tax1;
            calculatedTotalTax1 = total_tx;
            return inter_in_itms;
        }

        /// <summary>
        /// Pairs lines by position and compares amounts, discount and the five extra taxes exactly.
        /// Differing counts, a null on either side or any unequal field gives false.
        /// </summary>
        private bool Check_inv_total(ObservableCollection<InvoiceDetail> n, ObservableCollection<InvoiceDetail> o)
        {
            bool res = false;

            // Basic check: if counts are different, fail immediately
            if (n.Count != o.Count)
            {
                // Two empty lists have equal counts but still return false, because res is set to
                // true only by a matching pair.
                return false;
            }

            // Loop through both collections simultaneously
            for (int i = 0; i < n.Count; i++)
            {
                var item1 = n[i];
                var item2 = o[i];

                if (item1 != null && item2 != null)
                {
                    // Compare the fields directly
                    if (item1.AMOUNT == item2.AMOUNT &&
                        item1.TAX_AMOUNT == item2.TAX_AMOUNT &&
                        item1.Totaldis == item2.Totaldis &&
                        item1.DisCount == item2.DisCount &&
                        item1.BPTAMOUNT == item2.BPTAMOUNT &&
                        item1.FEESAMOUNT == item2.FEESAMOUNT &&
                        item1.FINALAMOUNT == item2.FINALAMOUNT &&
                        item1.STAMPAMOUNT == item2.STAMPAMOUNT &&
                        item1.TAX1PREAMOUNT == item2.TAX1PREAMOUNT)
                    {
                        res = true;
                    }
                    else
                    {
                        // At least one field in this pair is different
                        return false;
                    }
                }
                else
                {
                    // One of the items is null
                    return false;
                }
            }
            return res; // All items matched
        }

        #endregion
        #region Phone Pattern
        private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Regex to allow only numbers and the '-' symbol
            Regex regex = new Regex("[^0-9-]+");
            // Allows only digits and the dash; any other typed character is dropped.
            e.Handled = regex.IsMatch(e.Text);
        }
        #endregion
        private TextBox GetBuyerNatId()
        {
            return BuyerNatId;
        }

        /// <summary>
        /// Lets the user pick a buyer by name in SearchBuyer. The current buyer boxes are saved
        /// first, and the names and phone are cleared before the dialog opens. A cancelled dialog
        /// restores the saved values and turns phone update off.
        /// </summary>
        private void Bserach_name_Click(object sender, RoutedEventArgs e)
        {
            SearchBuyer arabicNameWindow;
            TelBuyer? selectedBuyer;
            TelBuyer inputData = new TelBuyer();

            BtnClear.Visibility = Visibility.Visible;
            if (!Validateforsearch())
            {
                return;
            }
            if (Buyerarname.Text != null && Buyerenname.Text != null && Phone.Text != null && address.Text != null && BuyerNatId.Text != null && Buyertin.Text != null)
            {
                inputData.BUYER_TIN = Buyertin.Text;
                inputData.NAT_ID = BuyerNatId.Text;
                inputData.BUYER_NAME = Buyerarname.Text;
                inputData.BUYER_NAME_EN = Buyerenname.Text;
                inputData.PHONE = Phone.Text;
                inputData.ADDRESS = address.Text;
                update_phone.IsEnabled = true;
            }
            Buyerarname.Text = "";
            Buyerenname.Text = "";
            Phone.Text = "";
            // The dialog mode is 1 when B2B is checked and 2 otherwise.
            arabicNameWindow = new SearchBuyer(r_b2b.IsChecked == true ? 1 : 2);
            var dialogResult = arabicNameWindow.ShowDialog();


            // 2. Check if the user clicked Select (true) or Cancel (false/null)
            if (dialogResult == true)
            {
                // 3. Retrieve the result
                selectedBuyer = arabicNameWindow.SelectedBuyer;

                if (selectedBuyer != null)
                {
                    // 4. Show the selected buyer
                    BuyerNatId.Text = selectedBuyer.NAT_ID;
                    // Every buyer box is filled from the pick and the TIN box is locked; buyer_sh
                    // 0 and srbuyer make the save treat this buyer as the one to check and update.
                    Buyertin.Text = selectedBuyer.BUYER_TIN;
                    Buyerarname.Text = selectedBuyer.BUYER_NAME;
                    Buyerenname.Text = selectedBuyer.BUYER_NAME_EN;
                    Phone.Text = selectedBuyer.PHONE;
                    address.Text = selectedBuyer.ADDRESS;
                    Buyertin.IsEnabled = false;
                    update_phone.IsEnabled = true;
                    // Stores the picked buyer's phone as the baseline that ButSaveInv_Click
                    // compares for buyer_sh 0; the save then treats this buyer as the searched one.
                    orgPhone_tin = selectedBuyer.PHONE;
                    buyer_sh = 0;
                    _db.srbuyer = selectedBuyer;
                }
            }
            else
            {
                BuyerNatId.Text = inputData.NAT_ID;
                Buyertin.Text = inputData.BUYER_TIN;
                Buyerarname.Text = inputData.BUYER_NAME;
                Buyerenname.Text = inputData.BUYER_NAME_EN;
                Phone.Text = inputData.PHONE;
                address.Text = inputData.ADDRESS;
                update_phone.IsEnabled = false;
                ErrorToast.Show("  لم يتم اختيار مشتري جديد");
            }
        }
        /// <summary>
        /// Looks up a buyer directly by key length: 12 characters go to BuyerSearchTin and 11 to
        /// BuyerSearchNat. A found buyer fills the boxes from srbuyer; a miss opens
        /// BuyerSearchWindow, whose selection is not read here.
        /// </summary>
        private void BtnOpenBuyerSearch_Click(object sender, RoutedEventArgs e)
        {
            if (!Validateforsearch())
            {
                return;
            }

            Buyerarname.Text = "";
            Buyerenname.Text = "";
            Phone.Text = "";
            // The key is the trimmed national ID text unless that text is null, in which case the
            // trimmed TIN text is used.
            string searchKey = BuyerNatId.Text == null ? Buyertin.Text.Trim() : BuyerNatId.Text.Trim();
            BtnClear.Visibility = Visibility.Hidden;
            // The direct lookups below run only for a non-empty key; an empty key shows the
            // message instead.
            if (!string.IsNullOrEmpty(searchKey))
            {
                // A non-empty key of any other length does nothing more, and the names and phone
                // stay cleared.
                if (searchKey.Length == 12)
                {
                    int result = _db.BuyerSearchTin(searchKey);
                    // Zero or a negative result opens the search window; any positive result fills
                    // the boxes.
                    if (result <= 0)
                    {
                        BuyerSearchWindow lv = new BuyerSearchWindow(searchKey);
                        lv.ShowDialog();
                        return;
                    }
                    else
                    {

                        Buyerarname.Text = _db.srbuyer.BUYER_NAME;
                        Buyerenname.Text = _db.srbuyer.BUYER_NAME_EN;
                        Buyertin.Text = _db.srbuyer.BUYER_TIN;
                        Phone.Text = _db.srbuyer.PHONE;
                        address.Text = _db.srbuyer.ADDRESS;
                        return;

                    }
                }
                else
                if (searchKey.Length == 11)
                {

                    bool obj = _db.BuyerSearchNat(searchKey);
                    if (obj == false)
                    {
                        BuyerSearchWindow lv = new BuyerSearchWindow(searchKey);
                        lv.ShowDialog();
                        return;
                    }
                    else
                    {
                        Buyerarname.Text = _db.srbuyer.BUYER_NAME;
                        Buyerenname.Text = _db.srbuyer.BUYER_NAME_EN;
                        Buyertin.Text = _db.srbuyer.BUYER_TIN;
                        Phone.Text = _db.srbuyer.PHONE;
                        address.Text = _db.srbuyer.ADDRESS;
                        return;

                    }
                }

            }
            else
            {

                ErrorToast.Show("يرجى إدخال رقم ضريبي مكون من 12 رقم أو رقم قومي مكون من 11 رقم للبحث مباشرة، أو اترك الحقل فارغاً لفتح نافذة البحث.");
            }



        }
        /// <summary>
        /// Empties the buyer boxes and reopens both ID boxes for typing; address, srbuyer and
        /// buyer_sh are not changed.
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
        /// <summary>
        /// Prints the invoice just issued, using the same refusal rule and counter updates as
        /// PrintInvoice_Click. It reads the status from the print row instead of selected_invoice
        /// and switches PrintInvs.
        /// </summary>
        private async void PrintIusseInvoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                 var db = new Services.DatabaseService();
                // The invoice is looked up by the number in INVOICENO, which a successful save
                // filled.
                var selectedInvoice = db.GetInvoiceByNO(INVOICENO.Text);
                int invoiceId = selectedInvoice.Id;
                int sellerID = int.Parse(_userid);
                var invoiceData = db.GetInvoiceForPrint(invoiceId, sellerID);
                if (invoiceData == null || !invoiceData.Any())
                {
                    ErrorToast.Show("لا توجد بيانات لهذه الفاتورة");
                    return;

                }
                
                if(invoiceData.First().PrintCount > 0 && invoiceData.First().PrintCopyPremission == "N" &&
                    invoiceData.First().PrintCount == invoiceData.First().SellerPrintMax || 
                    invoiceData.First().status != "ISSUED" || invoiceData.First().PrintCount > invoiceData.First().SellerPrintMax 
                    && invoiceData.First().PrintCopyPremission =="N")
                { 

                    ErrorToast.Show("لا يمكنك طباعة الفاتورة ..");
                }
                else
                {
                    var pdf = Services.InvoicePdfGenerator.Generate(invoiceData);
                    bool datastat = await Services.PrintService.ShowPdfPreviewAndPrint(pdf, "معاينة الفاتورة");


                    if (datastat == true)
                    {
                        if (invoiceData.First().CanPrintCopy == "Y")//print copy shown
                        {
                            if (invoiceData.First().PrintCount < invoiceData.First().SellerPrintMax)//check if 1 or < max 2
                            {
                                PrintInvs.IsEnabled = true;
                                db.UpdateInvoicePrintCount(invoiceId);// add first time print or update cound with print copy
                            }
                            else
                            {
                                PrintInvs.IsEnabled = false;
                                db.UpdateInvoicePrintCopy(invoiceId);// locking coping flag
                            }
                        }
                        else         // print count shown
                        {
                            db.UpdateInvoicePrintCount(invoiceId);
                            db.UpdateInvoicePrintCopy(invoiceId);
                        }
                    }
                }
                // As in PrintInvoice_Click, the button ends enabled on any path that does not
                // throw.
                PrintInvs.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing invoice or a non-numeric user id, shows a print
                // error without the exception text.
                ErrorToast.Show($"حدث خطأ أثناء الطباعة ");
            }
        }

        #region seller Extra Rates

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            clear_search();
        }
        /// <summary>
        /// Returns the form to a blank entry after a failed save, a thrown save or a new
        /// InvoiceViewModel. The radio buttons are enabled by session type ("1" only B2B, "2" only
        /// B2C, "3" both), but neither is checked here. The search and item buttons come back,
        /// buyer fields, note and address are emptied, row actions are shown, the rate cache and
        /// lines are cleared, and the main total boxes are emptied.
        /// </summary>
        private void ResetInvoiceFormForNewIssue()
        {
            // 1. Visibility Resets
            INVOICENO.Visibility = Visibility.Collapsed;
            invlab.Visibility = Visibility.Collapsed;
            r_b2b.IsEnabled = Services.SessionService.InvoiceTpye == "1" ? true : false;
            r_b2c.IsEnabled = Services.SessionService.InvoiceTpye == "2" ? true : false;
            if (Services.SessionService.InvoiceTpye == "3")
            {
                r_b2b.IsEnabled =true;
                r_b2c.IsEnabled = true;
            }
            if (additem != null) additem.IsEnabled = true;
            if (update_phone != null) update_phone.IsEnabled = false;
            if (CreateInv != null) CreateInv.IsEnabled = true;
            if (Bserach1 != null) Bserach1.Visibility = Visibility.Hidden;
            if (Bserach_name != null) Bserach_name.Visibility = Visibility.Visible;
            if (BtnClear != null) BtnClear.Visibility = Visibility.Hidden;
            if (PrintInvs != null) PrintInvs.Visibility = Visibility.Hidden;

            // 2. Clear Input Fields
            if (Buyertin != null) Buyertin.Text = string.Empty;
            if (Buyerarname != null) Buyerarname.Text = string.Empty;
            if (Buyerenname != null) Buyerenname.Text = string.Empty;
            if (BuyerNatId != null) BuyerNatId.Text = string.Empty;
            if (Phone != null) Phone.Text = string.Empty;
            if (Note != null) Note.Text = string.Empty;
            if (address != null) address.Text = string.Empty;
            if (Buyertin != null) Buyertin.IsEnabled = true;
            if (BuyerNatId != null) BuyerNatId.IsEnabled = true;
            // Sets the buyer state back to the name-pick value, so the next save branches on
            // whatever lookup the user runs next.
            buyer_sh = 0;

            if (ActionsColumn != null) ActionsColumn.Visibility = Visibility.Visible; // Shows Update/Delete buttons
            if (ActionsColumn2 != null) ActionsColumn2.Visibility = Visibility.Visible;// Shows Update/Delete buttons

            // 3. Clear Service/Calculation Data
            if (Services.SessionService.item_ex_rate != null && Services.SessionService.item_ex_rate.Count > 0)
            {
                // GetExtraRateForGridItems only adds SUBCATs not yet cached, so without this
                // clear, rates loaded for an earlier invoice would be reused.
                Services.SessionService.item_ex_rate.Clear(); // Clear old extra rates registry
            }
            if (Services.SessionService.ServItem != null && Services.SessionService.ServItem.Count > 0)
            {
                Services.SessionService.ServItem.Clear(); // Clears old invoice items from the grid memory
            }

            // 4. Reset Totals
            Payamount.Text = string.Empty;
            // Empty total boxes fail ValidateInvoice's parse checks until CalculateInvoiceTotals
            // fills them again; the five extra-tax boxes keep their text.
            Discount.Text = string.Empty;
            Taxamount.Text = string.Empty;
            Payamount_dis.Text = string.Empty;
            InvTotal.Text = string.Empty;
            Totalinword.Text = string.Empty;
        }
        /// <summary>
        /// Queries _db.GetExtraRate for every line, and stores the result only for SUBCATs not
        /// already in item_ex_rate, so an entry stays as first loaded until
        /// ResetInvoiceFormForNewIssue clears the cache.
        /// </summary>
        private void GetExtraRateForGridItems()
        {
            if (Services.SessionService.ServItem != null && Services.SessionService.ServItem.Count > 0) 
            {
                foreach (var invt in Services.SessionService.ServItem)
                {
                    int subcatId = (int)invt.SUBCAT;

                    var extraRates = _db.GetExtraRate(subcatId);
                    if (!Services.SessionService.item_ex_rate.ContainsKey(invt.SUBCAT))
                    {
                        Services.SessionService.item_ex_rate[invt.SUBCAT] = extraRates;
                    }
                }
            }
            
        }

        private void InvoiceUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Add this check to prevent triggering on parent MainWindow DataContext changes
            if (e.NewValue is InvoiceViewModel)
            {
                // Only a DataContext that is an InvoiceViewModel resets the form; other values,
                // null included, are ignored.
                ResetInvoiceFormForNewIssue();
            }
        }
        #endregion

        private void ServItems_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies the column rules once the grid has loaded, using whatever source the grid is
            // bound to at that moment.
            CheckAndHideColumns();
        }

        private void CheckAndHideColumns()
        {
            // 1. Check if the ItemsSource exists and has data
            var dataSource = ServItems.ItemsSource;
            // Reads whatever the grid is bound to, the session list or a page copy, so the rules
            // reflect only the rows in that source; an unbound or empty source leaves the columns
            // as they are.
            if (dataSource == null) return;

            var items = dataSource.Cast<dynamic>().ToList();
            if (items == null || !items.Any()) return;

            // 2. Check if EVERY item has a value of 0 for each property
            // We use 'dynamic' to avoid direct dependency on your Model class
            bool allStampZero = items.All(item => item.STAMPAMOUNT == 0);
            // Each extra-tax column is hidden when every row has zero in it and shown when any row
            // has another value. Properties are read through dynamic, so a row type without them
            // throws at run time.
            bool allBptZero = items.All(item => item.BPTAMOUNT == 0);
            bool allFeesZero = items.All(item => item.FEESAMOUNT == 0);
            bool allFinalZero = items.All(item => item.FINALAMOUNT == 0);
            bool allPreZero = items.All(item => item.TAX1PREAMOUNT == 0);

            // 3. Apply visibility rules (Hide if all are 0)
            StampAmount.Visibility = allStampZero ? Visibility.Hidden : Visibility.Visible;
            bptg.Visibility = allBptZero ? Visibility.Hidden : Visibility.Visible;
            feesg.Visibility = allFeesZero ? Visibility.Hidden : Visibility.Visible;
            finalg.Visibility = allFinalZero ? Visibility.Hidden : Visibility.Visible;
            preg.Visibility = allPreZero ? Visibility.Hidden : Visibility.Visible;
        }
        // Helper to find a control inside the DataGrid's visual tree
        private T FindVisualChild<T>(DependencyObject obj, string name) where T : DependencyObject
        {
            // Depth-first walk of the visual tree that returns the first element of type T whose
            // Name matches, or null when none does; only elements that have been created appear in
            // the tree.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T && (child as FrameworkElement).Name == name)
                {
                    return (T)child;
                }
                var result = FindVisualChild<T>(child, name);
                if (result != null)
                    return result;
            }
            return null;
        }
        // This method targets a specific row index
        private void HideButtonsInRow(int rowIndex)
        {
            // ContainerFromIndex returns null for a row that has not been generated, such as one
            // outside the visible area under virtualization, and then nothing is hidden.
            var row = (DataGridRow)ServItems.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            if (row != null)
            {
                var deleteBtn = FindVisualChild<ToggleButton>(row, "Bdelitem");
                if (deleteBtn != null) deleteBtn.Visibility = Visibility.Hidden;

                var updateBtn = FindVisualChild<ToggleButton>(row, "Bupitem");
                if (updateBtn != null) updateBtn.Visibility = Visibility.Hidden;
            }
        }
    }
}
