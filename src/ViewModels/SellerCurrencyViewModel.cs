/*
 * Lets the signed-in seller choose which currencies are assigned to them. SellerCurrencyViewModel
 * reads the seller id from the session and, during construction, starts loading the seller's
 * currencies as SellerCurrencyItem rows. SaveCurrenciesCommand saves the whole list, but only when
 * at least one assigned currency is non-local. After a save, the list is reloaded from the
 * database so the rows show what was stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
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
    /// One row of the list, holding a currency and whether it is assigned to the seller. IsAssigned
    /// raises a change only when its value actually changes.
    /// </summary>
    public class SellerCurrencyItem : INotifyPropertyChanged
    {
        public Currency Currency { get; set; }
        private bool _isAssigned;
        public bool IsAssigned
        {
            get => _isAssigned;
            set
            {
                if (_isAssigned != value)
                {
                    _isAssigned = value;
                    OnPropertyChanged(nameof(IsAssigned));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    }
    public class SellerCurrencyViewModel : INotifyPropertyChanged 
    {
         readonly DatabaseService _currencyService;
        private string _currentSellerId;


        public SellerCurrencyViewModel()
        {
            _currencyService = new DatabaseService();
            // The seller id is read once, so a later session change does not retarget this
            // instance.
            _currentSellerId = Helpers.taxpayer_terminal.Helpers.UserSession.SellerId;

            // Attach the command and a simple lambda or method wrapper.
            // Since SaveCurrenciesAsync returns Task<bool>, and ICommand.Execute expects void,
            // we just ignore the return value in the lambda (or adjust SaveCurrenciesAsync signature).
            SaveCurrenciesCommand = new RelayCommand( async _ => await SaveCurrenciesAsync());

            // The load is started without awaiting, so the constructor returns before
            // AllCurrencies is set. LoadDataAsync catches its own exceptions, so the discarded
            // task does not fault.
            _ = LoadDataAsync();
        }
        ObservableCollection<SellerCurrencyItem> _allCurrencies;
        public ObservableCollection<SellerCurrencyItem> AllCurrencies
        {
            get => _allCurrencies;
            set { _allCurrencies = value; OnPropertyChanged(nameof(AllCurrencies)); }
        }

        // --- 3. Relay Command Properties ---

        public ICommand SaveCurrenciesCommand { get; }

        /// <summary>
        /// Save rule: at least one assigned currency must be non-local. A list not loaded yet has
        /// none, so the rule is shown; it shows the error dialog itself.
        /// </summary>
        private bool ValidateForeignCurrencySelection()
        {
            List<string> errorMessage = new();
            bool hasForeignCurrencySelected = _allCurrencies?.Any(x =>
            x.IsAssigned && !x.Currency.IsLocal) == true;

            if (!hasForeignCurrencySelected)
            {
                errorMessage.Add("يجب اختيار عملة أجنبية واحدة على الأقل.");
                ValidationErrorDialog.Show(errorMessage);
                return false;
            }

            return true;
        }
        bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }


        /// <summary>
        /// Computed on each read with no notification of its own. It updates on screen only when
        /// LoadDataAsync or SaveCurrenciesAsync raises it, so toggling an item's IsAssigned alone
        /// does not refresh it. A null list gives 0.
        /// </summary>
        public int AssignedCurrenciesCount
        {
            get { return _allCurrencies?.Count(x => x.IsAssigned) ?? 0; }
        }
        private async Task LoadDataAsync()
        {
            IsBusy = true;

            try
            {
               // Load Assigned Currencies
                AllCurrencies = await _currencyService.GetCurrenciesForSellerAsync(_currentSellerId);
                OnPropertyChanged(nameof(AssignedCurrenciesCount));
            }
            catch (Exception ex)
            {
                // A load error is reported as a toast and leaves the previous list in place.
                ErrorToast.Show("خطأ أثناء تحميل العملات: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
            
        }

        /// <summary>
        /// Validation runs before IsBusy is set, so a rejected save never shows the busy state.
        /// </summary>
        private async Task SaveCurrenciesAsync()
        {
            // 1. Check the UI condition first
            if (!ValidateForeignCurrencySelection())
                return;

            IsBusy = true;
            try
            {
                // The full list, assigned and unassigned rows alike, goes to the service.
                await _currencyService.SaveSellerCurrenciesAsync(_currentSellerId, AllCurrencies);

                // ✅ Success Message
                SuccessToast.Show( "تم الحفظ بنجاح");

                // Reloading replaces the edited rows with the stored ones. LoadDataAsync clears
                // IsBusy in its own finally, so the busy state ends there, before this method's
                // finally sets it false again.
                await LoadDataAsync();
                OnPropertyChanged(nameof(AssignedCurrenciesCount));
            }
            catch (Exception ex)
            {
                // A failed save skips the reload, so the user's unsaved choices stay on screen.
                ErrorToast.Show( ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --- INotifyPropertyChanged Implementation ---

        public event PropertyChangedEventHandler PropertyChanged;

        // Use CallerMemberName so you don't have to type the property name manually
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
    

}
