/*
 * Provides a WPF window that either creates a staff account for a seller or edits, deletes or
 * requests device re-registration for an existing one, depending on which constructor is used.
 * Both constructors fill the role combo from the tel_user_role table. The edit constructor then
 * copies the user's fields into the form and rearranges the buttons. Save and update first run
 * IsFormValid, which gathers every problem into one dialog, then check that the login name is
 * unique and write through DatabaseService on a background task. Successful actions set
 * DialogResult to true and close, so the window must be opened with ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using taxpayer_terminal.Services;
using taxpayer_terminal.Models;

using taxpayer_terminal.Helpers;
namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for AddstaffWindow.xaml
    /// </summary>
    public partial class AddStaffWindow : Window, IDataErrorInfo
    {
        /// <summary>
        /// Shared service for the role lookups and for the insert, update, delete and
        /// device-request calls.
        /// </summary>
        private DatabaseService _db = new DatabaseService();
        private List<LookupItem> _allRoles;
        /// <summary>
        /// Set only by the constructors. When it is true, a blank password passes validation. It is
        /// also passed to the login-name uniqueness check.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Null in add mode. The handlers that read it (update, delete, device request) are reached
        /// only from buttons that the add-mode constructor collapses.
        /// </summary>
        private StaffUser _existingUser;
        /// <summary>
        /// Seller that the staff account belongs to. It is stamped on new users and passed to the
        /// login-name check.
        /// </summary>
        private int _sellerId;
        /// <summary>
        /// Add mode: the update, delete and device-request buttons are hidden, and only the
        /// invoice_issuer role is offered.
        /// </summary>
        public AddStaffWindow(int sellerId)
        {
            InitializeComponent();
            _sellerId = sellerId;
            _isEditMode = false;
            BtnDelete.Visibility = Visibility.Collapsed;
            BtnUpdate.Visibility = Visibility.Collapsed; // تأكد من إخفاء زر التحديث
            BtnRequest.Visibility = Visibility.Collapsed;
            LoadDropdowns();
        }
        /// <summary>
        /// Order matters here. The role list must be loaded before FillData sets
        /// ComboRole.SelectedValue, or there is no item to select. SwitchToEditUI runs last so its
        /// button visibility wins.
        /// </summary>
        public AddStaffWindow(int sellerId, StaffUser user)
        {
            InitializeComponent();
            _sellerId = sellerId;
            _existingUser = user;
            _isEditMode = true;
            LoadDropdownsforEdit();
            FillData();
            SwitchToEditUI();
        }
        /// <summary>
        /// The query lists only invoice_issuer, so new staff can be created with that role alone.
        /// If the query throws, the message is shown and the combo stays empty, so IsFormValid
        /// later rejects the form for a missing role.
        /// </summary>
        private void LoadDropdowns()
        {
            try
            {
                string sql = "SELECT role_name_ar, id FROM tel_user_role WHERE role_name IN ('invoice_issuer')";
              
                _allRoles = _db.FetchLookup(sql, null);

                

                ComboRole.ItemsSource = _allRoles;
                ComboRole.DisplayMemberPath = "D";
                ComboRole.SelectedValuePath = "R";
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في تحميل الصلاحيات: " + ex.Message);
            }
        }
        private void LoadDropdownsforEdit()
        {
            try
            {
                // Editing also lists seller_admin, so an existing seller admin's role can still be
                // shown. The combo is disabled in edit mode, so this list is for display only.
                string sql = "SELECT role_name_ar, id FROM tel_user_role WHERE role_name IN ('invoice_issuer','seller_admin')";

                _allRoles = _db.FetchLookup(sql, null);



                ComboRole.ItemsSource = _allRoles;
                ComboRole.DisplayMemberPath = "D";
                ComboRole.SelectedValuePath = "R";
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في تحميل الصلاحيات: " + ex.Message);
            }
        }

        /// <summary>
        /// Status is chosen by comparing each ComboBoxItem's Content text with STATUS. If none
        /// matches, the selection is left as it was. The password box is cleared so that
        /// IsFormValid skips the password rules unless the user types a new password.
        /// </summary>
        private void FillData()
        {
            TxtFullName.Text = _existingUser.FULL_NAME;
            TxtLoginName.Text = _existingUser.LOGIN_NAME;
            TxtEmail.Text = _existingUser.EMAIL;
            TxtPhone.Text = _existingUser.PHONE;
            ComboRole.SelectedValue = _existingUser.TEL_ROLE_ID.ToString();     // الدور التسلسلي "ROLE_ID"
            foreach (ComboBoxItem item in ComboStatus.Items)
            {
                if (item.Content.ToString() == _existingUser.STATUS)
                {
                    ComboStatus.SelectedItem = item; break;
                }
            }
            TxtPassword.Password = ""; // تركها فارغة لأننا لسنا بحاجة لمعرفتها
            DatabaseService _db = new DatabaseService();
            _db.GetStaffById(_existingUser.ID);
        }

        /// <summary>
        /// In edit mode the role can never be changed through this window, and the login name is
        /// locked in both branches. When the edited account belongs to the signed-in user
        /// (UserSession.CurrentUser.user_id equals the user's ID), delete and device request are
        /// hidden and status is locked, so users cannot remove or deactivate themselves.
        /// </summary>
        private void SwitchToEditUI()
        {
            // إخفاء أزرار الحفظ العامة وإظهار الخاصة بالتعديل
            BtnSave.Visibility = Visibility.Collapsed;
            BtnUpdate.Visibility = Visibility.Visible;

            // تعطيل تغيير الصلاحية
            ComboRole.IsEnabled = false;

            // التحقق من هل هذا المحرر هو المستخدم الحالي نفسه؟
            if (Helpers.UserSession.CurrentUser.user_id == _existingUser.ID)
            {
                // حالة التعديل على النفس:
                BtnDelete.Visibility = Visibility.Collapsed; // إخفاء زر الحذف نهائياً
                BtnRequest.Visibility = Visibility.Collapsed; // إخفاء زر طلب تغيير الجهاز
                ComboStatus.IsEnabled = false;               // منع تغيير الحالة
                TxtLoginName.IsEnabled = false;              // منع تغيير الاسم
            }
            else
            {
                // حالة التعديل على موظف آخر:
                BtnDelete.Visibility = Visibility.Visible;   // إظهار زر الحذف
                TxtLoginName.IsEnabled = false; // منع تغيير اسم الدخول
            }
        }

        /// <summary>
        /// Every check runs even after an earlier one fails, so all messages are collected and
        /// shown together in one ValidationErrorDialog. The method returns true only if no check
        /// set isValid to false.
        /// </summary>
        private bool IsFormValid()
        {
             var errors= new List<string>();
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
            // التحقق من صحة البريد الإلكتروني

            if (string.IsNullOrWhiteSpace(TxtEmail.Text))
            {
                errors.Add("يجب إدخال البريد الإلكتروني.");
                
                ValidationUIHandler.HighlightInvalid(TxtEmail);
                isValid = false; 
            }
            else
            {
                // التعبير العادي للتأكد من صيغة (name@domain.tld)
                string emailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
                if (string.IsNullOrWhiteSpace(TxtEmail.Text) || !Regex.IsMatch(TxtEmail.Text, emailPattern))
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

            // 2. التحقق من رقم الهاتف 
            if (string.IsNullOrWhiteSpace(TxtPhone.Text))
            {
                errors.Add("يجب إدخال رقم الهاتف");
                
                ValidationUIHandler.HighlightInvalid(TxtPhone);
                isValid = false;
            }
            else
            {
                // نمط يسمح بـ 10 أرقام بالضبط أو مع + بادئة
                string phonePattern = @"^\+?[0-9]{10}$";
                // The phone must be exactly ten digits with an optional leading +. For example,
                // 1234567890 and +1234567890 pass, while nine or eleven digits fail.
                if (!Regex.IsMatch(TxtPhone.Text, phonePattern))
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

            // كلمات المرور
            string passwordPattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[@$!%*?&])[A-Za-z\d@$!%*?&]{6,}$";
            // The pattern requires at least six characters, drawn only from letters, digits and
            // @$!%*?&, with at least one lowercase letter, uppercase letter, digit and special
            // character. For example, Abc1@x passes, abc123 fails (no uppercase or special), and
            // Abc1@x# fails because # is outside the allowed set.
            string password = TxtPassword.Password;
            // في وضع التعديل: إذا ترك حقل كلمة المرور فارغاً فلا نتحقق
            if (_isEditMode && string.IsNullOrWhiteSpace(password))
            {
                // تخطي التحقق
            }
            else if (string.IsNullOrWhiteSpace(password))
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
            else if (password != TxtConfirmPassword.Password)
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
            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }
            return isValid;
        }
        /// <summary>
        /// The loading overlay covers the form while saving. The finally block hides it on every
        /// exit, including the early return for a duplicate name.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var errors = new List<string>();
            if (IsFormValid())
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                try
                {
                    var db = new DatabaseService();
                    // SelectedValue is not null here because IsFormValid required a role. A
                    // non-numeric value would throw a FormatException, which the catch reports.
                    // STATUS comes from the selected item's Tag and falls back to Y when nothing
                    // is selected.
                    var user = new StaffUser
                    {
                        FULL_NAME = TxtFullName.Text,
                        LOGIN_NAME = TxtLoginName.Text,
                        PASSWORD = TxtPassword.Password,
                        EMAIL = TxtEmail.Text,
                        PHONE = TxtPhone.Text,
                        TEL_ROLE_ID = int.Parse(ComboRole.SelectedValue.ToString()),
                        STATUS = (ComboStatus.SelectedItem as ComboBoxItem)?.Tag.ToString() ?? "Y",
                        SELLER_ID = _sellerId
                    };
                   
                    // The name is read and trimmed on the UI thread before Task.Run because WPF
                    // controls may only be touched by the thread that created them. Each await
                    // resumes on the UI thread, so the controls can be used again afterward.
                    string pName = TxtLoginName.Text.Trim();
                    bool nameExists = await Task.Run(() => db.IsLoginNameExists(pName, _sellerId, _isEditMode));

                    if (nameExists)
                    {
                        errors.Add($"اسم الدخول '{pName}' موجود مسبقاً لديك. يرجى اختيار اسم آخر.");
                        
                        ValidationErrorDialog.Show(errors);
                       ValidationUIHandler.HighlightInvalid(TxtLoginName);
                        return;
                    }

                    // If InsertUser returns false, no message is shown and the window stays open
                    // for another attempt.
                    if (await Task.Run(() => _db.InsertUser(user)))
                    {
                        SuccessToast.Show("تم الحفظ بنجاح");
                        // Setting DialogResult on a window not opened with ShowDialog throws an
                        // InvalidOperationException, which the catch would report.
                        DialogResult = true; Close();
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"خطأ أثناء الحفظ: {ex.Message}");
                    ValidationErrorDialog.Show(errors);
                }
                finally
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Form values are written into _existingUser before the uniqueness check. Unlike the save
        /// path, the check is also given the user's ID.
        /// </summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            var errors = new List<string>();
            if (!IsFormValid())
                return;
                LoadingOverlay.Visibility = Visibility.Visible;
                try
                {
                    _existingUser.FULL_NAME = TxtFullName.Text;
                    _existingUser.LOGIN_NAME = TxtLoginName.Text;
                    _existingUser.EMAIL = TxtEmail.Text;
                    _existingUser.PHONE = TxtPhone.Text;
                    _existingUser.TEL_ROLE_ID = int.Parse(ComboRole.SelectedValue.ToString());
                    // There is no fallback here, so STATUS becomes null if no status item is
                    // selected.
                    _existingUser.STATUS = (ComboStatus.SelectedItem as ComboBoxItem)?.Tag.ToString();

                    // تحديد كلمة المرور الجديدة
                    string newPassword = TxtPassword.Password;
                    
                    // The password text, possibly empty, is passed as is to UpdateUser with the
                    // user.
                    string pName = TxtLoginName.Text.Trim();
                    int pId = _existingUser.ID;
                    var db = new DatabaseService();
                    bool nameExists = await Task.Run(() => db.IsLoginNameExists(pName, _sellerId, _isEditMode, pId));

                    if (nameExists)
                    {
                        errors.Add($"اسم الدخول '{pName}' موجود مسبقاً لديك. يرجى اختيار اسم آخر.");
                        
                        ValidationErrorDialog.Show(errors);
                       ValidationUIHandler.HighlightInvalid(TxtLoginName);
                        return;
                    }
                    if (await Task.Run(() => _db.UpdateUser(_existingUser, newPassword)))
                    {
                        // When users edit themselves, the session's full name is replaced with the
                        // saved one and UserSession.OnSessionChanged is called.
                        if (Helpers.UserSession.CurrentUser.user_id == _existingUser.ID)
                        {
                            UserSession.CurrentUser.full_name = _existingUser.FULL_NAME;
                            UserSession.OnSessionChanged();

                        }
                        SuccessToast.Show("تم التعديل بنجاح");
                        DialogResult = true; Close();
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"خطأ أثناء التحديث: {ex.Message}");
                    ValidationErrorDialog.Show(errors);
                }
                finally
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                }
            
        }

        /// <summary>
        /// Asks for confirmation, then runs DeleteUser off the UI thread. A false result leaves the
        /// window open with no message.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmDialog.Show("هل أنت متأكد من عملية الحذف؟"))
            {
                if (await Task.Run(() => _db.DeleteUser(_existingUser.ID)))
                {
                    SuccessToast.Show("تم الحذف بنجاح"); DialogResult = true; Close();
                }
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { Close(); }
        /// <summary>
        /// Shared SelectionChanged handler. It removes the invalid highlight from whichever control
        /// raised the event as soon as a value is picked.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is Control cb)
            {
                ValidationUIHandler.ClearHighlight(cb);
            }
        }
        // تنفيذ الواجهة مع Binding (Xaml) - نرجع null لأننا نتحقق يدوياً داخل IsFormValid
        public string Error => null;
        public string this[string columnName] => null;
        /// <summary>
        /// Calls IsMacExists first, so a request can only be filed for a user with a device.
        /// Without one, an error is shown and the finally block hides the overlay. The overlay
        /// stays visible while the confirmation dialog is open. On success, InsertDeregistRequest
        /// records the request and the window closes with DialogResult true.
        /// </summary>
        private async void BtnRequest_Click(object sender, RoutedEventArgs e)
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            var errors = new List<string>();
            try
            {
                var db = new DatabaseService();
                bool isMacExists = await Task.Run(() => db.IsMacExists(_existingUser.ID));
                if (!isMacExists)
                {
                    errors.Add($"المستخدم لا يملك جهاز او ان الجهاز غير نشط");
                    ValidationErrorDialog.Show(errors);
                    return;
                }
                if (ConfirmDialog.Show($"هل تريد تعيين جهاز جديد لهذا المستخدم؟"))
                {
                    if (await Task.Run(() => _db.InsertDeregistRequest(_existingUser.ID)))
                    {
                        SuccessToast.Show("تم الحفظ بنجاح");
                        DialogResult = true; Close();
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add($"خطأ أثناء الحفظ: {ex.Message}");
                ValidationErrorDialog.Show(errors);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
           
        }
    }
}
