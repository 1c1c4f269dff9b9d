/*
 * Runs the form for creating, editing, deleting and printing a movement order. It has a
 * destination sale point and lines of product, unit and quantity. Category, product and unit
 * pickers form a cascade: choosing a category fills the product list from `DataCacheService`, and
 * choosing a product fills the unit list. Each change clears everything below it. Lines are built
 * in `OrderLines` in memory and sent to `DatabaseService` only on save or update. Once an order
 * has an id, through saving or loading an existing one, the save button is hidden and print is
 * shown. Update, delete and print navigate back to the order list via `SimpleMessenger` when they
 * succeed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
namespace taxpayer_terminal.ViewModels
{
    public class MoveOrderViewModel : INotifyPropertyChanged
    {
        private readonly DatabaseService _db;
        private readonly LoginResponse _currentUser;

        // All filtered product and unit lists
        private ObservableCollection<ProductItem> _filteredProducts = new ObservableCollection<ProductItem>();
        private ObservableCollection<UnitItem> _filteredUnits = new ObservableCollection<UnitItem>();

        // 1. Master Lists
        public List<CategoryItem> AllCategories => DataCacheService.Instance.Categories;
        public ObservableCollection<ProductItem> FilteredProducts
        {
            get => _filteredProducts;
            set { _filteredProducts = value; OnPropertyChanged(nameof(FilteredProducts)); }
        }
        public ObservableCollection<UnitItem> FilteredUnits
        {
            get => _filteredUnits;
            set { _filteredUnits = value; OnPropertyChanged(nameof(FilteredUnits)); }
        }
        public ObservableCollection<MovementOrderLine> OrderLines { get; set; } = new();
        public ObservableCollection<SailpointItem> Sailpoints { get; } = new();

        // 2. State Fields
        private int _orderId;
        private bool _isBusy;
        public int OrderId { get => _orderId; set { _orderId = value; OnPropertyChanged(); } }
        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(); } }

        // 3. Selection Properties
        private int? _selectedSailpointId;
        public int? SelectedSailpointId
        {
            get => _selectedSailpointId;
            set { _selectedSailpointId = value; OnPropertyChanged(); }
        }

        private int? _selectedCategoryId;
        public int? SelectedCategoryId
        {
            get => _selectedCategoryId;
            set
            {
                // Setting the same category again does nothing, so the product list and the
                // current product choice are kept.
                if (_selectedCategoryId == value) return;
                _selectedCategoryId = value;
                OnPropertyChanged();
                SyncProductsFromCache(value);
            }
        }

        private int? _selectedProductId;
        public int? SelectedProductId
        {
            get => _selectedProductId;
            set
            {
                // The equality guard stops a repeated `null` from re-clearing units. Any real
                // change runs `SyncUnitsFromCache`.
                if (_selectedProductId == value) return;
                _selectedProductId = value;
                OnPropertyChanged();
                SyncUnitsFromCache(value);
            }
        }

        private int? _selectedUnitId;
        public int? SelectedUnitId
        {
            get => _selectedUnitId;
            set { _selectedUnitId = value; OnPropertyChanged(); }
        }

        private string _quantity;
        public string Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(); }
        }

        // View Control properties
        private bool _isSaveButtonVisible = true;
        private bool _isPrintButtonVisible;
        public string CarNo { get; set; }
        public string TrailerNo { get; set; }
        public string OrderNote { get; set; }

        public bool IsSaveButtonVisible
        {
            get => _isSaveButtonVisible;
            set { _isSaveButtonVisible = value; OnPropertyChanged(); }
        }
        public bool IsPrintButtonVisible
        {
            get => _isPrintButtonVisible;
            set { _isPrintButtonVisible = value; OnPropertyChanged(); }
        }

        // 4. Commands
        public ICommand AddLineCommand { get; }
        public ICommand RemoveLineCommand { get; }
        public ICommand SaveOrderCommand { get; }
        public ICommand UpdateOrderCommand { get; }
        public ICommand DeleteOrderCommand { get; }
        public ICommand PrintMoveOrder { get; }

        public MoveOrderViewModel(LoginResponse user)
        {
            _db = new DatabaseService();
            _currentUser = user;

            AddLineCommand = new RelayCommand(_ => ExecuteAddLine());
            RemoveLineCommand = new RelayCommand(p => ExecuteRemoveLine(p));
            SaveOrderCommand = new RelayCommand(async _ => await ExecuteSaveOrder());
            UpdateOrderCommand = new RelayCommand(async _ => await ExecuteUpdate());
            DeleteOrderCommand = new RelayCommand(async _ => await ExecuteDelete());
            PrintMoveOrder = new RelayCommand(_ => ExecutePrint());

            // The task is started here; sale points fill in when it completes, with `IsBusy` set
            // meanwhile.
            LoadInitialData();
        }

        /// <summary>
        /// Edit path: the base constructor runs first, then the existing order's header and lines
        /// are loaded.
        /// </summary>
        public MoveOrderViewModel(LoginResponse user, MovementOrder existingOrder) : this(user)
        {
            if (existingOrder != null)
            {
                OrderId = existingOrder.Id;
                PopulateFormFromExisting(existingOrder);
            }
        }

        // 5. Execution Logic

        private async Task LoadInitialData()
        {
            IsBusy = true;
            try
            {
                // Fast Caching: Check if we need to refresh Sailpoint IDs
                if (DataCacheService.Instance.Sailpoints.Count == 0)
                {
                    var sQuery = await Task.Run(() => _db.GetSailpointsBySeller(Convert.ToInt32(_currentUser.seller_Id)));
                    Sailpoints.Clear();
                    sQuery.ForEach(Sailpoints.Add);
                }
                else
                {
                    Sailpoints.Clear();
                    DataCacheService.Instance.Sailpoints.ForEach(Sailpoints.Add);
                }
            }
            finally { IsBusy = false; }
        }

        private async Task PopulateFormFromExisting(MovementOrder order)
        {
            if (order == null) return;

            IsBusy = true;
            try
            {
                // These header assignments run synchronously before the first await, so they are
                // already set when the constructor returns. `CarNo`, `TrailerNo` and `OrderNote`
                // do not raise change notifications.
                SelectedSailpointId = order.ToSailpointId;
                CarNo = order.CarNo;
                TrailerNo = order.TrailerNo;
                OrderNote = order.OrderNote;
                OrderId = order.Id;

                var lines = await Task.Run(() => _db.GetMovementOrderLines(order.Id));
                OrderLines.Clear();
                foreach (var line in lines) OrderLines.Add(line);

                // An existing order is shown in edit mode: save is hidden and print is offered.
                IsSaveButtonVisible = false;
                IsPrintButtonVisible = true;
            }
            catch (Exception ex) { MessageBox.Show("خطأ في تحميل تفاصيل الطلب: " + ex.Message); }
            finally { IsBusy = false; }
        }

        private void SyncProductsFromCache(int? categoryId)
        {
            FilteredProducts.Clear();
            FilteredUnits.Clear();
            // Clearing the product also triggers `SyncUnitsFromCache(null)` through the setter,
            // resetting the unit choice. Products are cleared before `SelectedProductId` changes,
            // so that reset works on an already empty list.
            SelectedProductId = null;

            if (categoryId == null) return;

            //pulling from memory
            var products = DataCacheService.Instance.GetProductsByCategory(categoryId.Value);
            products.ForEach(FilteredProducts.Add);
        }

        private void SyncUnitsFromCache(int? productId)
        {
            FilteredUnits.Clear();
            SelectedUnitId = null;

            if (productId == null) return;

            //pulling from memory
            var units = DataCacheService.Instance.GetUnitsByProduct(productId.Value);
            units.ForEach(FilteredUnits.Add);

            // A product with exactly one unit gets it selected automatically. With two or more
            // units the user must pick one.
            if (FilteredUnits.Count == 1) SelectedUnitId = FilteredUnits[0].Id;
        }

        private void ExecuteAddLine()
        {
            if (!ValidateLine(out decimal qty)) return;

            // Duplicates are matched by product only, so adding the same product with another unit
            // still merges into the existing line. For example, an existing line of 5 plus an
            // entry of 3 becomes 8 if the user confirms; declining leaves 5.
            var existing = OrderLines.FirstOrDefault(x => x.ProductId == SelectedProductId);
            if (existing != null)
            {
                if (ConfirmDialog.Show("المنتج موجود بالفعل. هل تريد إضافة الكمية؟"))
                    existing.Quantity += qty;
            }
            else
            {
                //  Lookup
                var product = DataCacheService.Instance.Products.FirstOrDefault(p => p.Id == SelectedProductId);
                var unit = DataCacheService.Instance.AllUnits.FirstOrDefault(u => u.Id == SelectedUnitId);

                // If either id is missing from the cache, no line is added, but the inputs below
                // are still reset.
                if (product != null && unit != null)
                {
                    OrderLines.Add(new MovementOrderLine
                    {
                        ProductId = product.Id,
                        ProductName = product.ProductName,
                        UnitId = unit.Id,
                        UnitName = unit.UnitNameAr,
                        Quantity = qty
                    });
                }
            }
            // Runs after merge, decline or add alike. Clearing the product also empties the unit
            // list, while the category and its product list stay for the next entry.
            ResetEntryInputs();
        }

        private void ExecuteRemoveLine(object parameter)
        {
            if (parameter is MovementOrderLine line && ConfirmDialog.Show("تأكيد الحذف؟"))
            {
                OrderLines.Remove(line);
            }
        }

        private async Task ExecuteSaveOrder()
        {
            if (!IsFormValid()) return;
            IsBusy = true;
            try
            {
                var order = MapToModel();
                // Only a positive id counts as saved. Zero or a negative id leaves the form
                // unchanged with no message.
                int newId = await Task.Run(() => _db.SaveFullMovementOrder(order));
                if (newId > 0)
                {
                    OrderId = newId;
                    // Hiding save after a successful insert keeps the same form from inserting the
                    // order a second time.
                    IsSaveButtonVisible = false;
                    IsPrintButtonVisible = true;
                    SuccessToast.Show("تم حفظ أمر الحركة بنجاح");
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally { IsBusy = false; }
        }

        private async Task ExecuteUpdate()
        {
            if (!IsFormValid()) return;
            IsBusy = true;
            try
            {
                var order = MapToModel();
                // `MapToModel` sets no id, so the current `OrderId` is copied in to target the
                // existing record.
                order.Id = OrderId;
                if (await _db.UpdateMovementOrderAsync(order))
                {
                    SuccessToast.Show("تم التحديث بنجاح");
                    // Returns to the order list only when the update succeeds.
                    SimpleMessenger.Send("NavigateToAllOrders");
                }
                else ErrorToast.Show("فشل التحديث");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally { IsBusy = false; }
        }

        private async Task ExecuteDelete()
        {
            if (!ConfirmDialog.Show("حذف نهائي؟")) return;
            IsBusy = true;
            try
            {
                // On a false result the form stays open and no message is shown.
                if (await _db.DeleteMovementOrderAsync(OrderId))
                    SimpleMessenger.Send("NavigateToAllOrders");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally { IsBusy = false; }
        }

        private async void ExecutePrint()
        {
            try
            {
                var list = new List<MovementOrderPrintModel>();
                // The print data is fetched on the calling thread. If it is null, the PDF is
                // generated from an empty list.
                var data = _db.GetMovementOrderForPrint(OrderId);
                if (data != null) list.Add(data);
                if (await PrintService.ShowPdfPreviewAndPrint(InvoicePdfGenerator.PrintMoveOrder(list), " إذن النقل"))
                {
                    // The print copy is recorded only when the preview reports a completed print;
                    // after that the view returns to the order list.
                    _db.UpdateMoveOrderPrintCopy(OrderId);
                    IsBusy = true;
                    try
                    {
                        SimpleMessenger.Send("NavigateToAllOrders");
                    }
                    finally { IsBusy = false; }
                }
            }
            catch (Exception ex) { ErrorToast.Show("خطأ أثناء الطباعة: " + ex.Message); }
        }

        private MovementOrder MapToModel() => new MovementOrder
        {
            SellerId = Convert.ToInt32(_currentUser.seller_Id),
            ToSailpointId = SelectedSailpointId ?? 0,
            CarNo = CarNo,
            TrailerNo = TrailerNo,
            OrderNote = OrderNote,
            Lines = OrderLines.ToList()
        };

        private void ResetEntryInputs()
        {
            Quantity = string.Empty;
            SelectedProductId = null;
            SelectedUnitId = null;
            OnPropertyChanged(nameof(Quantity));
        }

        private bool ValidateLine(out decimal qty)
        {
            qty = 0;
            // Fails on a missing product or unit, on text that `decimal.TryParse` cannot read, or
            // on a value of zero or less. For example, "abc", "0" and "-2" are all rejected, and
            // `qty` is then 0.
            if (SelectedProductId == null || SelectedUnitId == null || !decimal.TryParse(Quantity, out qty) || qty <= 0)
            {
                ValidationErrorDialog.Show(new List<string> { "يرجى التحقق من بيانات المنتج والكمية" });
                return false;
            }
            return true;
        }

        private bool IsFormValid()
        {
            // Every failed check is collected so the dialog lists all problems at once. The
            // trailer number and note are optional.
            var errors = new List<string>();
            if (SelectedSailpointId == null) errors.Add("يرجى اختيار نقطة البيع");
            if (string.IsNullOrEmpty(CarNo)) errors.Add("يرجى إدخال رقم السيارة");
            if (!OrderLines.Any()) errors.Add("يجب إضافة منتج واحد على الأقل");

            if (errors.Any()) { ValidationErrorDialog.Show(errors); return false; }
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
