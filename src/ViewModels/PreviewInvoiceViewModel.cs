/*
 * Drives the invoice preview. From the chosen invoice it keeps the invoice and user ids, loads
 * that invoice's admin requests into FilteredRequests, and sets which buttons are visible from the
 * session role. Approve and reject both go through UpdateStatus, which asks for confirmation,
 * writes the new status on a worker thread and, on success, reloads the invoice and sends it
 * through SimpleMessenger. The PDF is built only when a caller awaits LoadInvoiceDataAsync, and
 * until then PdfBytes stays null. ShowHistoryCommand opens a modal history window for a request
 * id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using taxpayer_terminal.ViewModels;


namespace taxpayer_terminal.ViewModels
{
    internal class PreviewInvoiceViewModel: INotifyPropertyChanged
    {
        /// <summary>
        /// Both ids are copied once from the invoice in the constructor. UpdateStatus reloads by
        /// _invoiceId, and LoadInvoiceDataAsync fetches print data by both ids.
        /// </summary>
        private readonly int _invoiceId;
        private readonly int _userId;
        Visibility _prtinvVisible = System.Windows.Visibility.Hidden;
        Visibility _reprtinvVisible = System.Windows.Visibility.Hidden;
        Visibility _neginvVisible = System.Windows.Visibility.Hidden;
        Visibility _caninvVisible = System.Windows.Visibility.Hidden;
        Visibility _test = System.Windows.Visibility.Hidden;
        /// <summary>
        /// LoadInvoiceDataAsync sets this without raising a change notification, so a view must
        /// read it after that task completes.
        /// </summary>
        public byte[] PdfBytes { get; set; }

        // 2. Define the Command
        public ICommand ApproveCommand { get; }
        public ICommand RejectCommand { get; }
        /// <summary>
        /// The constructor load and the background calls in UpdateStatus all use this one service
        /// instance.
        /// </summary>
        private DatabaseService _databaseService = new DatabaseService();
        bool _isBusy;
        public ICommand ProcessRequestCommand { get; }
        public PreviewInvoiceViewModel(TelInvoice selected_invoice)
        {
            _invoiceId = selected_invoice.Id;
            _userId = selected_invoice.USER_ID;
            // This is the "hook" that calls the service
            ApproveCommand = new RelayCommand(async (object param) => { await UpdateStatus(param,"ADMIN_APPROVE"); },null);

            RejectCommand = new RelayCommand(async (object param) => { await UpdateStatus(param,"REJECTED"); }, null);
            if (selected_invoice != null)
            {
                // FilteredRequests raises no change event, so this assignment is made here in the
                // constructor rather than later.
                FilteredRequests = _databaseService.GetAdminRequestsById(selected_invoice.Id);
                // PopulateFormFromExisting contains no await, so it runs to completion
                // synchronously here and its returned task is dropped.
                PopulateFormFromExisting(selected_invoice);
            }

            // This runs after PopulateFormFromExisting, so its reset sets test back to Hidden.
            InitializeVisibility();

        }
        public ICommand ShowHistoryCommand
        {
            get
            {
                // A new command is built on each read of the property. It acts only when the
                // parameter is a boxed int request id and ignores anything else.
                return new RelayCommand(parameter =>
                {
                    if (parameter is int requestId)
                    {
                        var dbService = new DatabaseService();

                        var historyWin = new RequestHistoryWindow(dbService.GetRequestHistory(requestId));
                        // With no main window left (Login has closed), the new window becomes the
                        // main window itself and can't be its own owner.
                        if (Application.Current.MainWindow != historyWin)
                            historyWin.Owner = Application.Current.MainWindow;

                        // ShowDialog blocks this handler until the history window closes.
                        historyWin.ShowDialog();
                    }
                });
            }
        }
        private async Task UpdateStatus(object parameter, string statusName)
        {
            // Any parameter other than an AdminRequest makes this a silent no-op.
            if (!(parameter is AdminRequest request)) return;

            // Only the exact string ADMIN_APPROVE picks the approve wording, and any other status
            // gets the reject wording.
            string actionText = statusName == "ADMIN_APPROVE" ? "موافقة على" : "رفض";
            bool confirmed = ConfirmDialog.Show($"هل أنت متأكد من {actionText} هذا الطلب؟");

            if (confirmed)
            {
                try
                {
                    // The acting admin id comes from the session, not from the request.
                    int adminId = Helpers.taxpayer_terminal.Helpers.UserSession.UserId;

                    // Move the call into a Task so the UI doesn't hang
                    bool success = await Task.Run(() => _databaseService.UpdateRequestStatus(request.ID, statusName, adminId,request.REQUEST_TYPE));

                    // A false result means the service changed nothing, and the error message
                    // tells the user the request may have been changed by someone else.
                    if (success)
                    {

                        // After a successful update, the invoice is fetched again by id on a
                        // worker thread and its first row is sent through SimpleMessenger.
                        var freshList = await Task.Run(() => _databaseService.GetInvoices(_invoiceId));
                      
                       SimpleMessenger.Send(freshList[0]);
                        SuccessToast.Show( "تم تحديث حالة الطلب بنجاح");
                        
                    }
                    else
                    {
                        ErrorToast.Show( "لا يمكن تحديث الطلب. ربما تم تعديله من قبل مستخدم آخر.");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the update, the reload or the messenger is shown in a
                    // message box instead of leaving the command.
                    MessageBox.Show($"حدث خطأ غير متوقع: {ex.Message}");
                   
                }
            }
        }
        /// <summary>
        /// Everything starts hidden so the result depends only on the current role. An
        /// invoice_issuer sees the four invoice action buttons, every other role sees none, and
        /// test stays hidden for all roles.
        /// </summary>
        private void InitializeVisibility()
        {
            
            caninvVisible = System.Windows.Visibility.Hidden;   
            reprtinvVisible = System.Windows.Visibility.Hidden; 
            neginvVisible = System.Windows.Visibility.Hidden;   
            prtinvVisible = System.Windows.Visibility.Hidden; 
            test = System.Windows.Visibility.Hidden;
            if (Helpers.taxpayer_terminal.Helpers.UserSession.Role == "invoice_issuer")
            {
                caninvVisible = System.Windows.Visibility.Visible;
                reprtinvVisible = System.Windows.Visibility.Visible;
                neginvVisible = System.Windows.Visibility.Visible;
                prtinvVisible = System.Windows.Visibility.Visible;
            }
        }
        
        
        private async Task PopulateFormFromExisting(TelInvoice existingInvoice)
        {

            test = System.Windows.Visibility.Visible;
        }
            /// <summary>
            /// Fetches the print rows for this invoice and user on a worker thread and, if any
            /// exist, renders the preview PDF in a second worker task. With no rows, PdfBytes keeps
            /// its previous value.
            /// </summary>
            public async Task LoadInvoiceDataAsync()
        {
            var db = new DatabaseService();

            // 1. Fetch data once (already on background thread)
            var invoiceData = await Task.Run(() => db.GetInvoiceForPrint(_invoiceId, _userId));

            if (invoiceData != null && invoiceData.Any())
            {
                // 2. Perform CPU-bound PDF generation on background thread
                // It's better to generate the PDF once and use the byte array [PdfBytes]
                this.PdfBytes = await Task.Run(() => {
                    return InvoicePdfGenerator.GeneratePreview(invoiceData);
                });
                
            }
        }
        public event PropertyChangedEventHandler PropertyChanged; 

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the Visibility setters pass
        /// nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) => 
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Each setter notifies on every assignment, even when the value is unchanged.
        /// </summary>
        public Visibility prtinvVisible { get => _prtinvVisible; set { _prtinvVisible = value; OnPropertyChanged(); } }
        public Visibility reprtinvVisible { get => _reprtinvVisible; set { _reprtinvVisible = value; OnPropertyChanged(); } }
        public Visibility neginvVisible { get => _neginvVisible; set { _neginvVisible = value; OnPropertyChanged(); } }
        public Visibility caninvVisible { get => _caninvVisible; set { _caninvVisible = value; OnPropertyChanged(); } }
        public Visibility test { get => _test; set { _test = value; OnPropertyChanged(); } }
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }
        public ObservableCollection<AdminRequest> FilteredRequests { get; set; } = new ObservableCollection<AdminRequest>();

    }
}
