/*
 * Shows the current seller's movement orders ten per page, with the database doing the search and
 * the paging, and exports all of the seller's orders to an Excel file. Changing CurrentPage or
 * SearchText calls LoadOrders, which fetches the match count and the requested page on worker
 * threads and then replaces Orders. A version counter lets only the newest of overlapping loads
 * update the list and clear IsBusy. The new and edit commands publish a MovementOrder through
 * SimpleMessenger, or null for a new order, for other code to act on.
 */
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using Application = System.Windows.Application;

namespace taxpayer_terminal.ViewModels
{
    public class AllOrderViewModel : INotifyPropertyChanged
    {
        private readonly DatabaseService _db;
        private readonly int _sellerId;
        /// <summary>
        /// Rows per page; it is used both in the database page request and in the Next enablement
        /// test.
        /// </summary>
        private const int _pageSize = 10;

        public ObservableCollection<MovementOrder> Orders { get; set; } = new();
        /// <summary>
        /// Match count from the last load that completed; only the Next command's test reads it.
        /// </summary>
        private int _totalRecords;

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        private int _currentPage = 1;
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // Reloads only when the value actually changes, so assigning the current page
                // again runs no query.
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                    LoadOrders();
                }
            }
        }
        private string _searchText;
        /// <summary>
        /// Incremented at the start of every LoadOrders call; a load whose captured number no
        /// longer matches this field has been superseded.
        /// </summary>
        private int _loadVersion;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Writes _currentPage directly instead of going through CurrentPage. The property
                // setter would start its own LoadOrders, and this setter would then start a second
                // one.
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    _currentPage = 1; // RESET TO PAGE 1 on search
                    OnPropertyChanged(nameof(CurrentPage));
                    LoadOrders();
                }
            }
        }
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }

        public ICommand EditOrderCommand { get; }
        public ICommand NewMoveOrderCommand { get; }

        public ICommand ExportOrdersExcelCommand { get; }

        public AllOrderViewModel()
        {
            _db = new DatabaseService();
            // A seller id that is not a whole number becomes 0 here, and that 0 is what the page
            // query receives.
            _sellerId = int.TryParse(UserSession.SellerId, out int id) ? id : 0;

            // With 25 matching orders, page 2 gives 20 < 25, so Next stays on; page 3 gives 30 <
            // 25, so it turns off.
            NextPageCommand = new RelayCommand(
                _ => CurrentPage++,
                _ => (CurrentPage * _pageSize) < _totalRecords
            );

            PrevPageCommand = new RelayCommand(
                _ => CurrentPage--,
                _ => CurrentPage > 1
            );
            EditOrderCommand = new RelayCommand(param => ExecuteEditOrder(param as MovementOrder));
            ExportOrdersExcelCommand = new RelayCommand(ExecuteExportExcel);
            NewMoveOrderCommand = new RelayCommand(_ => ExecuteNewOrder());

            // The first load is started but not awaited, so the constructor returns with Orders
            // still empty.
            LoadOrders();
        }
        private void ExecuteNewOrder()
        {
            // Publishes a null MovementOrder, so subscribers receive no order to edit.
            SimpleMessenger.Send<MovementOrder>(null);
        }
        private void ExecuteEditOrder(MovementOrder selectedOrder)
        {
            // A missing selection is dropped here rather than sent, so it cannot be confused with
            // the null that ExecuteNewOrder publishes.
            if (selectedOrder == null) return;
            SimpleMessenger.Send(selectedOrder);
        }
        public async Task LoadOrders()
        {
            var _db = new DatabaseService();
            // Each call takes the next version number. Typing "ab" starts version 1 for "a" and
            // version 2 for "ab"; if version 1 finishes last, its results are discarded.
            var version = ++_loadVersion;
            IsBusy = true;
            try
            {
                // جلب إجمالي السجلات اولاً للباجينيشن
                var total = await Task.Run(() => _db.GetOrdersCount(UserSession.SellerId, SearchText));

                // جلب صفحة البيانات
                var data = await Task.Run(() => _db.GetPagedMovementOrders(_sellerId, CurrentPage, _pageSize, SearchText));

                // Checked after both awaits, so a stale load leaves Orders, _totalRecords and
                // IsBusy to the newer call. The count query gets the raw UserSession.SellerId
                // string, while the page query gets the parsed _sellerId.
                if (version != _loadVersion) return;
                _totalRecords = total;
                Orders.Clear();
                foreach (var item in data) Orders.Add(item);
                // The data cache is initialised only after the list has been filled.
                await DataCacheService.Instance.InitializeAsync();
            }
            catch (Exception ex)
            {
                // Errors from either query or from the cache end here. The finally below clears
                // IsBusy only for the latest load, so an older load that finishes late cannot turn
                // it off while a newer one is still running.
                MessageBox.Show("خطأ في تحميل البيانات: " + ex.Message);
            }
            finally { if (version == _loadVersion) IsBusy = false; }
        }
        /// <summary>
        /// Runs as async void straight from the command. It exports every order the seller has
        /// through GetAllMovementOrders, regardless of SearchText and the current page.
        /// </summary>
        private async void ExecuteExportExcel(object parameter)
        {
            List<string> errors = new List<string>();
            try
            {
                // Unlike the constructor, this conversion throws if the seller id is not numeric;
                // that and a database failure are reported by the export error handler.
                int sellerId = Convert.ToInt32(UserSession.SellerId);
                var _db = new DatabaseService();
                var dataToExport = await Task.Run(() => _db.GetAllMovementOrders(sellerId));

                // An empty result shows a validation dialog and no workbook is built.
                if (dataToExport.Count == 0)
                {
                    errors.Add("لا توجد بيانات لتصديرها");
                    ValidationErrorDialog.Show(errors);
                    return;
                }

                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Move Order");

                    // 1. طباعة العناوين بالعربي
                    worksheet.Cell(1, 1).Value = "التاريخ";
                    worksheet.Cell(1, 2).Value = "نقطة البيع";
                    worksheet.Cell(1, 3).Value = "عدد الأصناف";
                    worksheet.Cell(1, 4).Value = "رقم العربة";
                    worksheet.Cell(1, 5).Value = "رقم المقطورة";
                    worksheet.Cell(1, 6).Value = "الملاحظات";
                    worksheet.Cell(1, 7).Value = "رقم السجل";

                    // تنسيق تلوين ومحاذاة الهيدر
                    var headerRange = worksheet.Range("A1:G1");
                    // The range A1:G1 covers exactly the seven title cells written above.
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#00338D");
                    headerRange.Style.Font.FontColor = XLColor.White;
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // 2. طباعة البيانات
                    int currentRow = 2;
                    foreach (var order in dataToExport)
                    {
                        // Column order follows the headers: date, sale point, line count, car,
                        // trailer, note and record id. The date cell gets a day-month-year display
                        // format.
                        worksheet.Cell(currentRow, 1).Value = order.CreateDate;
                        worksheet.Cell(currentRow, 1).Style.DateFormat.Format = "dd-MM-yyyy";
                        worksheet.Cell(currentRow, 2).Value = order.ToSailpointName;
                        worksheet.Cell(currentRow, 3).Value = order.LineCount;
                        worksheet.Cell(currentRow, 4).Value = order.CarNo;
                        worksheet.Cell(currentRow, 5).Value = order.TrailerNo;
                        worksheet.Cell(currentRow, 6).Value = order.OrderNote;
                        worksheet.Cell(currentRow, 7).Value = order.Id;
                        currentRow++;
                    }

                    // 3. تنسيق الجدول
                    worksheet.Columns().AdjustToContents();
                    worksheet.RightToLeft = true; // لجعل الأوراق العربية من اليمين لليسار

                    // 4. حفظ الملف
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                    {
                        Filter = "Excel Files (*.xlsx)|*.xlsx",
                        FileName = $"أذونات نقل اليضائع_{DateTime.Now:yyyyMMddhhmmss}.xlsx"
                    };

                    // Cancelling the save dialog leaves the file unsaved and shows no toast; the
                    // using block disposes the workbook either way.
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        workbook.SaveAs(saveFileDialog.FileName);
                        SuccessToast.Show("تم تصدير الملف بنجاح");
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add("خطأ أثناء التصدير: " + ex.Message);
                ValidationErrorDialog.Show(errors);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
