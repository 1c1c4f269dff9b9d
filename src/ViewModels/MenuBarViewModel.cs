/*
 * Backs the top menu bar. It shows the current user's display name and branch from `UserSession`,
 * and offers logout and a dialog with the user's staff record. The constructor subscribes to
 * `UserSession.SessionChanged`, so the two labels refresh whenever the session data changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.ViewModels
{
    public class MenuBarViewModel : BaseViewModel
    {
        private readonly LoginResponse _userData;
        private StaffUser _currentUser;
        public ICommand LogoutCommand { get; }
        public ICommand StaffInfoCommand { get; }
        public MenuBarViewModel(LoginResponse userData)
        {
            // 1. Tell the UserSession to notify OUR UI whenever info changes
            UserSession.SessionChanged += () =>
            {
                // Re-raises both label properties so bindings re-read the `UserSession` values.
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(BranchName));
            };

            _userData = userData;
            _currentUser = new StaffUser();
            LogoutCommand = new RelayCommand(LogoutExecute);
            StaffInfoCommand = new RelayCommand(OpenStaffInfoExecute);
        }

        /// <summary>
        /// Opens the employee file window for the current user.
        /// </summary>
        private void OpenStaffInfoExecute(object parameter)
        {
            try
            {
                DatabaseService _db = new DatabaseService();

                // Reloads the staff record from the database on each click, replacing the previous
                // `_currentUser`.
                _currentUser = _db.GetStaffById(_userData.user_id);
                // `int.Parse` throws if `seller_Id` is not numeric; that exception is caught below
                // and shown in a message box. If the command parameter is not a `Window`, `Owner`
                // is null.
                AddStaffWindow win = new AddStaffWindow(int.Parse(_userData.seller_Id), _currentUser)
                {
                    Owner = parameter as Window
                };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في فتح ملف المستخدم: " + ex.Message);
            }
        }
        // Helper property to show in the UI
        public string BranchName => UserSession.SellerName ?? "No Branch";
        /// <summary>
        /// When the session has no full name, the fallback text is shown instead.
        /// </summary>
        public string DisplayName => UserSession.FullName ?? "Guest User";
        /// <summary>
        /// Same confirm-then-stop-then-logout sequence as the main shell's logout command.
        /// </summary>
        private void LogoutExecute(object parameter)
        {
            if (ConfirmDialog.Show("هل أنت متأكد من تسجيل الخروج؟"))
            {
                IdleManager.Instance.Stop();
                IdleManager.SafeLogout();
            }
        }
    }
}
