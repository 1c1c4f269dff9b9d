/*
 * Code-behind for a dialog that adds, edits or deletes one seller's product together with its
 * per-currency prices. In add mode only Save is shown; in edit mode the product is copied into the
 * form and the Update and Delete buttons replace Save. Dropdown lists are loaded synchronously in
 * the constructor, while price rows load asynchronously once the window raises Loaded. Save,
 * update and delete run their database calls on a background task between SetBusy(true) and
 * SetBusy(false), and the Closing handler refuses to close the window while that flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.Helpers;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace taxpayer_terminal.View
{
    public partial class AddServiceWindow : Window, System.ComponentModel.IDataErrorInfo
    {
        private int _sellerId;
        /// <summary>
        /// True while a save or delete is running; it blocks repeat clicks and cancels window
        /// closing.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// True when the loaded price rows contain at most one local-currency row.
        /// </summary>
        private bool _pricesLoaded;
        private List<ProductPriceInput> _priceRows = new();
        private readonly DatabaseService _db = new();
        /// <summary>
        /// Set only while FillData copies a stored product into the controls, so
        /// TxtMainCategory_SelectionChanged keeps the stored unit instead of forcing "1".
        /// </summary>
        private bool _isLoading;
        private TelProduct? _existingProduct;
        private List<LookupItem> _allCatTypes;
        private bool _isEditMode = false;
        /// <summary>
        /// IDataErrorInfo is answered with empty strings for every column, so bindings never report
        /// an error through it; validation is done by IsFormValid instead.
        /// </summary>
        public string Error => string.Empty;
        public string this[string columnName] => string.Empty;
        private List<LookupItem> _allCategories; private List<LookupItem> _allUnits;

        // وضع الإضافة فقط
        public AddServiceWindow(int sellerId)
        {
            this.InitializeComponent();
            this._sellerId = sellerId;
            this._isEditMode = false;
            this.BtnDelete.Visibility = System.Windows.Visibility.Collapsed;
            this.BtnUpdate.Visibility = System.Windows.Visibility.Collapsed;
            LoadDropdowns();
            this.Loaded += LoadPriceRows;
        }

        // وضع التعديل والحذف
        public AddServiceWindow(int sellerId, TelProduct product)
        {
            this.InitializeComponent();
            this._sellerId = sellerId;
            this._existingProduct = product;
            this._isEditMode = true;

            // Dropdown sources must be filled before FillData, or the SelectedValue assignments
            // there would find no matching items.
            LoadDropdowns();
            FillData();
            SwitchToEditUI();
            this.WindowHeading.Text = "تعديل منتج أو خدمة";
            this.Loaded += LoadPriceRows;
        }

        private void LoadList()
        {
            try
            {
                // The main-category list is fixed in code rather than read from the database;
                // value 2 is the type that locks the unit combo elsewhere in this window.
                _allCatTypes = new List<LookupItem>
                {
                    new LookupItem {R=1, D="سلع"},
                    new LookupItem {R=2, D="خدمات"}
                };
                 this.TxtMainCategory.ItemsSource = _allCatTypes;
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }
        private void SwitchToEditUI()
        {
            this.BtnSave.Visibility = System.Windows.Visibility.Collapsed;
            this.BtnUpdate.Visibility = System.Windows.Visibility.Visible;   // ظهور زر التحديث
            this.BtnDelete.Visibility = System.Windows.Visibility.Visible;   // ظهور زر الحذف
        }
        private void FillData()
        {
            _isLoading = true;
            try
            {
                this.TxtProductName.Text = _existingProduct.PRODUCT_NAME;
                this.TxtLocalName.Text = _existingProduct.LOCAL_NAME;
                this.TxtProductCode.Text = _existingProduct.PRODUCT_CODE;
                this.TxtSpecification.Text = _existingProduct.SPECIFICATION;
                this.TxtDescription.Text = _existingProduct.DESCRIPTION;

                // CAT_TYPE is assigned before the unit, and _isLoading is still true, so a type-2
                // product keeps its own UNIT_ID.
                this.TxtMainCategory.SelectedValue = _existingProduct.CAT_TYPE;
                this.TxtCategory.SelectedValue = _existingProduct.SERVICE_ID;
                this.ComboUnit.SelectedValue = _existingProduct.UNIT_ID;

                if (_existingProduct.CAT_TYPE.ToString() == "2")
                {
                    this.ComboUnit.IsEnabled = false;
                }
            }
            finally
            {
                _isLoading = false;
            }
        }

    private async void LoadPriceRows(object sender, RoutedEventArgs e)
    {
        // In add mode this is null, and the database call is asked for the seller's currency rows
        // without existing prices.
        int? productId = _existingProduct?.ID;
        List<ProductPriceInput> data;
        try
        {
            data = await Task.Run(() => _db.GetProductPriceInputs(_sellerId, productId));
        }
        catch (Exception ex)
        {
            ErrorToast.Show(ex.Message);
            return;
        }

        _priceRows = data;
        // Clearing ItemsSource first forces the list to rebuild even if the same list object were
        // assigned again.
        PriceInputs.ItemsSource = null;
        PriceInputs.ItemsSource = _priceRows;
        // With no local rows, this is true and the later count check in IsFormValid still rejects
        // saving; two or more local rows make it false.
        _pricesLoaded = !_priceRows.Any(x => x.IsLocal) || _priceRows.Count(x => x.IsLocal) == 1;
    }
    /// <summary>
    /// Disables all four buttons and shows the overlay, so no second action can start while one is
    /// awaiting the database.
    /// </summary>
    private void SetBusy(bool value)
    {
        _isBusy = value;
        LoadingOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        bool enabled = !value;
        BtnSave.IsEnabled = enabled;
        BtnUpdate.IsEnabled = enabled;
        BtnDelete.IsEnabled = enabled;
        BtnCancel.IsEnabled = enabled;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        await SaveProduct(false);
    }

    private async Task SaveProduct(bool update)
    {
        // IsFormValid also writes the parsed Price into each row, which the PRICE and prices
        // values below rely on.
        if (_isBusy || !IsFormValid())
        {
            return;
        }

        var product = new TelProduct
        {
            ID = update ? _existingProduct!.ID : 0,
            CAT_TYPE = Convert.ToInt32(TxtMainCategory.SelectedValue),
            SERVICE_ID = Convert.ToInt32(TxtCategory.SelectedValue),
            PRODUCT_NAME = TxtProductName.Text.Trim(),
            LOCAL_NAME = TxtLocalName.Text.Trim(),
            PRODUCT_CODE = TxtProductCode.Text.Trim(),
            PRICE = _priceRows.Single(x => x.IsLocal).Price,
            UNIT_ID = ComboUnit.SelectedValue?.ToString() ?? "",
            SPECIFICATION = TxtSpecification.Text.Trim(),
            DESCRIPTION = TxtDescription.Text.Trim(),
            SELLER_ID = _sellerId,
            STATUS = "Y"
        };

        // Only the currency id and the parsed price go to the database; other row fields are
        // dropped.
        var prices = _priceRows.Select(x => new ProductPriceInput
        {
            CurrencyId = x.CurrencyId,
            Price = x.Price
        }).ToList();

        SetBusy(true);
        bool saved = false;
        try
        {
            // The duplicate-name check runs only when inserting, so an edit may keep its current
            // name.
            if (!update && await Task.Run(() => _db.IsProductNameExists(product.PRODUCT_NAME, _sellerId)))
            {
                ValidationErrorDialog.Show(new List<string> { "اسم المنتج موجود مسبقاً لديك." });
                // The finally block still calls SetBusy(false) on this early return, and saved
                // stays false so the dialog stays open.
                return;
            }

            saved = await Task.Run(() => update
                ? _db.UpdateProductWithPrices(product, prices)
                : _db.InsertProductWithPrices(product, prices));
            if (!saved)
            {
                // A false result is turned into an exception, so the same error dialog reports it
                // as any database failure.
                throw new InvalidOperationException("لم يتم حفظ المنتج.");
            }
        }
        catch (Exception ex)
        {
            ValidationErrorDialog.Show(new List<string> { "خطأ أثناء الحفظ: " + ex.Message });
        }
        finally
        {
            SetBusy(false);
        }

        // The success path runs after SetBusy(false), so Window_Closing no longer cancels the
        // close caused by setting DialogResult.
        if (saved)
        {
            SuccessToast.Show(update ? "تم التعديل بنجاح" : "تم الحفظ بنجاح");
            DialogResult = true;
        }
    }

    private bool IsFormValid()
    {
        List<string> errors = new List<string>();
        bool isValid = true;

       

        // Unlike the product name, a valid category does not clear an earlier highlight here;
        // ComboBox_SelectionChanged resets the border when a value is picked.
        if (TxtCategory.SelectedValue == null)
        {
            errors.Add(" يرجى اختيار التصنيف.");
            Helpers.ValidationUIHandler.HighlightInvalid(TxtCategory);
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(TxtProductName.Text))
        {
            errors.Add(" يرجى إدخال اسم المنتج.");
            Helpers.ValidationUIHandler.HighlightInvalid(TxtProductName);
            isValid = false;
        }
        else Helpers.ValidationUIHandler.ClearHighlight(TxtProductName);

        if (TxtMainCategory.SelectedValue == null)
        {
            errors.Add("يرجى اختيار التصنيف الرئيسي.");
            isValid = false;
        }

        // Saving needs rows loaded and exactly one local row, because the product's main PRICE is
        // taken from that row.
        if (!_pricesLoaded || _priceRows.Count == 0 || _priceRows.Count(x => x.IsLocal) != 1)
        {
            errors.Add("يجب تحميل العملات وتعيين عملة محلية نشطة واحدة للبائع.");
            isValid = false;
        }

        foreach (var row in _priceRows)
        {
            // An empty price is allowed and stored as null, so a currency can be left without a
            // price.
            string raw = (row.PriceText ?? "").Trim();
            if (string.IsNullOrEmpty(raw))
            {
                row.Price = null;
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(raw, @"^[0-9]+(?:\.[0-9]{1,2})?$")
                || !decimal.TryParse(raw, System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var price)
                || price < 0
                || price >= 10000000000000000m)
            {
                errors.Add("أدخل سعراً صحيحاً للعملة " + row.CurrencyCode + " (حتى منزلتين عشريتين).");
                isValid = false;
            }
            else
            {
                row.Price = price;
            }
        }

        if (ComboUnit.SelectedValue == null)
        {
            errors.Add(" يرجى اختيار الوحدة.");
            Helpers.ValidationUIHandler.HighlightInvalid(ComboUnit);
            isValid = false;
        }

        // All collected messages are shown at once in one dialog.
        if (!isValid) ValidationErrorDialog.Show(errors);
        return isValid;
    }





// 4. دالة زر التحديث
private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
{
    await SaveProduct(true);
}

// 5. دالة زر الحذف
private async void BtnDelete_Click(object sender, RoutedEventArgs e)
{
    // Delete is only possible for an existing product and never while another operation runs.
    if (_isBusy || !_isEditMode)
    {
        return;
    }

    if (!ConfirmDialog.Show("هل أنت متأكد من عملية الحذف")) return; // التحقق قبل الحذف

    SetBusy(true);
    bool deleted = false;
    try
    {
        // The delete is keyed by both product id and seller id, so it only affects this seller's
        // row.
        deleted = await Task.Run(() => _db.DeleteSellerProduct(_existingProduct!.ID, _sellerId));
        if (!deleted)
        {
            throw new InvalidOperationException("لم يتم العثور على منتج نشط لهذا البائع.");
        }
    }
    catch (Exception ex)
    {
        ValidationErrorDialog.Show(new List<string> { ex.Message });
    }
    finally
    {
        SetBusy(false);
    }

    if (deleted)
    {
        SuccessToast.Show("تم الحذف بنجاح");
        DialogResult = true;
    }
}

        // Load dropdown lists from database and populate UI controls
        private void LoadDropdowns()
        {
            try
            {
                LoadList();
                // Fetch units
                string unitSql = "SELECT unit_name, id FROM TEL_MEASURING_UNIT where (STATUS = 'Y' and seller_id = :seller_id) or id = 1 order by id asc";
                var unitParams = new List<Oracle.ManagedDataAccess.Client.OracleParameter> { new Oracle.ManagedDataAccess.Client.OracleParameter("seller_id", _sellerId) };
                _allUnits = _db.FetchLookup(unitSql, unitParams);
                ComboUnit.ItemsSource = _allUnits;

                // Fetch categories
                string catSql = "SELECT service_name, id FROM tel_service WHERE seller_id = :seller_id";
                var catParams = new List<Oracle.ManagedDataAccess.Client.OracleParameter> { new Oracle.ManagedDataAccess.Client.OracleParameter("seller_id", _sellerId) };
                _allCategories = _db.FetchLookup(catSql, catParams);
                TxtCategory.ItemsSource = _allCategories;
                // Selecting type 1 here gives add mode a default main category; edit mode
                // overrides it in FillData.
                TxtMainCategory.SelectedValue = 1;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }
        // Filter autocomplete suggestions as the user types into combo edit box
        private void ComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (!(sender is ComboBox comboBox))
            {
                return;
            }

            string filter = comboBox.Text;
            if (comboBox.Name == "TxtCategory")
            {
                // Filter categories by the text typed
                var filteredCategories = _allCategories.Where(x => x.D.Contains(filter)).ToList();
                comboBox.ItemsSource = filteredCategories;
            }
            // Keep drop down open and move caret to end
            comboBox.IsDropDownOpen = true;
            // Replacing ItemsSource can disturb the editable text box, so the caret is put back at
            // the end of the typed text.
            if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is TextBox textBox)
            {
                textBox.CaretIndex = filter.Length;
            }
        }

        // Filter the combo list by the typed text, ignoring case
        private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skipped before the combo is loaded, so filling values during construction does not
            // filter the lists.
            if (!(sender is ComboBox comboBox) || !comboBox.IsLoaded) return;
            string filter = comboBox.Text;
            if (string.IsNullOrEmpty(filter))
            {
                // Restore full list when text is cleared
                comboBox.ItemsSource = comboBox.Name == "TxtCategory" ? _allCategories : _allUnits;
                return;
            }
            // Any combo not named TxtCategory is treated as the unit combo and filtered from
            // _allUnits, case-insensitively.
            var source = comboBox.Name == "TxtCategory" ? _allCategories : _allUnits;
            comboBox.ItemsSource = source.Where(x => x.D.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedValue != null)
            {
                // Once a value is chosen, the combo is returned to a plain light-grey one-pixel
                // border and white background.
                comboBox.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DDD");
                comboBox.BorderThickness = new Thickness(1);
                comboBox.Background = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Reloads the subcategory list for the chosen main type, which replaces _allCategories, so
        /// later text filtering only searches within that type.
        /// </summary>
        private void TxtMainCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TxtMainCategory.SelectedValue == null) return;
            string selectedCat = TxtMainCategory.SelectedValue.ToString();

            // 1. تحديث قائمة التصنيفات الفرعية
            string catSql = "SELECT service_name, id FROM tel_service WHERE seller_id = :seller_id AND CAT_TYPE = :selected_cat";
            var catParams = new List<Oracle.ManagedDataAccess.Client.OracleParameter>
            {
                new Oracle.ManagedDataAccess.Client.OracleParameter("seller_id", _sellerId),
                new Oracle.ManagedDataAccess.Client.OracleParameter("selected_cat", selectedCat)
            };

            _allCategories = _db.FetchLookup(catSql, catParams);
            TxtCategory.ItemsSource = _allCategories;

            // 2. منطق تعطيل الوحدة وتعيين الخيار الافتراضي
            if (selectedCat == "2")
            {
                // Type 2 forces unit "1" and locks the combo, except while FillData is loading,
                // when the stored unit is kept.
                if (!_isLoading) ComboUnit.SelectedValue = "1";
                ComboUnit.IsEnabled = false;
            }
            else ComboUnit.IsEnabled = true;
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close while busy keeps the background save or delete from finishing
            // after its window is gone.
            if (_isBusy)
            {
                e.Cancel = true;
            }
        }
    }
}
