/*
 * A WPF view model for a dashboard that pulls sales figures through DatabaseService and reshapes
 * them into bindable text, collections and LiveCharts series. The login constructor starts
 * LoadAllDashboardData. That method runs the queries on background tasks, waits for all of them,
 * then writes the results to properties, mostly inside Dispatcher.Invoke calls. Sales amounts are
 * plotted as base-10 logarithms through SalesPoint, and FullNumberFormatter and
 * LogTooltipFormatter turn those values back into full amounts. Daily and monthly totals per
 * currency are shown one currency at a time; the four commands step a wrapping index through those
 * lists.
 */
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Configurations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media; // لاستخدام Brushes
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.ViewModels
{
    /// <summary>
    /// Every bindable property raises PropertyChanged from its setter, so replacing a whole
    /// collection or series refreshes the view. The Displayed* properties are computed on read, so
    /// anything that changes their backing lists or indices must raise their names by hand.
    /// </summary>
    public class DashboardViewModel : INotifyPropertyChanged
    {
        // --- المتغيرات والخصائص ---
        private int _dailyIndex = 0;
        /// <summary>
        /// Both indices point into their currency lists. They are reset to 0 whenever a list is
        /// rebuilt and only move through modulo arithmetic, so they stay within 0 to Count-1 while
        /// the list is non-empty.
        /// </summary>
        private int _monthlyIndex = 0;

        /// <summary>
        /// Each entry pairs a currency symbol with that currency's total. LoadAllDashboardData
        /// rebuilds these lists, and the Displayed* getters read the entry at the current index.
        /// </summary>
        private List<CurrencyData> _dailyCurrencies = new List<CurrencyData>();
        private List<CurrencyData> _monthlyCurrencies = new List<CurrencyData>();

        // خصائص العرض (Getters)
        public string DisplayedSales
        {
            get
            {
                // An empty list shows "0.00" instead of indexing, which would throw on an empty
                // list.
                if (_dailyCurrencies.Count == 0) return "0.00";
                var item = _dailyCurrencies[_dailyIndex];
                // N2 always gives two decimals with group separators from the current culture, for
                // example 1234.5 becomes "1,234.50" under an English culture.
                return item.Amount.ToString("N2");
            }
        }

        public string DisplayedCurrencySymbol
        {
            get
            {
                if (_dailyCurrencies.Count == 0) return "---";
                return _dailyCurrencies[_dailyIndex].Symbol;
            }
        }

        /// <summary>
        /// Mirrors DisplayedSales for the monthly list and its own index. The monthly list stays
        /// empty for non-admin users, so they always see "0.00" and "---".
        /// </summary>
        public string DisplayedMonthlySales
        {
            get
            {
                if (_monthlyCurrencies.Count == 0) return "0.00";
                var item = _monthlyCurrencies[_monthlyIndex];
                return item.Amount.ToString("N2");
            }
        }

        public string DisplayedMonthlyCurrencySymbol
        {
            get
            {
                if (_monthlyCurrencies.Count == 0) return "---";
                return _monthlyCurrencies[_monthlyIndex].Symbol;
            }
        }

        // الأوامر (Commands)
        public ICommand NextCurrencyCommand { get; }
        public ICommand PreviousCurrencyCommand { get; }
        public ICommand NextMonthlyCommand { get; }
        public ICommand PreviousMonthlyCommand { get; }

        /// <summary>
        /// Formats axis values as whole numbers without undoing the logarithm, so it suits axes
        /// whose values are not log-scaled.
        /// </summary>
        public Func<double, string> YAxisFormatter { get; set; } = value => value.ToString("N0");
        /// <summary>
        /// Turns a plotted log10 value back into the real amount by raising 10 to that power.
        /// </summary>
        public Func<double, string> FullNumberFormatter { get; set; } = value =>
        {
            // Zero and negative plot values show "0". Amounts of zero or less are plotted at 0,
            // and those are caught here before Math.Pow would report 1.
            if (value <= 0) return "0";
            // Example: a plot value of 3.398 gives about 2500.3, which N0 shows as "2,500".
            // Rounding to whole numbers hides the small error left by the logarithm.
            double realValue = Math.Pow(10, value);
            return realValue.ToString("N0");
        }; private void LoadCurrencies()
        {
            // Starts the daily list empty so the display reads "0.00" and "---" until the load
            // fills it. The notification pushes that state to any bindings already attached.
            _dailyCurrencies = new List<CurrencyData>();
            NotifyUpdates();
        }

        // بيانات الواجهة
        private readonly DatabaseService invoiceService = new DatabaseService();
        private string _welcomeMessage;
        private ObservableCollection<RecentInvoice> _recentInvoicesList = new();
        /// <summary>
        /// The daily and monthly tuple collections are replaced item by item on the UI thread, or
        /// reassigned whole through their setters. Each tuple holds a currency, its summed amount
        /// and its invoice count.
        /// </summary>
        private ObservableCollection<(string currency, double total, int count)> _dailyTotals = new();
        private string _totalInvoicesCount = "0";
        private object _currentView;
        private ObservableCollection<(string currency, double total, int count)> _monthlyTotals = new ObservableCollection<(string, double, int)>();
        private string _monthlyInvoicesCount = "0";
        /// <summary>
        /// The monthly chart's points. Each point's Y comes from PlotValue through SalesMapper and
        /// its X from its position in the list.
        /// </summary>
        private ChartValues<SalesPoint> _monthlySalesValuesSource = new ChartValues<SalesPoint>();
        // خصائص الرسوم البيانية
        public CartesianMapper<SalesPoint> SalesMapper { get; set; }
        /// <summary>
        /// Must stay parallel to MonthlySalesValuesSource: label i names the day of point i,
        /// because the mapper uses the point's index as X.
        /// </summary>
        public string[] DaysLabels { get => _daysLabels; set { _daysLabels = value; OnPropertyChanged(); } }
        private string[] _daysLabels;
        // -- ب. الحركات اليومية
        public ObservableCollection<GoodsMovementRecord> GoodsMovements { get => _goodsMovements; set { _goodsMovements = value; OnPropertyChanged(); } }
        private ObservableCollection<GoodsMovementRecord> _goodsMovements;

        // بيانات الرسم البياني
        public string[] BuyerLabels { get => _buyerLabels; set { _buyerLabels = value; OnPropertyChanged(); } }
        private string[] _buyerLabels;

        /// <summary>
        /// Top buyer points, in the same order as BuyerLabels, plotted on a log scale through
        /// BuyerMapper.
        /// </summary>
        private ChartValues<SalesPoint> _topBuyersValuesSource = new ChartValues<SalesPoint>();

        public ChartValues<SalesPoint> TopBuyersValuesSource
        {
            get => _topBuyersValuesSource;
            set { _topBuyersValuesSource = value; OnPropertyChanged(); }
        }

        public CartesianMapper<SalesPoint> BuyerMapper { get; set; }

        /// <summary>
        /// Rebuilt as a new collection on every load rather than changed in place, so the setter's
        /// notification makes the pie chart redraw.
        /// </summary>
        public LiveCharts.SeriesCollection StatusSeries { get => _statusSeries; set { _statusSeries = value; OnPropertyChanged(); } }
        private LiveCharts.SeriesCollection _statusSeries;
        public ObservableCollection<BuyerRow> TopBuyersList
        {
            get => _topBuyersList;
            set { _topBuyersList = value; OnPropertyChanged(); }
        }
        private ObservableCollection<BuyerRow> _topBuyersList;
        public ObservableCollection<SoldItemRow> TopSoldItemsList
        {
            get => _topSoldItemsList;
            set { _topSoldItemsList = value; OnPropertyChanged(); }
        }
        private ObservableCollection<SoldItemRow> _topSoldItemsList;

        public ObservableCollection<TelInvoice> AllInvoices
        {
            get => _allInvoices;
            set { _allInvoices = value; OnPropertyChanged(); }
        }
        private ObservableCollection<TelInvoice> _allInvoices;
        public LiveCharts.SeriesCollection TopProductsSalesSeries
        {
            get => _topProductsSalesSeries;
            set { _topProductsSalesSeries = value; OnPropertyChanged(); }
        }
        private LiveCharts.SeriesCollection _topProductsSalesSeries;

        public string[] TopProductsLabels
        {
            get => _topProductsLabels;
            set { _topProductsLabels = value; OnPropertyChanged(); }
        }
        private string[] _topProductsLabels;
        // ---3 . حاله التحميل ---

        private bool _isBusy;

        /// <summary>
        /// True from the start of LoadAllDashboardData until its finally block, including when the
        /// load fails.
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

        // --- كود اكمال داش بورد
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Only LogTooltipFormatter gets a value in this class, during the load. Auto-properties
        /// raise no change event, so the load raises it by hand after assigning.
        /// </summary>
        public Func<LiveCharts.ChartPoint, string> LogTooltipFormatter { get; set; }
        public Func<LiveCharts.ChartPoint, string> BuyerTooltipFormatter { get; set; }
        public Func<LiveCharts.ChartPoint, string> BuyerLabelFormatter { get; set; }


        //دالة تحميل البيانات
        private async Task LoadAllDashboardData(LoginResponse loginData)
        {
            // Every failure from the queries, casts or UI updates ends in the single catch below,
            // and IsBusy is cleared either way.
            try
            {
                IsBusy = true;
                // The role comparison ignores surrounding spaces and letter case. A null role
                // becomes "" and is treated as a non-admin user.
                string roleName = loginData.role_name?.Trim().ToLower() ?? "";
                bool isAdmin = roleName == "seller_admin";

                // These queries are started together on pool threads so they overlap instead of
                // running one after another.
                var totalsTask = Task.Run(() =>
                invoiceService.GetDashboardTotals(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                var distributionTask = Task.Run(() =>
                invoiceService.GetStatusDistribution(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                // GetRecentInvoices already returns a task, so it is used as it is instead of
                // being wrapped in Task.Run.
                var recentInvoicesTask = invoiceService.GetRecentInvoices(loginData.seller_Id, loginData.role_name, loginData.user_Id);

                // The admin-only tasks stay null for other users. They are awaited only inside
                // isAdmin branches, so no null task is ever awaited.
                Task<List<GoodsMovementRecord>> movementsTask = null;
                Task<List<(string currency, double total, int count)>> monthlyStatsTask = null;
                Task<List<TelInvoice>> invoicesTask = null;
                Task<Dictionary<string, double>> topItemsTask = null;
                Task<Dictionary<string, double>> topBuyersTask = null;
                Task<Dictionary<int, double>> dailySalesTask = null;

                if (isAdmin)
                {
                    movementsTask = Task.Run(() => invoiceService.GetMonthlyGoodsMovements(loginData.seller_Id, loginData.role_name));
                    monthlyStatsTask = Task.Run(() => invoiceService.GetMonthlyDashboardTotals(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                    invoicesTask = Task.Run(() => invoiceService.GetInvoices(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                    topItemsTask = Task.Run(() => invoiceService.GetTopSoldItems(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                    topBuyersTask = Task.Run(() => invoiceService.GetTopBuyerssales(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                    dailySalesTask = Task.Run(() => invoiceService.GetMonthlySalesByDays(loginData.seller_Id, loginData.role_name, loginData.user_Id));
                    // Waiting for all queries before touching any property means a failure in one
                    // query reaches the catch before any dashboard value changes.
                    await Task.WhenAll(totalsTask, distributionTask, recentInvoicesTask, movementsTask, monthlyStatsTask, invoicesTask, topItemsTask, topBuyersTask, dailySalesTask);
                }
                else
                {
                    await Task.WhenAll(totalsTask, distributionTask, recentInvoicesTask);
                }

                // 1. تحديث التوتال والمنازل العشرية
                var totals = await totalsTask;
                // Collections bound to WPF controls have to be changed on the UI thread, so the
                // clearing and refilling run through the dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DailyTotals.Clear();
                    _dailyCurrencies.Clear();

                    foreach (var item in totals)
                    {
                        // نستخدم الخاصية مباشرة بدلاً من StringFormat
                        DailyTotals.Add(item);
                        // Casting a double to decimal throws OverflowException for NaN, infinities
                        // or values beyond decimal's range, and the catch below handles it.
                        _dailyCurrencies.Add(new CurrencyData
                        {
                            Symbol = item.Currency,
                            Amount = (decimal)item.Total // التوتال الآن بمنزلتين عشريتين
                        });
                    }

                    // Going back to the first currency keeps the old index from pointing past the
                    // end of a shorter new list.
                    _dailyIndex = 0;
                    NotifyUpdates(); // تحديث الخصائص المرتبطة في الواجهة
                });

                // The count is summed across all currencies. For example, rows (X, 1000, 4) and
                // (Y, 50, 2) give "6". An empty result shows a text message instead.
                TotalInvoicesCount = totals.Count > 0 ? totals.Sum(x => x.Count).ToString() : "لا توجد فواتير";
                var distributionData = await distributionTask;

                // إنشاء مجموعة السلسلة
                var seriesCollection = new LiveCharts.SeriesCollection();

                // Each distinct status becomes one pie slice, sized and labelled by its count. Its
                // colour comes from GetColorForStatus.
                foreach (var item in distributionData)
                {
                    seriesCollection.Add(new LiveCharts.Wpf.PieSeries
                    {
                        Title = item.Key, // اسم الحالة (مسودة، معتمدة، إلخ)
                        Values = new LiveCharts.ChartValues<double> { item.Value }, // العدد
                        DataLabels = true, // إظهار العدد داخل الشريحة
                        Fill = GetColorForStatus(item.Key), // إعطاء لون مخصص لكل حالة (اختياري)
                        LabelPoint = chartPoint =>
                            string.Format("{0}", chartPoint.Y) // إظهار العدد فقط
                    });
                }

                StatusSeries = seriesCollection;

                // 3. تحديث أحدث الفواتير
                var recentInvoices = await recentInvoicesTask;
                // Names longer than three words are split onto two lines. For example, "a b c d e"
                // becomes "a b c" and "d e" on the next line.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RecentInvoicesList.Clear();
                    foreach (var inv in recentInvoices)
                    {
                        // التحقق من وجود الاسم والبدء بعملية التقسيم
                        string fullName = inv.CustomerName?.Trim() ?? "";
                        // Splitting with RemoveEmptyEntries ignores repeated spaces. Only the
                        // joined branch collapses them; shorter names keep their original spacing
                        // apart from the trim. A null name becomes "".
                        string[] words = fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        // إذا كان الاسم أطول من 3 كلمات
                        if (words.Length > 3)
                        {
                            // دمج أول 3 كلمات + سطر جديد + الباقي
                            inv.CustomerName = string.Join(" ", words.Take(3)) +
                                               Environment.NewLine +
                                               string.Join(" ", words.Skip(3));
                        }
                        else
                        {
                            // إذا كان الاسم قصيراً، نضع النص الأصلي
                            inv.CustomerName = fullName;
                        }

                        // The RecentInvoice objects themselves are changed here, so the wrapped
                        // names are what the list shows.
                        RecentInvoicesList.Add(inv);
                    }
                });

                // ... الأكواد دي بتتنفذ لو المستخدم "سيلر أدمن"

                if (isAdmin)
                {

                    var movements = await movementsTask;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A null result from the query becomes an empty collection, so the bound
                        // list is cleared instead of being set to null.
                        GoodsMovements = new ObservableCollection<GoodsMovementRecord>(movements ?? new List<GoodsMovementRecord>());
                    });

                    var monthlyStats = await monthlyStatsTask;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Rebuilt in place. The Displayed* getters read this list, so their two
                        // property names are raised after it is filled.
                        _monthlyCurrencies.Clear();
                        foreach (var item in monthlyStats)
                        {
                            // تحويل الـ double الناتج من الـ SQL إلى decimal لتطابق كلاس CurrencyData
                            decimal totalDecimal = Convert.ToDecimal(item.total);

                            _monthlyCurrencies.Add(new CurrencyData
                            {
                                Symbol = item.currency ?? "N/A",
                                Amount = totalDecimal
                            });
                        }

                        _monthlyIndex = 0; // البدء من أول عملة
                        OnPropertyChanged(nameof(DisplayedMonthlySales));
                        OnPropertyChanged(nameof(DisplayedMonthlyCurrencySymbol));
                    });


                    // Works the same way as the daily count: invoice counts are summed across
                    // currencies, with a text message when there are no rows.
                    MonthlyInvoicesCount = monthlyStats.Count > 0 ? monthlyStats.Sum(x => x.count).ToString() : "لا توجد فواتير";
                    // 2. قائمة الفواتير المقسمة
                    var invoices = await invoicesTask;
                    AllInvoices = new ObservableCollection<TelInvoice>(invoices);

                    var itemsData = await topItemsTask;
                    // Each dictionary entry becomes one row, with the key as the item name and the
                    // value as its quantity. Rows follow the dictionary's enumeration order.
                    var mappedItems = itemsData.Select(x => new SoldItemRow { ItemName = x.Key, Quantity = x.Value }).ToList();
                    TopSoldItemsList = new ObservableCollection<SoldItemRow>(mappedItems);

                    var buyersData = await topBuyersTask;
                    // With a null or empty result, the buyer list, labels and chart keep the
                    // values they had before.
                    if (buyersData != null && buyersData.Count > 0)
                    {
                        TopBuyersList = new ObservableCollection<BuyerRow>(buyersData.Select(x => new BuyerRow { BuyerName = x.Key, TotalAmount = x.Value }));
                        List<string> processedLabels = new List<string>();
                        ChartValues<SalesPoint> buyerPoints = new ChartValues<SalesPoint>();
                        foreach (var item in buyersData)
                        {
                            string label = item.Key;

                            // منطق الـ 3 سطور: لو طول النص أكبر من الحد وفيه مسافة
                            if (label.Length > 15 && label.Contains(" "))
                            {
                                // Long names that contain a space get one line break near their
                                // middle so the axis label takes less width.
                                int middle = label.Length / 2;

                                // البحث عن أقرب مسافة لنقطة المنتصف (سواء قبلها أو بعدها)
                                int splitIndex = label.IndexOf(' ', middle);
                                // IndexOf looks for the first space at or after the middle. If
                                // there is none, LastIndexOf looks backwards from the middle. For
                                // example, "Alpha Trading Company Ltd" has length 25 and middle
                                // 12, the first space after that is at 13, and the result is
                                // "Alpha Trading" over "Company Ltd".
                                if (splitIndex == -1)
                                    splitIndex = label.LastIndexOf(' ', middle);

                                if (splitIndex != -1)
                                {
                                    // تحويل المسافة إلى سطر جديد
                                    label = label.Remove(splitIndex, 1).Insert(splitIndex, Environment.NewLine);
                                }
                            }

                            processedLabels.Add(label);

                            // The real amount is kept for display, while PlotValue holds its
                            // log10. For example, 2500 plots at about 3.398. Amounts of zero or
                            // less plot at 0, the same height as an amount of 1.
                            decimal realAmount = (decimal)item.Value;

                            // تطبيق المنطق اللوغاريتمي لكل عميل لضمان عرضه
                            buyerPoints.Add(new SalesPoint
                            {
                                RealAmount = realAmount,
                                PlotValue = realAmount > 0 ? Math.Log10((double)realAmount) : 0
                            });
                        }

                        // Labels and points are assigned together, so both sides of the parallel
                        // pair change in the same UI-thread step.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            BuyerLabels = processedLabels.ToArray();
                            TopBuyersValuesSource = buyerPoints;
                        });
                    }


                    var dailySales = await dailySalesTask;
                    // With a null or empty result, the previous day labels and points stay in
                    // place.
                    if (dailySales != null && dailySales.Count > 0)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var chartValues = new ChartValues<SalesPoint>();
                            // The dictionary keys are day numbers. Sorting them puts the points in
                            // calendar order, which the index-based X mapping depends on.
                            var sortedList = dailySales.OrderBy(d => d.Key).ToList();

                            // The labels come from the same sorted list as the points, so label i
                            // always matches point i.
                            DaysLabels = sortedList.Select(d => d.Key.ToString()).ToArray();

                            foreach (var item in sortedList)
                            {
                                decimal realAmount = (decimal)item.Value;

                                chartValues.Add(new SalesPoint
                                {
                                    RealAmount = realAmount, // لعرض المبلغ الكامل في الـ Tooltip
                                    PlotValue = realAmount > 0 ? Math.Log10((double)realAmount) : 0 // لوغاريتم المبلغ للرسم
                                });
                            }
                            // 2. تحديث المصدر الذي ترتبط به الواجهة
                            MonthlySalesValuesSource = chartValues;

                            // The tooltip casts the chart point's source object back to SalesPoint
                            // so it shows the real amount instead of the logarithm.
                            LogTooltipFormatter = point =>
                            {
                                return $"{((SalesPoint)point.Instance).RealAmount:N0} ج.س";
                            };
                            // Needed because LogTooltipFormatter is an auto-property and does not
                            // notify bindings when it is assigned.
                            OnPropertyChanged(nameof(LogTooltipFormatter));
                        });
                    }
                }
            }

            catch (Exception ex)
            {
                // The exception message is shown to the user and is not rethrown, so callers of
                // this method never see the error.
                MessageBox.Show("حدث خطأ أثناء تحميل البيانات: " + ex.Message);
            }
            finally
            {
                // Runs after success or failure, so the busy indicator always clears.
                IsBusy = false;
            }
        }
        private System.Windows.Media.Brush GetColorForStatus(string status)
        {
            // Status names must match exactly, including spacing. Any other status, including an
            // empty one, gets LightBlue.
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
        // خصائص الربط (للداش بورد)
        public ObservableCollection<RecentInvoice> RecentInvoicesList
        {
            get => _recentInvoicesList;
            set { _recentInvoicesList = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The login constructor sets this to the view model itself.
        /// </summary>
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

        public ObservableCollection<(string currency, double total, int count)> DailyTotals
        {
            get => _dailyTotals;
            set { _dailyTotals = value; OnPropertyChanged(); }
        }

        public string TotalInvoicesCount
        {
            get => _totalInvoicesCount;
            set { _totalInvoicesCount = value; OnPropertyChanged(); }
        }
        //------
        public ObservableCollection<(string currency, double total, int count)> MonthlyTotals
        {
            get => _monthlyTotals;
            set { _monthlyTotals = value; OnPropertyChanged(); }
        }
        public string MonthlyInvoicesCount
        {
            get => _monthlyInvoicesCount;
            set { _monthlyInvoicesCount = value; OnPropertyChanged(); }
        }

        // --- الخاصية الجديدة المطلوبة ---
        public ChartValues<SalesPoint> MonthlySalesValuesSource
        {
            get => _monthlySalesValuesSource;
            set
            {
                _monthlySalesValuesSource = value;
                OnPropertyChanged(); // ضروري جداً لتحديث الرسم البياني فوراً

            }
        }



        // --- الدوال ---

        private void NextDaily(object parameter)
        {
            if (_dailyCurrencies.Count == 0) return;
            // Steps forward and wraps to the first currency after the last one. For example, with
            // 3 currencies the index goes 2 to 0.
            _dailyIndex = (_dailyIndex + 1) % _dailyCurrencies.Count;
            OnPropertyChanged(nameof(DisplayedSales));
            OnPropertyChanged(nameof(DisplayedCurrencySymbol));
        }

        private void PreviousDaily(object parameter)
        {
            if (_dailyCurrencies.Count == 0) return;
            // Adding Count before the modulo keeps the result non-negative. For example, with 3
            // currencies, index 0 steps to (0-1+3)%3 = 2.
            _dailyIndex = (_dailyIndex - 1 + _dailyCurrencies.Count) % _dailyCurrencies.Count;
            OnPropertyChanged(nameof(DisplayedSales));
            OnPropertyChanged(nameof(DisplayedCurrencySymbol));
        }

        /// <summary>
        /// Raises only the daily displays; the monthly displays are raised separately where the
        /// monthly list changes.
        /// </summary>
        private void NotifyUpdates()
        {
            OnPropertyChanged(nameof(DisplayedSales));
            OnPropertyChanged(nameof(DisplayedCurrencySymbol));
        }

        // دالة الشهري

        private void NextMonthly(object parameter)
        {
            if (_monthlyCurrencies.Count == 0) return;
            // Same wrapping as NextDaily, applied to the monthly list and its own index.
            _monthlyIndex = (_monthlyIndex + 1) % _monthlyCurrencies.Count;
            OnPropertyChanged(nameof(DisplayedMonthlySales));
            OnPropertyChanged(nameof(DisplayedMonthlyCurrencySymbol));
        }

        private void PreviousMonthly(object parameter)
        {
            if (_monthlyCurrencies.Count == 0) return;
            // Same non-negative wrap as PreviousDaily: with 4 currencies, index 0 steps back to 3.
            _monthlyIndex = (_monthlyIndex - 1 + _monthlyCurrencies.Count) % _monthlyCurrencies.Count;
            OnPropertyChanged(nameof(DisplayedMonthlySales));
            OnPropertyChanged(nameof(DisplayedMonthlyCurrencySymbol));
        }


        /// <summary>
        /// Builds the commands and chart mappers, then starts with empty daily data; the
        /// parameterless constructor loads nothing from the database.
        /// </summary>
        public DashboardViewModel()
        {
            // تهيئة الأوامر
            NextCurrencyCommand = new RelayCommand(NextDaily, null);
            PreviousCurrencyCommand = new RelayCommand(PreviousDaily, null);
            NextMonthlyCommand = new RelayCommand(NextMonthly, null);
            PreviousMonthlyCommand = new RelayCommand(PreviousMonthly, null);
            // The charts plot SalesPoint values: X is the point's index, Y its PlotValue.
            SalesMapper = Mappers.Xy<SalesPoint>().X((point, index) => index).Y(point => point.PlotValue);
            // Both mappers use a point's list index as X and its log10 PlotValue as Y, so buyer
            // labels and day labels line up with the points by position.
            BuyerMapper = Mappers.Xy<SalesPoint>().X((point, index) => index).Y(point => point.PlotValue);
            LoadCurrencies();
        }

        /// <summary>
        /// Calls the parameterless constructor first, so the commands and mappers exist before the
        /// load writes any data.
        /// </summary>
        public DashboardViewModel(LoginResponse loginData) : this()
        {
            CurrentView = this;
            // A null login still produces a greeting with the fallback name, but no data is
            // loaded.
            WelcomeMessage = $"مرحباً، {loginData?.full_name ?? "المستخدم"}";
            // The load is started without awaiting, so the constructor returns before any data
            // arrives. Errors are handled inside the method through its own message box.
            if (loginData != null)
                LoadAllDashboardData(loginData);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// arguments. Code outside a property has to pass the name explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
