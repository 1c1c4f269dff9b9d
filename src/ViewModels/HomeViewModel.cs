/*
 * Runs a paged, filtered invoice list. The filter and page-size properties feed LoadInvoicesAsync,
 * which queries the database service on a background thread with the current user's role
 * restriction. It then fills Invoices, the page totals and the grand totals per currency, and
 * refreshes the paging and export commands. Changing any filter returns to page 1 and reloads,
 * while next and previous only move the page. A selected invoice can be sent as a negative,
 * reprint or cancel request after validation, confirmation and a typed reason, which then re-runs
 * the initial load. The visible page or every matching invoice can be exported to an Excel sheet
 * with a total row per currency.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace taxpayer_terminal.ViewModels
{
    public partial class HomeViewModel : ObservableObject
    {
        /// <summary>
        /// Each view model creates its own DatabaseService, and every database query and request
        /// submission in this class goes through it.
        /// </summary>
        private readonly DatabaseService invoiceService = new DatabaseService();
        /// <summary>
        /// Set once in the constructor. It drives the dashboard choice, IsAdmin and the role
        /// restriction built by GetRoleFilter.
        /// </summary>
        private readonly LoginResponse currentUser;
        /// <summary>
        /// Holds only the rows of the current page. Loads clear and refill this same instance, so
        /// bindings to it stay attached.
        /// </summary>
        public ObservableCollection<TelInvoice> Invoices { get; }
            = new ObservableCollection<TelInvoice>();

        /// <summary>
        /// After LoadStatusesAsync runs, the first entry is an "all" item with a null Value,
        /// followed by the statuses returned by the service.
        /// </summary>
        public ObservableCollection<StatusItem> Statuses { get; }
            = new ObservableCollection<StatusItem>();

        [ObservableProperty] private DashboardViewModel dashboardVM; // مضاف فقط
        /// <summary>
        /// Each filter from here through PageSize has a generated change hook further down that
        /// returns to page 1 and reloads. When a text filter is sent to the service, it is trimmed,
        /// and a blank one is sent as null.
        /// </summary>
        [ObservableProperty] private string invoiceNoFilter = string.Empty;
        [ObservableProperty] private string userFilter = string.Empty;
        [ObservableProperty] private string buyerFilter = string.Empty;
        [ObservableProperty] private string buyerTinFilter = string.Empty;
        [ObservableProperty] private StatusItem selectedStatus;
        [ObservableProperty] private DateTime? fromDate;
        [ObservableProperty] private DateTime? toDate;
        /// <summary>
        /// One-based. It has no change hook, so any code that moves it must start the load itself.
        /// </summary>
        [ObservableProperty] private int currentPage = 1;
        [ObservableProperty] private int pageSize = 20;
        /// <summary>
        /// Choices offered to the view for PageSize. Choosing one goes through OnPageSizeChanged
        /// and reloads from page 1.
        /// </summary>
        public List<int> PageSizeOptions { get; } = new List<int> { 10, 20, 50, 100 };
        [ObservableProperty] private int totalCount;
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private string errorMessage;
        /// <summary>
        /// Totals of the rows on the visible page only, rebuilt on every load.
        /// </summary>
        [ObservableProperty] private ObservableCollection<TelInvoiceCurrencyTotal>
    pageTotalsByCurrency = new();
        /// <summary>
        /// Totals over every invoice matching the filters, regardless of paging. They are emptied
        /// if that calculation fails.
        /// </summary>
        [ObservableProperty] private ObservableCollection<TelInvoiceCurrencyTotal>
    grandTotalsByCurrency = new();

        /// <summary>الفاتورة المحددة</summary>
        private TelInvoice _selectedInvoice;
        public TelInvoice SelectedInvoice
        {
            get => _selectedInvoice;
            set
            {
                _selectedInvoice = value;
                OnPropertyChanged(nameof(SelectedInvoice));
                // ❌ لا نفتح ReviewInvoice هنا
            }
        }

        /// <summary>
        /// Rounds up, so 45 invoices at 20 per page give Math.Ceiling(2.25) = 3 pages. With no
        /// results, TotalPages is 0.
        /// </summary>
        public int TotalPages =>
            PageSize <= 0 ? 0 : (int)Math.Ceiling(TotalCount / (double)PageSize);

        /// <summary>
        /// Needs an exact match after trimming and uppercasing. A null user or role gives false,
        /// and so does the ADMINISTRATOR role, even though GetRoleFilter treats that role like
        /// SELLER_ADMIN.
        /// </summary>
        public bool IsAdmin => currentUser?.role_name?.Trim().ToUpperInvariant() == "SELLER_ADMIN";

        /// <summary>
        /// For example, page 3 with PageSize 20 and TotalCount 45 shows items 41–45 of 45; the
        /// upper bound is capped by TotalCount on the last page.
        /// </summary>
        public string ResultSummary =>
            TotalCount == 0
                ? "لا توجد فواتير تطابق معايير البحث"
                : $"عرض {(CurrentPage - 1) * PageSize + 1}–" +
                  $"{Math.Min(CurrentPage * PageSize, TotalCount)} من {TotalCount}";

        // ── أوامر ──
        public IAsyncRelayCommand LoadInvoicesCommand { get; }
        public ICommand ProcessRequestCommand { get; }
        public ICommand NegativeNoticeCommand { get; }
        public ICommand ReprintRequestCommand { get; }
        public IRelayCommand ClearFiltersCommand { get; }
        public IRelayCommand ExportCurrentPageCommand { get; }
        public IAsyncRelayCommand ExportAllCommand { get; }
        public IRelayCommand NextPageCommand { get; }
        public IRelayCommand PreviousPageCommand { get; }
        public ICommand PrintInvoiceCommand { get; }
        public ICommand ViewReportsCommand { get; }
        public ICommand EditInvoiceCommand { get; }
        /// <summary>
        /// These two properties are the can-execute conditions of the export commands, so those
        /// commands are re-notified whenever Invoices, IsLoading or the load state changes.
        /// </summary>
        public bool CanExportCurrentPage =>
            !IsLoading && Invoices.Any();

        public bool CanExportAll =>
            !IsLoading && TotalCount > 0;

        /// <summary>
        /// حالة التحميل - معطلة أثناء المعالجة
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        private bool _isBusy;

        /// <summary>
        /// لوحة المعلومات الحالية - يمكن أن تكون DashboardViewModel أو IssuerDashboardViewModel
        /// </summary>
        public object CurrentDashboard
        {
            get => _currentDashboard;
            set
            {
                SetProperty(ref _currentDashboard, value);
            }
        }
        private object _currentDashboard;

        /// <summary>
        /// The user is dereferenced directly here, so a null user throws. A role of seller_admin
        /// (case-insensitive, trimmed) gets the admin dashboard, and every other role, including
        /// none, gets the issuer dashboard.
        /// </summary>
        public HomeViewModel(LoginResponse user)
        {
            currentUser = user;
            var roleName = user.role_name?.Trim().ToLower() ?? "";
            if (roleName == "seller_admin")
            {
                CurrentDashboard = new DashboardViewModel(user);
            }
            else
            {
                CurrentDashboard = new IssuerDashboardViewModel(user);
            }

            OnPropertyChanged(nameof(IsAdmin));
            LoadInvoicesCommand = new AsyncRelayCommand(LoadInvoicesAsync);
            ClearFiltersCommand = new RelayCommand(ClearFilters);
            ExportCurrentPageCommand = new RelayCommand(
                ExportCurrentPageToExcel,
                () => CanExportCurrentPage);

            ExportAllCommand = new AsyncRelayCommand(
                ExportAllToExcelAsync,
                () => CanExportAll);
            // With TotalCount 0, TotalPages is 0, so the next command stays disabled. NotifyPaging
            // re-evaluates both paging commands after each load.
            NextPageCommand = new RelayCommand(
                NextPage,
                () => CurrentPage < TotalPages);

            PreviousPageCommand = new RelayCommand(
                PreviousPage,
                () => CurrentPage > 1);
            // CanExportCurrentPage depends on whether Invoices has rows, so every add or clear
            // re-evaluates both export commands.
            Invoices.CollectionChanged += (s, e) =>
            {
                ExportCurrentPageCommand.NotifyCanExecuteChanged();
                ExportAllCommand.NotifyCanExecuteChanged();
            };
            // The command parameter is the action type (NEGATIVE, REPRINT or CANCEL) given by the
            // view, and it is passed through as a string to ExecuteRequest.
            ProcessRequestCommand = new Helpers.RelayCommand(param => ExecuteRequest(param), param => SelectedInvoice != null);
            EditInvoiceCommand = new RelayCommand<TelInvoice>(ExecuteEditInvoice);

            // Not awaited, so the constructor returns before the statuses and invoices have
            // arrived, and IsBusy is true while they load.
            InitializeAsync();
        }
        void ExecuteEditInvoice(TelInvoice telInvoice) =>
            SimpleMessenger.Send(telInvoice);
        /// <summary>
        /// Gathers every validation failure before showing anything, so the user sees all the
        /// problems in one dialog rather than one at a time.
        /// </summary>
        private void ExecuteRequest(object parameter)
        {
            var errors = new List<string>();
            string actionType = parameter?.ToString();

            if (SelectedInvoice == null) errors.Add("يرجى تحديد فاتورة أولاً");
            else
            {
                // Applies to every action type: only invoices whose Status is exactly "ISSUED"
                // pass.
                if (SelectedInvoice.Status != "ISSUED") errors.Add("يجب ان تكون حالة الفاتورة مصدرة لمعالجة الطلب");

                // Compares dates without time of day. For example, an invoice created on the 10th,
                // checked on the 26th, gives 16 days, which is over 15, so a NEGATIVE request is
                // refused; on the 25th it gives 15 and passes.
                DateTime today = DateTime.Now.Date;
                DateTime inv = SelectedInvoice.CreateDate.Date;
                TimeSpan diff = today - inv;
                if (actionType == "NEGATIVE" && diff.TotalDays > 15)
                {
                    errors.Add("! هذه الفاتورة  تجاوزت 15 يوم من تاريخ الاصدار");
                }
                
            }

            if (errors.Any())
            {
                ValidationErrorDialog.Show(errors);
                return;
            }

            // Confirmation is asked only after validation passes, so SelectedInvoice is known to
            // be non-null here.
            bool confirmed = ConfirmDialog.Show("هل أنت متأكد من تنفيذ الطلب للفاتورة رقم " + SelectedInvoice.InvoiceNo + "؟");
            if (!confirmed) return;

            // نفذ العملية
            switch (actionType)
            {
                // An action type outside these three passes validation and confirmation but runs
                // no handler.
                case "NEGATIVE":
                    HandleNegativeNotice();
                    break;
                case "REPRINT":
                    HandleReprint();
                    break;
                case "CANCEL":
                    HandleCancellation();
                    break;
            }
            
        }
        /// <summary>
        /// Shows the reason dialog modally. It returns the typed text on OK and null when the
        /// dialog is dismissed, and callers treat null or empty text alike as a cancelled request.
        /// </summary>
        private string PromptForReason(string title, string content)
        {
            var dialog = new ReasonDialog();
            // ربط البيانات الديناميكية
            dialog.WindowTitle = title;
            dialog.ContentHeader = content;

            if (dialog.ShowDialog() == true)
            {
                return dialog.ResponseText;
            }
            return null; // تم الإلغاء
        }
        /// <summary>
        /// Sends the request only when a reason was typed. On success, InitializeAsync re-runs
        /// without being awaited, reloading the statuses and returning to page 1. A false result
        /// shows no message, and an exception shows its message in an error toast.
        /// </summary>
        private void HandleNegativeNotice()
        {
            string reason = PromptForReason("إصدار فاتوره عكسية", "أدخل  السبب لإصدار فاتوره عكسية:");
            if (!string.IsNullOrEmpty(reason))
            {
                try
                {
                    bool success = invoiceService.SubmitInvoiceRequest(
                        SelectedInvoice.Id, "NEGATIVE", UserSession.UserId, reason);
                    if (success)
                    {
                        SuccessToast.Show("تم إرسال طلب الفاتورة العكسية بنجاح");
                        _ = InitializeAsync();
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Follows the same pattern as HandleNegativeNotice, with action type REPRINT.
        /// </summary>
        private void HandleReprint()
        {
            string reason = PromptForReason("إعادة طباعة الفاتورة", "أدخل  سبب إعادة الطباعة  :");
            if (!string.IsNullOrEmpty(reason))
            {
                try
                {
                    bool success = invoiceService.SubmitInvoiceRequest(
                        SelectedInvoice.Id, "REPRINT", UserSession.UserId, reason);
                    if (success)
                    {
                        SuccessToast.Show("تم إرسال طلب الفاتورة العكسية بنجاح");
                        _ = InitializeAsync();
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Follows the same pattern as HandleNegativeNotice, with action type CANCEL.
        /// </summary>
        private void HandleCancellation()
        {
            string reason = PromptForReason("إلغاء فاتورة", "أدخل سبب الإلغاء:");
            if (!string.IsNullOrEmpty(reason))
            {
                try
                {
                    bool success = invoiceService.SubmitInvoiceRequest(
                        SelectedInvoice.Id, "CANCEL", UserSession.UserId, reason);
                    if (success)
                    {
                        SuccessToast.Show("تم إرسال طلب الإلغاء بنجاح");
                        _ = InitializeAsync();
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Holds IsBusy across both steps. Because LoadInvoicesAsync only clears IsBusy when it set
        /// it itself, any load that runs inside this window leaves clearing it to this finally
        /// block.
        /// </summary>
        private async Task InitializeAsync()
        {
            IsBusy = true;
            try
            {
                await LoadStatusesAsync();   // هذه تشغل LoadInvoicesAsync في النهاية
                await LoadInvoicesAsync();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Maps the role to the column and value that restrict which invoices are returned: issuers
        /// by their user id, seller admins and administrators by their seller id. Any other role,
        /// or no user, gives null, and then null is passed for both the column and the value.
        /// </summary>
        private (string ColumnName, string Value)? GetRoleFilter()
        {
            if (currentUser == null) return null;
            var role = currentUser.role_name?.Trim().ToUpperInvariant() ?? "";
            return role switch
            {
                // ✅ الربط الصحيح لكل دور
                "INVOICE_ISSUER" => ("USER_ID", currentUser.user_Id),
                "SELLER_ADMIN" => ("SALER_ID", currentUser.seller_Id),
                "ADMINISTRATOR" => ("SALER_ID", currentUser.seller_Id),
               
                _ => null
            };
        }

        /// <summary>
        /// Returns to page 1 first so that narrowing a filter never leaves CurrentPage beyond the
        /// new TotalPages. The load itself is not awaited.
        /// </summary>
        private void ResetAndReload()
        {
            CurrentPage = 1;
            _ = LoadInvoicesAsync();
        }

        /// <summary>
        /// The generated setters call these hooks only when the new value differs from the old one,
        /// so assigning the same filter value does not reload.
        /// </summary>
        partial void OnInvoiceNoFilterChanged(string value) => ResetAndReload();
        partial void OnUserFilterChanged(string value) => ResetAndReload();
        partial void OnBuyerFilterChanged(string value) => ResetAndReload();
        partial void OnBuyerTinFilterChanged(string value) => ResetAndReload();
        partial void OnSelectedStatusChanged(StatusItem value) => ResetAndReload();
        partial void OnFromDateChanged(DateTime? value) => ResetAndReload();
        partial void OnToDateChanged(DateTime? value) => ResetAndReload();
        partial void OnPageSizeChanged(int value) => ResetAndReload();

        /// <summary>
        /// The export commands' can-execute conditions read IsLoading, so the view must be told to
        /// re-query them.
        /// </summary>
        partial void OnIsLoadingChanged(bool value)
        {
            ExportCurrentPageCommand.NotifyCanExecuteChanged();
            ExportAllCommand.NotifyCanExecuteChanged();
        }

        // ── تحميل الحالات ──
        private async Task LoadStatusesAsync()
        {
            IsBusy = true;
            try
            {
                // Runs the query on the thread pool. The collection updates after the await return
                // to the captured context, which lets them touch the bound Statuses.
                var statuses = await Task.Run(() => invoiceService.GetAvailableStatuses());

                Statuses.Clear();
                // This "all" entry with a null Value makes LoadInvoicesAsync pass a null status,
                // and ClearFilters looks for it by that null Value.
                Statuses.Add(new StatusItem { Value = null, Display = "الكل" });
                foreach (var s in statuses)
                    Statuses.Add(s);

                // Setting SelectedStatus also fires OnSelectedStatusChanged when the value
                // changes, which resets the page and starts a load of its own, in addition to the
                // explicit one started next.
                SelectedStatus = Statuses.FirstOrDefault();

                CurrentPage = 1;
                _ = LoadInvoicesAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = "فشل تحميل الحالات: " + ex.Message;
                ErrorToast.Show(ErrorMessage);
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ── تحميل الفواتير ──
        private async Task LoadInvoicesAsync()
        {
            // Remembers whether a caller such as InitializeAsync already set IsBusy, so that this
            // method only clears a busy flag it raised itself.
            bool alreadyBusy = IsBusy;
            if (!alreadyBusy) IsBusy = true;
            ErrorMessage = null;

            try
            {
                var role = GetRoleFilter();

                // Sends the role restriction, the trimmed non-blank filters, the status value, the
                // date range and the current page and size. The service returns one page of rows
                // plus the total match count that drives TotalPages.
                var (invoices, count) = await Task.Run(() =>
                    invoiceService.GetInvoicesPaginated(
                        role?.ColumnName, role?.Value,
                        string.IsNullOrWhiteSpace(BuyerFilter) ? null : BuyerFilter.Trim(),
                        string.IsNullOrWhiteSpace(BuyerTinFilter) ? null : BuyerTinFilter.Trim(),
                        SelectedStatus?.Value,
                        string.IsNullOrWhiteSpace(InvoiceNoFilter) ? null : InvoiceNoFilter.Trim(),
                        string.IsNullOrWhiteSpace(UserFilter) ? null : UserFilter.Trim(),
                        FromDate, ToDate,
                        CurrentPage, PageSize
                    )
                );

                // Replaces the page in place, and each change raises CollectionChanged, which
                // re-evaluates the export commands.
                Invoices.Clear();
                foreach (var inv in invoices)
                    Invoices.Add(inv);

                TotalCount = count;
                PageTotalsByCurrency.Clear();

                // Page totals come from the rows just loaded, while the grand totals below query
                // again without paging, using the same filters and role restriction.
                foreach (var total in invoiceService.GetPageTotalsByCurrency(invoices))
                    PageTotalsByCurrency.Add(total);

                // CalculateGrandTotalsAsync catches its own errors, so a failed grand total never
                // turns into the error toast of this method.
                await CalculateGrandTotalsAsync(
                    role?.ColumnName,
                    role?.Value);
                OnPropertyChanged(nameof(Invoices));
                NotifyPaging();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                ErrorToast.Show("خطأ تحميل الفواتير:\n" + ex.Message);
            }
            finally
            {
                // The export commands are re-evaluated on both success and failure, because
                // TotalCount and Invoices may have changed either way.
                if (!alreadyBusy) IsBusy = false;
                ExportCurrentPageCommand.NotifyCanExecuteChanged();
                ExportAllCommand.NotifyCanExecuteChanged();
            }
        }
        /// <summary>
        /// Groups by currency code, symbol and Arabic name, putting the Sudanese pound in place of
        /// null parts, and sums Totaldis and TotalTax as decimal. For example, two invoices with no
        /// currency and one in USD give two groups, SDG and USD, ordered by code.
        /// </summary>
        public List<TelInvoiceCurrencyTotal> GetPageTotalsByCurrency(
    List<TelInvoice> currentPageInvoices)
        {
            return currentPageInvoices
                .GroupBy(i => new
                {
                    Code = i.CurrencyCode ?? "SDG",
                    Symbol = i.CurrencySymbol ?? "ج.س",
                    NameAr = i.CurrencyNameAr ?? "الجنيه السوداني"
                })
                .Select(g => new TelInvoiceCurrencyTotal
                {
                    CurrencyCode = g.Key.Code,
                    CurrencySymbol = g.Key.Symbol,
                    CurrencyNameAr = g.Key.NameAr,
                    TotalAmount = g.Sum(x => (decimal)x.Totaldis),
                    TotalTax = g.Sum(x => (decimal)x.TotalTax)
                })
                .OrderBy(x => x.CurrencyCode)
                .ToList();
        }
        /// <summary>
        /// Runs the same filter set as the page query but without page or size, so the totals cover
        /// every matching invoice. Any failure clears the totals instead of propagating.
        /// </summary>
        private async Task CalculateGrandTotalsAsync(string? roleColumn, string? roleValue)
        {
            try
            {
                var totals = await Task.Run(() =>
                    invoiceService.GetGrandTotalsByCurrency(
                        roleColumn,
                        roleValue,
                        string.IsNullOrWhiteSpace(BuyerFilter) ? null : BuyerFilter.Trim(),
                        string.IsNullOrWhiteSpace(BuyerTinFilter) ? null : BuyerTinFilter.Trim(),
                        SelectedStatus?.Value,
                        string.IsNullOrWhiteSpace(InvoiceNoFilter) ? null : InvoiceNoFilter.Trim(),
                        string.IsNullOrWhiteSpace(UserFilter) ? null : UserFilter.Trim(),
                        FromDate,
                        ToDate
                    )
                );

                GrandTotalsByCurrency.Clear();

                foreach (var t in totals)
                    GrandTotalsByCurrency.Add(t);
            }
            catch
            {
                // عدم كسر الشاشة بسبب حساب إجمالي
                GrandTotalsByCurrency.Clear();
            }
        }

        // ── الترقيم ──
        private void NextPage()
        {
            // Only reachable while CurrentPage is below TotalPages, because of the command's
            // can-execute, and since CurrentPage has no change hook the load is started here.
            CurrentPage++;
            _ = LoadInvoicesAsync();
        }

        private void PreviousPage()
        {
            CurrentPage--;
            _ = LoadInvoicesAsync();
        }

        /// <summary>
        /// TotalPages and ResultSummary are computed properties, so they must be announced by hand
        /// after TotalCount or CurrentPage change.
        /// </summary>
        private void NotifyPaging()
        {
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(ResultSummary));
            ((RelayCommand)NextPageCommand).NotifyCanExecuteChanged();
            ((RelayCommand)PreviousPageCommand).NotifyCanExecuteChanged();
            ExportCurrentPageCommand.NotifyCanExecuteChanged();
            ExportAllCommand.NotifyCanExecuteChanged();
        }

        private void ClearFilters()
        {
            // Each assignment that changes a value fires its own hook and starts a load, so
            // clearing several filters can start several loads before the final one below.
            InvoiceNoFilter = string.Empty;
            UserFilter = string.Empty;
            BuyerFilter = string.Empty;
            BuyerTinFilter = string.Empty;
            FromDate = null;
            ToDate = null;
            // Prefers the "all" entry with a null Value. If that entry is not in Statuses, it
            // falls back to the first status, or to null when the list is empty.
            SelectedStatus = Statuses.FirstOrDefault(s => s.Value == null)
                          ?? Statuses.FirstOrDefault();
            CurrentPage = 1;
            _ = LoadInvoicesAsync();
        }

        // ── Excel ──
        private void ExportCurrentPageToExcel()
        {
            // Suggests a timestamped file name on the desktop. Cancelling the dialog exits before
            // anything is written.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                FileName = $"فواتير_صفحة_{DateTime.Now:yyyy-MM-dd_HH-mm}.xlsx",
                InitialDirectory = Environment.GetFolderPath(
                    Environment.SpecialFolder.Desktop)
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // Exports only the rows already loaded for the visible page, with the user-name
                // column included only when IsAdmin is true.
                CreateExcel(Invoices, dialog.FileName, IsAdmin);
                SuccessToast.Show(
                    $"تم التصدير بنجاح\nعدد الفواتير: {Invoices.Count}");
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ أثناء التصدير:\n" + ex.Message);
            }
        }

        private async Task ExportAllToExcelAsync()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                FileName = $"فواتير_كاملة_{DateTime.Now:yyyy-MM-dd_HH-mm}.xlsx",
                InitialDirectory = Environment.GetFolderPath(
                    Environment.SpecialFolder.Desktop)
            };

            // The save location is asked before the query, so cancelling costs no database call.
            if (dialog.ShowDialog() != true) return;

            _isBusy = true;

            try
            {
                var role = GetRoleFilter();

                // Queries every matching invoice with the same role restriction and filters as the
                // list but without paging, so the file can hold far more rows than one page.
                var allInvoices = await Task.Run(() =>
                    invoiceService.GetAllMatchingInvoices(
                        role?.ColumnName, role?.Value,
                        string.IsNullOrWhiteSpace(BuyerFilter) ? null : BuyerFilter.Trim(),
                        string.IsNullOrWhiteSpace(BuyerTinFilter) ? null : BuyerTinFilter.Trim(),
                        SelectedStatus?.Value,
                        string.IsNullOrWhiteSpace(InvoiceNoFilter) ? null : InvoiceNoFilter.Trim(),
                        string.IsNullOrWhiteSpace(UserFilter) ? null : UserFilter.Trim(),
                        FromDate, ToDate
                    )
                );

                // An empty result shows a message and returns before any workbook is created, so
                // no file is written at the chosen path.
                if (allInvoices.Count == 0)
                {
                    ErrorToast.Show("لا توجد فواتير تطابق الشروط");
                    return;
                }

                CreateExcel(allInvoices, dialog.FileName, IsAdmin);
                SuccessToast.Show(
                    $"تم التصدير بنجاح\nعدد الفواتير: {allInvoices.Count}");
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ تصدير الكل:\n" + ex.Message);
            }
            finally
            {
                _isBusy = false;
                ExportCurrentPageCommand.NotifyCanExecuteChanged();
                ExportAllCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Builds one right-to-left sheet with a header row and one row per invoice. After the
        /// invoice rows it adds one bold total row per currency, then saves to the given path and
        /// overwrites it through ClosedXML.
        /// </summary>
        private static void CreateExcel(
           IEnumerable<TelInvoice> invoices,
           string path,
           bool isAdmin)
        {
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            var ws = workbook.Worksheets.Add("الفواتير");
            ws.RightToLeft = true;
            ws.Style.Font.FontName = "Arial";

            var headers = new List<string>
    {
        "رقم الفاتورة", "التاريخ", "المشتري", "الرقم التعريفي/الوطني",
        "الحالة", "الإجمالي", "الضريبة", "العملة", "ملاحظات"
    };

            // The user-name column is added last, as column 10, so the fixed positions 6 (total)
            // and 7 (tax) used below stay valid in both layouts.
            if (isAdmin)
                headers.Add("اسم المستخدم");

            for (int i = 0; i < headers.Count; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            ws.Row(1).Style.Font.Bold = true;

            int row = 2;
            foreach (var inv in invoices)
            {
                int col = 1;
                ws.Cell(row, col++).Value = inv.DisplayInvoiceNo ?? "";
                ws.Cell(row, col++).Value = inv.FormattedDate ?? "";
                ws.Cell(row, col++).Value = inv.BuyerName ?? "";
                // Shows the buyer TIN and falls back to the national id when the TIN is null, so
                // the two share one column.
                ws.Cell(row, col++).Value = inv.BuyerTin ?? inv.BuyerNatId ?? "";
                ws.Cell(row, col++).Value = inv.StatusDisplay ?? "";
                ws.Cell(row, col++).Value = inv.Totaldis;
                ws.Cell(row, col++).Value = inv.TotalTax;
                ws.Cell(row, col++).Value =
                    string.IsNullOrEmpty(inv.CurrencySymbol)
                        ? "ج.س"
                        : inv.CurrencySymbol;
                ws.Cell(row, col++).Value = inv.Note ?? "";

                if (isAdmin)
                    ws.Cell(row, col++).Value = inv.FullName ?? "";

                // Formats the total and tax cells with thousands separators and two decimals, for
                // example 1234.5 shown as 1,234.50.
                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";

                row++;
            }

            // Groups on the currency code (empty when null) and the displayed symbol, so invoices
            // with no symbol are totalled under the Sudanese pound symbol. For example, two USD
            // rows and one row with no currency give two total rows.
            foreach (var grp in invoices.GroupBy(i => new
            {
                Code = i.CurrencyCode ?? "",
                Symbol = string.IsNullOrWhiteSpace(i.CurrencySymbol)
                    ? "ج.س"
                    : i.CurrencySymbol
            })
            .OrderBy(g => g.Key.Code))
            {
                ws.Row(row).Style.Font.Bold = true;
                ws.Row(row).Style.Fill.BackgroundColor =
                    ClosedXML.Excel.XLColor.FromArgb(240, 240, 240);

                ws.Cell(row, 1).Value =
                    $"الإجمالي ({grp.Key.Symbol})";

                ws.Cell(row, 6).Value =
                    grp.Sum(x => x.Totaldis);

                ws.Cell(row, 7).Value =
                    grp.Sum(x => x.TotalTax);

                ws.Cell(row, 8).Value = grp.Key.Symbol;

                ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";

                // Merges columns 1–5 of the total row so the label spans the text columns, and the
                // sums line up under the total and tax columns.
                ws.Range(row, 1, row, 5).Merge();
                ws.Cell(row, 1).Style.Alignment.Horizontal =
                    ClosedXML.Excel.XLAlignmentHorizontalValues.Right;

                row++;
            }

            // Sizes every column to its widest content after all rows, including the total rows,
            // have been written.
            ws.Columns().AdjustToContents();

            workbook.SaveAs(path);
        }
    }
}
