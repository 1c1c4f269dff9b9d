/*
 * Displays a stored invoice's header, totals and line items, and includes a pager for the items
 * grid. The parameterless constructor binds the service's item list and shows it five rows at a
 * time through LoadPage, Next_Click and Previous_Click. The detail constructor instead runs
 * invoice_display. That method fetches the header, the invoice id and then the items from
 * InvoiceService off the UI thread. It then fills the form fields, derives the discounted and
 * taxed totals, and binds the full item list to the grid. Both paths show the service's invoItem
 * collection in the invoItems grid.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;


namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for invoicedisplaydata.xaml
    /// </summary>
    public partial class InvoiceDisplayData : Window
    {
        private InvoiceService _db = new InvoiceService();
        private bool isupdate = false;
        private TelInvoice SelectedItem;
        private int Index;
        InvoiceDataModel sinv;
        private ObservableCollection<InvoiceDetail> PagedServItems;
        private int PageSize = 5; // number of rows per page
        private int CurrentPage = 1;
        /// <summary>
        /// Set by LoadPage and read by Next_Click to stop at the last page.
        /// </summary>
        private int TotalPages;
        public InvoiceDisplayData()
        {
            InitializeComponent();
            invoItems.ItemsSource = _db.invoItem;
            // LoadPage replaces the binding above with only the first page of items.
            LoadPage();
        }
        public InvoiceDisplayData (string sid,string iv_t,TelInvoice iv_m,int i,bool is_up )
        {
            InitializeComponent();
            isupdate = is_up;
            SelectedItem = iv_m;
            this.DataContext = this;
            Index = i;

            // The call is async void, so the constructor returns before the data arrives, and
            // failures show up later as a message box rather than as a constructor exception.
            invoice_display();
        }
        private async void invoice_display()
        {
            // Get seller ID from session
            string seller = SessionService.SellerId;

            InvoiceDataModel inv = new InvoiceDataModel();
            InvoiceDetail itm = new InvoiceDetail();

            try
            {
                // A null SelectedItem throws here and is reported by the catch below.
                string inv_no = SelectedItem.InvoiceNo;

                // 1. LOAD DATA ON BACKGROUND THREAD (Database calls)
                invono.Text = inv_no;

                // Run Database fetching on background thread
                var inv1 = await Task.Run(() => _db.GetInvoice(inv_no, seller));
                // The three fetches run one after another because the item load needs the numeric
                // id this call returns; each await resumes on the UI thread, so the control
                // assignments that follow are allowed.
                int i = await Task.Run(() => _db.GetInvoiceid(inv_no, seller));

                // Load invoice items on background thread
                await Task.Run(() => _db.LoadInvoiceItems(i));

                // 2. UPDATE UI THREAD (Calculations and Form assignments)
                if (inv1 != null)
                {
                    // The form reads the header under InvoiceDataModel's names.
                    inv = new InvoiceDataModel
                    {
                        ShowDate = inv1.ShowDate, Buyertin = inv1.BuyerTin, Note = inv1.Note, Phone = inv1.Phone,
                        Buyerarname = inv1.BuyerName, Buyerenname = inv1.Buyerenname, Payamount = inv1.AMOUNT,
                        Taxamount = inv1.TaxAmount, BuyerNatId = inv1.BuyerNatId, DisCount = inv1.DisCount, invoiceTypes = inv1.invoiceTypes
                    };
                    // Update Interface assignments
                    ShowDate.Text = inv.ShowDate;
                    Buyertin.Text = inv.Buyertin;
                    Note.Text = inv.Note;
                    Phone.Text = inv.Phone;
                    Buyerarname.Text = inv.Buyerarname;
                    Buyerenname.Text = inv.Buyerenname;
                    Payamount.Text = inv.Payamount.ToString();
                    Taxamount.Text = inv.Taxamount.ToString();
                    BuyerNatIds.Text = inv.BuyerNatId;
                    BuyerNatId.Text = inv.BuyerNatId;
                    Payamounts.Text = inv.Payamount.ToString();
                    Taxamounts.Text = inv.Taxamount.ToString();

                    // Perform UI Calculations
                    decimal inv_total = decimal.Parse(inv.Payamount.ToString("F2"));
                    // Rounding goes through a two-decimal string, so a pay amount of 100.456
                    // becomes 100.46 before any subtraction.
                    decimal tx = decimal.Parse(inv.Taxamount.ToString("F2"));
                    decimal dis_amt = inv.DisCount;

                    Discount1.Text = inv.DisCount.ToString("F2");
                    Payamount_dis1.Text = (inv_total - dis_amt).ToString();

                    // Example: pay 100.00, discount 10.00 and tax 12.60 give 90.00 net and 102.60
                    // as the invoice total.
                    decimal inv_total_calc = inv_total - dis_amt;
                    InvTotals.Text = (inv_total_calc + tx).ToString("F2");

                    // Run Conversion Calculation on background thread and assign to TextBox
                    string result = await Task.Run(() => _db.GetAmountInWords(tx + inv_total_calc).ToString());
                    // The words are built from the same net-plus-tax value that InvTotals shows.
                    Totalinword.Text = result;
                }

                // 3. Setup invoice type formatting
                if (inv.invoiceTypes == "1")
                {
                    // Type 1 shows the buyer TIN and hides the national id, type 2 below does the
                    // reverse, and any other value leaves the fields and radio buttons as they
                    // are.
                    BuyerNatIds.Visibility = Visibility.Hidden;
                    BuyerNatLab.Visibility = Visibility.Hidden;
                    Buyertin.Visibility = Visibility.Visible;
                    BuyerTinLab.Visibility = Visibility.Visible;
                    Buyertin.Text = inv.Buyertin;
                    r_b2b.IsChecked = true;
                }
                else if (inv.invoiceTypes == "2")
                {
                    BuyerNatIds.Visibility = Visibility.Visible;
                    BuyerNatLab.Visibility = Visibility.Visible;
                    Buyertin.Visibility = Visibility.Hidden;
                    BuyerTinLab.Visibility = Visibility.Hidden;
                    BuyerNatIds.Text = inv.BuyerNatId;
                    r_b2c.IsChecked = true;
                }

                // Update Grid Context
                if (_db.invoItem != null)
                {
                    this.DataContext = this;
                    // This binds the whole item list rather than a page, and the pager text is not
                    // updated on this path.
                    invoItems.ItemsSource = _db.invoItem;
                    invoItems.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                // Any failure in fetching, parsing or conversion ends the display here and leaves
                // the fields already filled in place.
                MessageBox.Show(ex.Message);
            }
        }

        public void LoadPage()
        {
            // Example: 12 items give ceil(12 / 5) = 3 pages, and an empty list gives 0 pages.
            TotalPages = (int)Math.Ceiling((double)_db.invoItem.Count / PageSize);
            txtCurrentPage.Text = CurrentPage.ToString();
            txtTotalPages.Text = TotalPages.ToString();
            // Get items for current page
            var pagedItems = _db.invoItem
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();
            // Page 3 of 12 items skips 10 and takes the remaining 2; a fresh collection is built
            // on every page change.
            PagedServItems = new ObservableCollection<InvoiceDetail>(pagedItems);

            // Bind to DataGrid
            invoItems.ItemsSource = PagedServItems;
            // Update current/total page text
            txtCurrentPage.Text = CurrentPage.ToString();
            txtTotalPages.Text = TotalPages.ToString();

        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // With TotalPages at 0 or 1 this button does nothing.
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                LoadPage();
            }
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                LoadPage();
            }
            else if(CurrentPage==1)
            {
                // On the first page the same page is reloaded, which re-reads the item count and
                // refreshes the grid.
                LoadPage();
            }
        }

    }
}
