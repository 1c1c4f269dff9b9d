/*
 * Backs a paged list of units for the session's seller, following the same cycle as the staff
 * list. CurrentPage changes, including the reset to page 1 on every SearchText change, reload a
 * count and one page off the UI thread. LoadData replaces DataModel, whose default view filters
 * the loaded rows with DataFilter after the server has applied the same search. Add and edit open
 * an AddUnitWindow modally and reload when it returns true, and the export writes the current
 * page's rows to an Excel file.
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
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;

namespace taxpayer_terminal.ViewModels
{
    public class UnitViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<StaffUser> _users;
        private ObservableCollection<UnitItem> _dataModel;
        /// <summary>
        /// Each view is the default view of the collection in the matching property and is rebuilt
        /// whenever that property is replaced.
        /// </summary>
        private ICollectionView _usersView, _dataView;
        private string _currentSellerId;
        private int _currentPage = 1;
        private int _pageSize = 10;
        private int _totalRecords;
        /// <summary>
        /// Incremented by each LoadData call; only the call holding the latest value applies its
        /// results or clears IsBusy.
        /// </summary>
        private int _loadVersion;
        private string _searchText = "";
        private bool _isBusy;

        public int CurrentPage
        {
            get => _currentPage;
            // Any assignment, even to the same page, starts a new load.
            set { _currentPage = value; OnPropertyChanged(nameof(CurrentPage)); LoadData(); }
        }
        public ObservableCollection<StaffUser> Users
        {
            get => _users;
            set
            {
                _users = value; OnPropertyChanged(nameof(Users));
                _usersView = CollectionViewSource.GetDefaultView(_users);
                _usersView.Filter = DataFilter;
            }
        }
        public ObservableCollection<UnitItem> DataModel
        {
            get => _dataModel;
            set
            {
                _dataModel = value; OnPropertyChanged(nameof(DataModel));
                _dataView = CollectionViewSource.GetDefaultView(_dataModel);
                // The filter must be reattached here because a new collection brings a new default
                // view.
                _dataView.Filter = DataFilter;
            }
        }

        public string SearchText
        {
            get => _searchText;
            // The page reset triggers the reload with the new search text, and the Refresh
            // reapplies DataFilter to the rows already shown.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); CurrentPage = 1; _dataView?.Refresh(); }
        }
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand OpenAddWindowCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public UnitViewModel()
        {
            _currentSellerId = UserSession.SellerId;
            OpenAddWindowCommand = new RelayCommand(obj => ExecuteOpenAddWindow());
            EditCommand = new RelayCommand(obj => ExecuteEdit(obj as UnitItem));
            // With 10 rows per page and 15 units, page 1 enables Next because 10 < 15, while page
            // 2 disables it because 20 < 15 is false.
            NextPageCommand = new RelayCommand(o => CurrentPage++, o => CurrentPage * _pageSize < _totalRecords);
            PrevPageCommand = new RelayCommand(o => CurrentPage--, o => CurrentPage > 1);
            ExportExcelCommand = new RelayCommand(ExecuteExportExcel);
            // Loading starts here without being awaited.
            LoadData();
        }
        private async void ExecuteExportExcel(object parameter)
        {
            var errors = new List<string>();
            string sellerId = UserSession.SellerId.ToString();

            DatabaseService _db = new DatabaseService();

            // The export uses the same paged query as the list, so it writes only the current
            // page's rows that match the search, at most _pageSize of them.
            var data = await Task.Run(() => _db.GetUnitPaged(_currentSellerId, CurrentPage, _pageSize, SearchText));
            if (data.Count == 0)
            { errors.Add("لا توجد بيانات لتصديرها"); ValidationErrorDialog.Show(errors); return; }

            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Services");

                ws.Cell(1, 1).Value = "إسم الوحدة باللغة العربية";
                ws.Cell(1, 2).Value = "إسم الوحدة باللغة الإنجليزية";

                var header = ws.Range("A1:B1");
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.FromHtml("#00338D");
                header.Style.Font.FontColor = XLColor.White;
                header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Data rows start in row 2, under the two header cells in row 1.
                int row = 2;
                foreach (var u in data)
                {
                    ws.Cell(row, 1).Value = u.UnitNameAr;
                    ws.Cell(row, 2).Value = u.UnitNameEn;
                    row++;
                }
                ws.Columns().AdjustToContents();
                ws.RightToLeft = true;

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"الوحدات-{DateTime.Now:yyyyMMddhhmmss}.xlsx"
                };
                // The file is written only when the user confirms a path; cancelling leaves no
                // file and shows nothing.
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
        private bool DataFilter(object obj)
        {
            // A blank search accepts every item; otherwise an item matches when its Arabic or
            // English name contains the text, ignoring case.
            if (string.IsNullOrWhiteSpace(SearchText)) return true;

            // Objects that are not UnitItem are rejected.
            if (!(obj is UnitItem model)) return false;

            return model.UnitNameAr.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                   model.UnitNameEn.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        }
        private void ExecuteOpenAddWindow()
        {
            // Nothing opens when the seller id is not an integer.
            if (int.TryParse(_currentSellerId, out int sId))
            {
                var window = new AddUnitWindow(sId);
                if (window.ShowDialog() == true) LoadData();
            }
        }

        private void ExecuteEdit(UnitItem selectedModel)
        {
            // A parameter that is null or not a UnitItem becomes null through the cast in the
            // command and is ignored.
            if (selectedModel == null) return;
            if (int.TryParse(_currentSellerId, out int sId))
            {
                var window = new AddUnitWindow(sId, selectedModel);
                if (window.ShowDialog() == true) LoadData();
            }
        }

        private async void LoadData()
        {
            var db = new DatabaseService();
            // A later call raises the counter, so this call's version no longer matches after its
            // awaits and its results are dropped.
            var version = ++_loadVersion;
            IsBusy = true;
            try
            {
                // Count and page run as two queries with the same search, and _totalRecords only
                // takes the count together with the page it belongs to.
                var total = await Task.Run(() => db.GetUnitCount(_currentSellerId, SearchText));
                var data = await Task.Run(() => db.GetUnitPaged(_currentSellerId, _currentPage, _pageSize, SearchText));
                if (version != _loadVersion) return;
                _totalRecords = total;
                DataModel = new ObservableCollection<UnitItem>(data);
            }
            catch (Exception ex) { MessageBox.Show("خطأ أثناء تحميل البيانات: " + ex.Message); }
            finally { if (version == _loadVersion) IsBusy = false; }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
