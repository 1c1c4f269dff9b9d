/*
 * Backs a paged staff list for one seller. The constructor wires the commands and starts the first
 * load. Each change to CurrentPage runs LoadData again, and every SearchText change resets the
 * page to 1, which also reloads. LoadData asks DatabaseService for the total count and for one
 * page, both off the UI thread. It then swaps in a new Users collection whose default view applies
 * FilterUsers on top of the server-side search. Add and edit open an AddStaffWindow modally and
 * reload when it returns true, while the Excel export builds a workbook from a separate, unpaged
 * query.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
// StaffViewModel.cs
namespace taxpayer_terminal.ViewModels
{
    public class StaffViewModel : INotifyPropertyChanged
    {
        private string _currentSellerId;
        private ObservableCollection<StaffUser> _users;
        private ICollectionView _usersView;
        /// <summary>
        /// One-based page number; LoadData and the page commands combine it with _pageSize to pick
        /// the slice of rows.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 10;
        /// <summary>
        /// Total matching rows, stored only by the latest load; NextPageCommand compares against
        /// it.
        /// </summary>
        private int _totalRecords;
        /// <summary>
        /// Bumped by each LoadData call so an older call that finishes late can tell it has been
        /// superseded.
        /// </summary>
        private int _loadVersion;
        private bool _isBusy;

        private string _searchText = "";

        public int CurrentPage
        {
            get => _currentPage;
            // Every assignment reloads, even with the same value, so setting SearchText while
            // already on page 1 still fetches again.
            set
            {
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
                LoadData();
            }
        }

        public ObservableCollection<StaffUser> Users
        {
            get => _users;
            set
            {
                _users = value;
                OnPropertyChanged(nameof(Users));
                // The default view belongs to the collection instance, so each new collection from
                // LoadData needs the filter attached again.
                _usersView = CollectionViewSource.GetDefaultView(_users);
                _usersView.Filter = FilterUsers;
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Resetting to page 1 is what reloads with the new search; the Refresh below only
                // reapplies FilterUsers to the collection shown now, which that reload later
                // replaces.
                CurrentPage = 1;
                _usersView?.Refresh();
            }
        }
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand OpenAddWindowCommand { get; }
        public ICommand EditUserCommand { get; }
        public ICommand DeleteUserCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public StaffViewModel(string sellerId)
        {
            _currentSellerId = sellerId;
            // أوامر فتح واجهة الإضافة والتعديل
            OpenAddWindowCommand = new RelayCommand(obj => ExecuteOpenAddWindow());
            EditUserCommand = new RelayCommand(obj => ExecuteEditUser(obj as StaffUser));
            DeleteUserCommand = new RelayCommand(obj => ExecuteEditUser(obj as StaffUser));

            // Next is enabled while rows remain past the current page: with 10 per page and 25
            // rows, page 2 gives 20 < 25 and is enabled, while page 3 gives 30 < 25 and is not.
            NextPageCommand = new RelayCommand(o => CurrentPage++, o => CurrentPage * _pageSize < _totalRecords);
            PrevPageCommand = new RelayCommand(o => CurrentPage--, o => CurrentPage > 1);
            ExportExcelCommand = new RelayCommand(ExecuteExportExcel);
            // Starts the first load without awaiting it, so the constructor returns before any
            // data arrives.
            LoadData();
        }
        private async void ExecuteExportExcel(object parameter)
        {
            var errors = new List<string>();
            // Exports every user that GetAllUsers returns for the session's seller, not just the
            // loaded page or the rows matching the search.
            string sellerId = UserSession.SellerId.ToString();

            DatabaseService _db = new DatabaseService();

            try
            {
                // The query runs inside the try, so a database failure is reported by the export
                // error handler.
                var data = await Task.Run(() => _db.GetAllUsers(sellerId));
                // An empty result stops here with a message, before any workbook or save dialog is
                // created.
                if (data.Count == 0)
                { errors.Add("لا توجد بيانات لتصديرها"); ValidationErrorDialog.Show(errors); return; }

                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Services");

                ws.Cell(1, 1).Value = "الإسم بالكامل";
                ws.Cell(1, 2).Value = "إسم الدخول";
                ws.Cell(1, 3).Value = "البريد الإلكتروني";
                ws.Cell(1, 4).Value = "الهاتف";
                ws.Cell(1, 5).Value = "الصلاحية";

                var header = ws.Range("A1:E1");
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.FromHtml("#00338D");
                header.Style.Font.FontColor = XLColor.White;
                header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Row 1 holds the headers, so data starts at row 2 in the same A to E column
                // order.
                int row = 2;
                foreach (var u in data)
                {
                    ws.Cell(row, 1).Value = u.FULL_NAME;
                    ws.Cell(row, 2).Value = u.LOGIN_NAME;
                    ws.Cell(row, 3).Value = u.EMAIL;
                    ws.Cell(row, 4).Value = u.PHONE;
                    ws.Cell(row, 5).Value = u.ROLE_NAME_AR;
                    row++;
                }
                ws.Columns().AdjustToContents();
                // Shows the sheet right-to-left to suit the Arabic headers and values.
                ws.RightToLeft = true;

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"المستخدمين-{DateTime.Now:yyyyMMddhhmmss}.xlsx"
                };
                // Cancelling the dialog discards the built workbook without any message.
                if (sfd.ShowDialog() == true)
                {
                    wb.SaveAs(sfd.FileName);
                    SuccessToast.Show("تم تصدير الملف بنجاح");
                }
            }
            catch (Exception ex)
            {
                errors.Add("حدث خطأ أثناء تصدير الملف: " + ex.Message);
                ValidationErrorDialog.Show(errors);
            }
        }
        private bool FilterUsers(object obj)
        {
            // A blank or whitespace search shows every row; otherwise a row matches if any listed
            // field contains the text, ignoring case except for PHONE, which uses the default
            // ordinal comparison and counts as no match when null.
            if (string.IsNullOrWhiteSpace(SearchText)) return true;

            if (!(obj is StaffUser user)) return false;

            return user.FULL_NAME.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                   user.LOGIN_NAME.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                   user.ROLE_NAME_AR.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                   user.STATUS.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                   user.EMAIL.Contains(SearchText, StringComparison.OrdinalIgnoreCase) || (user.PHONE?.Contains(SearchText) ?? false);
        }
        private void ExecuteOpenAddWindow()
        {
            // A seller id that does not parse as an integer makes the command do nothing.
            if (int.TryParse(_currentSellerId, out int sId))
            {
                var window = new AddStaffWindow(sId);
                if (window.ShowDialog() == true)
                {
                    LoadData(); // تحديث القائمة بعد الحفظ
                }
            }
        }

        private void ExecuteEditUser(StaffUser selectedUser)
        {
            // A parameter that is null or not a StaffUser arrives here as null through the cast in
            // the command, and is ignored.
            if (selectedUser == null) return;

            if (int.TryParse(_currentSellerId, out int sId))
            {
                var window = new AddStaffWindow(sId, selectedUser);
                if (window.ShowDialog() == true)
                {
                    LoadData(); // تحديث القائمة بعد التعديل
                }
            }
        }

        /// <summary>
        /// Fire-and-forget reload: count first, then the page, both off the UI thread. Overlapping
        /// calls are not cancelled, but only the latest one sets Users.
        /// </summary>
        private async void LoadData()
        {
            var db = new DatabaseService();
            var version = ++_loadVersion;
            IsBusy = true;
            try
            {
                // Count and page are two separate queries with the same search text, run one after
                // the other; the count is stored only together with the page it came with.
                var total = await Task.Run(() => db.GetStaffCount(_currentSellerId, SearchText));
                var data = await Task.Run(() => db.GetStaffPaged(_currentSellerId, _currentPage, _pageSize, SearchText));
                // A superseded call returns here, and its finally leaves IsBusy alone so the busy
                // state stays until the latest call ends; an exception from any call, superseded
                // or not, still shows its message box.
                if (version != _loadVersion) return;
                _totalRecords = total;
                Users = new ObservableCollection<StaffUser>(data);
            }
            catch (Exception ex) { MessageBox.Show("خطأ أثناء تحميل البيانات: " + ex.Message); }
            finally { if (version == _loadVersion) IsBusy = false; }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
