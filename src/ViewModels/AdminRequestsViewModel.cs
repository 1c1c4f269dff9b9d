/*
 * Loads every admin request for the session seller once, keeps the list in memory, and filters and
 * pages it locally into FilteredRequests, four rows at a time. Changing SearchText resets to page
 * 1 before refiltering, and changing CurrentPage refilters at once. Approve and reject ask for
 * confirmation, update the status on a background thread, and reload the whole list on success.
 * The history command opens a dialog for an invoice id. The invoice command fetches invoices and
 * hands the first one to SimpleMessenger listeners.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;

namespace taxpayer_terminal.ViewModels
{
    public class AdminRequestsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared instance used by the initial load and by status updates; the history and invoice
        /// commands each create their own.
        /// </summary>
        private readonly DatabaseService _db = new DatabaseService();
        /// <summary>
        /// Unfiltered result of the last load. ApplyFilter only reads it. It starts empty, so
        /// filtering before the load finishes yields zero rows.
        /// </summary>
        private List<AdminRequest> _allRequests = new List<AdminRequest>();

        // الخصائص المسؤولة عن الأداء
        public ObservableCollection<AdminRequest> FilteredRequests { get; set; } = new ObservableCollection<AdminRequest>();

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            // The page resets before ApplyFilter runs, so a narrower search cannot leave the view
            // past the end. For example, on page 3 a search matching 2 rows would otherwise skip 8
            // and show nothing.
            set { _searchText = value; OnPropertyChanged(); _currentPage = 1; OnPropertyChanged(nameof(CurrentPage)); ApplyFilter(); }
        }

        private int _currentPage = 1;
        /// <summary>
        /// Page n shows filtered items (n-1)*4 through n*4-1.
        /// </summary>
        private int _pageSize = 4;
        private int _totalCount;

        /// <summary>
        /// There is no equality check, so every assignment refilters, including those made by the
        /// next and previous commands.
        /// </summary>
        public int CurrentPage { get => _currentPage; set { _currentPage = value; OnPropertyChanged(); ApplyFilter(); } }
        public int TotalCount { get => _totalCount; set { _totalCount = value; OnPropertyChanged(); } }

        // الأوامر
        public System.Windows.Input.ICommand NextPageCommand { get; }
        public System.Windows.Input.ICommand PrevPageCommand { get; }
        public System.Windows.Input.ICommand ApproveCommand { get; }
        public System.Windows.Input.ICommand RejectCommand { get; }
        /// <summary>
        /// Expression-bodied, so a new RelayCommand is built on each read; only an int parameter
        /// does anything.
        /// </summary>
        public System.Windows.Input.ICommand ShowHistoryCommand =>
            new RelayCommand(param =>
            {
                if (param is int invoiceId)
                {
                    var db = new DatabaseService();
                    var history = db.GetRequestHistory(invoiceId);

                    // فتح نافذة العرض
                    var historyWindow = new RequestHistoryWindow(history);
                    historyWindow.ShowDialog();
                }
            });

        /// <summary>
        /// Also rebuilt on each read; only an AdminRequest parameter acts, and the local _db hides
        /// the field.
        /// </summary>
        public System.Windows.Input.ICommand ShowInvoiceCommand =>
            new RelayCommand(async param =>
            {
                if (param is AdminRequest selected_request)
                {
                    var _db = new DatabaseService();
                    var invoice = await Task.Run(() => _db.GetInvoices(selected_request.INVOICE_ID));
                    // Sends the first invoice returned for the request's INVOICE_ID to the
                    // messenger's listeners; an empty result sends nothing.
                    if (invoice.Any())
                        SimpleMessenger.Send(invoice.ToList()[0]);
                }
            });

        public AdminRequestsViewModel()
        {
            // أمر الترحيل
            NextPageCommand = new RelayCommand(_ => CurrentPage++, _ => (CurrentPage * _pageSize) < TotalCount);
            PrevPageCommand = new RelayCommand(_ => CurrentPage--, _ => CurrentPage > 1);

            ApproveCommand = new RelayCommand(async p => await UpdateStatus(p, "ADMIN_APPROVE"));
            // Each status string is passed straight to the database update; "ADMIN_APPROVE" also
            // picks the confirmation wording.
            RejectCommand = new RelayCommand(async p => await UpdateStatus(p, "REJECTED"));
            LoadInitialData();
        }

        private async Task LoadInitialData()
        {
            IsBusy = true;
            try
            {
                // جلب البيانات من قاعدة البيانات (كل البيانات دفعة واحدة للفلترة السريعة)
                var data = await Task.Run(() => _db.GetAdminRequests(UserSession.SellerId));
                // A null result becomes an empty list, so ApplyFilter never sees null.
                _allRequests = data ?? new List<AdminRequest>();
                ApplyFilter();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ApplyFilter()
        {
            IsBusy = true;
            try
            {
                // string.Contains here is ordinal and case-sensitive. A null field counts as no
                // match, and a row matches if any one of the six fields contains the text.
                var filtered = string.IsNullOrWhiteSpace(SearchText)
                    ? _allRequests
                    : _allRequests.Where(r =>
                        (r.BUYER_NAME?.Contains(SearchText) ?? false) ||
                        (r.INVOICE_NO?.Contains(SearchText) ?? false) ||
                        (r.REQUEST_TYPE_TEXT?.Contains(SearchText) ?? false) ||
                        (r.FULL_NAME?.Contains(SearchText) ?? false) ||
                        (r.STATUS_TEXT?.Contains(SearchText) ?? false) ||
                        (r.REASON?.Contains(SearchText) ?? false)).ToList();
                // 1. تحديث العدد الكلي للبحث الفعلي
                TotalCount = filtered.Count;

                // 2. حساب الصفحة الحالية
                var pagedData = filtered
                    .Skip((CurrentPage - 1) * _pageSize)
                    .Take(_pageSize)
                    .ToList();

                // 3. تحديث العرض
                FilteredRequests.Clear();
                foreach (var item in pagedData)
                {
                    FilteredRequests.Add(item);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }
        private async Task UpdateStatus(object parameter, string statusName)
        {
            // Any other parameter type returns without prompting.
            if (parameter is not AdminRequest request) return;

            string action = statusName == "ADMIN_APPROVE" ? "موافقة على" : "رفض";
            if (ConfirmDialog.Show($"هل أنت متأكد من {action} هذا الطلب؟"))
            {
                try
                {
                    
                    int adminId = UserSession.UserId;
                    // Sends the request's ID and type together with the logged-in user as the
                    // acting admin.
                    var success = await Task.Run(() => { return _db.UpdateRequestStatus(request.ID, statusName, adminId, request.REQUEST_TYPE); });
                    // On success the full list is reloaded and refiltered on the current search
                    // and page. A false result shows an error and keeps the old list.
                    if (success) { await LoadInitialData(); SuccessToast.Show("تم تحديث حالة الطلب بنجاح"); }
                    else { ErrorToast.Show("لا يمكن تحديث الطلب. ربما تم تعديله من قبل مستخدم آخر."); }
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("حدث خطأ غير متوقع: " + ex.Message); }
            }
        }

        // بدلاً من استخدام OnPropertyChanged("Name")

        private bool _isBusy;
        /// <summary>
        /// Raises a change notice on every set, even when the value is unchanged.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
