/*
 * Loads the current seller's admin requests into memory once, filters and pages them locally for a
 * bound list, and lets an admin approve or reject a request. LoadInitialData fills _allRequests
 * and calls ApplyFilter, which rebuilds FilteredRequests from SearchText and CurrentPage. Both of
 * those property setters rerun ApplyFilter. UpdateStatus asks for confirmation, writes the new
 * status on a worker thread and, on success, reloads everything through LoadInitialData. Two
 * further commands query the database on each click, one to open a request's history window and
 * one to publish its first invoice through SimpleMessenger.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;

namespace taxpayer_terminal.ViewModels
{
    public class AdminRequestsViewModel : INotifyPropertyChanged
    {
        private readonly DatabaseService _db = new DatabaseService();
        private List<AdminRequest> _allRequests = new List<AdminRequest>();
        private string _searchText;

        private int _currentPage = 1;
        /// <summary>
        /// Four requests per page; ApplyFilter's Skip/Take and the Next command's enablement test
        /// both use this size.
        /// </summary>
        private int _pageSize = 4;
        private int _totalCount;
        private bool _isBusy;

        public ObservableCollection<AdminRequest> FilteredRequests { get; set; }
            = new ObservableCollection<AdminRequest>();

        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Each keystroke returns to the first page and refilters.
                _currentPage = 1;
                OnPropertyChanged(nameof(CurrentPage));
                ApplyFilter();
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            // Every assignment refilters, even when the value is unchanged, and there is no bounds
            // check here; the range is kept only by the page commands' CanExecute tests.
            set { _currentPage = value; OnPropertyChanged(nameof(CurrentPage)); ApplyFilter(); }
        }

        /// <summary>
        /// Number of requests that match the search before paging; ApplyFilter sets it and the Next
        /// command reads it.
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set { _totalCount = value; OnPropertyChanged(nameof(TotalCount)); }
        }

        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand ApproveCommand { get; }
        public ICommand RejectCommand { get; }

        /// <summary>
        /// Each read of this property builds a new command. The parameter must be a boxed int
        /// request id, otherwise a click does nothing. The history query runs on the calling
        /// thread, before the modal RequestHistoryWindow opens.
        /// </summary>
        public ICommand ShowHistoryCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    if (param is int requestId)
                    {
                        var dbService = new DatabaseService();
                        var history = dbService.GetRequestHistory(requestId);
                        var window = new RequestHistoryWindow(history);
                        window.ShowDialog();
                    }
                });
            }
        }
        public ICommand ShowInvoiceCommand
        {
            get
            {
                // Expects the AdminRequest itself, not an id. The invoice lookup by INVOICE_ID
                // runs through Task.Run, so the caller is not blocked while it waits.
                return new RelayCommand(async param =>
                {
                    if (param is AdminRequest selected_request){
                        var _db = new DatabaseService();
                        var _solvedTelInvoice = await Task.Run(() => _db.GetInvoices(selected_request.INVOICE_ID));
                        // Sends the first invoice returned; an empty result sends nothing.
                        if (_solvedTelInvoice.Any())
                            SimpleMessenger.Send(_solvedTelInvoice[0]);
                    }

                });
            }
        }
        /// <summary>
        /// Starts the initial load without awaiting it, so the constructor returns before any data
        /// arrives and the list starts empty.
        /// </summary>
        public AdminRequestsViewModel()
        {
            // Pagination Commands
            NextPageCommand = new RelayCommand(_ => CurrentPage++, _ => (CurrentPage * _pageSize) < TotalCount);
            // Next is enabled while the pages so far cover fewer than TotalCount rows. With 9
            // matches, page 2 gives 8 < 9, so Next stays on; page 3 gives 12 < 9, which is false.
            // Previous is enabled on any page above 1.
            PrevPageCommand = new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);

            // Approval Command
            ApproveCommand = new RelayCommand(async param => await UpdateStatus(param, "ADMIN_APPROVE"));
            // Both status commands route through UpdateStatus with a fixed status code; only
            // "ADMIN_APPROVE" changes the wording of the confirmation.
            RejectCommand = new RelayCommand(async param => await UpdateStatus(param, "REJECTED"));

            // بدء تحميل البيانات عند فتح الشاشة
            _ = LoadInitialData();
        }

        private async Task LoadInitialData()
        {
            IsBusy = true;
            try
            {
                var data = await Task.Run(() => _db.GetAdminRequests(UserSession.SellerId));
                // A null result becomes an empty list, so ApplyFilter never enumerates null.
                _allRequests = data ?? new List<AdminRequest>();
                ApplyFilter();
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Matches SearchText as a case-sensitive substring of any of six text fields, and a null
        /// field counts as no match. Blank or whitespace-only text keeps every request.
        /// </summary>
        private void ApplyFilter()
        {
            IsBusy = true;
            try
            {
                // 1. الفلترة محلياً للبحث النصي السريع
                var filtered = string.IsNullOrWhiteSpace(SearchText)
                    ? _allRequests
                    : _allRequests.Where(r =>
                        (r.BUYER_NAME?.Contains(SearchText) ?? false) ||
                        (r.INVOICE_NO?.Contains(SearchText) ?? false) ||
                        (r.REQUEST_TYPE_TEXT?.Contains(SearchText) ?? false) ||
                        (r.FULL_NAME?.Contains(SearchText) ?? false) ||
                        (r.STATUS_TEXT?.Contains(SearchText) ?? false) ||
                        (r.REASON?.Contains(SearchText) ?? false)).ToList();

                // The total is taken before paging, so the Next test sees all matches. Paging then
                // skips (CurrentPage - 1) * 4 rows: page 3 shows matches 9 to 12, and a page past
                // the end comes out empty.
                TotalCount = filtered.Count;

                // 2. التقسيم صفحات (Paginating) محلياً
                var paged = filtered.Skip((CurrentPage - 1) * _pageSize).Take(_pageSize).ToList();

                // 3. تحديث الـ UI
                FilteredRequests.Clear();
                foreach (var item in paged)
                {
                    FilteredRequests.Add(item);
                }
            }
            finally { IsBusy = false; }
        }
        private async Task UpdateStatus(object parameter, string statusName)
        {
            // Ignores any parameter that is not an AdminRequest, and stops without writing if the
            // user declines the confirmation dialog.
            if (!(parameter is AdminRequest request)) return;

            string action = statusName == "ADMIN_APPROVE" ? "موافقة على" : "رفض";
            if (!ConfirmDialog.Show($"هل أنت متأكد من {action} هذا الطلب؟")) return;

            try
            {
                // The admin id is read before the switch to the worker thread. It is passed to the
                // status update together with the request's id and type.
                int adminId = UserSession.UserId;

                // استخدام Task.Run لمنع تجميد الواجهة أثناء تنفيذ الأمر البرمجي
                bool success = await Task.Run(() =>
                    _db.UpdateRequestStatus(request.ID, statusName, adminId, request.REQUEST_TYPE));

                // A false result shows an error toast. A true one reloads the whole list from the
                // database while keeping the current page and search text.
                if (success)
                {
                    await LoadInitialData(); // تحديث القائمة بعد العملية
                    SuccessToast.Show($"تم تحديث حالة الطلب بنجاح");
                }
                else
                {
                    ErrorToast.Show("لا يمكن تحديث الطلب. ربما تم تعديله من قبل مستخدم آخر.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the update or from the reload ends up here as a message box.
                MessageBox.Show("حدث خطأ غير متوقع: " + ex.Message);
            }
        }
        /// <summary>
        /// Set to true while LoadInitialData or ApplyFilter runs, and reset in their finally
        /// blocks.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
