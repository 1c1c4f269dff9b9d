/*
 * Backs an issuer's dashboard screen. The login-data constructor starts a background load that
 * queries DatabaseService in parallel for per-currency totals, a status distribution and recent
 * invoices, then fills bindable properties for the view. Per-currency amounts sit in a private
 * list with a cursor: the next and previous commands move the cursor, and DisplayedDailySales and
 * DisplayedDailyCurrencySymbol read the current entry. The status distribution becomes a
 * LiveCharts pie series with one coloured slice per status. Collection and currency-list updates
 * run on the WPF dispatcher, and IsBusy is set for the whole load.
 */
namespace taxpayer_terminal.ViewModels
{
    using LiveCharts;
    using LiveCharts.Wpf;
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

    public class IssuerDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Cursor into _dailyCurrencies. The wrap-around arithmetic in NextDaily and PreviousDaily
        /// keeps it within 0..Count-1, and it is reset to 0 whenever the list is rebuilt.
        /// </summary>
        private int _dailyIndex = 0;
        /// <summary>
        /// Per-currency amounts shown one at a time. It starts empty and is refilled on the UI
        /// thread after the totals query completes.
        /// </summary>
        private List<CurrencyData> _dailyCurrencies = new List<CurrencyData>();
        private readonly DatabaseService _invoiceService = new DatabaseService();
        public ObservableCollection<RecentInvoice> RecentInvoicesList { get; } = new ObservableCollection<RecentInvoice>();
        private object _currentView;
        private string _welcomeMessage;
        private ObservableCollection<(string Month, double Total, int Count)> _dailyTotals = new ObservableCollection<(string Month, double Total, int Count)>();
        private SeriesCollection _statusSeries;
        private bool _isBusy;
        private string _totalInvoicesCount = "0";

        /// <summary>
        /// Called only by the parameterless constructor. Starting from an empty list means both
        /// display properties show their placeholders.
        /// </summary>
        private void LoadDailyDashboardData()
        {
            _dailyCurrencies = new List<CurrencyData>();
        NotifyUpdates();
        }
        public string DisplayedDailySales
        {
            get
            {
                // The Count check guards the index on an empty list. With entries, the amount is
                // formatted with N2: two decimals and group separators from the current culture.
                if (_dailyCurrencies.Count > 0)
                    return _dailyCurrencies[_dailyIndex].Amount.ToString("N2");
                return "0.00";
            }
        }

        public string DisplayedDailyCurrencySymbol
        {
            get
            {
                if (_dailyCurrencies.Count > 0)
                    return _dailyCurrencies[_dailyIndex].Symbol;
                return "---";
            }
        }

        public ICommand NextCurrencyCommand { get; }
        public ICommand PreviousCurrencyCommand { get; }

        public IssuerDashboardViewModel()
        {
            // This constructor only wires the commands and an empty currency list; it loads no
            // data and leaves WelcomeMessage null.
            NextCurrencyCommand = new RelayCommand(_ => NextDaily());
            PreviousCurrencyCommand = new RelayCommand(_ => PreviousDaily());
            LoadDailyDashboardData();
        }

        private void NextDaily()
        {
            if (_dailyCurrencies.Count == 0) return;
            // Wraps forward: with 3 currencies the index goes 0, 1, 2, 0.
            _dailyIndex = (_dailyIndex + 1) % _dailyCurrencies.Count;
            // The display properties have no setters, so the view re-reads them only when these
            // notifications are raised.
            OnPropertyChanged(nameof(DisplayedDailySales));
            OnPropertyChanged(nameof(DisplayedDailyCurrencySymbol));
        }

        private void PreviousDaily()
        {
            if (_dailyCurrencies.Count == 0) return;
            // Adding Count before the modulo keeps the result non-negative, because C# % keeps the
            // sign of the dividend: from index 0 with 3 currencies, (0-1+3)%3 = 2 rather than -1.
            _dailyIndex = (_dailyIndex - 1 + _dailyCurrencies.Count) % _dailyCurrencies.Count;
            OnPropertyChanged(nameof(DisplayedDailySales));
            OnPropertyChanged(nameof(DisplayedDailyCurrencySymbol));
        }
        private void NotifyUpdates()
        {
            OnPropertyChanged(nameof(DisplayedDailySales));
            OnPropertyChanged(nameof(DisplayedDailyCurrencySymbol));
        }
        public object CurrentView
        {
            get => _currentView;
            set { _currentView = value; OnPropertyChanged(); }
        }

