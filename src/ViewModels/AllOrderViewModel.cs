/*
 * Shows the session seller's movement orders ten per page, with paging and searching done by the
 * database, along with the seller's order quota. Each page or search change calls LoadOrders,
 * which fetches the count, quota and page on background threads; a version counter discards
 * results from any load that a newer one has overtaken. The new-order command checks permission
 * and then sends a null MovementOrder through SimpleMessenger, while viewing sends the chosen
 * order. Export pulls every matching order plus its lines, builds a summary sheet and a per-line
 * detail sheet, and saves the workbook where the user picks.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using LiveCharts.Wpf;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace taxpayer_terminal.ViewModels
{
    public class AllOrderViewModel : INotifyPropertyChanged
    {
        private readonly DatabaseService _db;
        private readonly int _sellerId;
        private const int _pageSize = 10;
        private int _totalRecords;
        private bool _isBusy;
        private string _searchText;
        /// <summary>
        /// Raised at the start of each LoadOrders call. Only the call whose number still matches
        /// applies its results. For example, load 1 starts, a search starts load 2, and when load 1
        /// finishes 1 != 2, so it leaves Orders alone.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Starts as an empty object so bindings have something before the first load completes.
        /// </summary>
        private MovementOrderQuota _quota = new MovementOrderQuota();

        public MovementOrderQuota Quota
        {
            get { return _quota; }
            set { _quota = value; OnPropertyChanged(); }
        }

        public ObservableCollection<MovementOrder> Orders { get; set; } = new ObservableCollection<MovementOrder>();

        private int _currentPage = 1;
        public AllOrderViewModel()
        {
            _db = new DatabaseService();
            // A non-numeric SellerId becomes 0, which is then used for the quota, page and
            // permission queries.
            _sellerId = int.TryParse(UserSession.SellerId, out int result) ? result : 0;
            // أمر التالي
            NextPageCommand = new RelayCommand(_ => CurrentPage++, _ => (CurrentPage * _pageSize) < _totalRecords);

            // أمر السابق
            PrevPageCommand = new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);

            ViewOrderCommand = new RelayCommand(param => ExecuteViewOrder(param as MovementOrder));
            ExportOrdersExcelCommand = new RelayCommand(ExecuteExportExcel);
            NewMoveOrderCommand = new RelayCommand(_ => ExecuteNewOrder());
            LoadOrders();
        }
        /// <summary>
        /// Because this is async void, all failures are caught here. The IsBusy guard also skips
        /// the check while a load is running.
        /// </summary>
        private async void ExecuteNewOrder()
        {
            var validationErrors = new List<string>();
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                var permission = await Task.Run(() => _db.CanSellerIssueMoveOrder(_sellerId));
                if (!permission)
                {
                    validationErrors.Add("غير مصرح بإصدار إذن نقل!.\n يرجى التواصل مع الإدارة الضريبية لتفعيل الخدمة.");
                    taxpayer_terminal.View.ValidationErrorDialog.Show(validationErrors);
                    return;
                }

                // A null order is sent here, whereas viewing sends a real order, so listeners can
                // tell the two apart.
                SimpleMessenger.Send<MovementOrder>(null);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر التحقق من صلاحية إصدار إذن النقل: " + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ExecuteViewOrder(MovementOrder selectedOrder)
        {
            if (selectedOrder == null) return;


            // إرسال الأمر للـ ViewModel الأب لفتح صفحة التفاصيل
            SimpleMessenger.Send(selectedOrder);
        }
        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(); } }

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // Setting the same page again does not trigger a reload.
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged();
                    LoadOrders();
                }
            }
        }
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged();
                    // The field is assigned directly so the CurrentPage setter doesn't start a
                    // second load; the single LoadOrders below covers both changes.
                    _currentPage = 1;
                    OnPropertyChanged(nameof(CurrentPage));
                    LoadOrders();
                }
            }
        }

        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand ViewOrderCommand { get; }
        public ICommand NewMoveOrderCommand { get; }
        public ICommand ExportOrdersExcelCommand { get; }

        public async Task LoadOrders()
        {
            var db = new DatabaseService();
            var version = ++_loadVersion;
            IsBusy = true;
            try
            {
                var total = await Task.Run(() => db.GetOrdersCount(UserSession.SellerId, SearchText));
                var quota = await Task.Run(() => db.GetMovementOrderQuota(_sellerId));
                var orders = await Task.Run(() => db.GetPagedMovementOrders(_sellerId, CurrentPage, _pageSize, SearchText));
                // The staleness check comes after all three awaits, so a superseded load throws
                // away everything it fetched.
                if (version != _loadVersion) return;
                _totalRecords = total;
                Quota = quota;
                Orders.Clear();

                foreach (var item in orders) Orders.Add(item);
                // Runs only for the current load after the list is filled; any failure lands in
                // the same catch as the queries.
                await DataCacheService.Instance.InitializeAsync();
            }
            catch (Exception ex) { MessageBox.Show("خطأ في تحميل البيانات: " + ex.Message); }
            finally { if (version == _loadVersion) IsBusy = false; }
        }
        private async void ExecuteExportExcel(object parameter)
        {
            try
            {
                int sellerId = Convert.ToInt32(UserSession.SellerId);
                var db = new DatabaseService();
                // The search text is captured at click time so the background query cannot see a
                // later edit.
                var exportSearch = SearchText;
                var allData = await Task.Run(() => db.GetAllMovementOrders(sellerId, exportSearch)); // دالة لجلب كل البيانات بدون ترقيم
                if (allData.Count == 0)
                {
                    ValidationErrorDialog.Show(new List<string> { "لا توجد بيانات لتصديرها" });
                    return;
                }
                var exportLines = await Task.Run(() => db.GetMovementOrderExportLines(
                    sellerId,
                    allData.Select(x => x.Id).ToList()));
                // Lines are grouped by the header id they belong to. Indexing a missing key yields
                // an empty sequence, so an order with no lines simply adds no detail rows.
                var linesByOrder = exportLines.ToLookup(x => x.HeaderId);

                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("أذونات النقل");

                // إضافة الهيدرز
                string[] headers = { "التاريخ", "الحالة", "من نقطة البيع", "إلى نقطة البيع", "عدد الأصناف", "رقم العربة", "رقم المقطورة", "الملاحظات", "رقم الطلب" };
                for (int i = 0; i < headers.Length; i++) worksheet.Cell(1, i + 1).Value = headers[i];

                // Row 1 holds the headers and data starts at row 2. After the loop, row is one
                // past the last data row, hence row - 1 below.
                int row = 2;
                foreach (var item in allData)
                {
                    WriteMovementOrderColumns(worksheet, row, item);
                    row++;
                }

                FormatMovementExportSheet(worksheet, row - 1, headers.Length);

                var detailsSheet = workbook.Worksheets.Add("تفاصيل أذونات النقل");
                string[] detailHeaders = { "التاريخ", "الحالة", "من نقطة البيع", "إلى نقطة البيع", "عدد الأصناف", "رقم العربة", "رقم المقطورة", "الملاحظات", "رقم الطلب", "اسم المنتج", "الكمية", "الوحدة" };
                for (int i = 0; i < detailHeaders.Length; i++)
                    detailsSheet.Cell(1, i + 1).Value = detailHeaders[i];

                int detailRow = 2;
                foreach (var item in allData)
                {
                    foreach (var line in linesByOrder[item.Id])
                    {
                        // Each line row repeats all nine order columns, followed by product,
                        // quantity and unit.
                        WriteMovementOrderColumns(detailsSheet, detailRow, item);
                        detailsSheet.Cell(detailRow, 10).Value = line.ProductName ?? "";

                        var quantityCell = detailsSheet.Cell(detailRow, 11);
                        quantityCell.Value = line.Quantity;
                        // A whole quantity such as 1200 shows as "1,200", while 2.5 shows as
                        // "2.5", with up to three decimals.
                        quantityCell.Style.NumberFormat.Format = line.Quantity == decimal.Truncate(line.Quantity)
                            ? "#,##0"
                            : "#,##0.###";

                        detailsSheet.Cell(detailRow, 12).Value = line.UnitName ?? "";
                        detailRow++;
                    }
                }

                FormatMovementExportSheet(detailsSheet, detailRow - 1, detailHeaders.Length);
                // These widths are set after FormatMovementExportSheet because it auto-fits every
                // column and would otherwise override them.
                detailsSheet.Column(10).Width = 35;
                detailsSheet.Column(11).Width = 15;
                detailsSheet.Column(12).Width = 18;

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"أذونات نقل البضائع_{DateTime.Now:yyyyMMddHHmmss}.xlsx"
                };
                // ShowDialog returns bool?, so cancelling or closing skips the save and the using
                // disposes the unsaved workbook.
                if (dlg.ShowDialog() == true)
                {
                    workbook.SaveAs(dlg.FileName);
                    SuccessToast.Show("تم تصدير التقرير العام وتفاصيل الأصناف بنجاح");
                }
            }
            catch (Exception ex) { ValidationErrorDialog.Show(new List<string> { "خطأ أثناء تصدير البيانات: " + ex.Message }); }
        }

        /// <summary>
        /// Both sheets use this to write columns 1–9. The status cell is red for CANCELLED, green
        /// for ISSUED, and left at the default colour otherwise.
        /// </summary>
        private static void WriteMovementOrderColumns(IXLWorksheet worksheet, int row, MovementOrder item)
        {
            worksheet.Cell(row, 1).Value = item.CreateDate;
            worksheet.Cell(row, 1).Style.DateFormat.Format = "dd-MM-yyyy";
            worksheet.Cell(row, 2).Value = item.StatusAr;
            worksheet.Cell(row, 3).Value = item.FromSailpointName ?? "";
            worksheet.Cell(row, 4).Value = item.ToSailpointName ?? "";
            worksheet.Cell(row, 5).Value = item.LineCount;
            worksheet.Cell(row, 6).Value = item.CarNo ?? "";
            worksheet.Cell(row, 7).Value = item.TrailerNo ?? "";
            worksheet.Cell(row, 8).Value = item.OrderNote ?? "";
            worksheet.Cell(row, 9).Value = item.Id;

            if (item.Status == "CANCELLED")
                worksheet.Cell(row, 2).Style.Font.FontColor = XLColor.Red;
            else if (item.Status == "ISSUED")
                worksheet.Cell(row, 2).Style.Font.FontColor = XLColor.Green;
        }

        private static void FormatMovementExportSheet(IXLWorksheet worksheet, int lastRow, int columnCount)
        {
            worksheet.RightToLeft = true;

            var headerRange = worksheet.Range(1, 1, 1, columnCount);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#00338D");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            worksheet.Row(1).Height = 28;

            // Math.Max keeps the range valid when there are no data rows; a detail sheet with no
            // lines passes lastRow 1.
            var dataRange = worksheet.Range(1, 1, Math.Max(1, lastRow), columnCount);
            dataRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.BottomBorderColor = XLColor.LightGray;
            dataRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            worksheet.Columns().AdjustToContents();
            // Notes get a fixed, wrapping width after the auto-fit so long text doesn't stretch
            // the column.
            worksheet.Column(8).Width = 45;
            worksheet.Column(8).Style.Alignment.WrapText = true;
            dataRange.SetAutoFilter();
            worksheet.SheetView.FreezeRows(1);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
