/*
 * Modal picker that searches buyers through InvoiceService and shows the matches ten per page. A
 * search runs the service's BuyerSearchName on a worker thread, then reads the results the service
 * leaves in FoundBuyersList along with its srch_name code. Every page change recomputes the
 * visible slice from that shared list. The window closes with DialogResult true and SelectedBuyer
 * set when a row is confirmed, or false on cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class SearchBuyer : Window
    {
        /// <summary>
        /// Holds results between calls, so each new search replaces what every page shows.
        /// </summary>
        private readonly InvoiceService _db;
        public TelBuyer SelectedBuyer { get; private set; }

        // Pagination Variables
        private int currentPage = 1;
        /// <summary>
        /// Page size; with 23 results there are ceil(23/10) = 3 pages, and page 3 shows rows 21 to
        /// 23.
        /// </summary>
        private int numberOfItemsPerPage = 10;
        private int totalPages = 1;

        // Private variables
        private int inv_tp;
        private string search_filter;

        // Constructor 1: Called when passing a query and type
        public SearchBuyer(string initialQuery, int tp)
        {
            InitializeComponent();
            _db = new InvoiceService();

            // Passed with every query to BuyerSearchName.
            inv_tp = tp;
            TxtPopupSearchQuery.Text = initialQuery;

            // Automatically search if text exists
            if (!string.IsNullOrEmpty(initialQuery))
            {
                // Not awaited, so the constructor returns while the search runs and the grid fills
                // in later.
                ExecuteSearch(initialQuery);
            }
        }

        // Constructor 2: Called with just the type
        public SearchBuyer(int tp)
        {
            InitializeComponent();
            _db = new InvoiceService();

            // Read right after InitializeComponent, so a search starts here only if the XAML
            // supplies initial text.
            search_filter = TxtPopupSearchQuery.Text; // Usually empty at this point
            inv_tp = tp;

            if (!string.IsNullOrEmpty(search_filter))
            {
                ExecuteSearch(search_filter);
            }
        }

        // --- SEARCH LOGIC ---
        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so a blank query is stopped here with a toast instead of reaching the
            // service.
            string query = TxtPopupSearchQuery.Text.Trim();
            if (string.IsNullOrEmpty(query))
            {
                ErrorToast.Show("الرجاء إدخال نص للبحث");
                return;
            }
            await ExecuteSearch(query);
        }

        private async Task ExecuteSearch(string query)
        {
            try
            {
                // The wait cursor is cleared in finally, including after an error or an empty
                // result.
                Mouse.OverrideCursor = Cursors.Wait;

                // 1. Execute Search in Database Service
                await Task.Run(() => _db.BuyerSearchName(query, inv_tp));

                // 2. Check for No Results First
                if (_db.FoundBuyersList == null || _db.FoundBuyersList.Count == 0)
                {
                    // Clear previous grid data so it doesn't look like the table resulted from this search
                    DgBuyers.ItemsSource = null;
                    // Page 1 of 1 with a count of zero disables all four navigation buttons.
                    currentPage = 1;
                    totalPages = 1;
                    UpdatePaginationControls(0); // Disable buttons

                    // A srch_name of 4 from the service selects a different message from the plain
                    // no-match one.
                    if (_db.srch_name == 4)
                    {
                        ErrorToast.Show("فضلا يرجى مراجعة مكتب الضرائب");
                    }
                    else if (_db.srch_name != 4)
                    {
                        ErrorToast.Show("لم يتم العثور على أي نتائج مطابقة");
                    }

                    return; // Exit function immediately so we don't try to process 0 rows
                }

                // 3. If Results Found, Setup Pagination
                currentPage = 1;
                // Each new search starts from the first page.
                CalculateAndDisplayPage();
            }
            catch (Exception ex)
            {
                // Any failure in the search or paging shows one generic message, and the exception
                // details are not shown.
                ErrorToast.Show("حدث خطأ أثناء جلب البيانات" );
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // --- PAGINATION LOGIC ---
        private void CalculateAndDisplayPage()
        {
            // Nothing to page when the service holds no list.
            if (_db.FoundBuyersList == null) return;

            int totalItems = _db.FoundBuyersList.Count;
            // Dividing as double and rounding up keeps a partial last page: 20 items give 2 pages,
            // 21 give 3.
            totalPages = (int)Math.Ceiling((double)totalItems / numberOfItemsPerPage);

            // Safety check just in case
            if (totalPages == 0) totalPages = 1;

            // Get items for current page ONLY
            var pagedData = _db.FoundBuyersList
                               .Skip((currentPage - 1) * numberOfItemsPerPage)
                               .Take(numberOfItemsPerPage)
                               .ToList();

            // Force refresh to clear previous virtualization
            DgBuyers.ItemsSource = null;

            // Set new data
            DgBuyers.ItemsSource = pagedData;

            // The full result count goes to the label, not the size of this page.
            UpdatePaginationControls(totalItems);
        }

        private void UpdatePaginationControls(int totalItems)
        {
            // Label shows the current page, the page count and the total number of results.
            TxtPageInfo.Text = $"صفحة {currentPage} من {totalPages} (الإجمالي: {totalItems})";

            BtnFirst.IsEnabled = currentPage > 1;
            BtnPrev.IsEnabled = currentPage > 1;
            // With a single page, Next and Last stay disabled along with First and Prev.
            BtnNext.IsEnabled = currentPage < totalPages;
            BtnLast.IsEnabled = currentPage < totalPages;
        }

        // --- NAVIGATION HANDLERS ---
        private void BtnFirst_Click(object sender, RoutedEventArgs e)
        {
            // No guard needed, since page 1 always exists.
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
            // Uses totalPages from the last paging run, which is 1 before any search.
            currentPage = totalPages;
            CalculateAndDisplayPage();
        }

        // --- SELECTION HANDLERS ---
        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void DgBuyers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ConfirmSelection();
        }

        private void ConfirmSelection()
        {
            // Because ItemsSource is a simple List, SelectedItem is just a TelBuyer
            var selectedBuyer = DgBuyers.SelectedItem as TelBuyer;

            // With no row selected the dialog stays open and a toast asks for a choice.
            if (selectedBuyer != null)
            {
                SelectedBuyer = selectedBuyer;
                // Tells the ShowDialog caller a buyer was chosen, so it can read SelectedBuyer.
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
            // SelectedBuyer stays null here, because it is set only just before a confirmed close.
            DialogResult = false;
            Close();
        }
    }
}
