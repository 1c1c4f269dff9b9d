/*
 * A window that sets a new password for the signed-in user, identified by UserSession.UserId,
 * after checking that the new password is not blank and that the confirmation box matches it.
 */
using System.Windows;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace taxpayer_terminal.View; 

public partial class ChangePasswordWindow : Window
{
    public ChangePasswordWindow()
    {
        InitializeComponent();
    }

    private async void BtnChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var errors = new List<string>();
        DatabaseService db=new DatabaseService();
        string newPass = TxtNewPassword.Password;

        // 1. التحقق من كلمة المرور الجديدة (إلزامي)
        if (string.IsNullOrWhiteSpace(newPass))
        {
            // Only the first failing check is reported; a blank password is flagged without
            // comparing the confirmation.
            errors.Add("  كلمة المرور مطلوبة.");
            ValidationUIHandler.HighlightInvalid(TxtNewPassword);
        }
        // 2. التحقق من التطابق
        else if (newPass != TxtConfirmPassword.Password)
        {
            errors.Add("  كلمة المرور وتأكيدها غير متطابقين.");
            ValidationUIHandler.HighlightInvalid(TxtConfirmPassword);
        }
        else
        {
            ValidationUIHandler.ClearHighlight(TxtNewPassword);
            ValidationUIHandler.ClearHighlight(TxtConfirmPassword);
        }

        // التحقق
        if (errors.Count > 0)
        {
            ValidationErrorDialog.Show(errors);
            return;
        }

        // تنفيذ التغيير في السيرفر
        if (db.ForceSetUserPassword(UserSession.UserId, TxtNewPassword.Password))
        {
            ((UIElement)sender).IsEnabled = false;
            SuccessToast.Show("تم تغيير كلمة المرور بنجاح");
            // The two-second wait keeps the success toast visible before the window closes, and
            // the button was disabled just before so the change cannot be sent twice.
            await Task.Delay(2000);
            // IsVisible is checked because the user may have closed the window during the wait, in
            // which case DialogResult is not set.
            if (IsVisible)
                this.DialogResult = true;
        }
        else
        {
            ErrorToast.Show("حدث خطأ أثناء تغيير كلمة المرور");
        }
    }
}
