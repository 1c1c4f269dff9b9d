/*
 * Shows one page of a seller's services, with search, add and edit dialogs, and an Excel export of
 * all the seller's services. Paging and search are done in the database: changing CurrentPage or
 * SearchText calls LoadData, which fetches the page and the matching total on worker threads and
 * swaps in a new Services collection. Each new collection gets FilterServices attached to its
 * default view, so the loaded page is also filtered in memory by the search text. A version
 * counter drops results from loads overtaken by a newer one, and IsBusy drives the loader during
 * loads and during the export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using System.Security.Cryptography;

namespace taxpayer_terminal.ViewModels
{
    public class ServicesViewModel:INotifyPropertyChanged
    {
        /// <summary>
        /// This id is passed to every page load and to the add and edit dialogs, while the export
        /// reads the seller id from the session instead.
        /// </summary>
        private string _currentSellerId;

        ObservableCollection<TelService> _services;
        string _searchText;
        private ICollectionView _servicesView;
        /// <summary>
        /// Holds the matching row count from the last load that completed. NextPageCommand uses it
        /// to decide whether another page exists.
        /// </summary>
        int _totalRecords;
        /// <summary>
        /// Each LoadData call increments this counter, and a load applies its results only while
        /// its number is still the latest.
        /// </summary>
        int _loadVersion;

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }
        private int _currentPage = 1;
        public int CurrentPage
        {
            get => _currentPage;
            // Every assignment reloads, even with the same value, and the fetch uses whatever page
            // number is current when the worker runs.
            set
            {
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
                LoadData(this._currentSellerId); // Refreshes the DB data
            }
        }
        private int _pageSize = 10;
        bool _isBusy;
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }


        public ObservableCollection<TelService> Services
        {
            get => _services;
            // Each new collection has its own default view, so the filter must be attached again
            // on every assignment.
            set
            {
                _services = value;
                OnPropertyChanged(nameof(Services));
                // Setup filtering once data is loaded
                _servicesView = CollectionViewSource.GetDefaultView(_services);
                _servicesView.Filter = FilterServices;
            }
        }

        public string SearchText
        {
            get => _searchText;
            // Setting CurrentPage to 1 starts a database load with the new text, while Refresh
            // re-filters the page already shown. When the new page arrives, the Services setter
            // filters it as well.
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                CurrentPage = 1; // Always reset to first page when searching
                _servicesView?.Refresh();
            }
        }
        public ICommand OpenAddWindowCommand { get; }
        public ICommand EditServiceCommand { get; }
        public ICommand DeleteServiceCommand { get; }
        public ICommand ExportExcelCommand { get; }

        public ServicesViewModel(string sellerId)
        {
            this._currentSellerId = sellerId;
            OpenAddWindowCommand = new RelayCommand(o => ExecuteOpenAddWindowAsync());
            EditServiceCommand = new RelayCommand(o => ExecuteEditServiceAsync(o as TelService));
            DeleteServiceCommand = new RelayCommand(o => ExecuteEditServiceAsync(o as TelService));
            // Next is enabled while the rows up to this page are fewer than the total. With 25
            // rows and 10 per page, page 2 gives 20 < 25 so Next is allowed, while page 3 gives 30
            // and Next is not.
            NextPageCommand = new RelayCommand(o => CurrentPage++, o => (CurrentPage * _pageSize) < _totalRecords);
            PrevPageCommand = new RelayCommand(o => CurrentPage--, o => CurrentPage > 1);
            this.ExportExcelCommand = new RelayCommand(ExecuteExportExcel);
            LoadData(this._currentSellerId);
        }

        /// <summary>
        /// An empty or whitespace search lets every row through. Otherwise a row passes when any
        /// listed field contains the text, ignoring case, and PRICE is matched through its default
        /// ToString formatting.
        /// </summary>
        private bool FilterServices(object obj)
        {
            IsBusy = true; // Show loader
            try
            {
                if (string.IsNullOrWhiteSpace(SearchText))
                    return true;

                // While a search is active, any item that is not a TelService is hidden.
                if (obj is not TelService service)
                    return false;

                return service.PRODUCT_NAME.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                       service.PRICE.ToString().Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                       (service.PRODUCT_CODE?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (service.SPECIFICATION?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (service.UNIT_NAME?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (service.DESCRIPTION?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (service.SERVICE_NAME.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                IsBusy = false; // Hide loader for next refresh
            }
        }
        private async Task ExecuteOpenAddWindowAsync()
        {

            // A seller id that does not parse as an integer makes the command do nothing.
            if (int.TryParse(_currentSellerId, out int id))
            {
                var addWindow = new AddServiceWindow(id);
                bool? result = addWindow.ShowDialog();

                // Only a true dialog result reloads the page and refreshes the cache; any other
                // result leaves both untouched.
                if (result == true)
                {
                    // Refresh the list without blocking the UI thread
                    LoadData(this._currentSellerId);
                    await DataCacheService.Instance.RefreshAsync();
                }
            }
        }

        private async Task ExecuteEditServiceAsync(TelService selectedService)
        {
            // Guard against null (e.g. if the list is empty)
            if (selectedService == null) return;


            if (int.TryParse(_currentSellerId, out int id))
            {
                // The dialog edits a TelProduct, so the service row is copied field by field, with
                // UNIT_ID converted to text.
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
                    CAT_TYPE = selectedService.CAT_TYPE // Carrying the type forward
                };


                var editWindow = new AddServiceWindow(id, productToEdit);
                bool? result = editWindow.ShowDialog();

                if (result == true)
                {
                    LoadData(this._currentSellerId);
                    await DataCacheService.Instance.RefreshAsync();
                }
            }
        }

        /// <summary>
        /// Runs as async void, so callers such as property setters and commands fire it without
        /// waiting.
        /// </summary>
        private async void LoadData(string sellerId)
        {
            // Example: a search starts load 1, then a page change starts load 2. When load 1's
            // data returns, 1 ≠ 2, so it returns without touching Services or the total and leaves
            // the loader to load 2.
            int version = ++_loadVersion;
            IsBusy = true; // Show loader
            try
            {
                // fetch the packet in a task
                var db = new DatabaseService();
                var data = await Task.Run(() => db.GetServicesPaged(sellerId, CurrentPage, _pageSize, SearchText));
                // This check follows each await, because a newer load may have started while this
                // one waited.
                if (version != _loadVersion) return;
                Services = new ObservableCollection<TelService>(data);

                // Handle total count similarly if it's a heavy query
                var total = await Task.Run(() => db.GetTotalCount(sellerId, SearchText));
                if (version != _loadVersion) return;
                _totalRecords = total;
            }
            finally
            {
                // Only the latest load clears IsBusy, so an overtaken load cannot hide the loader
                // while a newer one is still running.
                if (version == _loadVersion) IsBusy = false; // Hide loader
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private async void ExecuteExportExcel(object parameter)
        {
            // The export is ignored while a page load or another export is in progress.
            if (IsBusy) return;

            IsBusy = true; // Show your loading spinner

            try
            {
                // 1. Get data once
                string sellerId = Helpers.taxpayer_terminal.Helpers.UserSession.SellerId.ToString();
                var db = new DatabaseService();
               
                // Run the DB call on a background thread
                var allData = await Task.Run(() => db.GetAllServices(sellerId));

                // An empty result shows a message and returns, and the finally block still clears
                // IsBusy.
                if (allData.Count == 0)
                {
                    ValidationErrorDialog.Show(new List<string> { "لا توجد بيانات لتصديرها." });

                    return;
                }

                // 2. Identify all currencies present in the dataset
                var currencies = allData
                    .SelectMany(item => item.Prices)
                    .GroupBy(price => price.CurrencyId)
                    .Select(group => group.First())
                    .OrderByDescending(price => price.IsLocal)
                    .ThenBy(price => price.CurrencyCode)
                    .ToList();

                // 3. UI Interaction (SaveFileDialog) must happen on the Main Thread
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"السلع و الخدمات_{DateTime.Now:yyyyMMddHHmmss}.xlsx"
                };

                // Cancelling the dialog skips the export without a message, and the finally block
                // still clears IsBusy.
                if (saveFileDialog.ShowDialog() == true)
                {
                    string filePath = saveFileDialog.FileName;

                    // 4. Run the heavy Excel generation on a background thread to keep UI smooth
                    await Task.Run(() =>
                    {
                        // The workbook is built and saved inside the worker task, and using
                        // disposes it after SaveAs.
                        using (var workbook = new ClosedXML.Excel.XLWorkbook()) 
                        {
                            var worksheet = workbook.Worksheets.Add("Services");
                            worksheet.RightToLeft = true;

                            worksheet.Cell(1, 1).Value = "الخدمة الرئيسية";
                            worksheet.Cell(1, 2).Value = "إسم المنتج";
                            worksheet.Cell(1, 3).Value = "كود السلعة";

                            // inserting dynamic currency headers
                            int currencyStartColumn = 4;
                            for (int i = 0; i < currencies.Count; i++)
                            {
                                worksheet.Cell(1, currencyStartColumn + i).Value = $"السعر ({currencies[i].CurrencyCode})";
                            }

                            // Columns 1 to 3 are fixed, prices start at column 4, and unit and
                            // description follow. With two currencies the prices fill columns 4
                            // and 5, unit is 6 and description is 7; with none, unit moves to 4.
                            int unitColumn = currencyStartColumn + currencies.Count;
                            int descriptionColumn = unitColumn + 1;

                            worksheet.Cell(1, unitColumn).Value = "الوحدة";
                            worksheet.Cell(1, descriptionColumn).Value = "الوصف";

                            var headerRange = worksheet.Range(1, 1, 1, descriptionColumn);
                            headerRange.Style.Font.Bold = true;
                            headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#00338D");
                            headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                            headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

                            int currentRow = 2;

                            foreach (var item in allData)
                            {
                                worksheet.Cell(currentRow, 1).Value = item.SERVICE_NAME ?? "";
                                worksheet.Cell(currentRow, 2).Value = item.PRODUCT_NAME ?? "";
                                worksheet.Cell(currentRow, 3).Value = item.PRODUCT_CODE ?? "";

                                // Maps this product's prices by currency id. A product listing the
                                // same currency id twice makes ToDictionary throw, which ends the
                                // export in the catch below.
                                var productPricesByCurrency = item.Prices.ToDictionary(
                                    price => price.CurrencyId,
                                    price => price.Price);

                                for (int i = 0; i < currencies.Count; i++)
                                {
                                    var cell = worksheet.Cell(currentRow, currencyStartColumn + i);
                                    // A currency the product has no row for, or one with a null
                                    // price, is written as placeholder text instead of a number.
                                    if (productPricesByCurrency.TryGetValue(currencies[i].CurrencyId, out var priceValue) &&
                                        priceValue.HasValue)
                                    {
                                        cell.Value = priceValue.Value;
                                    }
                                    else
                                    {
                                        cell.Value = "غير محدد";
                                    }
                                }

                                worksheet.Cell(currentRow, unitColumn).Value = item.UNIT_NAME ?? "";
                                worksheet.Cell(currentRow, descriptionColumn).Value = item.DESCRIPTION ?? "";

                                currentRow++;
                            }

                            // The number format covers only the price columns from row 2 to the
                            // last data row. With no currencies the range would end at column 3
                            // before it starts at 4, so it is skipped.
                            if (currencies.Count > 0)
                            {
                                worksheet.Range(2, currencyStartColumn, currentRow - 1, unitColumn - 1).Style.NumberFormat.Format = "#,##0.00";
                            }

                            // Widths are fitted after all rows are written, so they cover the data
                            // as well as the headers.
                            worksheet.Columns().AdjustToContents();
                            workbook.SaveAs(filePath);
                        }
                    });

                    SuccessToast.Show("تم تصدير الملف بنجاح");
                }
            }
            catch (Exception ex)
            {
                
                // Errors from the query, the save dialog, building the workbook or saving the file
                // all end up in this dialog.
                ValidationErrorDialog.Show(new List<string> { $"خطأ أثناء التصدير: {ex.Message}" });
                
            }
            finally
            {
                // Runs on every exit path, including an empty dataset and a cancelled dialog.
                IsBusy = false; // Hide spinner and re-enable UI
            }
        }
    }
}
