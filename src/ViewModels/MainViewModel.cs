/*
 * Runs the main shell screen after login. It holds the single `CurrentView` that the window
 * displays and swaps it when a navigation command runs or when a message arrives through
 * `SimpleMessenger`. Each command or message builds a new view or view model, so the target screen
 * starts from a fresh state each time. The login data passed to the constructor is kept for the
 * whole session and supplies the seller id, the user id and the role to the screens it opens.
 * Opening a new invoice first checks the seller's monthly quota through `InvoiceService`, unless
 * the session invoice type is "3".
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using taxpayer_terminal.View.UserControls;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Login result for the session; seller id, user id and role name for every screen come
        /// from here.
        /// </summary>
        private readonly LoginResponse _userData;
        private object _currentView;
        /// <summary>
        /// Set to true for the duration of the quota check and cleared in the `finally` block,
        /// whatever the outcome.
        /// </summary>
        private bool IsBusy;
        /// <summary>
        /// Captured once, as day-month-year with dashes, when this view model is built. Every
        /// invoice opened later from this shell gets that same date string, not the date at the
        /// moment of opening.
        /// </summary>
        string dt = DateTime.Now.ToString("dd-MM-yyyy");
        /// <summary>
        /// Passed as the invoice number argument each time an `InvoiceViewModel` is opened from
        /// here; nothing in this class changes it.
        /// </summary>
        string invno = "";

        /// <summary>
        /// Single service instance reused by every run of the quota check in `NewInvoiceCommand`.
        /// </summary>
        private readonly InvoiceService _invoiceService = new InvoiceService();

        public MainViewModel(LoginResponse userData)
        {
            _userData = userData;
            // 1. Initialize the ChildMenuVM with the data it needs
            MenuBarVM = new MenuBarViewModel(userData);

            // Home navigation assigns a user control, while the start-up view and the
            // "NavigateToHome" message assign a `HomeViewModel`. Both receive the same login data.
            NavigateHomeCommand = new RelayCommand(o => { CurrentView = new HomeUserControl(userData); });
            NavigateSettingsCommand = new RelayCommand(o => { CurrentView = new SettingsViewModel(); });
            NavigateRequestsCommand = new RelayCommand(o => { CurrentView = new AdminRequestsViewModel(); });

            NavigateMoveOrderCommand = new RelayCommand(o => {
                CurrentView = new AllOrderViewModel();
            });


            NavigateCurrencyCommand = new RelayCommand(o =>
            {
                CurrentView = new SellerCurrencyViewModel();
            });

            // Config commands
            NavigateServiceConfigCommand = new RelayCommand(o =>
            {
                // Services and staff configuration are scoped to the logged-in seller by passing
                // its id.
                CurrentView = new ServicesViewModel(_userData.seller_Id);
            });

            NavigateUnitConfigCommand = new RelayCommand(o =>
            {
                CurrentView = new UnitViewModel();
            });

            NavigateStaffConfigCommand = new RelayCommand(o =>
            {
                CurrentView = new StaffViewModel(_userData.seller_Id);
            });

            // Logout command
            LogoutCommand = new RelayCommand(LogoutExecute);

            //Invoice command
            NavigateInvoiceRepCommand = new RelayCommand(o =>
            {
                CurrentView = new InvoiceRepViewModel();
            });

            NavigateInvoiceCommand = new RelayCommand(o =>
            {
                // Opens the invoice screen directly without the monthly quota check that
                // `NewInvoiceCommand` applies.
                CurrentView = new InvoiceViewModel(_userData.seller_Id, _userData.UserId, SessionService.InvoiceTpye, dt, invno, true);
            });

            NavigateBuyerSearchCommand = new RelayCommand(o =>
            {
                CurrentView = new BuyerSearchViewModel();
            });

            NewComInvoiceCommand = new RelayCommand(o =>
            {
                CurrentView = new InvoiceComViewModel();
            });

            // Async lambda that opens a new invoice only if the seller still has room in its
            // monthly allowance for the current invoice type.
            NewInvoiceCommand = new RelayCommand(async o =>
            {
                IsBusy = true;
                try
                {
                    // Invoice type "3" bypasses both server calls and always opens the invoice
                    // screen.
                    if (SessionService.InvoiceTpye != "3")
                    {
                        int quotaStatus = await _invoiceService.Sellerquota(_userData.seller_Id, SessionService.InvoiceTpye);
                        int c = await _invoiceService.InvoiceIssuedMonthly(_userData.seller_Id, SessionService.InvoiceTpye);
                        // The invoice opens only while issued stays strictly below quota. With a
                        // quota of 100, 99 issued opens the screen and 100 issued shows the error
                        // toast.
                        if (quotaStatus > c)
                        {
                            CurrentView = new InvoiceViewModel(_userData.seller_Id, _userData.UserId, SessionService.InvoiceTpye, dt, invno, true);
                        }
                        else
                        {
                            ErrorToast.Show("عفواً تم استهلاك الحزمة الشهرية المخصصة ! \n يمكنك مراجعة إدارة الفاتورة الضريبية ");
                        }
                    }
                    else
                    {
                        CurrentView = new InvoiceViewModel(_userData.seller_Id, _userData.UserId, SessionService.InvoiceTpye, dt, invno, true);
                    }
                }
                catch (Exception)
                {
                    // Any exception from either server call lands here, so a failed quota lookup
                    // never opens the invoice screen.
                    ErrorToast.Show("خطأ في الاتصال بالسيرفر أثناء التحقق من الكوتا");
                }
                finally
                {
                    IsBusy = false; // تأكد من إيقاف المؤشر في النهاية
                }
           });

            // Initial screen shown right after login, before any command runs.
            CurrentView = new HomeViewModel(userData);

            // Other screens publish a `MovementOrder` to open the move-order form. A null message
            // opens an empty form for a new order; a non-null one opens that order for editing.
            SimpleMessenger.Subscribe<MovementOrder>(selecteditem =>
            {
                if (selecteditem == null)
                {
                    CurrentView = new MoveOrderUserControl()
                    {
                        DataContext = new MoveOrderViewModel(UserSession.CurrentUser)
                    };
                }
                else
                {
                    CurrentView = new MoveOrderUserControl
                    {
                        DataContext = new MoveOrderViewModel(UserSession.CurrentUser, selecteditem)
                    };
                }
            });

            // Receives an `InvoiceViewModel` and shows `InvoiceIssueControl` bound to a new
            // `InvoiceViewModel` constructed from the received one.
            SimpleMessenger.Subscribe<InvoiceViewModel>(selecteditem =>
                {
                    if (selecteditem == null)
                    {
                        CurrentView = new InvoiceIssueControl()
                        {
                            DataContext = new InvoiceViewModel(selecteditem)
                        };
                    }
                    else
                    {
                        CurrentView = new InvoiceIssueControl
                        {
                            DataContext = new InvoiceViewModel(selecteditem)
                        };
                    }
                });
            SimpleMessenger.Subscribe<TelInvoice>(selected_invoice =>
            {
                // A null invoice is ignored and the current view stays as it is.
                if (selected_invoice == null)
                {
                    return;
                }
                else
                {
                    CurrentView = new PreviewInvoiceUserControl(selected_invoice)
                    {
                        DataContext = new PreviewInvoiceViewModel(selected_invoice)
                    };
                }
            });

            // Add this for cross-view navigation
            SimpleMessenger.Subscribe<string>(message =>
            {
                // Each string is compared separately against the known navigation keys; any other
                // string leaves the current view unchanged.
                if (message == "NavigateToAllOrders")
                    CurrentView = new AllOrderViewModel();
                if (message == "NavigateToHome")
                    CurrentView = new HomeViewModel(userData);
                if (message == "NavigateToSettings")
                    CurrentView = new SettingsViewModel();
                if (message == "NavigateToRequests")
                    CurrentView = new AdminRequestsViewModel();
            });

            AppSpinner.Initialize(this);
        }

        private async Task _inializeComboBok()
        {
            await DataCacheService.Instance.InitializeAsync();
        }
        /// <summary>
        /// Holds either a view model or a user control. The setter raises `PropertyChanged` on
        /// every assignment, even when the same object is assigned again.
        /// </summary>
        public object CurrentView
        {
            get => _currentView;
            set
            {
                _currentView = value;
                OnPropertyChanged();
            }
        }
        // This holds the logged-in user's info (Login Name, Branch, etc.)
        public MenuBarViewModel MenuBarVM { get; set; }

        public ICommand NavigateHomeCommand { get; }
        public ICommand NewInvoiceCommand { get; }
        public ICommand NavigateSettingsCommand { get; }
        public ICommand NavigateRequestsCommand { get; }
        public ICommand NavigateInvoiceCommand { get; }
        public ICommand NavigateInvoiceRepCommand { get; }
        public ICommand NavigateServiceConfigCommand { get; }
        public ICommand NavigateStaffConfigCommand { get; }
        public ICommand NavigateMoveOrderCommand { get; }
        public ICommand NewComInvoiceCommand { get; }
        public ICommand NavigateUnitConfigCommand { get; }
        public ICommand NavigateBuyerSearchCommand { get; }
        public ICommand NavigateCurrencyCommand { get; }

        /// <summary>
        /// Exact, case-sensitive role comparisons. Any other role name makes both `IsAdmin` and
        /// `IsUser` false.
        /// </summary>
        public bool IsAdmin => _userData.role_name == "seller_admin";
        public bool IsUser => _userData.role_name == "invoice_issuer";

        public ICommand LogoutCommand { get; }

        // متغير خاص لإظهار شاشة الانتظار (Splash)
        private bool _isGlobalLoading;
        public bool IsGlobalLoading
        {
            get => _isGlobalLoading;
            set
            {
                _isGlobalLoading = value;
                OnPropertyChanged(nameof(IsGlobalLoading));
            }
        }

        /// <summary>
        /// The idle manager is stopped before `SafeLogout` runs, and only after the user confirms
        /// the dialog.
        /// </summary>
        private void LogoutExecute(object parameter)
        {
            if (ConfirmDialog.Show("هل أنت متأكد من تسجيل الخروج؟"))
            {
                IdleManager.Instance.Stop();
                IdleManager.SafeLogout();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// `CallerMemberName` fills in the calling property's name, so setters such as
        /// `CurrentView` can call this without arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    }

}
