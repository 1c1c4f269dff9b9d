/*
 * Runs the buyer register screen: a searchable, paged grid over the buyers loaded from
 * InvoiceService, plus a form that adds, updates or deletes a buyer. LoadMasterData reads the full
 * list into _allBuyersMasterLists. txtSearchBuyer_TextChanged filters that list into
 * _currentFilteredSourceList. CalculateAndRenderPagePartition then copies one ten-row page of the
 * matches into DisplayedBuyers, which the grid shows. The form has two modes held in is_up:
 * insert, entered when a national ID lookup finds no match, and update, entered when a row's edit
 * button fills the form. Each save or delete that gets a negative result reloads the register and
 * resets the form and the search.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using taxpayer_terminal.Services;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.ViewModels;
using System.Collections.Generic;
using taxpayer_terminal.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace taxpayer_terminal.View.UserControls
{
    public partial class BuyerSearchControls : UserControl
    {
        /// <summary>
        /// _db serves the register reads and every write, and ButSearchInv reads the last lookup
        /// result from its srbuyer member.
        /// </summary>
        private readonly InvoiceService _db = new InvoiceService();
        /// <summary>
        /// seserv.Buyers receives each buyer added here or found by lookup, and loses each buyer
        /// deleted here.
        /// </summary>
        private readonly SessionService seserv = new SessionService();

        public ObservableCollection<TelBuyer> DisplayedBuyers { get; set; }
        public TelBuyer SelectedBuyer { get; private set; }

        /// <summary>
        /// Holds the full register as last loaded; searches filter it, and the insert-mode
        /// duplicate check scans it.
        /// </summary>
        private List<TelBuyer> _allBuyersMasterLists;
        /// <summary>
        /// Holds the matches for the current search text; it stays empty while the search box is
        /// blank, so the grid shows no rows until something is typed.
        /// </summary>
        private List<TelBuyer> _currentFilteredSourceList;

        /// <summary>
        /// A 1-based page index into _currentFilteredSourceList, which
        /// CalculateAndRenderPagePartition clamps to 1.._totalPageCount.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPageCount = 1;
        private const int PageSize = 10;

        /// <summary>
        /// Buyer being edited; Button_Click_update sets it to the row's own object, and
        /// add_buyer_Click replaces it with a new one that carries the form's values.
        /// </summary>
        private TelBuyer add_buyers=new TelBuyer();

        /// <summary>
        /// True while the form edits an existing buyer: Button_Click_update sets it, clear_form
        /// resets it, and add_buyer_Click uses it to choose update over insert.
        /// </summary>
        bool is_up=false;

        public BuyerSearchControls()
        {
            InitializeComponent();
            // The collection must exist and be bound before LoadMasterData renders the first page
            // into it.
            InitializeDataDataStructures();

            LoadMasterData();
        }

        private void InitializeDataDataStructures()
        {
            DisplayedBuyers = new ObservableCollection<TelBuyer>();
            dgBuyers.ItemsSource = DisplayedBuyers;
        }

        private void LoadMasterData()
        {
            // A null result from LoadDataGrid becomes an empty list, so later Any and Where calls
            // need no null check.
            _allBuyersMasterLists = _db.LoadDataGrid() ?? new List<TelBuyer>();

            // Starting with no search matches means the first render clears the grid.
            _currentFilteredSourceList = new List<TelBuyer>();

            _currentPage = 1;
            CalculateAndRenderPagePartition();
        }


        private void txtSearchBuyer_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Loads the register on demand if a text change arrives before it has been loaded.
            if (_allBuyersMasterLists == null)
            {
                _allBuyersMasterLists = _db.LoadDataGrid() ?? new List<TelBuyer>();
            }

            // The search text is lower-cased once here; the names are lower-cased per buyer below,
            // while NAT_ID is matched as stored.
            string searchText = txtSearchBuyer.Text.Trim().ToLower();

            // A blank box shows an empty grid rather than the whole register.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                _currentFilteredSourceList = new List<TelBuyer>();
                _currentPage = 1;
                CalculateAndRenderPagePartition();
                return;
            }

            // Keeps a buyer when the text occurs anywhere in its NAT_ID, Arabic name or English
            // name; e.g. "12" matches NAT_ID "1201".
            _currentFilteredSourceList = _allBuyersMasterLists
                .Where(buyer =>
                    (!string.IsNullOrEmpty(buyer.NAT_ID) && buyer.NAT_ID.Contains(searchText)) ||
                    (!string.IsNullOrEmpty(buyer.BUYER_NAME) && buyer.BUYER_NAME.ToLower().Contains(searchText)) ||
                    (!string.IsNullOrEmpty(buyer.BUYER_NAME_EN) && buyer.BUYER_NAME_EN.ToLower().Contains(searchText))
                ).ToList();

            // Every new search starts from the first page.
            _currentPage = 1;
            CalculateAndRenderPagePartition();
        }

        private void CalculateAndRenderPagePartition()
        {
            // With no matches the grid empties and the pager reads page 1 of 1; since 1 is neither
            // above 1 nor below 1, all four pager buttons end up disabled.
            if (_currentFilteredSourceList == null || !_currentFilteredSourceList.Any())
            {
                _totalPageCount = 1;
                _currentPage = 1;
                DisplayedBuyers.Clear();

                if (TxtPageInfo != null)
                {
                    TxtPageInfo.Text = "صفحة 1 من 1";
                }

                TogglePaginationButtonStates();
                return;
            }

            // Ceiling division: e.g. 23 matches with PageSize 10 gives 3 pages.
            _totalPageCount = (int)Math.Ceiling((double)_currentFilteredSourceList.Count / PageSize);

            // Clamps the index into 1.._totalPageCount so that Skip below stays within the list.
            if (_currentPage > _totalPageCount)
            {
                _currentPage = _totalPageCount;
            }

            if (_currentPage < 1)
            {
                _currentPage = 1;
            }


            // On page 3 of 23 matches this skips 20 and takes the last 3.
            var pageItems = _currentFilteredSourceList
                .Skip((_currentPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            // DisplayedBuyers is refilled in place, so the grid keeps its binding to the same
            // collection.
            UpdateDisplayGrid(pageItems);

            if (TxtPageInfo != null)
            {
                TxtPageInfo.Text = $"صفحة {_currentPage} من {_totalPageCount}";
            }

            TogglePaginationButtonStates();
        }


        private void TogglePaginationButtonStates()
        {
            // Returns without change when any pager button is not available.
            if (BtnFirst == null || BtnPrev == null || BtnNext == null || BtnLast == null) return;

            // First and Prev are enabled only past page 1, and Next and Last only before the last
            // page, matching the guards in their click handlers.
            BtnFirst.IsEnabled = _currentPage > 1;
            BtnPrev.IsEnabled = _currentPage > 1;
            BtnNext.IsEnabled = _currentPage < _totalPageCount;
            BtnLast.IsEnabled = _currentPage < _totalPageCount;
        }

        private void BtnFirst_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage = 1;
                CalculateAndRenderPagePartition();
            }
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                CalculateAndRenderPagePartition();
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _totalPageCount)
            {
                _currentPage++;
                CalculateAndRenderPagePartition();
            }
        }

        private void BtnLast_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _totalPageCount)
            {
                _currentPage = _totalPageCount;
                CalculateAndRenderPagePartition();
            }
        }

        private void UpdateDisplayGrid(List<TelBuyer> updateList)
        {
            DisplayedBuyers.Clear();
            foreach (var item in updateList)
            {
                DisplayedBuyers.Add(item);
            }
        }


        /// <summary>
        /// Saves the form. In update mode it sends an edited copy to UpdateBuyer; otherwise it
        /// inserts a new buyer after a duplicate check. Both database calls run on a worker thread
        /// through Task.Run, and the method resumes on the UI thread afterwards.
        /// </summary>
        private async void add_buyer_Click(object sender, RoutedEventArgs e)
        {
            string newNatId = txtNewNAT_ID.Text.Trim();
            // Phone validation runs first, so a bad phone number is reported before missing
            // fields.
            if (!validate_form())
            {
                return;
            }

            // Only NAT_ID is trimmed; the other fields are checked and stored exactly as typed.
            if (string.IsNullOrEmpty(newNatId) || string.IsNullOrEmpty(txtNewNameAr.Text)
                || string.IsNullOrEmpty(txtNewNameEn.Text) || string.IsNullOrEmpty(txtPhone.Text) || string.IsNullOrEmpty(txtAddress.Text))
            {
                ErrorToast.Show(" يجب ادخال جميع الحقول");
                return;
            }

            if (is_up)
            {
                // The edits go into a new object, so the row keeps its saved values when the update
                // is declined or fails.
                add_buyers = new TelBuyer();
                // NAT_ID comes from the box that Button_Click_update filled and locked, so the
                // copy keeps the edited buyer's national ID.
                add_buyers.NAT_ID = txtNewNAT_ID.Text;
                add_buyers.BUYER_NAME = txtNewNameAr.Text;
                add_buyers.BUYER_NAME_EN = txtNewNameEn.Text;
                add_buyers.PHONE = txtPhone.Text;
                add_buyers.ADDRESS = txtAddress.Text;
                if (!validate_form())
                {
                    ErrorToast.Show("صيغة رقم الهاتف غير صحيحة. يجب أن يبدا 0 و يتكون من 10 أرقام");
                    return;
                }
                if (ConfirmDialog.Show("هل تريد تعديل بيانات العميل؟"))
                {
                    // Only a negative result is followed by the success toast, reload and form
                    // reset; any other result leaves the form as it is.
                    int result = await Task.Run(() => _db.UpdateBuyer(add_buyers));
                    if (result < 0)
                    {
                        SuccessToast.Show("تم تعديل بيانات العميل");
                        LoadMasterData();
                        clear_form();
                        add_buyer.IsEnabled = false;
                    }
                }
            }
            else
            {
                // The duplicate check looks at the whole register loaded from the database, not
                // only the rows on the current page.
                if (_allBuyersMasterLists.Any(b => b.NAT_ID == newNatId))
                {
                    ErrorToast.Show("عفوا هذا العميل موجود مسبقا");
                    return;
                }

                var newBuyer = new TelBuyer
                {
                    NAT_ID = txtNewNAT_ID.Text,
                    BUYER_NAME = txtNewNameAr.Text,
                    BUYER_NAME_EN = txtNewNameEn.Text,
                    PHONE = txtPhone.Text,
                    ADDRESS = txtAddress.Text
                };
                // The buyer joins seserv.Buyers before the database call, whatever that call
                // returns.
                seserv.Buyers.Add(newBuyer);
                int result = await Task.Run(() => _db.BuyerAdd(newBuyer));
                if (result < 0)
                {
                    SuccessToast.Show("تم إضافة بيانات العميل");
                    LoadMasterData();
                    clear_form();
                    // The save button stays disabled until a later lookup finds no match or a row
                    // is chosen for editing.
                    add_buyer.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Deletes the buyer bound to the clicked row's button after confirmation; unlike saving,
        /// DeteleBuyer runs on the UI thread.
        /// </summary>
        private void Button_Click_delete(object sender, RoutedEventArgs e)
        {
            var selectedBuyer = (sender as Button)?.DataContext as TelBuyer;
            if (selectedBuyer != null)
            {
                if (ConfirmDialog.Show("هل تريد حذف بيانات العميل؟"))
                {
                    int result = _db.DeteleBuyer(selectedBuyer);
                    // As with saving, only a negative result leads to removal from seserv.Buyers
                    // and the reload.
                    if (result < 0)
                    {
                        seserv.Buyers.Remove(selectedBuyer);
                        LoadMasterData();
                        clear_form();
                    }
                }
            }

        }

        private void Button_Click_clear(object sender, RoutedEventArgs e)
        {
            clear_form();
            // Also re-enables the boxes locked by Button_Click_update or a grid double-click, and
            // disables saving until the next lookup.
            txtNewNAT_ID.IsEnabled = true;
            txtNewNameAr.IsEnabled = true;
            txtNewNameEn.IsEnabled = true;
            txtPhone.IsEnabled = true;
            txtAddress.IsEnabled = true;
            add_buyer.IsEnabled = false;
        }

        /// <summary>
        /// Puts the form in update mode for the row's buyer: it fills the fields from the buyer,
        /// locks NAT_ID so it cannot change, and relabels and enables the save button.
        /// </summary>
        private void Button_Click_update(object sender, RoutedEventArgs e)
        {
            var selecteBuyer=(sender as Button)?.DataContext as TelBuyer;
            if (selecteBuyer == null)
            {
                return;
            }
            add_buyers = selecteBuyer;
            if (add_buyers != null)
            {
                txtNewNAT_ID.Text = selecteBuyer.NAT_ID;
                txtNewNAT_ID.IsEnabled = false;

                txtNewNameAr.Text = selecteBuyer.BUYER_NAME;
                txtNewNameEn.Text = selecteBuyer.BUYER_NAME_EN;
                txtPhone.Text = selecteBuyer.PHONE;
                txtAddress.Text = selecteBuyer.ADDRESS;

                add_buyer.IsEnabled = true;
                (add_buyer).Content = "تعديل ";
                is_up = true;

                txtNewNameAr.IsEnabled = true;
                txtNewNameEn.IsEnabled = true;
                txtPhone.IsEnabled = true;
                txtAddress.IsEnabled = true;
            }
        }

        private void ClearFormInputControls()
        {
            txtNewNAT_ID.Clear();
            txtNewNameAr.Clear();
            txtNewNameEn.Clear();
            txtPhone.Clear();
            txtAddress.Clear();
        }

        /// <summary>
        /// Tab or Enter in the national ID box runs the lookup, and marking the key handled stops
        /// its default processing.
        /// </summary>
        private void txtNewNAT_ID_KeyDown_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab || e.Key == Key.Enter)
            {
                ButSearchInv();
                e.Handled = true;
            }
        }

        private void txtNewNameAr_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts only characters in U+0621–U+064A (Arabic letters) and whitespace; setting
            // Handled to true drops any other input.
            e.Handled = !Regex.IsMatch(e.Text, @"^[\u0621-\u064A\s]+$");
        }

        private void txtNewNameEn_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts only ASCII letters and whitespace.
            e.Handled = !Regex.IsMatch(e.Text, @"^[a-zA-Z\s]+$");
        }

        private void txtPhone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing allows digits and '+', while validate_form accepts only a 0 followed by nine
            // digits, e.g. 0912345678.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9+]+$");
        }

        /// <summary>
        /// Shows the selected row read-only by disabling all five boxes; is_up and the save button
        /// are left as they are.
        /// </summary>
        private void dgBuyers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selecteBuyer = dgBuyers.SelectedItem as TelBuyer;

            if (selecteBuyer != null)
            {
                txtNewNAT_ID.Text = selecteBuyer.NAT_ID;
                txtNewNameAr.Text = selecteBuyer.BUYER_NAME;
                txtNewNameEn.Text = selecteBuyer.BUYER_NAME_EN;
                txtPhone.Text = selecteBuyer.PHONE;
                txtAddress.Text = selecteBuyer.ADDRESS;
                txtNewNAT_ID.IsEnabled = false;
                txtNewNameAr.IsEnabled = false;
                txtNewNameEn.IsEnabled = false;
                txtPhone.IsEnabled = false;
                txtAddress.IsEnabled = false;
            }
        }

        private void Button_Click_exit(object sender, RoutedEventArgs e)
        {
            // The screen is shown inside the main window: leaving it goes back home.
            SimpleMessenger.Send("NavigateToHome");
        }


        /// <summary>
        /// Checks only the phone box; on failure it highlights and focuses the box and returns
        /// false so the caller stops.
        /// </summary>
        private bool validate_form()
        {
            if (string.IsNullOrWhiteSpace(txtPhone.Text))
            {
                ValidationUIHandler.HighlightInvalid(txtPhone);
                txtPhone.Focus();
                return false;
            }

            const string phoneRegex = @"^0\d{9}$"; 
            if (!Regex.IsMatch(txtPhone.Text, phoneRegex))
            {
                ErrorToast.Show("صيغة رقم الهاتف غير صحيحة. يجب أن يبدا 0 و يتكون من 10 أرقام ");
                ValidationUIHandler.HighlightInvalid(txtPhone);
                txtPhone.Focus();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Looks up the typed national ID in the database. A match fills the form from _db.srbuyer
        /// and adds that buyer to seserv.Buyers once per NAT_ID. No match moves focus to the Arabic
        /// name and enables the save button, which is how insert mode is entered.
        /// </summary>
        private void ButSearchInv()
        {
            if (!string.IsNullOrEmpty(txtNewNAT_ID.Text))
            {
                if(_db.BuyerSearchNat(txtNewNAT_ID.Text))
                {
                    txtNewNAT_ID.Text = _db.srbuyer.NAT_ID;
                    txtNewNameAr.Text = _db.srbuyer.BUYER_NAME;
                    txtNewNameEn.Text = _db.srbuyer.BUYER_NAME_EN;
                    txtPhone.Text = _db.srbuyer.PHONE;
                    txtAddress.Text = _db.srbuyer.ADDRESS;
                    if (!seserv.Buyers.Any(b => b.NAT_ID == _db.srbuyer.NAT_ID))
                    {
                        seserv.Buyers.Add(_db.srbuyer);
                    }
                    // The reload also empties the search matches, so the grid clears.
                    LoadMasterData();
                }
                else
                {
                    txtNewNameAr.Focus();
                    add_buyer.IsEnabled = true;
                }
            }
            else
            {
                ErrorToast.Show("ادخل الرقم الوطني ");
                txtNewNAT_ID.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resets the form to insert mode and also clears the search box and the grid; the enabled
        /// state of each box is left unchanged.
        /// </summary>
        private void clear_form()
        {
            txtNewNAT_ID.Text = string.Empty;
            txtNewNameAr.Text = string.Empty;
            txtNewNameEn.Text = string.Empty;
            txtPhone.Text = string.Empty;
            txtAddress.Text = String.Empty;
            add_buyer.Content = $" حفظ البيانات";
            is_up = false;

            txtSearchBuyer.Clear();
            _currentFilteredSourceList = new List<TelBuyer>();
            _currentPage = 1;
            CalculateAndRenderPagePartition();
        }

        private void txtSearchBuyer_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Refuses digit input once the box already holds 11 or more characters; other
            // characters are still accepted.
            if (e.Text.All(char.IsDigit) && txtSearchBuyer.Text.Length >= 11)
            {
                e.Handled = true; 
            }
        }

        private void txtNewNAT_ID_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Leaving the ID box runs the same lookup as Tab or Enter.
        /// </summary>
        private void txtNewNAT_ID_LostFocus(object sender, RoutedEventArgs e)
        {
            ButSearchInv();
        }
    }
}
