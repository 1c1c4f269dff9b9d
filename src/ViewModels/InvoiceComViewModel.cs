/*
 * Holds the state behind an invoice entry screen: buyer details, dates, amounts, tax-category
 * totals and many Visibility flags that show or hide panels, buttons and labels. Most public
 * properties store into a private field and raise PropertyChanged so bound controls refresh, and
 * the upper-case totals and amounts raise it only when the value really changes. The parameterless
 * constructor clears the shared SessionService.ServItem list, stamps the dates, sets the starting
 * panel layout and hooks PagedServItems so that servVisible follows whether it has rows. Private
 * helpers derive Amount from those rows, chain Discount and TaxAmount into the invoice total and
 * its text, and show each tax-category field pair only when its total is positive. A separate
 * allProducts list is paged five rows at a time through two commands.
 */
using Microsoft.VisualBasic;
using Oracle.ManagedDataAccess.Client;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using System.Collections.ObjectModel;
using System.Windows;
using static taxpayer_terminal.Services.SessionService;
using taxpayer_terminal.ViewModels;
using PdfiumViewer;
using Oracle.ManagedDataAccess.Types;
using System.Transactions;
using System.Windows.Forms;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace taxpayer_terminal.ViewModels
{
    public class InvoiceComViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Static, so it is read once when the class is first used; every later instance shares
        /// this moment, and _startDateText is derived from it rather than from each instance's own
        /// creation time.
        /// </summary>
        private static readonly DateTime startTime = DateTime.Now;


        private LoginResponse _userData;
        private ICollectionView _usersView;
        private string _currentSellerId;
        private string _currentUserId;
        private string _currentInvoiceType;
        private int isupate;
        private string _Buyertin;
        private string _invoiceid;
        private string _cdate;
        private string _Showdate;
        private string seller_Id;
        private string userId;
        private string _invo_typeck;
        private string invo_type;
        private string _invno;
        private string _Buyerenname;
        private string _Buyerarname;
        private string _buyertin;
        private string _Note;
        private string _Phone;
        private string _TotalInWord;
        private decimal _Amount;
        private decimal _Payamount;
        private decimal _Taxamount;
        private decimal _Amount1;
        private decimal _Price;
        private decimal _Discount;
        private decimal _DiscountAmount;
        private string _BuyerNatId;
        private decimal _TotalInvoice;
        private decimal _Totaldis;
        private int _isUp;
        /// <summary>
        /// Each instance creates its own InvoiceService; RecalculateTotals passes TotalInvoice to
        /// its GetAmountInWords.
        /// </summary>
        private readonly InvoiceService _service = new InvoiceService();
        private InvoiceDataModel ITEM = new InvoiceDataModel();

        /// <summary>
        /// These ten start Collapsed, which in WPF takes no layout space; show_extar_box switches
        /// each tax-category field and its label between Collapsed and Visible as a pair.
        /// </summary>
        private Visibility _bptVisible = Visibility.Collapsed;
        private Visibility _bptlabVisible = Visibility.Collapsed;
        private Visibility _stVisible = Visibility.Collapsed;
        private Visibility _stlabVisible = Visibility.Collapsed;
        private Visibility _feeVisible = Visibility.Collapsed;
        private Visibility _feelabVisible = Visibility.Collapsed;
        private Visibility _finVisible = Visibility.Collapsed;
        private Visibility _finlabVisible = Visibility.Collapsed;
        private Visibility _preVisible = Visibility.Collapsed;
        private Visibility _prelabVisible = Visibility.Collapsed;
        private bool _isReadOnly;
        private bool _isEntryEnabled;

        /// <summary>
        /// This group starts Hidden instead, so the controls keep their layout space while
        /// invisible; the parameterless constructor turns some of them Visible.
        /// </summary>
        private Visibility _BUPVisibility = Visibility.Hidden;
        private Visibility _BDelVisibility = Visibility.Hidden;
        private Visibility _crdVisible = Visibility.Hidden;
        private Visibility _shdVisible = Visibility.Hidden;
        private Visibility _invVisible = Visibility.Hidden;
        private Visibility _inv1Visible = Visibility.Hidden;
        private Visibility _buyershVisible = Visibility.Hidden;
        private Visibility _servVisible = Visibility.Hidden;
        private Visibility _serv1Visible = Visibility.Hidden;
        private Visibility _crinvoVisible = Visibility.Hidden;
        private Visibility _additemVisible = Visibility.Hidden;
        private Visibility _crinvVisible = Visibility.Hidden;
        private Visibility _prtinvVisible = Visibility.Hidden;
        private Visibility _reprtinvVisible = Visibility.Hidden;
        private Visibility _neginvVisible = Visibility.Hidden;
        private Visibility _caninvVisible = Visibility.Hidden;

        /// <summary>
        /// The buyer tax-number and national-id fields and their labels also start Hidden and keep
        /// their layout space.
        /// </summary>
        private Visibility _BuyerTinLabv = Visibility.Hidden;
        private Visibility _BuyerTinv = Visibility.Hidden;
        private Visibility _BuyerNatLabv = Visibility.Hidden;
        private Visibility _BuyerNatIdv = Visibility.Hidden;

        private decimal _bptTotal;
        private decimal _stampTotal;
        private decimal _finalTotal;
        private decimal _feesTotal;
        private decimal _tax1PreTotal;
        private decimal _bptamount;
        private decimal _stampamount;
        private decimal _finalamount;
        private decimal _feesamount;
        private decimal _tax1Preamount;
        private string _INVOICENO;
        private int _IusseStatus;
        private string its = "1000";
        private int _invoiceId;
        /// <summary>
        /// Holds startTime in yyyy-MM-dd form with no time part; the two parameterised constructors
        /// copy it into SessionService.CreateDate.
        /// </summary>
        private string _startDateText = startTime.ToString("yyyy-MM-dd");
        /// <summary>
        /// Rows that drive Amount and servVisible. The field initializer creates one collection,
        /// and the parameterless constructor replaces it with a fresh one and subscribes to that,
        /// so only that constructor wires UpdateGridVisibility.
        /// </summary>
        private ObservableCollection<InvoiceDetail> PagedServItems = new ObservableCollection<InvoiceDetail>();

        private InvoiceViewModel ViewModel;
        private InvoiceViewModel selecteditem;
        private UpdateInvoiceMessage selecteditem1;

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                _isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
            }
        }
        public bool IsEntryEnabled
        {
            get => _isEntryEnabled;
            set
            {
                _isEntryEnabled = value;
                OnPropertyChanged(nameof(IsEntryEnabled));
            }
        }

        private ObservableCollection<InvoiceDetail> _Products = new ObservableCollection<InvoiceDetail>();
        /// <summary>
        /// Unlike the plain setters elsewhere in this class, the upper-case totals and amounts
        /// compare before storing and raise PropertyChanged only on a real change, so writing the
        /// same value twice does not refresh bindings. Decimal equality ignores scale, so 0 and
        /// 0.00m count as equal.
        /// </summary>
        public decimal BPTTOTAL
        {
            get => _bptTotal;
            set
            {
                if (_bptTotal != value)
                {
                    _bptTotal = value;
                    OnPropertyChanged(nameof(BPTTOTAL));
                }
            }
        }
        /// <summary>
        /// Above zero, show_extar_box shows stVisible and stlabVisible; zero or a negative value
        /// collapses both.
        /// </summary>
        public decimal STAMPTOTAL
        {
            get => _stampTotal;
            set
            {
                if (_stampTotal != value)
                {
                    _stampTotal = value;
                    OnPropertyChanged(nameof(STAMPTOTAL));
                }
            }
        }

        /// <summary>
        /// Above zero, show_extar_box shows finVisible and finlabVisible; otherwise both collapse.
        /// </summary>
        public decimal FINALTOTAL
        {
            get => _finalTotal;
            set
            {
                if (_finalTotal != value)
                {
                    _finalTotal = value;
                    OnPropertyChanged(nameof(FINALTOTAL));
                }
            }
        }

        /// <summary>
        /// Above zero, show_extar_box shows feeVisible and feelabVisible; otherwise both collapse.
        /// </summary>
        public decimal FEESTOTAL
        {
            get => _feesTotal;
            set
            {
                if (_feesTotal != value)
                {
                    _feesTotal = value;
                    OnPropertyChanged(nameof(FEESTOTAL));
                }
            }
        }
        /// <summary>
        /// Above zero, show_extar_box shows preVisible and prelabVisible; otherwise both collapse.
        /// </summary>
        public decimal TAX1PRETOTAL
        {
            get => _tax1PreTotal;
            set
            {
                if (_tax1PreTotal != value)
                {
                    _tax1PreTotal = value;
                    OnPropertyChanged(nameof(TAX1PRETOTAL));
                }
            }
        }
        /// <summary>
        /// Change-guarded like the totals above; no method in this class derives anything from
        /// these amount properties.
        /// </summary>
        public decimal BPTAMOUNT
        {
            get => _bptamount;
            set
            {
                if (_bptamount != value)
                {
                    _bptamount = value;
                    OnPropertyChanged(nameof(BPTAMOUNT));
                }
            }
        }
        public decimal STAMPAMOUNT
        {
            get => _stampamount;
            set
            {
                if (_stampamount != value)
                {
                    _stampamount = value;
                    OnPropertyChanged(nameof(STAMPAMOUNT));
                }
            }
        }

        public decimal FINALAMOUNT
        {
            get => _finalamount;
            set
            {
                if (_finalamount != value)
                {
                    _finalamount = value;
                    OnPropertyChanged(nameof(FINALAMOUNT));
                }
            }
        }

        public decimal FEESAMOUNT
        {
            get => _feesamount;
            set
            {
                if (_feesamount != value)
                {
                    _feesamount = value;
                    OnPropertyChanged(nameof(FEESAMOUNT));
                }
            }
        }
        public decimal TAX1PREAMOUNT
        {
            get => _tax1Preamount;
            set
            {
                if (_tax1Preamount != value)
                {
                    _tax1Preamount = value;
                    OnPropertyChanged(nameof(TAX1PREAMOUNT));
                }
            }
        }

        /// <summary>
        /// Each Visibility setter stores and notifies without comparing, so assigning the current
        /// value still raises PropertyChanged.
        /// </summary>
        public Visibility bptVisible
        {
            get => _bptVisible;
            set
            {
                _bptVisible = value;
                OnPropertyChanged(nameof(bptVisible));
            }
        }

        public Visibility bptlabVisible
        {
            get => _bptlabVisible;
            set
            {
                _bptlabVisible = value;
                OnPropertyChanged(nameof(bptlabVisible));
            }
        }

        public Visibility stVisible
        {
            get => _stVisible;
            set
            {
                _stVisible = value;
                OnPropertyChanged(nameof(stVisible));
            }
        }

        public Visibility stlabVisible
        {
            get => _stlabVisible;
            set
            {
                _stlabVisible = value;
                OnPropertyChanged(nameof(stlabVisible));
            }
        }

        public Visibility feeVisible
        {
            get => _feeVisible;
            set
            {
                _feeVisible = value;
                OnPropertyChanged(nameof(feeVisible));
            }
        }

        public Visibility feelabVisible
        {
            get => _feelabVisible;
            set
            {
                _feelabVisible = value;
                OnPropertyChanged(nameof(feelabVisible));
            }
        }

        public Visibility finVisible
        {
            get => _finVisible;
            set
            {
                _finVisible = value;
                OnPropertyChanged(nameof(finVisible));
            }
        }

        public Visibility finlabVisible
        {
            get => _finlabVisible;
            set
            {
                _finlabVisible = value;
                OnPropertyChanged(nameof(finlabVisible));
            }
        }
        public Visibility preVisible
        {
            get => _preVisible;
            set
            {
                _preVisible = value;
                OnPropertyChanged(nameof(preVisible));
            }
        }
        public Visibility prelabVisible
        {
            get => _prelabVisible;
            set
            {
                _prelabVisible = value;
                OnPropertyChanged(nameof(prelabVisible));
            }
        }

        public Visibility BDelVisibility
        {
            get => _BUPVisibility;
            set
            {
                _BUPVisibility = value;
                OnPropertyChanged(nameof(BDelVisibility));
            }
        }
        public Visibility BUPVisibility
        {
            get => _BDelVisibility;
            set
            {
                _BDelVisibility = value;
                OnPropertyChanged(nameof(BUPVisibility));
            }
        }
        public Visibility crdVisible
        {
            get => _crdVisible;
            set
            {
                _crdVisible = value;
                OnPropertyChanged(nameof(crdVisible));
            }
        }

        public Visibility shdVisible
        {
            get => _shdVisible;
            set
            {
                _shdVisible = value;
                OnPropertyChanged(nameof(shdVisible));
            }
        }
        /// <summary>
        /// The parameterless constructor sets this Visible while inv1Visible stays Hidden.
        /// </summary>
        public Visibility invVisible
        {
            get => _invVisible;
            set
            {
                _invVisible = value;
                OnPropertyChanged(nameof(invVisible));
            }
        }
        public Visibility inv1Visible
        {
            get => _inv1Visible;
            set
            {
                _inv1Visible = value;
                OnPropertyChanged(nameof(inv1Visible));
            }
        }

        public Visibility buyershVisible
        {
            get => _buyershVisible;
            set
            {
                _buyershVisible = value;
                OnPropertyChanged(nameof(buyershVisible));
            }
        }

        /// <summary>
        /// Set Visible by the parameterless constructor and afterwards by UpdateGridVisibility,
        /// which collapses it whenever PagedServItems becomes empty.
        /// </summary>
        public Visibility servVisible
        {
            get => _servVisible;
            set
            {
                _servVisible = value;
                OnPropertyChanged(nameof(servVisible));
            }
        }
        public Visibility serv1Visible
        {
            get => _serv1Visible;
            set
            {
                _serv1Visible = value;
                OnPropertyChanged(nameof(serv1Visible));
            }
        }
        public Visibility crinvoVisible
        {
            get => _crinvoVisible;
            set
            {
                _crinvoVisible = value;
                OnPropertyChanged(nameof(crinvoVisible));
            }
        }
        public Visibility additemVisible
        {
            get => _additemVisible;
            set
            {
                _additemVisible = value;
                OnPropertyChanged(nameof(additemVisible));
            }
        }

        public Visibility crinvVisible
        {
            get => _crinvVisible;
            set
            {
                _crinvVisible = value;
                OnPropertyChanged(nameof(crinvVisible));
            }
        }

        public Visibility prtinvVisible
        {
            get => _prtinvVisible;
            set
            {
                _prtinvVisible = value;
                OnPropertyChanged(nameof(prtinvVisible));
            }
        }

        public Visibility reprtinvVisible
        {
            get => _reprtinvVisible;
            set
            {
                _reprtinvVisible = value;
                OnPropertyChanged(nameof(reprtinvVisible));
            }
        }

        public Visibility neginvVisible
        {
            get => _neginvVisible;
            set
            {
                _neginvVisible = value;
                OnPropertyChanged(nameof(neginvVisible));
            }
        }

        public Visibility caninvVisible
        {
            get => _caninvVisible;
            set
            {
                _caninvVisible = value;
                OnPropertyChanged(nameof(caninvVisible));
            }
        }

        public Visibility BuyerTinLabv
        {
            get => _BuyerTinLabv;
            set
            {
                _BuyerTinLabv = value;
                OnPropertyChanged(nameof(BuyerTinLabv));
            }
        }

        public Visibility BuyerTinv
        {
            get => _BuyerTinv;
            set
            {
                _BuyerTinv = value;
                OnPropertyChanged(nameof(BuyerTinv));
            }
        }

        public Visibility BuyerNatLabv
        {
            get => _BuyerNatLabv;
            set
            {
                _BuyerNatLabv = value;
                OnPropertyChanged(nameof(BuyerNatLabv));
            }
        }

        public Visibility BuyerNatIdv
        {
            get => _BuyerNatIdv;
            set
            {
                _BuyerNatIdv = value;
                OnPropertyChanged(nameof(BuyerNatIdv));
            }
        }

        /// <summary>
        /// The setter swaps the whole collection and notifies so bindings move to the new instance;
        /// adds and removes inside a collection are reported by ObservableCollection itself.
        /// </summary>
        public ObservableCollection<InvoiceDetail> Products
        {
            get => _Products;
            set
            {
                _Products = value;
                OnPropertyChanged(nameof(Products));
            }
        }
        public string INVOICENO
        {
            get => _INVOICENO;
            set
            {
                _INVOICENO = value;
                OnPropertyChanged(nameof(INVOICENO));
            }
        }
        public string invo_typeck
        {
            get => _invo_typeck;
            set
            {
                _invo_typeck = value;
                OnPropertyChanged(nameof(invo_typeck));
            }
        }
        public int isUp
        {
            get => _isUp;
            set
            {
                _isUp = value;
                OnPropertyChanged(nameof(isUp));
            }
        }

        public string Buyertin
        {
            get => _Buyertin;
            set
            {
                _Buyertin = value;
                OnPropertyChanged(nameof(Buyertin));
            }
        }

        public string Buyerenname
        {
            get => _Buyerenname;
            set
            {
                _Buyerenname = value;
                OnPropertyChanged(nameof(Buyerenname));
            }
        }

        public string Buyerarname
        {
            get => _Buyerarname;
            set
            {
                _Buyerarname = value;
                OnPropertyChanged(nameof(Buyerarname));
            }
        }

        /// <summary>
        /// The parameterless constructor stamps this in yyyy-MM-dd HH:mm:ss form, while ShowDate
        /// keeps only the date part.
        /// </summary>
        public string CreateDate
        {
            get => _cdate;
            set
            {
                _cdate = value;
                OnPropertyChanged(nameof(CreateDate));
            }
        }
        public string ShowDate
        {
            get => _Showdate;
            set
            {
                _Showdate = value;
                OnPropertyChanged(nameof(ShowDate));
            }
        }

        /// <summary>
        /// Overwritten by CalculateAmountFromProducts and read by RecalculateTotals as its starting
        /// point, so Amount must be current before the totals are recomputed.
        /// </summary>
        public decimal Amount
        {
            get => _Amount;
            set
            {
                _Amount = value;
                OnPropertyChanged(nameof(Amount));
            }
        }
        public decimal Payamount
        {
            get => _Payamount;
            set
            {
                _Payamount = value;
                OnPropertyChanged(nameof(Payamount));
            }
        }
        public decimal Amount1
        {
            get => _Amount1;
            set
            {
                _Amount1 = value;
                OnPropertyChanged(nameof(Amount1));
            }
        }
        /// <summary>
        /// Added after the discount in RecalculateTotals; nothing in this class computes it from a
        /// rate.
        /// </summary>
        public decimal TaxAmount
        {
            get => _Taxamount;
            set
            {
                _Taxamount = value;
                OnPropertyChanged(nameof(TaxAmount));
            }
        }

        public string Phone
        {
            get => _Phone;
            set
            {
                _Phone = value;
                OnPropertyChanged(nameof(Phone));
            }
        }
        public string Note
        {
            get => _Note;
            set
            {
                _Note = value;
                OnPropertyChanged(nameof(Note));
            }
        }

        /// <summary>
        /// Subtracted as a flat amount, not a percentage, in RecalculateTotals.
        /// </summary>
        public decimal Discount
        {
            get => _Discount;
            set
            {
                _Discount = value;
                OnPropertyChanged(nameof(Discount));
            }
        }

        public decimal Totaldis
        {
            get => _Totaldis;
            set
            {
                _Totaldis = value;
                OnPropertyChanged(nameof(Totaldis));
            }
        }
        /// <summary>
        /// Amount less Discount plus TaxAmount, written by RecalculateTotals.
        /// </summary>
        public decimal TotalInvoice
        {
            get => _TotalInvoice;
            set
            {
                _TotalInvoice = value;
                OnPropertyChanged(nameof(TotalInvoice));
            }
        }
        public string BuyerNatId
        {
            get => _BuyerNatId;
            set
            {
                _BuyerNatId = value;
                OnPropertyChanged(nameof(BuyerNatId));
            }
        }

        /// <summary>
        /// Holds the GetAmountInWords result for TotalInvoice and is refreshed only when
        /// RecalculateTotals runs.
        /// </summary>
        public string TotalInWord
        {
            get => _TotalInWord;
            set
            {
                _TotalInWord = value;
                OnPropertyChanged(nameof(TotalInWord));
            }
        }

        public int IusseStatus
        {
            get => _IusseStatus;
            set
            {
                _IusseStatus = value;
                OnPropertyChanged(nameof(IusseStatus));
            }
        }

        /// <summary>
        /// null! only silences nullable warnings; the property holds null at runtime until
        /// something assigns it.
        /// </summary>
        public string INVOICE_NO { get; set; } = null!;
        public string INVOICE_NO2 { get; set; } = null!;

        public TelInvoice? Invoice { get; }
        public ICommand SaveItemCommand { get; }
        public int TAX_AMOUNT { get; private set; }

        public ICommand EditInvoiceCommand { get; }
        public ICommand NewInvoiceCommand { get; }


        /// <summary>
        /// Clears the session-wide SessionService.ServItem first, so any items already in that
        /// shared list are gone before this invoice starts.
        /// </summary>
        public InvoiceComViewModel()
        {
            SessionService.ServItem.Clear();
            // Both dates come from separate DateTime.Now reads; CreateDate keeps the time and
            // ShowDate only the date.
            CreateDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            ShowDate = DateTime.Now.ToString("yyyy-MM-dd");
            BDelVisibility = Visibility.Hidden;
            BUPVisibility = Visibility.Hidden;
            // invVisible, serv1Visible, servVisible, additemVisible, buyershVisible and
            // crinvoVisible start Visible, and the rest of this block stays Hidden.
            invVisible = Visibility.Visible;
            inv1Visible = Visibility.Hidden;
            serv1Visible = Visibility.Visible;
            servVisible = Visibility.Visible;
            additemVisible = Visibility.Visible;
            buyershVisible = Visibility.Visible;
            crinvoVisible = Visibility.Visible;
            caninvVisible = Visibility.Hidden;
            reprtinvVisible = Visibility.Hidden;
            neginvVisible = Visibility.Hidden;
            prtinvVisible = Visibility.Hidden;
            // These values equal the field defaults, so the change-guarded setters raise no
            // PropertyChanged here. show_extar_box is not called, so the tax-category pairs keep
            // their Collapsed defaults.
            BPTTOTAL = 0.00m;
            STAMPTOTAL = 0.00m;
            FINALTOTAL = 0.00m;
            FEESTOTAL = 0.00m;
            TAX1PRETOTAL = 0.00m;
            // Replaces the collection from the field initializer and then subscribes, so any add,
            // remove or clear on the new collection reruns UpdateGridVisibility. The subscription
            // comes after servVisible was set Visible above, so that value stands until the first
            // change.
            PagedServItems = new ObservableCollection<InvoiceDetail>();
            PagedServItems.CollectionChanged += (s, e) => UpdateGridVisibility();
        }
        /// <summary>
        /// Sets SessionService.CreateDate to the date-only _startDateText. Every other member keeps
        /// its field initializer, so the Hidden and Collapsed defaults apply and PagedServItems has
        /// no change handler.
        /// </summary>
        public InvoiceComViewModel(string s, string u, string tp, string ob, string ivn)
        {
            SessionService.CreateDate = _startDateText;
        }


        private void ExecuteEditInvoice(TelInvoice telInvoice)
        {
            INVOICE_NO = string.Empty;
        }
        public int InvoiceId
        {
            get => _invoiceId;
            set
            {
                _invoiceId = value;
                OnPropertyChanged(nameof(InvoiceId));
            }
        }

        public ICommand ProcessRequestCommand { get; }


        /// <summary>
        /// Like the other parameterised constructor, it only copies _startDateText into
        /// SessionService.CreateDate.
        /// </summary>
        public InvoiceComViewModel(string se, string in_tp, TelInvoice invD, int id, bool up)
        {
            SessionService.CreateDate = _startDateText;
        }


        private ObservableCollection<InvoiceDetail> _allProducts = new ObservableCollection<InvoiceDetail>();
        private ObservableCollection<InvoiceDetail> _pagedProducts = new ObservableCollection<InvoiceDetail>();
        private Visibility _gridVisibility = Visibility.Collapsed;


        /// <summary>
        /// Page numbers are one-based with five rows per page; UpdatePagedItems, PageInfo and both
        /// page commands derive their offsets and limits from these two fields.
        /// </summary>
        private int _currentPage = 1;
        private int _itemsPerPage = 5;


        /// <summary>
        /// Starts Collapsed and no method in this class changes it; UpdateGridVisibility drives
        /// servVisible instead.
        /// </summary>
        public Visibility GridVisibility
        {
            get => _gridVisibility;
            set
            {
                _gridVisibility = value;
                OnPropertyChanged(nameof(GridVisibility));
            }
        }
        public ObservableCollection<InvoiceDetail> allProducts
        {
            get => _allProducts;
            set
            {
                _allProducts = value;
                OnPropertyChanged(nameof(allProducts));
            }
        }
        public ObservableCollection<InvoiceDetail> PagedProducts
        {
            get => _pagedProducts;
            set
            {
                _pagedProducts = value;
                OnPropertyChanged(nameof(PagedProducts));
            }
        }


        /// <summary>
        /// Also raises PageInfo, since that text is computed from CurrentPage and has no field of
        /// its own.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
                OnPropertyChanged(nameof(PageInfo));
            }
        }


        /// <summary>
        /// Page count is the row count divided by five, rounded up, with a floor of one: 12 rows
        /// give ceil(2.4) = 3 and "1 / 3", and 0 rows give "1 / 1" rather than "1 / 0".
        /// </summary>
        public string PageInfo => $"{CurrentPage} / {Math.Max(1, (int)Math.Ceiling((double)_allProducts.Count / _itemsPerPage))}";

        private void UpdatePagedItems()
        {
            // Slices _allProducts by offset: page 3 skips (3 - 1) * 5 = 10 rows and takes up to 5,
            // so 12 rows leave 2. Assigning a new collection to PagedProducts raises
            // PropertyChanged so the grid rebinds.
            var pagedItems = _allProducts.Skip((CurrentPage - 1) * _itemsPerPage).Take(_itemsPerPage).ToList();

            PagedProducts = new ObservableCollection<InvoiceDetail>(pagedItems);
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommand; the lambda reads the current page
        /// and row count only when it runs, so every instance behaves the same.
        /// </summary>
        public ICommand NextPageCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    // Advances only while the current page is below the rounded-up page count:
                    // with 12 rows the limit is 3, and with 0 rows the count is 0 so nothing
                    // moves. CurrentPage changes first so that UpdatePagedItems slices the new
                    // page.
                    if (CurrentPage < Math.Ceiling((double)_allProducts.Count / _itemsPerPage))
                    {
                        CurrentPage++;
                        UpdatePagedItems();
                    }
                });
            }
        }


        public ICommand PreviousPageCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    // Stops at page 1, so the Skip offset never goes negative.
                    if (CurrentPage > 1)
                    {
                        CurrentPage--;
                        UpdatePagedItems();
                    }
                });
            }
        }
        private void UpdateGridVisibility()
        {
            // Collapses the service grid when PagedServItems is null or empty and shows it
            // otherwise; a null collection is treated like an empty one.
            servVisible = PagedServItems != null && PagedServItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CalculateAmountFromProducts()
        {
            // Sums AMOUNT over PagedServItems, and an empty collection yields 0. It sets only
            // Amount, so RecalculateTotals must run afterwards for the totals to follow.
            Amount = PagedServItems.Sum(p => p.AMOUNT);
        }
        private void RecalculateTotals()
        {
            // Order matters: Totaldis must be set before TotalInvoice reads it, and TotalInWord
            // comes last. For example, Amount 100, Discount 10 and TaxAmount 13.50 give Totaldis
            // 90 and TotalInvoice 103.50, and the GetAmountInWords result for that becomes
            // TotalInWord.
            Totaldis = Amount - Discount;
            TotalInvoice = Totaldis + TaxAmount;
            TotalInWord = _service.GetAmountInWords(TotalInvoice);
        }
        private void show_extar_box()
        {
            // Each total drives its field and label together: above zero shows both, and zero or
            // negative collapses both. For example, STAMPTOTAL 0 hides stVisible and stlabVisible,
            // while BPTTOTAL 2.50 shows bptVisible and bptlabVisible.
            bptVisible = BPTTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            bptlabVisible = BPTTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            stVisible = STAMPTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            stlabVisible = STAMPTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            feeVisible = FEESTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            feelabVisible = FEESTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            finVisible = FINALTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            finlabVisible = FINALTOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            preVisible = TAX1PRETOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;
            prelabVisible = TAX1PRETOTAL > 0.00m ? Visibility.Visible : Visibility.Collapsed;

        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling member when no argument is passed. Every
        /// call here passes nameof explicitly, so the event carries the right property name even
        /// when it is raised for another property such as PageInfo.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


    }
}
