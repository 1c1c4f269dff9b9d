/*
 * Backs a WPF dialog that adds, edits or deletes one seller's product record, with the constructor
 * overload deciding add or edit mode. Both constructors call LoadDropdowns first, which fills the
 * type, category and unit combo boxes and then selects type 1; edit mode then copies the existing
 * product into the fields. TxtMainCategory_SelectionChanged reloads the category list for the
 * chosen type and locks the unit box for type 2, reading the _isLoading flag that FillData sets.
 * Save, Update and Delete each pass IsFormValid or a confirmation first, run the database call
 * through Task.Run, and on success set DialogResult and close.
 */
using Microsoft.Win32;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class AddServiceWindow : Window, IDataErrorInfo
    {
        int _sellerId;
        /// <summary>
        /// True only while FillData is copying a saved product into the controls, so the
        /// type-change handler keeps the saved unit instead of forcing unit "1".
        /// </summary>
        bool _isLoading = false;
        private TelProduct _existingProduct;
        /// <summary>
        /// Two fixed type entries with keys 1 and 2, built in LoadList rather than read from the
        /// database.
        /// </summary>
        private List<LookupItem> _allCatTypes;

        /// <summary>
        /// Shared service used by the lookups and by Update; Save and Delete create their own
        /// DatabaseService instances instead.
        /// </summary>
        private readonly DatabaseService _db = new DatabaseService();
        private bool _isEditMode;
        /// <summary>
        /// Holds the full category list for the current type; the filter handlers assign filtered
        /// copies to ItemsSource and use this list to restore it.
        /// </summary>
        private List<LookupItem> _allCategories;
        private List<LookupItem> _allUnits;

        public AddServiceWindow(int sellerId) // For Add 
        {
            InitializeComponent();
            _sellerId = sellerId;
            _isEditMode = false;
            // Add mode has no stored product to update or delete, so both buttons are collapsed.
            BtnDelete.Visibility = Visibility.Collapsed;
            BtnUpdate.Visibility = Visibility.Collapsed;
            LoadDropdowns();
        }
        public AddServiceWindow(int sellerId, TelProduct product) // For Edit 
        {
            InitializeComponent();
            _sellerId = sellerId;
            _existingProduct = product;
            _isEditMode = true;

            // Dropdowns are loaded before FillData so the SelectedValue assignments there have
            // items to match.
            LoadDropdowns();
            FillData();
            SwitchToEditUI();
        }
        void LoadList()
        {
            try
            {
                _allCatTypes = new List<LookupItem>
                {
                    new LookupItem { R = 1, D = "سلع" },
                    new LookupItem { R = 2, D = "خدمات" }
                };

                // The matching key for SelectedValue comes from the R values 1 and 2 assigned
                // above.
                TxtMainCategory.ItemsSource = _allCatTypes;
            }
            catch (Exception ex) { ErrorToast.Show(ex.Message); }
        }

        private void SwitchToEditUI()
        {
            BtnSave.Visibility = Visibility.Collapsed;       // Hide Save
            BtnUpdate.Visibility = Visibility.Visible;       // Show Update
            BtnDelete.Visibility = Visibility.Visible;       // Show Delete
        }
        private void FillData()
        {
            // The finally block resets the flag even if a property read throws, so later type
            // changes by the user still set the unit.
            _isLoading = true;
            try
            {
                // Standard Text Fields
                TxtProductName.Text = _existingProduct.PRODUCT_NAME;
                TxtLocalName.Text = _existingProduct.LOCAL_NAME;
                TxtProductCode.Text = _existingProduct.PRODUCT_CODE;
                TxtPrice.Text = _existingProduct.PRICE.ToString();
                TxtSpecification.Text = _existingProduct.SPECIFICATION;
                TxtDescription.Text = _existingProduct.DESCRIPTION;

                // Dropdowns: Use SelectedValue to match the ID (value) in your List
                TxtMainCategory.SelectedValue = _existingProduct.CAT_TYPE;
                TxtCategory.SelectedValue = _existingProduct.SERVICE_ID; // Ensure these are match ID
                ComboUnit.SelectedValue = _existingProduct.UNIT_ID;   // Ensure these are match ID
                // Disabled here as well, because the selection handler may not run if the saved
                // type equals the already-selected type 1.
                if (_existingProduct.CAT_TYPE.ToString() == "2")
                {
                    ComboUnit.IsEnabled = false;
                }
            }
            finally
            {
                _isLoading = false;

            }
        }
        async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            List<string> errors = new List<string>();
            // IsFormValid shows its own error dialog, so a failed check just returns without
            // turning on the overlay.
            if (!IsFormValid()) return;
            LoadingOverlay.Visibility = Visibility.Visible;
            this.IsEnabled = false;
            try
            {
                TelProduct newProduct = new TelProduct()
                {
                    CAT_TYPE = Convert.ToInt32(TxtMainCategory.SelectedValue),
                    SERVICE_ID = Convert.ToInt32(TxtCategory.SelectedValue),
                    PRODUCT_NAME = TxtProductName.Text.Trim(),
                    LOCAL_NAME = TxtLocalName.Text.Trim(),
                    PRODUCT_CODE = TxtProductCode.Text.Trim(),
                    PRICE = decimal.Parse(TxtPrice.Text),
                    UNIT_ID = ComboUnit.SelectedValue.ToString(),
                    SPECIFICATION = TxtSpecification.Text.Trim(),
                    DESCRIPTION = TxtDescription.Text.Trim(),
                    SELLER_ID = _sellerId,
                    STATUS = "Y"
                };

                string pName = TxtProductName.Text.Trim(); // Store the name
                DatabaseService db = new DatabaseService();

                // The duplicate-name check runs on a worker thread before the insert. Returning
                // here inside try still runs the finally block, which hides the overlay and
                // re-enables the window.
                if (await Task.Run(() => db.IsProductNameExists(pName, _sellerId)))
                {
                    errors.Add("اسم المنتج '" + pName + "' موجود مسبقاً لديك. يرجى اختيار اسم آخر.");
                    ValidationErrorDialog.Show(errors);
                    ValidationUIHandler.HighlightInvalid(TxtProductName);
                    return;
                }
                // Execute Database Save
                if (await Task.Run(() => db.InsertProduct(newProduct)))
                {

                    SuccessToast.Show("تم الحفظ بنجاح");
                    // The overlay must be hidden before Close, because Window_Closing cancels the
                    // close while it is visible.
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    this.DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في قاعدة البيانات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                this.IsEnabled = true;
            }
        }


        /// <summary>
        /// Collects every failing rule before showing one dialog, so the user sees all problems at
        /// once. The name and price fields are cleared of highlighting when they pass. The category
        /// and unit boxes are cleared by ComboBox_SelectionChanged when a value is picked.
        /// </summary>
        bool IsFormValid()
        {
            List<string> errors = new List<string>();
            bool valid = true;

            // Category
            if (TxtCategory.SelectedValue == null)
            {
                errors.Add(" يرجى اختيار التصنيف.");
                ValidationUIHandler.HighlightInvalid(TxtCategory);
                valid = false;
            }

            // Name
            if (string.IsNullOrWhiteSpace(TxtProductName.Text))
            {
                errors.Add(" يرجى إدخال اسم المنتج.");
                ValidationUIHandler.HighlightInvalid(TxtProductName);
                valid = false;
            }
            else ValidationUIHandler.ClearHighlight(TxtProductName);

            // Price Check
            if (string.IsNullOrWhiteSpace(TxtPrice.Text))
            {
                errors.Add(" يرجى إدخال سعر المنتج او الخدمة.");
                ValidationUIHandler.HighlightInvalid(TxtPrice);
                valid = false;
            }
            else if (!decimal.TryParse(TxtPrice.Text, out decimal priceVal) || priceVal < 0)
            {
                errors.Add("السعر غير صحيح");
                ValidationUIHandler.HighlightInvalid(TxtPrice);
                valid = false;
            }
            else ValidationUIHandler.ClearHighlight(TxtPrice);

            // Unit
            if (ComboUnit.SelectedValue == null)
            {
                errors.Add(" يرجى اختيار الوحدة.");
                ValidationUIHandler.HighlightInvalid(ComboUnit);
                valid = false;
            }

            if (!valid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return valid;
        }
        /// <summary>
        /// Unlike Save and Delete, this does not disable the window.
        /// </summary>
        async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFormValid()) return;
            LoadingOverlay.Visibility = Visibility.Visible;
            try
            {


                // 3. Update the existing object properties
                // Note: We use the SelectedValue which holds the 'R' (ID) of the LookupItem
                _existingProduct.PRODUCT_NAME = TxtProductName.Text;
                _existingProduct.LOCAL_NAME = TxtLocalName.Text;
                _existingProduct.PRODUCT_CODE = TxtProductCode.Text;
                _existingProduct.PRICE = decimal.Parse(TxtPrice.Text);
                _existingProduct.SERVICE_ID = Convert.ToInt32(TxtCategory.SelectedValue);
                _existingProduct.CAT_TYPE = Convert.ToInt32(TxtMainCategory.SelectedValue);
                _existingProduct.UNIT_ID = ComboUnit.SelectedValue.ToString();
                _existingProduct.SPECIFICATION = TxtSpecification.Text;
                _existingProduct.DESCRIPTION = TxtDescription.Text;

                // Ensure the Seller ID is still set (the ID is preserved from FillData)
                _existingProduct.SELLER_ID = _sellerId;

                // 4. Save to Database
                bool success = await Task.Run(() => _db.UpdateProduct(_existingProduct));

                if (success)
                {
                    SuccessToast.Show("تم التعديل بنجاح");
                    // Hidden before Close for the same reason as in Save: Window_Closing blocks
                    // closing while the overlay is visible.
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    this.DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }
        async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only reachable in edit mode, since the add constructor collapses BtnDelete, so
            // _existingProduct is set here.
            if (ConfirmDialog.Show("هل أنت متأكد من عملية الحذف"))
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                this.IsEnabled = false;
                try
                {
                    DatabaseService db = new DatabaseService();

                    // Execute Delete
                    if (await Task.Run(() => db.DeleteProduct(_existingProduct.ID)))
                    {
                        SuccessToast.Show("تم الحذف بنجاح");
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        this.DialogResult = true;
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    this.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Both IDataErrorInfo members return null, so bindings report no errors; all validation
        /// goes through IsFormValid.
        /// </summary>
        public string Error => null;
        public string? this[string columnName] => null;

        void LoadDropdowns()
        {
            try
            {
                LoadList();


                // Lists the seller's active units, and also the row with id 1 regardless of seller
                // or status. That row is what TxtMainCategory_SelectionChanged selects for type 2.
                string sqlUnits = "SELECT unit_name, id FROM TEL_MEASURING_UNIT where (STATUS = 'Y' and seller_id = :seller_id) or id = 1 order by id asc";
                var parameters = new List<OracleParameter>
               {
                new OracleParameter("seller_id", _sellerId)
                 };

                _allUnits = _db.FetchLookup(sqlUnits, parameters);
                ComboUnit.ItemsSource = _allUnits;


                // Loads categories of every type; the selection on the next lines replaces this
                // with a list filtered to type 1 via TxtMainCategory_SelectionChanged.
                string sqlCats = "SELECT service_name, id FROM tel_service WHERE seller_id = :seller_id";
                var parameters1 = new List<OracleParameter>
               {
                new OracleParameter("seller_id", _sellerId)
                 };

                _allCategories = _db.FetchLookup(sqlCats, parameters1);
                 TxtCategory.ItemsSource = _allCategories;

                TxtMainCategory.SelectedValue = 1; 
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// Filtering here applies only to TxtCategory and is case-sensitive, unlike
        /// ComboBox_TextChanged. The dropdown opens for any combo box that raises this event.
        /// </summary>
        private void ComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null) return;

            string filter = cb.Text;

            // 1. Filtering Logic
            if (cb.Name == "TxtCategory")
            {
                var filtered = _allCategories.Where(x => x.D.Contains(filter)).ToList();
                cb.ItemsSource = filtered;
            }

            cb.IsDropDownOpen = true;

            // 2. Caret position:
            // Keep the cursor right at the end of what the user typed.
            TextBox tb = cb.Template.FindName("PART_EditableTextBox", cb) as TextBox;
            if (tb != null)
            {
                tb.CaretIndex = filter.Length;
            }
        }

        private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var cb = sender as ComboBox;
            // Skipped before the control is loaded, when the lists may still be null.
            if (cb == null || !cb.IsLoaded) return;

            string filter = cb.Text;

            if (string.IsNullOrEmpty(filter))
            {
                // Any combo box other than TxtCategory is treated as the unit box, and an empty
                // text restores that box's full list.
                cb.ItemsSource = cb.Name == "TxtCategory" ? _allCategories : _allUnits;
                return;
            }

            var sourceList = (cb.Name == "TxtCategory") ? _allCategories : _allUnits;

            // A case-insensitive substring match; for example "kg" matches an item named "KG Box".
            cb.ItemsSource = sourceList
                .Where(x => x.D.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }


        /// <summary>
        /// The check is made against the text as it would look after the insert. Example: with
        /// "12.5" and the caret at the end, typing "3" gives "12.53" and is allowed, while typing
        /// "." gives "12.5." and is blocked.
        /// </summary>
        private void TxtPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            string newTextPreview = textBox.Text.Insert(textBox.SelectionStart, e.Text);

            // Regex: Optional digits, optional dot, optional digits
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^[0-9]*\.?[0-9]*$");

            // If we allow it, e.Handled = false. If we block it, e.Handled = true.
            e.Handled = !regex.IsMatch(newTextPreview);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Restores the default look whenever a value is selected; clearing the selection leaves
        /// the current styling as it is.
        /// </summary>
        void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if (combo != null && combo.SelectedValue != null)
            {
                // Reset to Default Light Gray border
                combo.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#DDD");
                combo.BorderThickness = new Thickness(1);
                combo.Background = Brushes.White; // Reset background if it was invalid
            }
        }
        private void TxtMainCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null occurs when the selection is cleared; the query needs a type value.
            if (TxtMainCategory.SelectedValue == null) return;

            string selectedCat = TxtMainCategory.SelectedValue.ToString();

            string sqlServices = "SELECT service_name, id FROM tel_service WHERE seller_id = :seller_id AND CAT_TYPE = :selected_cat";
            var parameters = new List<OracleParameter>
    {
        new OracleParameter("seller_id", _sellerId),
        new OracleParameter("selected_cat", selectedCat)
    };

            // Replaces the full category list, so later text filtering works only within the
            // selected type.
            _allCategories = _db.FetchLookup(sqlServices, parameters);
            TxtCategory.ItemsSource = _allCategories;
            // Type 2 forces the unit to "1" and locks the box; in edit mode the saved unit is kept
            // because _isLoading is true.
            if (selectedCat == "2")
            {
                // Only change the unit value if this is NOT the initial load from a saved product
                if (!_isLoading)
                {
                    ComboUnit.SelectedValue = "1";
                }

                ComboUnit.IsEnabled = false;
            }
            else
            {
                ComboUnit.IsEnabled = true;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prevents closing, including from the title bar, while a Save, Update or Delete call
            // is still running behind the overlay.
            if (LoadingOverlay.Visibility == Visibility.Visible)
            {
                e.Cancel = true;
            }
        }
    }
}
