/*
 * Holds a shared change-notification base with an IsBusy flag and two empty view models that
 * derive from it. It also holds a buyer search view model that raises its own notifications, and
 * plain row and point classes that raise none. Only the classes that raise PropertyChanged update
 * bound views when their values change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace taxpayer_terminal.ViewModels
{
    /// <summary>
    /// قاعدة مشتركة لجميع الـ ViewModels
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        private bool _isBusy;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, the caller's member name is used; the setters below pass nameof
        /// explicitly instead.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
         => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Raises a notification on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }
    }
    public class SettingsViewModel : BaseViewModel
    {
    }
    public class InvoiceRepViewModel : BaseViewModel
    {
    }
    /// <summary>
    /// Does not derive from BaseViewModel, so it has no IsBusy; it implements
    /// INotifyPropertyChanged itself and notifies on every set.
    /// </summary>
    public class BuyerSearchViewModel : INotifyPropertyChanged
    {
        private string _NAT_ID;
        public string NAT_ID
        {
            get => _NAT_ID;
            set { _NAT_ID = value; OnPropertyChanged(nameof(NAT_ID)); }
        }

        private string _BUYER_NAME;
        public string BUYER_NAME
        {
            get => _BUYER_NAME;
            set { _BUYER_NAME = value; OnPropertyChanged(nameof(BUYER_NAME)); }
        }

        private string _BUYER_NAME_EN;
        public string BUYER_NAME_EN
        {
            get => _BUYER_NAME_EN;
            set { _BUYER_NAME_EN = value; OnPropertyChanged(nameof(BUYER_NAME_EN)); }
        }

        private string _ADDRESS;
        public string ADDRESS
        {
            get => _ADDRESS;
            set { _ADDRESS = value; OnPropertyChanged(nameof(ADDRESS)); }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string p = null)
             => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
    /// <summary>
    /// Plain data holders: changing a property after binding does not update the view.
    /// </summary>
    public class BuyerRow
    {
        public string BuyerName { get; set; }
        public double TotalAmount { get; set; }

    }

    public class SoldItemRow
    {
        public string ItemName { get; set; }
        public double Quantity { get; set; }

    }
    public class SalesPoint
    {
        public double PlotValue { get; set; }
        public decimal RealAmount { get; set; }
    }
}
