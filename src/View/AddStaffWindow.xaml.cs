/*
 * A WPF dialog that creates a staff user under one seller, or edits or deletes an existing one.
 * The constructor that is called picks the mode: add mode hides the update, delete and request
 * buttons, while edit mode reloads the user from the database, fills the form and swaps Save for
 * Update. Save and Update first run IsFormValid, which collects every problem into one dialog.
 * They then check on a background task that the login name is free before writing. Each successful
 * action sets DialogResult to true and closes the window, and the loading overlay is hidden in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class AddStaffWindow : Window, IDataErrorInfo
    {
        /// <summary>
        /// Role lookup rows from the most recent load, bound to ComboRole; edit mode loads a wider
        /// set than add mode.
        /// </summary>
        private List<LookupItem> _allRoles;
        /// <summary>
        /// Set only by the constructors; it makes the password optional in IsFormValid and is
        /// passed to IsLoginNameExists.
        /// </summary>
        private bool _isEditMode = false;
        /// <summary>
        /// Null in add mode; in edit mode FillData replaces it with a fresh database copy, which
        /// BtnUpdate_Click then overwrites field by field.
        /// </summary>
        private StaffUser _existingUser;
        private int _sellerId;
        private readonly DatabaseService _db = new DatabaseService();
        private string seller_Id;

        /// <summary>
        /// Add mode: only the Save path is offered.
        /// </summary>
        public AddStaffWindow(int sellerId)
        {
            InitializeComponent();

            _sellerId = sellerId;

            // إعدادات الإضافة
            _isEditMode = false;
            // These actions need an existing user, so they are hidden when creating one.
            BtnDelete.Visibility = Visibility.Collapsed;
            BtnUpdate.Visibility = Visibility.Collapsed;
            BtnRequest.Visibility = Visibility.Collapsed;
            LoadDropdowns();
            LoadSailpoints();
        }

        /// <summary>
        /// Order matters: ItemsSource must be set before FillData assigns SelectedValue, or the
        /// selections have nothing to match. SwitchToEditUI reads the ID refreshed by FillData. If
        /// FillData throws, the exception leaves this constructor and the window is never shown.
        /// </summary>
        public AddStaffWindow(int sellerId, StaffUser user) // للتعديل
        {
            InitializeComponent();
            _sellerId = sellerId;
            _existingUser = user;
            _isEditMode = true;

            LoadDropdownsforEdit();
            LoadSailpoints();
            FillData();
            SwitchToEditUI();
        }

        /// <summary>
        /// Add mode offers only the invoice_issuer role. If loading fails, the message is shown and
        /// the combo stays empty, so validation later reports the role as missing.
        /// </summary>
        private void LoadDropdowns()
        {
            try
            {
                string sql = "SELECT role_name_ar, id FROM tel_user_role WHERE role_name IN ('invoice_issuer')";
                _allRoles = _db.FetchLookup(sql);
                ComboRole.ItemsSource = _allRoles;
                // The lookup items expose D as their display text and R as their value.
                ComboRole.DisplayMemberPath = "D";
                ComboRole.SelectedValuePath = "R";
            }


            catch (Exception ex) { MessageBox.Show("خطأ في تحميل الصلاحيات: " + ex.Message); }
        }

        /// <summary>
        /// Also loads seller_admin so an existing admin's role can be displayed; SwitchToEditUI
        /// disables the combo, so the role cannot be changed from this window.
        /// </summary>
        private void LoadDropdownsforEdit()
        {
            try
            {

                string sql = "SELECT role_name_ar, id FROM tel_user_role WHERE role_name IN ('invoice_issuer','seller_admin')";

                _allRoles = _db.FetchLookup(sql);
                ComboRole.ItemsSource = _allRoles;
                ComboRole.DisplayMemberPath = "D";
                ComboRole.SelectedValuePath = "R";
            }


            catch (Exception ex) { MessageBox.Show("خطأ في تحميل الصلاحيات: " + ex.Message); }
        }
        /// <summary>
        /// Only sale points of the current seller are offered. On failure ItemsSource is cleared,
        /// so IsFormValid rejects the empty selection.
        /// </summary>
        private void LoadSailpoints()
        {
            try
            {
                var list = _db.GetSailpointsBySeller(_sellerId);
                ComboSailpoint.ItemsSource = list;
                ComboSailpoint.DisplayMemberPath = "NameAr";
                ComboSailpoint.SelectedValuePath = "Id";
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في تحميل نقاط البيع: " + ex.Message);
                ComboSailpoint.ItemsSource = null;
            }
        }

        private void FillData()
        {
            // Reloads by ID instead of trusting the object handed in, so the form shows current
            // data.
            StaffUser freshUser = _db.GetStaffById(_existingUser.ID);

            // Refuses to edit a user that no longer exists or belongs to a different seller than
            // the one this window was opened for.
            if (freshUser == null || freshUser.SELLER_ID != _sellerId)
            {
                throw new InvalidOperationException(
                    "المستخدم غير موجود ضمن هذا البائع."
                );
            }
            _existingUser = freshUser;
            TxtFullName.Text = _existingUser.FULL_NAME;
            TxtLoginName.Text = _existingUser.LOGIN_NAME;
            TxtEmail.Text = _existingUser.EMAIL;
            TxtPhone.Text = _existingUser.PHONE;
            // The role ID is assigned as text; save and update parse the selected value back with
            // int.Parse.
            ComboRole.SelectedValue = _existingUser.TEL_ROLE_ID.ToString();
            ComboSailpoint.SelectedValue = _existingUser.SP_ID;
            // Status items carry their code in Tag. If no Tag equals STATUS, the combo keeps
            // whatever selection the markup gives it.
            foreach (ComboBoxItem item in ComboStatus.Items)
            {
                if (item.Tag?.ToString() == _existingUser.STATUS)
                {
                    ComboStatus.SelectedItem = item; break;
                } 
            }
            // Left blank so that an untouched password field in edit mode skips all password
            // checks.
            TxtPassword.Password = "";

        }

        private void SwitchToEditUI()
        {
            BtnSave.Visibility = Visibility.Collapsed;
            BtnUpdate.Visibility = Visibility.Visible;
            ComboRole.IsEnabled = false;

            // A user editing their own account cannot delete it, raise a device request, or change
            // their own status. The login name is locked in both branches.
            if (UserSession.CurrentUser.user_id == _existingUser.ID)
            {
                BtnDelete.Visibility = Visibility.Collapsed;
                BtnRequest.Visibility = Visibility.Collapsed;
                ComboStatus.IsEnabled = false;
                TxtLoginName.IsEnabled = false;
            }
            else
            {
                BtnDelete.Visibility = Visibility.Visible;
                TxtLoginName.IsEnabled = false;
            }

        }

        /// <summary>
        /// Checks every field without stopping at the first failure, highlighting each bad control
        /// and showing all messages together. Highlights are cleared here only for email, phone and
        /// the passwords; combos are cleared in ComboBox_SelectionChanged.
        /// </summary>
        private bool IsFormValid()
        {
            var errors = new List<string>();
            bool isValid = true;
            if (string.IsNullOrWhiteSpace(TxtFullName.Text))
            {
                errors.Add("  يرجى إدخال الاسم الكامل.");
                ValidationUIHandler.HighlightInvalid(TxtFullName);
                isValid = false;
            }
            if (string.IsNullOrWhiteSpace(TxtLoginName.Text))
            {
                errors.Add("  يرجى إدخال اسم الدخول.");
                ValidationUIHandler.HighlightInvalid(TxtLoginName);
                isValid = false;
            }
            if (!_isEditMode && string.IsNullOrWhiteSpace(TxtPassword.Password))
            {
                errors.Add("  يرجى إدخال كلمة المرور.");
                ValidationUIHandler.HighlightInvalid(TxtPassword);
                isValid = false;
            }

            if (ComboRole.SelectedValue == null)
            {
                errors.Add("  يرجى اختيار الصلاحية.");
                ValidationUIHandler.HighlightInvalid(ComboRole);
                isValid = false;
            }
            if (ComboSailpoint.SelectedValue == null)
            {
                errors.Add("يرجى اختيار الموقع / نقطة البيع التابع لها المستخدم.");
                ValidationUIHandler.HighlightInvalid(ComboSailpoint);
                isValid = false;
            }

            if (string.IsNullOrWhiteSpace(TxtEmail.Text))
            {
                errors.Add("يجب إدخال البريد الإلكتروني.");
                ValidationUIHandler.HighlightInvalid(TxtEmail);
                isValid = false;
            }
            else
            {
                string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
                if (string.IsNullOrWhiteSpace(TxtEmail.Text) || !Regex.IsMatch(TxtEmail.Text, pattern))
                {
                    errors.Add("صيغة البريد الإلكتروني غير صحيحة");
                    ValidationUIHandler.HighlightInvalid(TxtEmail);
                    isValid = false;
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(TxtEmail);
                }

            }

            if (string.IsNullOrWhiteSpace(TxtPhone.Text))
            {
                errors.Add("يجب إدخال رقم الهاتف");
                ValidationUIHandler.HighlightInvalid(TxtPhone);
                isValid = false;
            }
            else
            {
                // An optional leading + followed by exactly ten digits: "0591234567" and
                // "+0591234567" pass, while "059-123-4567" and nine digits fail.
                string pattern = @"^\+?[0-9]{10}$";
                if (!Regex.IsMatch(TxtPhone.Text, pattern))
                {
                    errors.Add("تأكد من صحة رقم الهاتف ( 10 خانات)");
                    ValidationUIHandler.HighlightInvalid(TxtPhone);
                    isValid = false;
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(TxtPhone);
                }

            }
            // At least six characters, drawn only from letters, digits and @$!%*?&, with at least
            // one lowercase letter, one uppercase letter, one digit and one of those symbols.
            // "Ab1@xy" passes; "Ab1xyz" (no symbol) and "Ab1@ x" (space) fail.
            string passwordPattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[@$!%*?&])[A-Za-z\d@$!%*?&]{6,}$";

            string password = TxtPassword.Password;
            string confirmPassword = TxtConfirmPassword.Password;

            // In edit mode an empty password means "keep the current one", so the confirmation is
            // not compared either.
            if (_isEditMode && string.IsNullOrWhiteSpace(password))
            {
                // لا تحقق من كلمة المرور، لأن المستخدم لم يرد تغييرها
            }
            else
            {
                if (string.IsNullOrWhiteSpace(password))
                {
                    errors.Add("  كلمة المرور مطلوبة.");
                    ValidationUIHandler.HighlightInvalid(TxtPassword);
                    isValid = false;
                }
                else if (!Regex.IsMatch(password, passwordPattern))
                {
                    errors.Add("  يجب أن تكون كلمة المرور 6 خانات على الأقل، وتحتوي على حرف كبير، حرف صغير، رقم، ورمز خاص (@$!%*?&).");
                    ValidationUIHandler.HighlightInvalid(TxtPassword);
                    isValid = false;
                }
                else if (password != confirmPassword)
                {
                    errors.Add("  كلمة المرور وتأكيدها غير متطابقين.");
                    ValidationUIHandler.HighlightInvalid(TxtConfirmPassword);
                    isValid = false;
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(TxtPassword);
                    ValidationUIHandler.ClearHighlight(TxtConfirmPassword);
                }
            }


            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return isValid;

        }

        /// <summary>
        /// Async void event handler: validate, build the user, check name uniqueness, then insert,
        /// all while the overlay is shown.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var validationErrors = new List<string>();

            if (!IsFormValid()) return;

            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {

                var user = new StaffUser
                {
                    FULL_NAME = TxtFullName.Text,
                    LOGIN_NAME = TxtLoginName.Text,
                    PASSWORD = TxtPassword.Password,
                    EMAIL = TxtEmail.Text,
                    PHONE = TxtPhone.Text,
                    TEL_ROLE_ID = int.Parse(ComboRole.SelectedValue.ToString()),
                    STATUS = (ComboStatus.SelectedItem as ComboBoxItem)?.Tag.ToString() ?? "Y",
                    SELLER_ID = _sellerId,
                    SP_ID = Convert.ToInt32(ComboSailpoint.SelectedValue)

                };

                string pName = TxtLoginName.Text.Trim();
                var db = new DatabaseService();

                // Runs on the thread pool so the window stays responsive; the flag is false here
                // because this is add mode.
                bool exists = await Task.Run(() => db.IsLoginNameExists(pName, _sellerId, _isEditMode));
                if (exists)
                {
                    validationErrors.Add($"اسم الدخول '{pName}' موجود مسبقاً لديك. يرجى اختيار اسم آخر.");
                    ValidationErrorDialog.Show(validationErrors);
                    ValidationUIHandler.HighlightInvalid(TxtLoginName);
                    // Returning inside try still runs finally, so the overlay is hidden.
                    return;
                }

                // If InsertUser returns false, no message is shown and the window stays open.
                bool success = await Task.Run(() => _db.InsertUser(user));
                if (success)
                {
                    SuccessToast.Show("تم الحفظ بنجاح");
                    // Lets the caller of ShowDialog know that data changed.
                    this.DialogResult = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                validationErrors.Add("خطأ أثناء الحفظ: " + ex.Message);
                ValidationErrorDialog.Show(validationErrors);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the form onto _existingUser before the name check. That object is the copy
        /// FillData fetched, so a failed check leaves these edits only in this window.
        /// </summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            var validationErrors = new List<string>();

            if (!IsFormValid()) return;

            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                _existingUser.FULL_NAME = TxtFullName.Text;
                _existingUser.LOGIN_NAME = TxtLoginName.Text;
                _existingUser.EMAIL = TxtEmail.Text;
                _existingUser.PHONE = TxtPhone.Text;
                _existingUser.TEL_ROLE_ID = int.Parse(ComboRole.SelectedValue.ToString());
                _existingUser.SP_ID = Convert.ToInt32(ComboSailpoint.SelectedValue);
                // Becomes null when no status item is selected; there is no default here, unlike
                // in the save path.
                _existingUser.STATUS = (ComboStatus.SelectedItem as ComboBoxItem)?.Tag.ToString();

                // Passed even when empty, which edit-mode validation allows.
                string newPassword = TxtPassword.Password; // خذ القيمة مباشرة

                // 2️⃣ تحقق من اسم الدخول
                string pName = TxtLoginName.Text.Trim();
                int pId = _existingUser.ID;
                var db = new DatabaseService();

                // Unlike the save path, this check also passes the user's own ID.
                bool isnameExists = await Task.Run(() => db.IsLoginNameExists(pName, _sellerId, _isEditMode, pId));
                if (isnameExists)
                {
                    validationErrors.Add($"اسم الدخول '{pName}' موجود مسبقاً لديك. يرجى اختيار اسم آخر.");
                    ValidationErrorDialog.Show(validationErrors);
                    ValidationUIHandler.HighlightInvalid(TxtLoginName);
                    return;
                }

                // 3️⃣ تنفيذ التحديث
                bool success = await Task.Run(() => _db.UpdateUser(_existingUser, newPassword));

                if (success)
                {
                    // When users edit themselves, the session's display name is updated and
                    // OnSessionChanged is raised so other views can refresh.
                    if (UserSession.CurrentUser.user_id == _existingUser.ID)
                    {
                        UserSession.CurrentUser.full_name = _existingUser.FULL_NAME;
                        UserSession.OnSessionChanged();

                    }

                    SuccessToast.Show("تم التعديل بنجاح");

                    this.DialogResult = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                validationErrors.Add("خطأ أثناء التحديث: " + ex.Message);
                ValidationErrorDialog.Show(validationErrors);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Deletes only after confirmation. There is no overlay here, and a false result leaves the
        /// window open.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmDialog.Show("هل أنت متأكد من عملية الحذف؟"))
            {
                if (await Task.Run(() => _db.DeleteUser(_existingUser.ID)))
                {
                    SuccessToast.Show("تم الحذف بنجاح");
                    this.DialogResult = true;
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Closes without setting DialogResult, so ShowDialog returns false to the caller.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// IDataErrorInfo reports no errors, because validation is done imperatively in
        /// IsFormValid.
        /// </summary>
        public string Error => null;
        /// <summary>
        /// Returns null for every property name, so bindings never show an error from here.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                return null;
            }

        }

        /// <summary>
        /// Shared by the combos: picking any item removes the invalid highlight that IsFormValid
        /// applied.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is Control comboBox)
            {
                // نطلب من الهاندلر تنظيف الحدود
                ValidationUIHandler.ClearHighlight(comboBox);
            }
        }

        /// <summary>
        /// Files a request to assign a new device to the user, but only after IsMacExists confirms
        /// that the user currently has an active device. The overlay stays visible while the
        /// confirmation dialog is open.
        /// </summary>
        private async void BtnRequest_Click(object sender, RoutedEventArgs e)
        {
            var validationErrors = new List<string>();

            LoadingOverlay.Visibility = Visibility.Visible;
            try
            {
                var db = new DatabaseService();
                // A false result means the user has no device or the device is inactive, so no
                // request is made.
                bool hasdevice = await Task.Run(() => db.IsMacExists(_existingUser.ID));
                if (hasdevice == false)
                {
                    validationErrors.Add("المستخدم لا يملك جهاز او ان الجهاز غير نشط");
                    ValidationErrorDialog.Show(validationErrors);

                    return;
                }


                if (ConfirmDialog.Show("هل تريد تعيين جهاز جديد لهذا المستخدم؟"))
                {
                    if (await Task.Run(() => _db.InsertDeregistRequest(_existingUser.ID)))
                    {
                        SuccessToast.Show("تم الحفظ بنجاح");
                        // A successful request closes the dialog with DialogResult true, like
                        // save, update and delete.
                        this.DialogResult = true;
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                validationErrors.Add("خطأ أثناء الحفظ: " + ex.Message);
                ValidationErrorDialog.Show(validationErrors);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }
}
