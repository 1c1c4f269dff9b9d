/*
 * Holds one item's inputs (quantity, price, tax rate, multi, divi and an integer discount) and
 * exposes its derived figures as getter-only properties computed on every read. TotalAMOUNTs comes
 * from quantity and price, Totaldis is TotalAMOUNT less DisCount, TotalTAX applies the scaled rate
 * to Totaldis, and INVTOTAL is the sum of the last two. ServItem fronts a static collection shared
 * by all instances, while the private RecalculateTotals sums SessionService.ServItem into
 * TotalAMOUNT.
 */
using System.Collections.ObjectModel;
using System.Linq;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using System.ComponentModel;


namespace taxpayer_terminal.ViewModels
{
    public class InvoiceItemViewModel : INotifyPropertyChanged
    {
        private decimal _quantity;
        private decimal _unitPrice;
        private decimal _taxRate;
        private decimal _multi;
        private decimal _divi;
        private decimal _taotalinword;
        private decimal _TotalAMOUNT;
        private decimal _TotalDis;
        private decimal _TotalTAX;
        private decimal _INVTOTAL;
        private int _DisCount;
        private decimal _bptAmount;
        private decimal _stampAmount;
        private decimal _finalAmount;
        private decimal _feesAmount;
        private decimal _tax1PreAmount;

        private readonly InvoiceService _db = new InvoiceService();

        public InvoiceItemViewModel()
        {
        }


        /// <summary>
        /// Static, so every instance reads and writes the same collection; setting ServItem on one
        /// instance raises PropertyChanged only on that instance.
        /// </summary>
        public static ObservableCollection<InvoiceDetail> _ServItem { get; set; } = new ObservableCollection<InvoiceDetail>();

        public ObservableCollection<InvoiceDetail> ServItem
        {
            get => _ServItem;
            set
            {
                _ServItem = value;
                OnPropertyChanged(nameof(ServItem));
            }
        }

        public decimal Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                // Announces TotalAMOUNTs too, so bindings reread it whenever the quantity changes.
                OnPropertyChanged(nameof(Quantity));
                OnPropertyChanged(nameof(TotalAMOUNTs));
            }
        }

        public decimal Price
        {
            get => _unitPrice;
            set
            {
                _unitPrice = value;
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(TotalAMOUNTs));
            }
        }

        public decimal taxRate
        {
            get => _taxRate;
            set
            {
                _taxRate = value;
                OnPropertyChanged(nameof(taxRate));
            }
        }

        public decimal multi
        {
            get => _multi;
            set
            {
                _multi = value;
                OnPropertyChanged(nameof(multi));
            }
        }

        public decimal divi
        {
            get => _divi;
            set
            {
                _divi = value;
                OnPropertyChanged(nameof(divi));
            }
        }

        //انتاول المجموع في حقل قابل التحرير

        public decimal TotalAMOUNT
        {
            get => _TotalAMOUNT;
            set
            {
                _TotalAMOUNT = value;
                OnPropertyChanged(nameof(TotalAMOUNT));
            }
        }

        public int DisCount
        {
            get => _DisCount;
            set
            {
                _DisCount = value;
                OnPropertyChanged(nameof(DisCount));
            }
        }

        private void RecalculateTotals()
        {
            // Sums TotalAMOUNT over SessionService.ServItem, which is a separate collection from
            // _ServItem; an empty list gives 0.
            TotalAMOUNT = SessionService.ServItem.Sum(i => i.TotalAMOUNT);
        }

        public decimal BPTAMOUNT
        {
            get => _bptAmount;
            set { if (_bptAmount != value) { _bptAmount = value; OnPropertyChanged(nameof(BPTAMOUNT)); } }
        }

        public decimal STAMPAMOUNT
        {
            get => _stampAmount;
            set { if (_stampAmount != value) { _stampAmount = value; OnPropertyChanged(nameof(STAMPAMOUNT)); } }
        }

        public decimal FINALAMOUNT
        {
            get => _finalAmount;
            set { if (_finalAmount != value) { _finalAmount = value; OnPropertyChanged(nameof(FINALAMOUNT)); } }
        }

        public decimal FEESAMOUNT
        {
            get => _feesAmount;
            set { if (_feesAmount != value) { _feesAmount = value; OnPropertyChanged(nameof(FEESAMOUNT)); } }
        }

        public decimal TAX1PREAMOUNT
        {
            get => _tax1PreAmount;
            set { if (_tax1PreAmount != value) { _tax1PreAmount = value; OnPropertyChanged(nameof(TAX1PREAMOUNT)); } }
        }
        public decimal TotalAMOUNTs
        {
            // Computed on each read and never stored: quantity 3 at price 40 gives 120.
            get => Quantity * Price;
        }
        public decimal Totaldis
        {
            // Uses the stored TotalAMOUNT, not TotalAMOUNTs, and subtracts DisCount as a flat
            // amount after widening the int to decimal: 200 - 20 = 180.
            get => TotalAMOUNT - DisCount;
        }
        public decimal TotalTAX
        {
            // divi must be nonzero before this or INVTOTAL is read, because it starts at 0 and
            // decimal division by zero throws DivideByZeroException. With Totaldis 180, taxRate
            // 15, multi 1 and divi 1, the tax is 180 * 15 / 100 = 27.
            get => Totaldis * (taxRate * multi / divi) / 100;
        }
        public decimal INVTOTAL
        {
            // Adds the tax to the discounted amount: 27 + 180 = 207 in the example above.
            get =>(TotalTAX+Totaldis);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }


}
