/*
 * Runs a modal buyer search: a query, from the constructor or the search button, is passed with
 * the tp value to an InvoiceService on a worker thread, and the window then reads the service's
 * result list and shows it ten rows at a time with first, previous, next and last buttons. Picking
 * a row, by button or double-click, stores it in SelectedBuyer and closes with a true dialog
 * result; cancel closes with false. The result list stays in the service, so every page change
 * reslices it rather than searching again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class SearchBuyer : Window
    {
        private readonly InvoiceService _db;

        // Existing Properties
        public TelBuyer SelectedBuyer { get; private set; }
        /// <summary>
        /// The tp value passed unchanged to every BuyerSearchName call.
        /// </summary>
        private int inv_tp;
        private string search_filter;

        // PAGINATION VARIABLES
        private int currentPage = 1;
        private int numberOfItemsPerPage = 10;
        private int totalPages = 1;

        // Overload Constructor
        public SearchBuyer(string initialQuery, int tp)
        {
            InitializeComponent();
            _db = new InvoiceService();
            inv_tp = tp;
            TxtPopupSearchQuery.Text = initialQuery;
            if (!string.IsNullOrEmpty(initialQuery))
            {
                // Started without awaiting, so the window opens while the search runs.
                _ = ExecuteSearch(initialQuery);
            }
        }
        // Constructor
        public SearchBuyer(int tp)
        {
            InitializeComponent();
            _db = new InvoiceService();
            // Reads whatever text the XAML gives the search box right after InitializeComponent;
            // if it is empty no search starts.
            search_filter = TxtPopupSearchQuery.Text;
            inv_tp = tp;
            if (!string.IsNullOrEmpty(search_filter))
            {
                _ = ExecuteSearch(search_filter);
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            string searchQuery = TxtPopupSearchQuery.Text.Trim();
            if (string.IsNullOrEmpty(searchQuery))
            {
                ErrorToast.Show("الرجاء إدخال نص للبحث");
                return;
            }
            // Call the shared method
            await ExecuteSearch(searchQuery);
        }

        private async Task ExecuteSearch(string query)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The results are read from the service's FoundBuyersList and srch_name only after
                // this await completes.
                await Task.Run(() => _db.BuyerSearchName(query, inv_tp));

                if (_db.FoundBuyersList == null || _db.FoundBuyersList.Count == 0)
                {
                    DgBuyers.ItemsSource = null;
                    UpdatePaginationControls(0);
                    // An empty result with srch_name equal to 4 gets its own message instead of
                    // the no-results one.
                    if (_db.srch_name == 4)
                    {
                        ErrorToast.Show("فضلا يرجى مراجعة مكتب الضرائب");
                        return;
                    }
                    if (_db.srch_name != 4)
                        ErrorToast.Show("لم يتم العثور على أي نتائج مطابقة");
                    return;
                }
                // Each new search starts at page 1 so an earlier page number cannot point past the
                // new list.
                currentPage = 1;
                CalculateAndDisplayPage();
            }
            catch (Exception)
            {
                ErrorToast.Show("حدث خطأ أثناء جلب البيانات");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // --- PAGINATION LOGIC ---
        private void CalculateAndDisplayPage()
        {
            if (_db.FoundBuyersList == null) return;

            int totalItems = _db.FoundBuyersList.Count;

            // Calculate Total Pages
            totalPages = (int)Math.Ceiling((double)totalItems / numberOfItemsPerPage);
            if (totalPages == 0) totalPages = 1; // Prevent 0 pages if list is empty but we have 1 page layout

            // Get the slice for the current page
            var currentData = _db.FoundBuyersList
                .Skip((currentPage - 1) * numberOfItemsPerPage)
                .Take(numberOfItemsPerPage)
                .ToList();
            // FORCE REFRESH: Set null first to clear the DataGrid's internal cache
            DgBuyers.ItemsSource = null;
            DgBuyers.ItemsSource = currentData;
            UpdatePaginationControls(totalItems);
        }

        private void UpdatePaginationControls(int totalItems)
        {
            TxtPageInfo.Text = $"صفحة {currentPage} من {totalPages} (الإجمالي: {totalItems})";

            // Enable/Disable Buttons
            BtnFirst.IsEnabled = currentPage > 1;
            BtnPrev.IsEnabled = currentPage > 1;

            // With a single page, next and last stay disabled, as do first and previous on page 1.
            BtnNext.IsEnabled = currentPage < totalPages;
            BtnLast.IsEnabled = currentPage < totalPages;
        }

        // Event Handlers
        private void BtnFirst_Click(object sender, RoutedEventArgs e)
        {
            currentPage = 1;
            CalculateAndDisplayPage();
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                currentPage--;
                CalculateAndDisplayPage();
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage < totalPages)
            {
                currentPage++;
                CalculateAndDisplayPage();
            }
        }

        private void BtnLast_Click(object sender, RoutedEventArgs e)
        {
            // Jumps straight to the last page computed by the most recent slice.
            currentPage = totalPages;
            CalculateAndDisplayPage();
        }

        // Selection
        private void BtnSelect_Click(object sender, RoutedEventArgs e) => ConfirmSelection();
        private void DgBuyers_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ConfirmSelection();

        private void ConfirmSelection()
        {
            if (DgBuyers.SelectedItem is TelBuyer selected)
            {
                SelectedBuyer = selected;
                // Setting DialogResult requires the window to have been opened with ShowDialog;
                // the caller reads SelectedBuyer after it returns true.
                DialogResult = true;
                Close();
            }
            else
            {
                ErrorToast.Show("الرجاء اختيار مشتري من الجدول أولاً.");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
