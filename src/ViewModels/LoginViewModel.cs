/*
 * Drives the terminal's sign-in window. It restores a remembered username from application
 * settings, builds a hardware fingerprint from WMI queries, validates the form, and calls
 * DatabaseService.TerminalLogin on a background thread. On success it saves the remember-me
 * choice, fills session state and the current user, starts idle tracking, refreshes the data cache
 * and only then opens the main window. It then either forces a modal password change or closes the
 * login window. A copy command puts the fingerprint on the clipboard with retries and briefly
 * raises a confirmation flag for the view.
 */
namespace taxpayer_terminal.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
    using taxpayer_terminal.Helpers;
    using taxpayer_terminal.Models;
    using taxpayer_terminal.Properties;
    using taxpayer_terminal.Services;
    using taxpayer_terminal.View;
    public class LoginViewModel : INotifyPropertyChanged
    {
        private string _username;

        private string _version;
        private bool _isCopiedMessageOpen;

        private bool _isBusy;
        private bool _isDataBusy;

        public string IsMacAddressVisible { get; set; }
        private bool _rememberMe;
        public string Username
        {
            get => _username;
            set
            {
                _username = value;
                OnPropertyChanged();
            }
        }

        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds the value returned by GetMacAddress: the combined fingerprint, "Not Found" or
        /// "Error". It is sent with every login request and is what the copy command places on the
        /// clipboard.
        /// </summary>
        public string MacAddress { get; set; }

        public ICommand LoginCommand { get; }
        public ICommand CopyMacCommand { get; }

        public bool IsCopiedMessageOpen
        {
            get => _isCopiedMessageOpen;
            set { _isCopiedMessageOpen = value; OnPropertyChanged(); }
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
        public bool IsDataBusy
        {
            get => _isDataBusy;
            set
            {
                _isDataBusy = value;
                OnPropertyChanged();
            }
        }


        public bool RememberMe
        {
            get => _rememberMe;
            set
            {
                _rememberMe = value;
                OnPropertyChanged();
            }
        }

        public LoginViewModel()
        {
            // The username is prefilled only when remember-me was saved as true.
            RememberMe = Settings.Default.RememberMe;
            if (RememberMe)
            {
                Username = Settings.Default.SavedUsername;
            }

            MacAddress = GetMacAddress();
            // The login parameter is used in two ways: cast to PasswordBox to read the password,
            // and cast to FrameworkElement for the FindName lookups in IsFormValid.
            LoginCommand = new RelayCommand(async (param) => await ExecuteLogin(param));
            CopyMacCommand = new RelayCommand(async (param) => await ExecuteCopyMac(param));
            Version = GetLocalVersion();
        }


        public string GetLocalVersion()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return $"version: {version!.Major}.{version.Minor}";
        }

        private bool CanLogin(object parameter)
        {
            var passwordBox = parameter as PasswordBox;
            return !string.IsNullOrWhiteSpace(Username) && passwordBox != null && passwordBox.Password.Length > 0;
        }

        /// <summary>
        /// Concatenates the first BIOS serial, the first baseboard serial and the first processor
        /// id from WMI, in that order. Each query fails independently and then contributes an empty
        /// string, so the result may come from only some sources. An all-empty result returns "Not
        /// Found", and the outer catch returns "Error".
        /// </summary>
        private string GetMacAddress()
        {
            try
            {
                string biosSerial = "";
                string boardSerial = "";
                string cpuId = "";

                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                    {
                        foreach (ManagementObject share in searcher.Get())
                        {
                            biosSerial = share["SerialNumber"]?.ToString() ?? "";
                            // Only the first returned instance is used; break ends the
                            // enumeration.
                            break;
                        }
                    }
                }
                catch { }
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                    {
                        foreach (ManagementObject share in searcher.Get())
                        {
                            boardSerial = share["SerialNumber"]?.ToString() ?? "";
                            break;
                        }
                    }
                }
                catch { }

                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    {
                        foreach (ManagementObject share in searcher.Get())
                        {
                            cpuId = share["ProcessorId"]?.ToString() ?? "";
                            break;
                        }
                    }
                }
                catch { }
                // Trim removes only outer whitespace, so spaces inside a serial remain. The order
                // of the three parts is part of the value, so changing it changes every terminal's
                // fingerprint.
                var combinedFingerprint = (biosSerial + boardSerial + cpuId).Trim();
                return string.IsNullOrEmpty(combinedFingerprint) ? "Not Found" : combinedFingerprint;
            }
            catch
            {
                return "Error";
            }
        }

        /// <summary>
        /// Retries the clipboard write up to 10 times, 100 ms apart, but only for a COMException
        /// carrying that one error code; any other exception propagates. After a successful write
        /// the confirmation flag stays raised for one second.
        /// </summary>
        private async Task ExecuteCopyMac(object parameter)
        {
            if (string.IsNullOrEmpty(MacAddress))
                return;

            const int maxRetries = 10;
            bool success = false;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    Clipboard.SetText(MacAddress);
                    success = true;
                    break;
                }
                catch (System.Runtime.InteropServices.COMException ex) when (ex.ErrorCode == unchecked((int)0x800401D0))
                {
                    // The delay is awaited rather than blocking, so the UI stays responsive
                    // between attempts.
                    await Task.Delay(100);
                }
            }

            if (success)
            {
                IsCopiedMessageOpen = true;
                await Task.Delay(1000);
                IsCopiedMessageOpen = false;
            }
        }

        private async Task ExecuteLogin(object parameter)
        {
            List<string> errors = new List<string>();
            // passwordBox is kept because, after a normal login, it is used to find and close the
            // hosting window.
            var passwordBox = parameter as PasswordBox;
            string password = passwordBox?.Password;

            if (!IsFormValid(parameter))
            {
                return;
            }

            IsBusy = true;

            var dbService = new DatabaseService();
            var result = await Task.Run(() => dbService.TerminalLogin(Username, password, MacAddress));

            // Only an exact "Y" counts as success. Any other value shows the returned message in
            // the validation dialog and clears IsBusy.
            if (result.Success == "Y")
            {
                // The remember-me choice is persisted only after a successful login, and
                // unchecking it also clears the stored username.
                if (RememberMe)
                {
                    Settings.Default.SavedUsername = Username;
                    Settings.Default.RememberMe = true;
                }
                else
                {
                    Settings.Default.SavedUsername = string.Empty;
                    Settings.Default.RememberMe = false;
                }
                Settings.Default.Save();
                
                // This single object becomes UserSession.CurrentUser and is also handed to
                // MainViewModel, so both see the same values.
                var response = new LoginResponse
                {
                    user_id = int.Parse(result.UserId),
                    success = "Y",
                    full_name = result.FullName,
                    seller_name = result.SellerName,
                    role_name = result.RoleName,
                    seller_Id = result.SellerId,
                    user_Id = result.UserId != null ? result.UserId : "USER_TEST_001"

                    ,
                    UserId = result.UserId,
                    InvoiceType = result.InvoiceType,
                    HasCurrency = result.HasCurrency
                };
                
                // IsBusy is cleared before the cache refresh, which is tracked separately through
                // IsDataBusy so the view can show its own state for it.
                IsBusy = false; 
                // The static session fields and the current user are filled before idle tracking
                // starts and before the cache refresh.
                SessionService.UserId = result.UserId;
                SessionService.SellerId = result.SellerId;
                SessionService.InvoiceTpye = result.InvoiceType; 
                UserSession.CurrentUser = response;
                IdleManager.Instance.Start(IdleMode.LoggedIn);

                IsDataBusy = true; 
                // The cache must be loaded before the main window and its view model are created.
                // Refreshed, so the lists are this seller's after another user logged out.
                await DataCacheService.Instance.RefreshAsync();
                IsDataBusy = false;
                var mainWindowInstance = new Main { DataContext = new MainViewModel(response)};
                mainWindowInstance.Show();

                // A ForcePasswordChange value of "0" opens a modal change-password dialog over the
                // main window, which is already shown. A successful change stops idle tracking and
                // logs out; any other dialog result shuts down the application.
                if (result.ForcePasswordChange == "0")
                {
                    var changePassWindow = new ChangePasswordWindow();
                    bool? isPasswordChanged = changePassWindow.ShowDialog();

                    if (isPasswordChanged == true)
                    {
                        SuccessToast.Show("تم تغيير كلمة المرور بنجاح");
                        IdleManager.Instance.Stop();
                        IdleManager.SafeLogout();
                    }
                    else
                    {
                        Application.Current.Shutdown();
                    }
                }
                else
                {
                    // Otherwise the window hosting the password box is closed. If no window is
                    // found, the login window stays open.
                    Window.GetWindow(passwordBox)?.Close();
                }
            }
            else
            {
                errors.Add(result.Message);
                ValidationErrorDialog.Show(errors);
                IsBusy = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Looks up the username and password controls by name inside the parameter. A parameter
        /// that is not a FrameworkElement fails validation without any dialog. Each field is
        /// highlighted or cleared on its own, and all collected messages are shown together in one
        /// dialog.
        /// </summary>
        private bool IsFormValid(object parameter)
        {
            if (parameter is not FrameworkElement mainContainer)
                return false;

            var txtUsername = mainContainer.FindName("UserNameBox") as TextBox;
            var txtPassword = mainContainer.FindName("UserPasswordBox") as PasswordBox;

            List<string> errors = new List<string>();
            bool isValid = true;

            if (string.IsNullOrWhiteSpace(Username))
            {
                errors.Add("يرجى إدخال إسم المستخدم.");
                if (txtUsername != null) ValidationUIHandler.HighlightInvalid(txtUsername);
                isValid = false;
            }
            else
            {
                if (txtUsername != null) ValidationUIHandler.ClearHighlight(txtUsername);
            }

            // A missing password control counts as an empty password, but it cannot be
            // highlighted.
            if (txtPassword == null || string.IsNullOrEmpty(txtPassword.Password))
            {
                errors.Add(" يرجى إدخال كلمة المرور.");
                if (txtPassword != null) ValidationUIHandler.HighlightInvalid(txtPassword);
                isValid = false;
            }
            else
            {
                if (txtPassword != null) ValidationUIHandler.ClearHighlight(txtPassword);
            }

            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return isValid;
        }
    }
}
