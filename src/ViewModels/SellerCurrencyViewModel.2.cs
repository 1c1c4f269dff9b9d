/*
 * Lets the signed-in seller choose which currencies they use. It loads every currency as a
 * SellerCurrencyItem carrying an IsAssigned flag, and the view toggles those flags directly. The
 * constructor starts loading without waiting for it. The save command first requires at least one
 * assigned non-local currency, then saves the whole list and reloads it. IsBusy is true while a
 * load or save runs. AssignedCurrenciesCount is computed on each read but is only announced after
 * a load or save.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.View;
using static taxpayer_terminal.View.ErrorToast;

namespace taxpayer_terminal.ViewModels
{
    /// <summary>
    /// عنصر عملة يحمل الموديل + حالة تخصيصه للبائع الحالي
    /// </summary>
    public class SellerCurrencyItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Only a real change raises PropertyChanged. The view model does not subscribe to this
        /// event, so toggling a row does not refresh AssignedCurrenciesCount.
        /// </summary>
        private bool _isAssigned;
        public Currency Currency { get; set; }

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

    /// <summary>
    /// ViewModel لشاشة تخصيص العملات للبائع.
    /// </summary>
    public class SellerCurrencyViewModel : INotifyPropertyChanged
    {
        private readonly DatabaseService _currencyService;
        /// <summary>
        /// Read from UserSession once at construction; later session changes are not seen by this
        /// instance.
        /// </summary>
        private readonly string _currentSellerId;
        
        private bool _isBusy;
        private ObservableCollection<SellerCurrencyItem> _allCurrencies;


        // ========================================
        // ✅ Constructor
        // ========================================
        public SellerCurrencyViewModel()
        {
            _currencyService = new DatabaseService();
            
            _currentSellerId = UserSession.SellerId;

            // SaveCurrenciesAsync catches its own errors, so the async lambda does not let save
            // failures escape.
            SaveCurrenciesCommand = new RelayCommand(async _ => await SaveCurrenciesAsync());

            // Discarded so the constructor returns at once. AllCurrencies is null until the load
            // finishes, and load errors are reported by LoadDataAsync itself.
            _ = LoadDataAsync();
        }

        // ========================================
        // ✅ الخصائص العامة
        // ========================================
        public ObservableCollection<SellerCurrencyItem> AllCurrencies
        {
            get => _allCurrencies;
            set { _allCurrencies = value; OnPropertyChanged(nameof(AllCurrencies)); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }

        public int AssignedCurrenciesCount
        {
            // Counts the rows whose IsAssigned is set, and gives 0 before the first load. For
            // example, five currencies with two ticked gives 2.
            get => _allCurrencies?.Count(x => x.IsAssigned) ?? 0;
        }

        public ICommand SaveCurrenciesCommand { get; }

        // ========================================
        // ✅ Validation قبل السيف
        // ========================================
        private bool ValidateForeignCurrencySelection()
        {
            var errors = new System.Collections.Generic.List<string>();
            
            // The == true comparison turns a null collection into false, so saving before the load
            // finishes fails validation. For example, with only a local currency ticked,
            // hasForeign is false and the dialog is shown.
            var hasForeign = _allCurrencies?.Any(x => x.IsAssigned && !x.Currency.IsLocal) == true;
            if (!hasForeign)
            {
                errors.Add("يجب اختيار عملة أجنبية واحدة على الأقل.");
            }
            if (errors.Count > 0)
            {
                View.ValidationErrorDialog.Show(errors);
                return false;
            }
            return true;
        }
        
        // ========================================
        // ✅ تحميل البيانات (مع تحديد العملات المخصصة)
        // ========================================
        private async Task LoadDataAsync()
        {
            IsBusy = true;
            try
            {
                // Replaces the whole collection, and the setter notifies the view.
                AllCurrencies = await _currencyService.GetCurrenciesForSellerAsync(_currentSellerId);
                // The count has no setter, so it must be announced by name after new data arrives.
                OnPropertyChanged(nameof(AssignedCurrenciesCount));
            }
            catch (Exception ex)
            {
                ErrorToast.Show($"خطأ أثناء تحميل العملات: {ex.Message}");
            }
            finally
            {
                // Clears the busy flag whether the load succeeded or failed.
                IsBusy = false;
            }
        }

        // ========================================
        // ✅ حفظ العملات المخصصة (مع Validation)
        // ========================================
        private async Task SaveCurrenciesAsync()
        {
            // 🛑 الخطوة 1: فحص الصحة قبل الحفظ
            if (!ValidateForeignCurrencySelection())
                return;
            
            // Validation runs before this, so a rejected save never shows the busy state.
            IsBusy = true;
            try
            {
                // Sends the whole collection, unassigned rows included, each carrying its
                // IsAssigned flag.
                await _currencyService.SaveSellerCurrenciesAsync(_currentSellerId, AllCurrencies);
                SuccessToast.Show("تم الحفظ بنجاح");
                // Reloads from the database so the flags reflect what was saved. The reload's own
                // finally clears IsBusy before this method's finally does.
                await LoadDataAsync();
                OnPropertyChanged(nameof(AssignedCurrenciesCount));
            }
            catch (Exception ex)
            {
                // If the save fails, the success toast and the reload are both skipped.
                ErrorToast.Show(ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
