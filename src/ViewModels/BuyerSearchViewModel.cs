/*
 * Holds four text fields for a buyer search, and each setter stores the new value and then raises
 * PropertyChanged with that property's name so that bound views re-read it. The setters notify on
 * every assignment, even when the value is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace taxpayer_terminal.ViewModels
{
    public class BuyerSearchViewModel : INotifyPropertyChanged
    {
        private string _NAT_ID;
        private string _BUYER_NAME;
        private string _BUYER_NAME_EN;
        private string _ADDRESS;


        public string NAT_ID
        {
            get => _NAT_ID;
            set { _NAT_ID = value; OnPropertyChanged(nameof(NAT_ID)); }
        }

        public string BUYER_NAME
        {
            get => _BUYER_NAME;
            set { _BUYER_NAME = value; OnPropertyChanged(nameof(BUYER_NAME)); }
        }

        public string BUYER_NAME_EN
        {
            get => _BUYER_NAME_EN;
            set { _BUYER_NAME_EN = value; OnPropertyChanged(nameof(BUYER_NAME_EN)); }
        }

        public string ADDRESS
        {
            get => _ADDRESS;
            set { _ADDRESS = value; OnPropertyChanged(nameof(ADDRESS)); }
        }

        /// <summary>
        /// Null until a listener subscribes; the null-conditional call below then raises nothing.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The setters pass nameof explicitly, so CallerMemberName fills p only when a caller omits
        /// the argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
