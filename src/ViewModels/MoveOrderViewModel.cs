/*
 * A WPF view model for a screen that creates or shows a movement order, which moves product
 * quantities from one sailpoint to another for the logged-in seller. The constructor wires the
 * commands and starts an async initialization that loads the seller's sailpoints; for an existing
 * order it then fills the fields, lines and print count and locks the form. Category, product and
 * unit pickers cascade through DataCacheService, so each upstream change refills and clears the
 * lists below it. A new order is saved once through DatabaseService, and the same instance then
 * switches to read-only, with cancel and print gated by OrderId, Status and PrintCopy. Printing
 * reserves the order in the database, shows a preview, then completes or releases the reservation.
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
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;

namespace taxpayer_terminal.ViewModels
{
    /// <summary>
    /// The computed flags have no backing fields, so every setter of a value they read raises
    /// PropertyChanged for them too.
    /// </summary>
    public class MoveOrderViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Print count as read from the database; CanPrint and the print button visibility both
        /// require it to be 0.
        /// </summary>
        private int _printCopy = 0 ;
        public string StatusAr   
        {
            get
            {
                // Any value other than the two known codes, including null, falls through to the
                // default label.
                return (Status switch
                {
                    "ISSUED" => "ساري",
                    "CANCELLED" => "ملغي",
                    _ => "غير معروف"
                });
            }
        }
        /// <summary>
        /// OrderId stays 0 for a new order because the constructor maps a missing existing order to
        /// 0.
        /// </summary>
        public bool IsExistingOrder => OrderId > 0;
        private string _status = "ISSUED";
        public string Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                _status = value;
                // The dependent flags are raised here because their getters read Status and cannot
                // notify on their own.
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(CanPrint));
                OnPropertyChanged(nameof(StatusAr));
            }
        }
        public int PrintCopy
        {
            get => _printCopy;
            set
            {
                if (_printCopy == value) return;
                _printCopy = value;
                OnPropertyChanged(nameof(PrintCopy));
                OnPropertyChanged(nameof(CanPrint));
            }
        }
        /// <summary>
        /// For example, OrderId 15 with Status "ISSUED" gives true; after a successful cancel
        /// Status becomes "CANCELLED" and this turns false.
        /// </summary>
        public bool CanCancel => OrderId > 0 && Status == "ISSUED";
        /// <summary>
        /// For example, OrderId 15, Status "ISSUED" and PrintCopy 1 gives false, so an order
        /// printed once cannot be printed again from here.
        /// </summary>
        public bool CanPrint => OrderId > 0 && Status == "ISSUED" && PrintCopy == 0;
        private readonly DatabaseService _db;
        private readonly LoginResponse _currentUser;
        public int? SelectedFromSailpointId
        {
            get => _selectedFromSailpointId;
            set
            {
                if (_selectedFromSailpointId == value) return;
                _selectedFromSailpointId = value;
                OnPropertyChanged(nameof(SelectedFromSailpointId));
                // A new source changes which points are valid destinations, so the destination
                // list is rebuilt on every real change.
                RefreshDestinationSailpoints();
            }
        }
        private int? _selectedFromSailpointId;
        /// <summary>
        /// Rebuilds ToSailpoints from Sailpoints without the chosen source. With sailpoints 1, 2
        /// and 3 and source 2, ToSailpoints becomes 1 and 3, and a destination of 2 is cleared.
        /// With no source, the null comparison is true for every point, so all are listed. It reads
        /// Sailpoints, so it only gives a full list after LoadInitialData has filled it.
        /// </summary>
        private void RefreshDestinationSailpoints()
        {
            if (SelectedFromSailpointId.HasValue &&
                SelectedSailpointId == SelectedFromSailpointId)
            {
                // The destination is cleared first so it never points at an item that the rebuilt
                // list no longer holds.
                SelectedSailpointId = null;
            }

            ToSailpoints.Clear();

            foreach (var point in Sailpoints
                .Where(x => x.Id != SelectedFromSailpointId))
            {
                ToSailpoints.Add(point);
            }
        }
        public ObservableCollection<MovementOrderLine> OrderLines { get; set; } = new ObservableCollection<MovementOrderLine>();
        /// <summary>
        /// Both lists are get-only and refilled in place, so bindings keep the same collection
        /// instances.
        /// </summary>
        public ObservableCollection<SailpointItem> Sailpoints { get; } = new();
        public ObservableCollection<SailpointItem> ToSailpoints { get; } = new();
        /// <summary>
        /// Reads the shared cache on every get; nothing is copied into this view model.
        /// </summary>
        public List<CategoryItem> AllCategories => DataCacheService.Instance.Categories;
        private ObservableCollection<Tel_product_Detail> _filteredProducts = new();

        public ObservableCollection<Tel_product_Detail> FilteredProducts
        {
            get => _filteredProducts;
            set
            {
                _filteredProducts = value;
                OnPropertyChanged(nameof(FilteredProducts));
            }
        }

        private ObservableCollection<UnitItem> _filteredUnits = new();

        public ObservableCollection<UnitItem> FilteredUnits
        {
            get => _filteredUnits;
            set
            {
                _filteredUnits = value;
                OnPropertyChanged(nameof(FilteredUnits));
            }
        }
        private int _orderId;
        /// <summary>
        /// There is no equality check here, so every assignment raises the notifications, including
        /// the repeated assignments during population.
        /// </summary>
        public int OrderId { get => _orderId; set { _orderId = value; OnPropertyChanged(nameof(OrderId)); OnPropertyChanged(nameof(CanCancel)); OnPropertyChanged(nameof(CanPrint)); } }

        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(IsEntryEnabled));
                OnPropertyChanged(nameof(CanCancel));
                // Print visibility is a stored value rather than a computed one, so it is
                // recomputed here from PrintCopy, CurrentOrderStatus and OrderId.
                IsPrintButtonVisible = PrintCopy == 0 && CurrentOrderStatus == "ISSUED" && OrderId > 0;

            }
        }
        public bool IsEntryEnabled => !IsReadOnly;
        private string _currentOrderStatus = "ISSUED";
        /// <summary>
        /// Kept next to Status and set to the same value by PopulateFormFromExisting and
        /// ExecuteCancel; the print button visibility is derived from this one.
        /// </summary>
        public string CurrentOrderStatus
        {
            get => _currentOrderStatus;
            set
            {
                _currentOrderStatus = value;
                OnPropertyChanged(nameof(CurrentOrderStatus));
                OnPropertyChanged(nameof(CanCancel));
                IsPrintButtonVisible = PrintCopy == 0 && value == "ISSUED" && OrderId > 0;

            }
        }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }

       

        #region Selection & Inputs
        private int? _selectedSailpointId;
        public int? SelectedSailpointId { get => _selectedSailpointId; set { _selectedSailpointId = value; OnPropertyChanged(nameof(SelectedSailpointId)); } }

        private int? _selectedCategoryId;
        public int? SelectedCategoryId
        {
            get => _selectedCategoryId;
            // The change cascades: SyncProductsFromCache clears the product selection, and that in
            // turn clears the units through SelectedProductId's setter.
            set { if (_selectedCategoryId == value) return; _selectedCategoryId = value; OnPropertyChanged(nameof(SelectedCategoryId)); SyncProductsFromCache(value); }
        }

        private int? _selectedProductId;
        public int? SelectedProductId
        {
            get => _selectedProductId;
            // Choosing a product refills the units and can auto-select the only unit.
            set { if (_selectedProductId == value) return; _selectedProductId = value; OnPropertyChanged(nameof(SelectedProductId)); SyncUnitsFromCache(value); }
        }

        private int? _selectedUnitId;
        public int? SelectedUnitId { get => _selectedUnitId; set { _selectedUnitId = value; OnPropertyChanged(nameof(SelectedUnitId)); } }

        private string _quantity;
        /// <summary>
        /// Kept as text; it is only parsed when a line is added, in ValidateLine.
        /// </summary>
        public string Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(nameof(Quantity)); } }

        private string _carNo;
        public string CarNo { get => _carNo; set { if (_carNo == value) return; _carNo = value; OnPropertyChanged(nameof(CarNo)); } }

        private string _trailerNo;
        public string TrailerNo { get => _trailerNo; set { if (_trailerNo == value) return; _trailerNo = value; OnPropertyChanged(nameof(TrailerNo)); } }

        private string _orderNote;
        public string OrderNote { get => _orderNote; set { if (_orderNote == value) return; _orderNote = value; OnPropertyChanged(nameof(OrderNote)); } }
        #endregion

        #region UI Toggles
        private bool _isSaveButtonVisible = true;
        public bool IsSaveButtonVisible { get => _isSaveButtonVisible; set { _isSaveButtonVisible = value; OnPropertyChanged(nameof(IsSaveButtonVisible)); } }

       

        private bool _isPrintButtonVisible ;
        public bool IsPrintButtonVisible
        {
            get => _isPrintButtonVisible;
            set { _isPrintButtonVisible = value;  OnPropertyChanged(); }
        }
        #endregion

        #region Commands
        public ICommand AddLineCommand { get; }
        public ICommand RemoveLineCommand { get; }
        public ICommand SaveOrderCommand { get; }
        public ICommand CancelOrderCommand { get; }
        public ICommand PrintMoveOrder { get; }
        #endregion

        #region Constructor & Init
        /// <summary>
        /// Used for a new order; the null existing order makes OrderId 0.
        /// </summary>
        public MoveOrderViewModel(LoginResponse user) : this(user, null) { }

        public MoveOrderViewModel(LoginResponse user, MovementOrder existingOrder)
        {
            _db = new DatabaseService();
            _currentUser = user;
            // OrderId is set before initialization, so LoadInitialData's HQ preselection can tell
            // a new order from an existing one.
            OrderId = existingOrder?.Id ?? 0;

            AddLineCommand = new RelayCommand(_ => ExecuteAddLine());
            RemoveLineCommand = new RelayCommand(p => ExecuteRemoveLine(p));
            SaveOrderCommand = new RelayCommand(async _ => await ExecuteSaveOrder());
            CancelOrderCommand = new RelayCommand(async _ => await ExecuteCancel());
            PrintMoveOrder = new RelayCommand(_ => ExecutePrint());

            // Fire-and-forget: the constructor returns before the data arrives. Both awaited steps
            // catch their own exceptions and show them.
            _ = InitializeAsync(existingOrder);
            
        }

        private async Task InitializeAsync(MovementOrder existingOrder)
        {
            // Sailpoints must be loaded first, because setting the source in
            // PopulateFormFromExisting rebuilds ToSailpoints from that list.
            await LoadInitialData();

            if (existingOrder != null)
                await PopulateFormFromExisting(existingOrder);
        }

        private async Task LoadInitialData()
        {
            IsBusy = true;
            try
            {
                // A seller id that cannot be converted throws here and is reported by the catch
                // below.
                int sellerId = Convert.ToInt32(_currentUser.seller_Id);

                var sailpoints =
                    await Task.Run(() => _db.GetSailpointsBySeller(sellerId));

                Sailpoints.Clear();

                foreach (var point in sailpoints)
                    Sailpoints.Add(point);

                if (OrderId == 0)
                {
                    // Only a new order gets a default source: the first sailpoint typed "HQ". If
                    // there is none, the source stays null and IsFormValid later asks for one.
                    var hqSailpoint = Sailpoints.FirstOrDefault(x =>
                        x.SailpointType == "HQ");

                    if (hqSailpoint != null)
                    {
                        SelectedFromSailpointId = hqSailpoint.Id;
                    }
                }
                
                    
            
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل نقاط البيع: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task PopulateFormFromExisting(MovementOrder order)
        {
            if (order == null) return;
            IsBusy = true;
            try
            {
                OrderId = order.Id;

                // A null status from the database is treated as issued.
                Status = order.Status ?? "ISSUED";
                CurrentOrderStatus = Status;

                PrintCopy = order.PrintCopy;


                // A non-positive source id means no source, which leaves ToSailpoints listing
                // every point.
                SelectedFromSailpointId =
                    order.FromSailpointId <= 0
                        ? null
                        : order.FromSailpointId;

                // The destination is set after the source, because setting the source clears a
                // matching destination.
                SelectedSailpointId = order.ToSailpointId;
                // The print count is read again from the database for this seller, and that value
                // replaces the one carried by the order object.
                PrintCopy = await Task.Run(() =>
                     _db.GetMovementOrderPrintCopy(
                         order.Id,
                         Convert.ToInt32(_currentUser.seller_Id)));

                CarNo = order.CarNo;
                TrailerNo = order.TrailerNo;
                OrderNote = order.OrderNote;

                OrderId = order.Id;

                var lines = await Task.Run(() => _db.GetMovementOrderLines(order.Id));

                OrderLines.Clear();

                foreach (var line in lines)
                    OrderLines.Add(line);


                // A loaded order is view-only: hiding save and setting IsReadOnly makes the add,
                // remove and save handlers return early.
                IsSaveButtonVisible = false;
                IsReadOnly = true;
                OnPropertyChanged(nameof(CanCancel));
                // Recomputed last, once PrintCopy and the status have their final values.
                IsPrintButtonVisible =
                    PrintCopy == 0 &&
                    CurrentOrderStatus == "ISSUED";
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في تحميل تفاصيل الطلب: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void SyncProductsFromCache(int? categoryId)
        {
            // Setting SelectedProductId to null cascades into SyncUnitsFromCache, which clears the
            // unit selection as well.
            FilteredProducts.Clear(); FilteredUnits.Clear(); SelectedProductId = null;
            if (categoryId.HasValue)
                DataCacheService.Instance.GetProductsByCategory(categoryId.Value).ForEach(FilteredProducts.Add);
        }

        private void SyncUnitsFromCache(int? productId)
        {
            FilteredUnits.Clear(); SelectedUnitId = null;

            if (productId.HasValue)
            {
                DataCacheService.Instance.GetUnitsByProduct(productId.Value)
                    .ForEach(FilteredUnits.Add);

                // A product with exactly one unit gets it selected, saving the user a pick.
                if (FilteredUnits.Count == 1)
                {
                    SelectedUnitId = FilteredUnits[0].Id;
                }
            }
        }
        #endregion

        #region Logic Methods
        /// <summary>
        /// Lines are merged by product id only. If the product is already listed and the user
        /// confirms, the quantity is added to that line and its unit stays as it was. Otherwise a
        /// new line is built from the cached product and unit.
        /// </summary>
        private void ExecuteAddLine()
        {
            if (IsReadOnly) return;
            if (!ValidateLine(out decimal qty)) return;

            var existing = OrderLines.FirstOrDefault(x => x.ProductId == SelectedProductId);
            if (existing != null)
            {
                bool confirm = ConfirmDialog.Show("المنتج موجود بالفعل. هل تريد إضافة الكمية؟");
                if (confirm)
                    existing.Quantity += qty;
               
            }
            else
            {
                var p = taxpayer_terminal.Services.DataCacheService.Instance.Products.FirstOrDefault(x => x.Id == SelectedProductId);
                var u = taxpayer_terminal.Services.DataCacheService.Instance.AllUnits.FirstOrDefault(x => x.Id == SelectedUnitId);
                // If either the product or the unit is not in the cache, no line is added.
                if (p != null && u != null)
                    OrderLines.Add(new MovementOrderLine { ProductId = p.Id, ProductName = p.ProductName, UnitId = u.Id, UnitName = u.UnitNameAr, Quantity = qty });
            }
            // Runs after a merge, a new line or a declined merge alike.
            ResetEntryInputs();
        }

        private void ExecuteRemoveLine(object parameter)
        {
            if (IsReadOnly) return;
            // Anything other than a line, such as a null parameter, is ignored without a prompt.
            if (parameter is MovementOrderLine line)
            {
                bool confirm = ConfirmDialog.Show("تأكيد الحذف؟");
                if (confirm)
                    OrderLines.Remove(line);
            }
        }

        private async Task ExecuteSaveOrder()
        {
            // Only an editable, unsaved and idle form can be saved. IsBusy is set before the first
            // await, so a second click during a save returns here.
            if (IsReadOnly || OrderId > 0 || IsBusy) return;
            if (!IsFormValid()) return;

            IsBusy = true;

            try
            {
                // The model takes a snapshot of the lines via ToList.
                var model = MapToModel();

                var result = await Task.Run(() =>
                   _db.SaveFullMovementOrder(model));

                // On failure the form stays editable, so the user can correct it and save again.
                if (!result.Success)
                {
                    ErrorToast.Show(result.Message);
                    return;
                }

                // A success without a positive id changes nothing and shows no toast. Otherwise
                // the instance becomes the saved order: issued, PrintCopy 0 so printing is
                // allowed, and locked.
                if (result.OrderId > 0)
                {
                    OrderId = result.OrderId;
                    Status = "ISSUED";
                    PrintCopy = 0;
                    IsReadOnly = true;
                    IsSaveButtonVisible = false;
                    OnPropertyChanged(nameof(CanCancel));
                    OnPropertyChanged(nameof(CanPrint));
                    SuccessToast.Show(result.Message);
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(
                    "خطأ أثناء حفظ إذن النقل: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ExecuteCancel()
        {
            // The database call is skipped unless the order is issued and saved, no other action
            // is running and the user confirms.
            if (!CanCancel || IsBusy || OrderId <= 0) return;
           
            bool confirm = ConfirmDialog.Show(
                "هل تريد إلغاء إذن النقل؟ لن يتم إرجاع الحصة المستخدمة.");
            if (!confirm)
                return;

            IsBusy = true;

            try
            {
                // A false result means the database refused the cancel; the status is left as it
                // was and an error is shown.
                bool result = await _db.CancelMovementOrderAsync(OrderId, Convert.ToInt32(_currentUser.seller_Id));

                if (result)
                {
                    Status = "CANCELLED";
                    CurrentOrderStatus = "CANCELLED";
                  
                    SuccessToast.Show("تم إلغاء إذن النقل بنجاح");
                    SimpleMessenger.Send("NavigateToAllOrders");
                }
                else
                {
                    ErrorToast.Show("الإذن ملغي مسبقاً أو غير متاح للإلغاء.");
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// async void because the command delegate is synchronous; every exception is caught
        /// inside. The database calls here run on the calling thread. The steps are reserve, load,
        /// build the PDF, preview, then complete or release.
        /// </summary>
        private async void ExecutePrint()
        {
            var orders = new List<MovementOrderPrintModel>();
            int sellerId = Convert.ToInt32(_currentUser.seller_Id);
            bool reserved = false;

            try
            {
                // The order is reserved for this print (PRINT_COPY 2), so it can't be cancelled or
                // printed elsewhere meanwhile; the print then completes or releases it.
                reserved = _db.TryReserveMovementOrderPrint(OrderId, sellerId);
                if (!reserved)
                {
                    ErrorToast.Show("لا يمكن طباعة إذن النقل");
                    return;
                }

                var order = _db.GetMovementOrderForPrint(OrderId);

                // If no print data is found, the generator receives an empty list.
                if (order != null)
                    orders.Add(order);

                var doc = InvoicePdfGenerator.PrintMoveOrder(orders);

                bool printed =
                    await PrintService.ShowPdfPreviewAndPrint(doc , title :  " إذن النقل");

                // The print is stored only when the preview reports an actual print. The local
                // PrintCopy is left as is, because the screen navigates away next.
                if (printed)
                {
                    _db.CompleteMovementOrderPrint(OrderId, sellerId);
                    // IsBusy is toggled around the navigation message and restored even if sending
                    // throws.
                    IsBusy = true;
                    try
                    {
                        SimpleMessenger.Send("NavigateToAllOrders");
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
                else
                    _db.ReleaseMovementOrderPrint(OrderId, sellerId);
            }
            catch (Exception ex)
            {
                // A release is only sent after a successful reservation, so a failed or throwing
                // reserve call is not followed by one.
                if (reserved)
                    _db.ReleaseMovementOrderPrint(OrderId, sellerId);
                ErrorToast.Show($"خطأ أثناء الطباعة: {ex.Message}");
            }
        }

        /// <summary>
        /// A null selection maps to 0. IsFormValid runs before every save, so both ids are set when
        /// this is used there.
        /// </summary>
        private MovementOrder MapToModel() => new MovementOrder
        {
            SellerId = Convert.ToInt32(_currentUser.seller_Id),
            FromSailpointId = SelectedFromSailpointId ?? 0,
            ToSailpointId = SelectedSailpointId ?? 0,
            CarNo = CarNo,
            TrailerNo = TrailerNo,
            OrderNote = OrderNote,
            Lines = OrderLines.ToList()
        };

        /// <summary>
        /// The category stays selected, so the product list stays filled for the next line.
        /// Clearing the product also clears the units through the cascade.
        /// </summary>
        private void ResetEntryInputs() { Quantity = string.Empty; SelectedProductId = null; SelectedUnitId = null; OnPropertyChanged(nameof(Quantity)); }
        #endregion

        #region Validation
        /// <summary>
        /// TryParse uses the current culture, so "2.5" parses where the dot is the decimal
        /// separator. Text like "abc", 0 or -1 gives one combined message and no line.
        /// </summary>
        private bool ValidateLine(out decimal qty)
        {
            qty = 0; var errors = new List<string>();
           
            if (SelectedProductId == null || SelectedUnitId == null || !decimal.TryParse(Quantity, out qty) || qty <= 0)
                errors.Add("يرجى التحقق من بيانات المنتج والكمية");

            if (errors.Any()) { ValidationErrorDialog.Show(errors); return false; }
            return true;
        }

        /// <summary>
        /// All checks run before anything is shown. For example, a missing car number and no lines
        /// give two messages in one dialog. A car number of only spaces passes IsNullOrEmpty.
        /// </summary>
        private bool IsFormValid()
        {
            var errors = new List<string>();
            if (SelectedFromSailpointId == null)
                errors.Add("يرجى اختيار نقطة الانطلاق");

            if (SelectedFromSailpointId != null &&
                SelectedSailpointId == SelectedFromSailpointId)
                errors.Add("نقطة الانطلاق يجب أن تختلف عن نقطة الوصول");


            if (SelectedSailpointId == null)
                errors.Add("يرجى اختيار الوجهة ");

            if (string.IsNullOrEmpty(CarNo))
                errors.Add("يرجى إدخال رقم السيارة");

            if (!OrderLines.Any())
                errors.Add("يجب إضافة منتج واحد على الأقل");

            if (errors.Any()) { ValidationErrorDialog.Show(errors); return false; }
            return true;
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name when a setter calls this with no argument,
        /// as IsPrintButtonVisible does.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