        public string WelcomeMessage
        {
            get => _welcomeMessage;
            set { _welcomeMessage = value; OnPropertyChanged(); }
        }
        public SeriesCollection StatusSeries
        {
            get => _statusSeries;
            set { _statusSeries = value; OnPropertyChanged(); }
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
        public ObservableCollection<(string Month, double Total, int Count)> DailyTotals
        {
            get => _dailyTotals;
            set { _dailyTotals = value; OnPropertyChanged(); }
        }
        public string TotalInvoicesCount
        {
            get => _totalInvoicesCount;
            set { _totalInvoicesCount = value; OnPropertyChanged(); }
        }

        public IssuerDashboardViewModel(LoginResponse loginData)
        {
            // The view model sets itself as the current view, so anything bound to CurrentView
            // shows this dashboard.
            CurrentView = this;
            // A null login or a null full name falls back to a generic label in the greeting.
            string name = loginData?.full_name ?? "المستخدم";
            WelcomeMessage = $"مرحباً، {name} (مصدر فواتير)";
            NextCurrencyCommand = new RelayCommand(_ => NextDaily());
            PreviousCurrencyCommand = new RelayCommand(_ => PreviousDaily());
            // The load is started without being awaited, so the constructor returns at once.
            // Results arrive later through property notifications, and the method reports its own
            // failures.
            if (loginData != null)
                LoadIssuerDashboardData(loginData);
        }

        /// <summary>
        /// Runs the three queries on thread-pool threads with the same seller, role and user
        /// identifiers, then updates bound state. Any exception from a query or from the update
        /// ends in a message box, and finally always clears IsBusy.
        /// </summary>
        private async Task LoadIssuerDashboardData(LoginResponse loginData)
        {
            try
            {
                IsBusy = true; 
                var totalsTask = Task.Run(() => _invoiceService.GetDashboardTotals(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                var distributionTask = Task.Run(() => _invoiceService.GetStatusDistribution(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                var recentInvoicesTask = Task.Run(() => _invoiceService.GetRecentInvoices(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                // WhenAll faults if any query throws, so a partial dashboard is never applied. The
                // awaits that follow only unwrap results that have already completed.
                await Task.WhenAll(totalsTask, distributionTask, recentInvoicesTask);
                var totals = await totalsTask;
                var distribution = await distributionTask;
                // The series is built in full and then assigned once through StatusSeries, so the
                // chart receives a single change notification.
                var newSeries = new SeriesCollection();
                foreach (var item in distribution)
                {
                    string status = item.Key;
                    int count = item.Value;
                    // Each status becomes one slice whose value is its count. LabelPoint shows
                    // that raw count rather than a percentage.
                    var pie = new PieSeries
                    {
                        Title = status,
                        Values = new ChartValues<double> { count },
                        DataLabels = true,
                        Fill = GetColorForStatus(status),
                        LabelPoint = chartPoint => $"{chartPoint.Y}"
                    };
                    newSeries.Add(pie);
                }
                // The currency list feeds bound properties and DailyTotals is an
                // ObservableCollection, so these changes are made synchronously on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DailyTotals.Clear();
                    _dailyCurrencies.Clear();
                    foreach (var row in totals)
                    {
                        decimal totalAmount = Convert.ToDecimal(row.Total);
                        _dailyCurrencies.Add(new CurrencyData
                        {
                            Symbol = row.Currency,    
                            Amount = totalAmount    
                        });
                    }
                    // The cursor returns to the first currency because the old index may be past
                    // the end of the new list.
                    _dailyIndex = 0;
                    NotifyUpdates();
                });
                // The figure is the sum of Count across all currency rows, e.g. rows with counts 4
                // and 6 give "10". With no rows, a text message replaces the number.
                TotalInvoicesCount = totals.Count > 0 ? totals.Sum(x => x.Count).ToString() : "لا توجد فواتير";
                StatusSeries = newSeries;
                var recentInvoices = await recentInvoicesTask;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The list is cleared before the null check, so a null result leaves it empty
                    // rather than showing the previous invoices.
                    RecentInvoicesList.Clear();
                    if (recentInvoices == null) return;
                    // At most five invoices are shown. A customer name of more than three words is
                    // wrapped after the third word: "A B C D E" becomes "A B C", a newline, then
                    // "D E".
                    foreach (var invoice in recentInvoices.Take(5).ToList())
                    {
                        string name = invoice.CustomerName?.Trim() ?? "";
                        // RemoveEmptyEntries collapses repeated spaces in names that get wrapped.
                        // Names of three words or fewer keep their trimmed original spacing.
                        var words = name.Split( RowSplitArray, StringSplitOptions.RemoveEmptyEntries);

                        invoice.CustomerName = words.Length > 3
                            ? string.Join(" ", words.Take(3)) + Environment.NewLine + string.Join(" ", words.Skip(3))
                            : name; 

                        RecentInvoicesList.Add(invoice);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء تحميل بيانات المصدر: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }


        private static readonly string[] RowSplitArray = { " " };


        /// <summary>
        /// Maps each known status text to a fixed brush by exact string match. Any other text,
        /// including a variant in spelling or spacing, falls to light blue.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush GetColorForStatus(string status)
        {
            return status switch
            {
                "مصدرة" => System.Windows.Media.Brushes.Green,
                "فاتورة تكميلية" => System.Windows.Media.Brushes.Orange,
                "ملغية" => System.Windows.Media.Brushes.Crimson,
                "عكسية" => System.Windows.Media.Brushes.DarkOrange,
                "مرجأة الإلغاء" => System.Windows.Media.Brushes.MediumVioletRed,
                "مرجأة لعكس الفاتورة" => System.Windows.Media.Brushes.SlateGray,
                "مرجأة لإعادة الطباعة" => System.Windows.Media.Brushes.GreenYellow,
                "مرجأة فاتورة سالبة - الضرائب" => System.Windows.Media.Brushes.DarkOliveGreen,
                "مرجأة للإلغاء - الضرائب" => System.Windows.Media.Brushes.LightYellow,
                _ => System.Windows.Media.Brushes.LightBlue
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the setters pass no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

}
