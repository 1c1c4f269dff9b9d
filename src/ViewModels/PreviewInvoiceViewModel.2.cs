/*
 * Builds the state behind an invoice preview screen for one invoice. The constructor keeps the
 * invoice id and owner user id, loads that invoice's admin requests into FilteredRequests, and
 * sets the button visibility flags from the session role. Approve and reject both go through
 * UpdateStatus: it asks for confirmation, writes the new status on a worker thread with the
 * session user as admin, then reloads the invoice and broadcasts it through SimpleMessenger. The
 * view must call LoadInvoiceDataAsync separately. That call fetches the print data and renders it
 * into PdfBytes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using taxpayer_terminal.Helpers;

namespace taxpayer_terminal.ViewModels
{
    class PreviewInvoiceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Each instance creates its own DatabaseService, which the constructor and UpdateStatus
        /// share.
        /// </summary>
        DatabaseService _databaseService = new DatabaseService();
        /// <summary>
        /// The constructor replaces this with the collection from GetAdminRequestsById. The setter
        /// raises no change notification, so a later reassignment would not reach bound views.
        /// </summary>
        public ObservableCollection<AdminRequest> FilteredRequests { get; set; } = new ObservableCollection<AdminRequest>();
        /// <summary>
        /// All five visibility backing fields start Hidden, and InitializeVisibility sets them
        /// again during construction.
        /// </summary>
        private Visibility _prtinvVisible = Visibility.Hidden;
        private Visibility _reprtinvVisible = Visibility.Hidden;
        private Visibility _neginvVisible = Visibility.Hidden;
        private Visibility _caninvVisible = Visibility.Hidden;
        private Visibility _test = Visibility.Hidden;

        /// <summary>
        /// Stays null until LoadInvoiceDataAsync finds print data. It raises no notification, so
        /// readers must await that method first.
        /// </summary>
        public byte[] PdfBytes { get; set; }
        /// <summary>
        /// Both ids are copied from the selected invoice once and used for every later reload and
        /// print query.
        /// </summary>
        private readonly int _invoiceId;
        private readonly int _userId;
        private bool _isBusy;

        public ICommand ApproveCommand { get; }
        public ICommand RejectCommand { get; }
        public ICommand ProcessRequestCommand { get; }

        public PreviewInvoiceViewModel(TelInvoice selected_invoice)
        {
            this._invoiceId = selected_invoice.Id;
            this._userId = selected_invoice.USER_ID;
            // Both commands expect the AdminRequest as their command parameter. The status string
            // passed here is written to the database and also picks the wording of the
            // confirmation prompt.
            ApproveCommand = new RelayCommand(async (param) => await UpdateStatus(param, "ADMIN_APPROVE"));
            RejectCommand = new RelayCommand(async (param) => await UpdateStatus(param, "REJECTED"));

            if (selected_invoice != null)
            {
                // Loads the admin requests linked to this invoice's id.
                FilteredRequests = _databaseService.GetAdminRequestsById(selected_invoice.Id);
                // Not awaited. The method contains no await, so it runs to completion here and
                // only sets test to Visible.
                PopulateFormFromExisting(selected_invoice);
            }
            // Runs after PopulateFormFromExisting, and its first steps set every flag to Hidden,
            // test included.
            InitializeVisibility();
        }
        /// <summary>
        /// Expression-bodied, so each read of this property builds a new command. Only a boxed int
        /// parameter opens the window; any other parameter does nothing.
        /// </summary>
        public ICommand ShowHistoryCommand => new RelayCommand(param =>
        {
            if (param is int adminRequestId)
            {
                var dbservice = new DatabaseService();
                var history = dbservice.GetRequestHistory(adminRequestId);
                var historyWindow = new View.RequestHistoryWindow(history);
                // With no main window left (Login has closed), the new window becomes the main
                // window itself and can't be its own owner; otherwise the main window owns it so
                // it stays in front. ShowDialog blocks until the history window closes.
                if (Application.Current.MainWindow != historyWindow)
                    historyWindow.Owner = Application.Current.MainWindow;
                historyWindow.ShowDialog();
            }
        });
        /// <summary>
        /// Returns silently unless the parameter is an AdminRequest. Both database calls run on the
        /// thread pool, and each await resumes on the UI thread, so the toasts and dialogs are
        /// shown from there.
        /// </summary>
        private async Task UpdateStatus(object parameter, string statusName)
        {
            var request = parameter as AdminRequest;
            if (request == null) return;
            string actionText = statusName == "ADMIN_APPROVE" ? "موافقة على" : "رفض";
            bool confirmed = ConfirmDialog.Show($"هل أنت متأكد من {actionText} هذا الطلب؟");
            if (confirmed)
            {
                try
                {
                    // Read before Task.Run, so the session value is taken on the UI thread.
                    int adminId = UserSession.UserId;
                    bool result = await Task.Run(() =>
                    {
                        // A false result is treated as the row not being updated and leads to the
                        // error toast below.
                        return _databaseService.UpdateRequestStatus(request.ID, statusName, adminId, request.REQUEST_TYPE);
                    });
                    if (result)
                    {
                        var returnValue = await Task.Run(() =>
                        {
                            // Reloads the invoice by _invoiceId. If the list comes back empty,
                            // indexing [0] throws, and the catch below reports it in a message
                            // box.
                            return _databaseService.GetInvoices(_invoiceId);
                        });

                        // Broadcasts the refreshed invoice so listening views can update their
                        // copy.
                        SimpleMessenger.Send(returnValue[0]);
                        SuccessToast.Show("تم تحديث حالة الطلب بنجاح");

                    }
                    else
                    {
                        // رسالة خطأ لطيفة جداً بدلاً من الكراش
                        ErrorToast.Show("لا يمكن تحديث الطلب. ربما تم تعديله من قبل مستخدم آخر.");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the confirmation onward is shown here instead of escaping
                    // the async command.
                    MessageBox.Show($"حدث خطأ غير متوقع: {ex.Message}");
                }
            }

        }
        /// <summary>
        /// Resets all five flags, then makes four of them Visible only when the role string is
        /// exactly "invoice_issuer". test stays Hidden for every role.
        /// </summary>
        void InitializeVisibility()
        {
            caninvVisible = Visibility.Hidden;
            reprtinvVisible = Visibility.Hidden;
            neginvVisible = Visibility.Hidden;
            prtinvVisible = Visibility.Hidden;
            test = Visibility.Hidden;

            if (UserSession.Role == "invoice_issuer")
            {
                caninvVisible = Visibility.Visible;
                reprtinvVisible = Visibility.Visible;
                neginvVisible = Visibility.Visible;
                prtinvVisible = Visibility.Visible;
            }

        }
        /// <summary>
        /// Ignores its argument and contains no await, so callers get an already-completed task.
        /// </summary>
        private async Task PopulateFormFromExisting(TelInvoice existingInvoice)
        {
            this.test = Visibility.Visible;

        }
        /// <summary>
        /// Both the print query and PDF rendering run on the thread pool. If the query returns null
        /// or no rows, PdfBytes keeps its previous value.
        /// </summary>
        public async Task LoadInvoiceDataAsync()
        {
            var db = new DatabaseService();
            var invoiceData = await Task.Run(() =>
            {
                return db.GetInvoiceForPrint(_invoiceId, _userId);
            });

            if (invoiceData != null && invoiceData.Any())
            {
                PdfBytes = await Task.Run(() =>
                {
                    return InvoicePdfGenerator.GeneratePreview(invoiceData);
                });
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters below pass no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Like the other flags, this setter raises PropertyChanged on every assignment, even when
        /// the value is unchanged.
        /// </summary>
        public Visibility prtinvVisible
        {
            get => _prtinvVisible;
            set
            {
                _prtinvVisible = value;
                OnPropertyChanged();
            }
        }
        public Visibility reprtinvVisible
        {
            get => _reprtinvVisible;
            set
            {
                _reprtinvVisible = value;
                OnPropertyChanged();
            }
        }
        public Visibility neginvVisible
        {
            get => _neginvVisible;
            set
            {
                _neginvVisible = value;
                OnPropertyChanged();
            }
        }
        public Visibility caninvVisible
        {
            get => _caninvVisible;
            set
            {
                _caninvVisible = value;
                OnPropertyChanged();
            }
        }
        public Visibility test
        {
            get => _test;
            set
            {
                _test = value;
                OnPropertyChanged();
            }
        }
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged();
            }
        }
    }
}
