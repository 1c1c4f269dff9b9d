/*
 * Shows the current seller's products and services one page at a time and lets the user search,
 * add, edit and export them. LoadData fetches a page from the database on a worker thread,
 * filtered by SearchText, and stores it in Services. The Services setter attaches FilterServices
 * to the default collection view, so the view also filters rows on the client side. Changing
 * CurrentPage reloads at once, and changing SearchText resets to page 1. A version counter makes
 * only the newest load apply its results. Adding or editing opens a modal AddServiceWindow, then
 * reloads the page and refreshes DataCacheService. The Excel export writes every service of the
 * session seller to an .xlsx file the user picks.
 */
using CommunityToolkit.Mvvm.Messaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using taxpayer_terminal.Helpers;
using ClosedXML.Excel;
using Microsoft.Win32;
using System.Threading.Tasks;
using static taxpayer_terminal.View.ErrorToast;

namespace taxpayer_terminal.ViewModels
{
    public class ServicesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Add and edit parse this to an int for AddServiceWindow; if it is not numeric, they do
        /// nothing.
        /// </summary>
        private string _currentSellerId;
        private ObservableCollection<TelService> _services;
        private string _searchText;
        private ICollectionView _servicesView;
        /// <summary>
        /// Pages are numbered from 1.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 10; // عدد السجلات في الصفحة الواحدة
        /// <summary>
        /// Filled by GetTotalCount after each load, and read by the next-page CanExecute.
        /// </summary>
        private int _totalRecords;
        private bool _isBusy;
        /// <summary>
        /// Incremented by each LoadData call. A call whose number is no longer the latest discards
        /// its results.
        /// </summary>
        private int _loadVersion;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        public int CurrentPage
        {
            get => _currentPage;
            // Every assignment reloads, even when the value is unchanged, using the current
            // SearchText.
            set { _currentPage = value; OnPropertyChanged(nameof(CurrentPage)); LoadData(this._currentSellerId); }
        }
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }

        public ObservableCollection<TelService> Services
        {
            get => _services;
            set
            {
                _services = value;
                OnPropertyChanged(nameof(Services));
                // بعد تحميل البيانات، نقوم بإعداد الفلترة
                _servicesView = CollectionViewSource.GetDefaultView(_services);
                _servicesView.Filter = FilterServices;
            }
        }



        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // This reload queries the database with the new text, while the Refresh below
                // re-filters the rows already shown until the reload replaces them. For example,
                // typing while on page 3 jumps back to page 1.
                CurrentPage = 1;
                // إعادة تطبيق الفلتر عند تغيير كلمة البحث
                _servicesView?.Refresh();
            }
        }
        public ICommand OpenAddWindowCommand { get; }
        public ICommand EditServiceCommand { get; }
        public ICommand DeleteServiceCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ServicesViewModel(string sellerId)
        {
            _currentSellerId = sellerId;
            // The lambdas discard the Task returned by the async methods, so their continuations
            // run without the command waiting for them.
            OpenAddWindowCommand = new RelayCommand(o => ExecuteOpenAddWindowAsync());
            EditServiceCommand = new RelayCommand(o => ExecuteEditServiceAsync(o as TelService));
            DeleteServiceCommand = new RelayCommand(o => ExecuteEditServiceAsync(o as TelService));
            // Enabled while the rows up to this page are fewer than the total. With page size 10
            // and 25 records, page 2 gives 20 < 25, so it is enabled; page 3 gives 30, so it is
            // disabled.
            NextPageCommand = new RelayCommand(
                o => CurrentPage++,
                o => (CurrentPage * _pageSize) < _totalRecords
            );

            // Disabled on page 1, so the commands never take CurrentPage below 1.
            PrevPageCommand = new RelayCommand(
                o => CurrentPage--,
                o => CurrentPage > 1
            );
            ExportExcelCommand = new RelayCommand(ExecuteExportExcel);
            // LoadData is async void, so the constructor returns at its first await with Services
            // still unset.
            LoadData(this._currentSellerId);
        }
        // ميثود الفلترة البسيطة
        private bool FilterServices(object obj)
        {
            // Called once per row by the collection view.
            IsBusy = true;
            try
            {
                // A blank search keeps every row, and an object that is not a TelService is
                // hidden.
                if (string.IsNullOrWhiteSpace(SearchText)) return true;

                var item = obj as TelService;
                if (item == null) return false;

                // A row matches if any listed field contains the text, ignoring case. PRICE is
                // compared by its ToString form, so a price of 150 matches a search for "15". Null
                // optional fields count as no match.
                return item.PRODUCT_NAME.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                       item.PRICE.ToString().Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                       (item.PRODUCT_CODE?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (item.SPECIFICATION?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (item.UNIT_NAME?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (item.DESCRIPTION?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       item.SERVICE_NAME.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                IsBusy = false;
            }

        }

        private async Task ExecuteOpenAddWindowAsync()
        {
            if (int.TryParse(_currentSellerId, out int id))
            {
                var window = new AddServiceWindow(id);
                // Modal. Only an explicit true result triggers a reload, so a cancelled dialog
                // leaves the list as it is.
                bool? result = window.ShowDialog();

                if (result == true)
                {
                    // Not awaited, so the page reload and the cache refresh below run at the same
                    // time.
                    LoadData(_currentSellerId);

                    // 🚀 استدعاء الـ Singleton بعد نجاح العملية
                    await DataCacheService.Instance.RefreshAsync();
                }
            }

        }
        /// <summary>
        /// Copies the selected row into a new TelProduct, turning UNIT_ID into a string, so the
        /// dialog works on its own object rather than the row in the list.
        /// </summary>
        private async Task ExecuteEditServiceAsync(TelService selectedService)
        {
            if (selectedService == null) return;

            // تحويل التوكن لـ int
            if (int.TryParse(_currentSellerId, out int parsedSellerId))
            {
                // تجهيز كائن الخدمة للتعديل
                var productToEdit = new TelProduct
                {
                    ID = selectedService.ID,
                    PRODUCT_NAME = selectedService.PRODUCT_NAME,
                    LOCAL_NAME = selectedService.LOCAL_NAME,
                    PRODUCT_CODE = selectedService.PRODUCT_CODE,
                    PRICE = selectedService.PRICE,
                    SERVICE_ID = selectedService.SERVICE_ID,
                    UNIT_ID = selectedService.UNIT_ID.ToString(),
                    SPECIFICATION = selectedService.SPECIFICATION,
                    DESCRIPTION = selectedService.DESCRIPTION,
                    CAT_TYPE = selectedService.CAT_TYPE
                };

                var window = new AddServiceWindow(parsedSellerId, productToEdit);
                bool? result = window.ShowDialog();

                if (result == true)
                {
                    LoadData(_currentSellerId);

                    // 🚀 استدعاء الـ Singleton بعد نجاح العملية
                    await DataCacheService.Instance.RefreshAsync();
                }
            }
        }



        private async void LoadData(string sellerId)
        {
            // Example: call A takes version 5, and call B starts during A's await and takes 6. A
            // then returns at the first check without touching Services, and its finally leaves
            // IsBusy for B to clear.
            int version = ++_loadVersion;
            IsBusy = true;
            try
            {
                var db = new DatabaseService();

                // تنفيذ عمليات البيانات المكلفة في خيط خلفي (Background Thread)
                var services = await Task.Run(() =>
                {
                    // CurrentPage and SearchText are read when this lambda runs on the worker
                    // thread, not when LoadData was called.
                    return db.GetServicesPaged(sellerId, CurrentPage, _pageSize, SearchText);
                });

                if (version != _loadVersion) return;
                // Goes through the setter so the view and its filter are rebuilt for the new rows.
                this.Services = new ObservableCollection<TelService>(services);

                var total = await Task.Run(() =>
                {
                    // Counts by seller only, with no search text, so the paging limit reflects all
                    // of the seller's services.
                    return db.GetTotalCount(sellerId);
                });
                if (version != _loadVersion) return;
                _totalRecords = total;
            }
            finally
            {
                // Only the newest load clears the busy flag.
                if (version == _loadVersion)
                    IsBusy = false;
            }


        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));


        /// <summary>
        /// Exports GetAllServices for UserSession.SellerId, unpaged and without the search filter.
        /// With no rows it shows a dialog and stops, and the outer finally still clears IsBusy.
        /// </summary>
        private async void ExecuteExportExcel(object parameter)
        {
            var errors = new List<string>();
            IsBusy = true;
            try
            {
                string sellerId = UserSession.SellerId.ToString();

                // 1. جلب البيانات
                DatabaseService _db = new DatabaseService();
                var services = await Task.Run(() =>
                {
                    return _db.GetAllServices(sellerId);
                });
                if (services.Count == 0)
                {
                    errors.Add("لا توجد بيانات لتصديرها.");
                    ValidationErrorDialog.Show(errors);

                    return;
                }

                try
                {

                    // Disposed at the end of the block, even when the user cancels the save
                    // dialog.
                    using (var workbook = new XLWorkbook())
                    {
                        var worksheet = workbook.Worksheets.Add("Services");

                        // 2. إعداد الأعمدة والعناوين
                        worksheet.Cell(1, 1).Value = "الخدمة الرئيسية"; // (ClosedXML يدعم النصوص العربية تلقائياً)
                        worksheet.Cell(1, 2).Value = "إسم المنتج";
                        worksheet.Cell(1, 3).Value = "كود السلعة";
                        worksheet.Cell(1, 4).Value = "السعر";
                        worksheet.Cell(1, 5).Value = "الوحدة";
                        worksheet.Cell(1, 6).Value = "الوصف";
                        // A1:F1 covers the six header cells written above.
                        var headerRange = worksheet.Range("A1:F1");
                        headerRange.Style.Font.Bold = true;
                        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#00338D"); // لون أزرق داكن
                        headerRange.Style.Font.FontColor = XLColor.White;
                        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                        // 3. تعبئة البيانات
                        int row = 2;
                        // One row per service, starting at row 2 under the header.
                        foreach (var item in services)
                        {
                            worksheet.Cell(row, 1).Value = item.SERVICE_NAME;
                            worksheet.Cell(row, 2).Value = item.PRODUCT_NAME;
                            worksheet.Cell(row, 3).Value = item.PRODUCT_CODE;
                            worksheet.Cell(row, 4).Value = item.PRICE;
                            worksheet.Cell(row, 5).Value = item.UNIT_NAME;
                            worksheet.Cell(row, 6).Value = item.DESCRIPTION;

                            row++;
                        }

                        // 4. ضبط عرض الأعمدة تلقائياً
                        worksheet.Columns().AdjustToContents();
                        // Set after the column widths are adjusted.
                        worksheet.RightToLeft = true; // لضبط الاتجاه العربي للمستند

                        // 5. حفظ الملف
                        SaveFileDialog saveFileDialog = new SaveFileDialog
                        {
                            Filter = "Excel Files (*.xlsx)|*.xlsx",
                            FileName = $"السلع و الخدمات_{DateTime.Now:yyyyMMddhhmmss}.xlsx"
                        };

                        // If the user cancels, nothing is written and no toast is shown.
                        if (saveFileDialog.ShowDialog() == true)
                        {
                            workbook.SaveAs(saveFileDialog.FileName);
                            SuccessToast.Show("تم تصدير الملف بنجاح");
                        }
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Failures while building or saving the workbook are shown in the same dialog
                    // used for the empty case.
                    errors.Add($"خطأ أثناء التصدير: {ex.Message}");
                    ValidationErrorDialog.Show(errors);
                    return;
                }
            }
            finally
            {
                // Runs on every return path, including the early ones.
                IsBusy = false;
            }

        }
    }
}
