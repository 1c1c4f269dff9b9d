/*
 * A WPF view model for a tax invoice form, with one constructor per mode: a new invoice whose
 * number is generated from the session's invoice type, an existing invoice loaded for display with
 * its items and totals, and admin approval or rejection of requests tied to an invoice. Most
 * members are bindable properties that raise PropertyChanged. The view model shares state through
 * the static SessionService values (InvoiceTpye, SellerId, CreateDate, ServItem), the static
 * _service, and the _db_service instance, whose invoItem list is filled by one call and read by
 * later steps. Loaded items go into _allProducts, and UpdatePagedItems copies the slice for
 * CurrentPage into PagedProducts, ten items per page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;

namespace taxpayer_terminal.ViewModels;

public class InvoiceViewModel : INotifyPropertyChanged

{
    /// <summary>
    /// One InvoiceService is shared by every instance. It must stay declared above serverDate,
    /// because static field initializers run in textual order and serverDate's initializer calls
    /// it.
    /// </summary>
    public static readonly InvoiceService _service = new();
    /// <summary>
    /// This is read once, when the type is first used, so every instance in the process sees the
    /// same server date. An exception thrown by this call surfaces as a type initialization error
    /// on first use of the class.
    /// </summary>
    private static readonly DateTime serverDate = _service.GetOracleServerDate();
    private LoginResponse _userData;
    private ICollectionView? _usersView;
    private string? _currentSellerId, _currentUserId, _currentInvoiceType;
    private int isupate;
    public bool is_display;
    public bool dis;
    private string? _Buyertin;
    private string? _invoiceid;
    private string? _cdate;
    private string? _Showdate;
    private string? seller_Id;
    private string? userId;
    private string? _invo_typeck;
    private string? invo_type;
    private string? _invno, _Buyerenname, _Buyerarname, _buyertin, _Note, _Phone, _TotalInWord;
    private decimal _Amount, _Taxamount, _Amount1, _Price, _Discount, _DiscountAmount;
    private string? _BuyerNatId;
    private decimal _TotalInvoice, _Totaldis;
    private int _isUp;
    private decimal _bptTotal;
    private decimal _stampTotal;
    private decimal _finalTotal;
    private decimal _feesTotal;
    /// <summary>
    /// Each instance formats the cached server date with the current culture's default DateTime
    /// format. Several constructors copy this text into the shared SessionService.CreateDate.
    /// </summary>
    private string _serverDateText = serverDate.ToString();
    private decimal _tax1PreTotal;
    private decimal _bptamount;
    private decimal _stampamount;
    private decimal _finalamount;
    private decimal _feesamount;
    private decimal _tax1Preamount;
    private bool _isB2B;
    private bool _isB2C;
    private bool _isReadOnly, _isEntryEnabled, _isEntryEnabledi, _IsSechEntryEnabled;
    /// <summary>
    /// This is passed as the third argument whenever a new invoice number is generated, and the
    /// shown code keeps it at 1.
    /// </summary>
    private int _iuss_on = 1;
    /// <summary>
    /// The amount and label pairs for the five extra totals start collapsed. show_extar_box opens a
    /// pair only when its matching total is above zero.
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

    /// <summary>
    /// These are column flags for the item grid. CheckAndHideColumns sets them from the loaded
    /// items, and they stay collapsed when no items are loaded.
    /// </summary>
    private Visibility _bpt1Visible = Visibility.Collapsed;
    private Visibility _st1Visible = Visibility.Collapsed;
    private Visibility _fee1Visible = Visibility.Collapsed;
    private Visibility _fin1Visible = Visibility.Collapsed;
    private Visibility _pre1Visible = Visibility.Collapsed;


    private string _windowLabel = "فاتورة ضريبية";
    private string _windowTitle = "فاتورة ضريبية";

    private Visibility _buyersh1Visible;
    private Visibility _buyersh1Visibles;
    private bool _isEntryEnableds = true;


    /// <summary>
    /// The button flags start Hidden rather than Collapsed, so in WPF they keep their layout space
    /// while invisible and the form does not shift when they appear.
    /// </summary>
    private Visibility _BUPVisibility = Visibility.Hidden;

    private Visibility _BDelVisibility = Visibility.Hidden;

    private Visibility _BUPVisibility1 = Visibility.Hidden;

    private Visibility _BDelVisibility1 = Visibility.Hidden;
    private Visibility _crdVisible = Visibility.Hidden;
    private Visibility _shdVisible = Visibility.Hidden;
    private Visibility _invVisible = Visibility.Collapsed;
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
    private Visibility _BuyerTinLabv = Visibility.Hidden;
    private Visibility _BuyerTinv = Visibility.Hidden;
    private Visibility _BuyerNatLabv = Visibility.Hidden;
    private Visibility _BuyerNatIdv = Visibility.Hidden;
    private string _BuyerNatId1;
    private string _INVOICENO;
    private int _IusseStatus;
    private InvoiceViewModel ViewModel;
    private InvoiceViewModel selecteditem;
    private UpdateInvoiceMessage selecteditem1;
    private ObservableCollection<InvoiceDetail> _Products = [];
    /// <summary>
    /// servVisible is derived from the count of this collection, through the CollectionChanged
    /// handler that the parameterless constructor attaches.
    /// </summary>
    private ObservableCollection<InvoiceDetail> PagedServItems = [];


    private string its = "1000";

    /// <summary>
    /// This is the only constructor that assigns NewInvoiceCommand, so instances built by the other
    /// constructors expose that command as null.
    /// </summary>
    public InvoiceViewModel()
    {
        NewInvoiceCommand = new RelayCommand(_ => ExecuteNewInvoice());
        PagedServItems = [];
        // The handler is attached after the new collection is assigned, so it watches the instance
        // the view model actually keeps.
        PagedServItems.CollectionChanged += (_, _) => { UpdateGridVisibility(); };
        crinvoVisible = Visibility.Collapsed;
        // The setters compare with != and 0.00m equals the default 0. These calls therefore
        // neither store the value nor raise PropertyChanged, and the fields keep their default.
        BPTTOTAL = 0.00m;
        STAMPTOTAL = 0.00m;
        FINALTOTAL = 0.00m;
        FEESTOTAL = 0.00m;
        TAX1PRETOTAL = 0.00m;
    }

    /// <summary>
    /// This constructor starts a new invoice at once. It stamps SessionService.CreateDate with the
    /// server date text, then runs ExecuteNewInvoice. Because that method awaits the number
    /// generation, the invoice number is set after the constructor has returned.
    /// </summary>
    public InvoiceViewModel(string s, string u, string tp)
    {
        SessionService.CreateDate = _serverDateText;
        crinvoVisible = Visibility.Collapsed;

        IsSechEntryEnabled = false;

        ExecuteNewInvoice();
    }


    /// <summary>
    /// This constructor sets up a form with the create-invoice control visible and entry disabled.
    /// It clears SessionService.ServItem, which is shared session state, and stores dip in dis. No
    /// invoice number is generated here.
    /// </summary>
    public InvoiceViewModel(string s, string u, string tp, string ob, string ivn, bool dip)
    {
        SessionService.CreateDate = _serverDateText;
        crinvoVisible = Visibility.Visible;

        IsSechEntryEnabled = false;
        buyersh1Visibles = Visibility.Visible;
        SessionService.ServItem.Clear();
        dis = dip;

        IsEntryEnabled = false;
    }


    public Visibility bptVisible
    {
        get => _bptVisible;
        set
        {
            _bptVisible = value;
            OnPropertyChanged("bptVisible");
        }
    }


    public Visibility bptlabVisible
    {
        get => _bptlabVisible;
        set
        {
            _bptlabVisible = value;
            OnPropertyChanged("bptlabVisible");
        }
    }

    public Visibility stVisible
    {
        get => _stVisible;
        set
        {
            _stVisible = value;
            OnPropertyChanged("stVisible");
        }
    }


    public Visibility stlabVisible
    {
        get => _stlabVisible;
        set
        {
            _stlabVisible = value;
            OnPropertyChanged("stlabVisible");
        }
    }

    public Visibility feeVisible
    {
        get => _feeVisible;
        set
        {
            _feeVisible = value;
            OnPropertyChanged("feeVisible");
        }
    }


    public Visibility feelabVisible
    {
        get => _feelabVisible;
        set
        {
            _feelabVisible = value;
            OnPropertyChanged("feelabVisible");
        }
    }

    public Visibility finVisible
    {
        get => _finVisible;
        set
        {
            _finVisible = value;
            OnPropertyChanged("finVisible");
        }
    }

    public Visibility finlabVisible
    {
        get => _finlabVisible;
        set
        {
            _finlabVisible = value;
            OnPropertyChanged("finlabVisible");
        }
    }

    public Visibility preVisible
    {
        get => _preVisible;
        set
        {
            _preVisible = value;
            OnPropertyChanged("preVisible");
        }
    }

    public Visibility prelabVisible
    {
        get => _prelabVisible;
        set
        {
            _prelabVisible = value;
            OnPropertyChanged("prelabVisible");
        }
    }


    public Visibility bpt1Visible
    {
        get => _bpt1Visible;
        set
        {
            _bpt1Visible = value;
            OnPropertyChanged("bpt1Visible");
        }
    }

    public Visibility st1Visible
    {
        get => _st1Visible;
        set
        {
            _st1Visible = value;
            OnPropertyChanged("st1Visible");
        }
    }

    public Visibility fee1Visible
    {
        get => _fee1Visible;
        set
        {
            _fee1Visible = value;
            OnPropertyChanged("fee1Visible");
        }
    }

    public Visibility fin1Visible
    {
        get => _fin1Visible;
        set
        {
            _fin1Visible = value;
            OnPropertyChanged("fin1Visible");
        }
    }

    public Visibility pre1Visible
    {
        get => _pre1Visible;
        set
        {
            _pre1Visible = value;
            OnPropertyChanged("pre1Visible");
        }
    }

    /// <summary>
    /// These five header totals drive show_extar_box, which shows each amount and label pair only
    /// while its total is positive. They also feed the grand total in PopulateFormFromExisting.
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
    /// These are view-model copies of per-item amounts. CheckAndHideColumns reads the same-named
    /// members from the loaded items, not these properties.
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
    ///     عنوان النافذة اللي بتتغير حسب التعديل
    /// </summary>
    public string WindowLabel
    {
        get => _windowLabel;
        set
        {
            if (_windowLabel != value)
            {
                _windowLabel = value;
                OnPropertyChanged(nameof(WindowLabel));
            }
        }
    }

    /// <summary>
    ///     عنوان النافذة اللي بتتغير حسب التعديل
    /// </summary>
    public string WindowTitle
    {
        get => _windowTitle;
        set
        {
            if (_windowTitle != value)
            {
                _windowTitle = value;
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
    }


    /// <summary>
    /// Setting this to true also sets SelectedInvoiceTypeId to 1. Setting it to false leaves the id
    /// unchanged, so the id reflects the last of IsB2B or IsB2C that was set to true.
    /// </summary>
    public bool IsB2B
    {
        get => _isB2B;
        set
        {
            _isB2B = value;
            OnPropertyChanged(nameof(IsB2B));
            if (value)
            {
                SelectedInvoiceTypeId = 1;
            }
        }
    }

    /// <summary>
    /// Setting this to true sets SelectedInvoiceTypeId to 2. If both flags are set to true in turn,
    /// the id takes the value from whichever was set last.
    /// </summary>
    public bool IsB2C
    {
        get => _isB2C;
        set
        {
            _isB2C = value;
            OnPropertyChanged(nameof(IsB2C));
            if (value)
            {
                SelectedInvoiceTypeId = 2;
            }
        }
    }

    // This property can be used to store the selected id so services can pick it up
    public int SelectedInvoiceTypeId { get; set; } = 0;

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            _isReadOnly = value;
            OnPropertyChanged("IsReadOnly");
        }
    }


    public bool IsEntryEnabled
    {
        get => _isEntryEnabled;
        set
        {
            _isEntryEnabled = value;
            OnPropertyChanged("IsEntryEnabled");
        }
    }

    public bool IsEntryEnabledi
    {
        get => _isEntryEnabledi;
        set
        {
            _isEntryEnabledi = value;
            OnPropertyChanged("IsEntryEnabledi");
        }
    }

    public bool IsEntryEnableds
    {
        get => _isEntryEnableds;
        set
        {
            _isEntryEnableds = value;
            OnPropertyChanged("IsEntryEnableds");
        }
    }

    public bool IsSechEntryEnabled
    {
        get => _IsSechEntryEnabled;
        set
        {
            _IsSechEntryEnabled = value;
            OnPropertyChanged("IsSechEntryEnabled");
        }
    }

    public Visibility BUPVisibility
    {
        get => _BUPVisibility;
        set
        {
            _BUPVisibility = value;
            OnPropertyChanged("BUPVisibility");
        }
    }

    public Visibility buyersh1Visible
    {
        get => _buyersh1Visible;
        set
        {
            _buyersh1Visible = value;
            OnPropertyChanged("buyersh1Visible");
        }
    }

    public Visibility buyersh1Visibles
    {
        get => _buyersh1Visibles;
        set
        {
            _buyersh1Visibles = value;
            OnPropertyChanged("buyersh1Visibles");
        }
    }

    public Visibility BDelVisibility
    {
        get => _BDelVisibility;
        set
        {
            _BDelVisibility = value;
            OnPropertyChanged("BDelVisibility");
        }
    }

    public Visibility BUPVisibility1
    {
        get => _BUPVisibility1;
        set
        {
            _BUPVisibility1 = value;
            OnPropertyChanged("BUPVisibility1");
        }
    }

    public Visibility BDelVisibility1
    {
        get => _BDelVisibility1;
        set
        {
            _BDelVisibility1 = value;
            OnPropertyChanged("BDelVisibility1");
        }
    }

    public Visibility crdVisible
    {
        get => _crdVisible;
        set
        {
            _crdVisible = value;
            OnPropertyChanged("crdVisible");
        }
    }

    public Visibility shdVisible
    {
        get => _shdVisible;
        set
        {
            _shdVisible = value;
            OnPropertyChanged("shdVisible");
        }
    }

    public Visibility invVisible
    {
        get => _invVisible;
        set
        {
            _invVisible = value;
            OnPropertyChanged("invVisible");
        }
    }

    public Visibility inv1Visible
    {
        get => _inv1Visible;
        set
        {
            _inv1Visible = value;
            OnPropertyChanged("inv1Visible");
        }
    }

    public Visibility buyershVisible
    {
        get => _buyershVisible;
        set
        {
            _buyershVisible = value;
            OnPropertyChanged("buyershVisible");
        }
    }

    public Visibility servVisible
    {
        get => _servVisible;
        set
        {
            _servVisible = value;
            OnPropertyChanged("servVisible");
        }
    }

    public Visibility serv1Visible
    {
        get => _serv1Visible;
        set
        {
            _serv1Visible = value;
            OnPropertyChanged("serv1Visible");
        }
    }

    public Visibility crinvoVisible
    {
        get => _crinvoVisible;
        set
        {
            _crinvoVisible = value;
            OnPropertyChanged("crinvoVisible");
        }
    }

    public Visibility additemVisible
    {
        get => _additemVisible;
        set
        {
            _additemVisible = value;
            OnPropertyChanged("additemVisible");
        }
    }


    public Visibility crinvVisible
    {
        get => _crinvVisible;
        set
        {
            _crinvVisible = value;
            OnPropertyChanged("crinvVisible");
        }
    }

    public Visibility prtinvVisible
    {
        get => _prtinvVisible;
        set
        {
            _prtinvVisible = value;
            OnPropertyChanged("prtinvVisible");
        }
    }

    public Visibility reprtinvVisible
    {
        get => _reprtinvVisible;
        set
        {
            _reprtinvVisible = value;
            OnPropertyChanged("reprtinvVisible");
        }
    }

    public Visibility neginvVisible
    {
        get => _neginvVisible;
        set
        {
            _neginvVisible = value;
            OnPropertyChanged("neginvVisible");
        }
    }

    public Visibility caninvVisible
    {
        get => _caninvVisible;
        set
        {
            _caninvVisible = value;
            OnPropertyChanged("caninvVisible");
        }
    }

    public Visibility BuyerTinLabv
    {
        get => _BuyerTinLabv;
        set
        {
            _BuyerTinLabv = value;
            OnPropertyChanged("BuyerTinLabv");
        }
    }

    public Visibility BuyerTinv
    {
        get => _BuyerTinv;
        set
        {
            _BuyerTinv = value;
            OnPropertyChanged("BuyerTinv");
        }
    }

    public Visibility BuyerNatLabv
    {
        get => _BuyerNatLabv;
        set
        {
            _BuyerNatLabv = value;
            OnPropertyChanged("BuyerNatLabv");
        }
    }

    public Visibility BuyerNatIdv
    {
        get => _BuyerNatIdv;
        set
        {
            _BuyerNatIdv = value;
            OnPropertyChanged("BuyerNatIdv");
        }
    }


    public string BuyerNatId1
    {
        get => _BuyerNatId1;
        set
        {
            _BuyerNatId1 = value;
            OnPropertyChanged(nameof(BuyerNatId1));
        }
    }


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

    public int IusseStatus
    {
        get => _IusseStatus;
        set
        {
            _IusseStatus = value;
            OnPropertyChanged(nameof(IusseStatus));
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


    public decimal Amount
    {
        get => _Amount;
        set
        {
            _Amount = value;
            OnPropertyChanged(nameof(Amount));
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

    public string TotalInWord
    {
        get => _TotalInWord;
        set
        {
            _TotalInWord = value;
            OnPropertyChanged(nameof(TotalInWord));
        }
    }

    /// <summary>
    /// INVOICE_NO and INVOICE_NO2 are plain auto-properties that raise no PropertyChanged, unlike
    /// INVOICENO. Bindings to them only see the value present when they first read it.
    /// </summary>
    public string INVOICE_NO { get; set; }

    public string INVOICE_NO2 { get; set; }


    public TelInvoice Invoice { get; }

    public ICommand SaveItemCommand { get; }

    public int TAX_AMOUNT { get; private set; }

    public ICommand EditInvoiceCommand { get; }
    public ICommand NewInvoiceCommand { get; }
    public ObservableCollection<AdminRequest> FilteredRequests { get; set; } = new ObservableCollection<AdminRequest>();

    private InvoiceDataModel ITEM = new InvoiceDataModel();

    /// <summary>
    /// There are two separate DatabaseService instances. _databaseService loads the admin requests
    /// in the existing-invoice constructor, and _db performs status updates and the invoice reload
    /// in UpdateStatus.
    /// </summary>
    private DatabaseService _databaseService = new DatabaseService();
    private DatabaseService _db = new DatabaseService();
    /// <summary>
    /// This instance holds state between calls. LoadInvoiceItems_v3 fills its invoItem list, which
    /// CheckAndHideColumns and the paging setup in PopulateFormFromExisting read afterwards.
    /// GetAmountInWords is also called on it.
    /// </summary>
    private InvoiceService _db_service = new InvoiceService();

    private void ExecuteEditInvoice(TelInvoice telInvoice)
    {
        INVOICE_NO = telInvoice.InvoiceNo;
        INVOICE_NO2 = telInvoice.InvoiceNo;
    }

    /// <summary>
    /// The method is async void, so callers cannot await it or catch exceptions raised after the
    /// await. It first resets the control visibilities for an empty form, then branches on the
    /// session invoice type to set the entry mode and fetch a new number.
    /// </summary>
    private async void ExecuteNewInvoice()
    {
        // The dates here come from the local clock. The Oracle server date held in serverDate is
        // used only for SessionService.CreateDate in the other constructors.
        CreateDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        ShowDate = DateTime.Now.ToString("yyyy-MM-dd");
        var invo_no = "";
        BDelVisibility = Visibility.Visible;
        BUPVisibility = Visibility.Visible;
        invVisible = Visibility.Collapsed;
        inv1Visible = Visibility.Hidden;
        serv1Visible = Visibility.Visible;
        servVisible = Visibility.Visible;
        additemVisible = Visibility.Visible;
        buyershVisible = Visibility.Visible;
        IsEntryEnableds = true;
        buyersh1Visible = Visibility.Visible;
        crinvoVisible = Visibility.Visible;
        caninvVisible = Visibility.Hidden;
        reprtinvVisible = Visibility.Hidden;
        neginvVisible = Visibility.Hidden;
        prtinvVisible = Visibility.Hidden;

        // invType is captured here on the calling thread. SessionService.SellerId is read inside
        // the lambda, on the worker thread, when that lambda runs.
        var invType = SessionService.InvoiceTpye;

        // Type "1" selects B2B mode and type "2" selects B2C mode. Any other value generates no
        // number and leaves INVOICENO as it was.
        if (SessionService.InvoiceTpye == "1")
        {
            IsEntryEnabled = false;
            IsEntryEnableds = true;
            IsB2B = true;
            IsB2C = false;
            IsReadOnly = false;

            // Number generation runs on the thread pool so the UI thread is not blocked, and the
            // result is written back through the dispatcher.
            invo_no = await Task.Run(() => _service.GereateInvoiceNo(invType, SessionService.SellerId, _iuss_on));

            Application.Current.Dispatcher.Invoke(() =>
            {
                INVOICENO = invo_no;
                INVOICE_NO = invo_no;
            });
        }
        else if (SessionService.InvoiceTpye == "2")
        {
            // In B2C mode the buyer TIN fields collapse and the national id fields show. The B2B
            // branch does not touch these four flags, so in that branch they keep their current
            // values, which are Hidden at start.
            BuyerTinLabv = Visibility.Collapsed;
            BuyerTinv = Visibility.Collapsed;
            BuyerNatLabv = Visibility.Visible;
            BuyerNatIdv = Visibility.Visible;
            IsEntryEnabled = false;
            IsB2B = false;
            IsB2C = true;

            // The same generator is called as in the B2B branch. Only the type string passed in
            // differs.
            invo_no = await Task.Run(() => _service.GereateInvoiceNo(invType, SessionService.SellerId, _iuss_on));

            Application.Current.Dispatcher.Invoke(() =>
            {
                INVOICENO = invo_no;
                INVOICE_NO = invo_no;
            });
        }
    }

    /// <summary>
    /// This constructor displays an existing invoice and its admin requests. It is the only one
    /// that wires ApproveCommand and RejectCommand. When existingInvoice is null, the commands are
    /// still wired but nothing is loaded.
    /// </summary>
    public InvoiceViewModel(TelInvoice existingInvoice)
    {
        ApproveCommand = new RelayCommand(async (param) => await UpdateStatus(param, "ADMIN_APPROVE"));
        RejectCommand = new RelayCommand(async (param) => await UpdateStatus(param, "REJECTED"));

        if (existingInvoice != null)
        {
            InvoiceId = existingInvoice.Id;
            // This call runs synchronously inside the constructor, so the caller waits for the
            // database read.
            FilteredRequests = _databaseService.GetAdminRequestsById(existingInvoice.Id);

            // PopulateFormFromExisting runs synchronously up to its first await, so the header
            // fields are set before the constructor returns and the item load finishes later. The
            // continuation runs only when the task faults. It then locks all entry and shows the
            // innermost exception message on the UI thread.
            PopulateFormFromExisting(existingInvoice).ContinueWith(t => Application.Current.Dispatcher.Invoke(() =>
            {
                IsReadOnly = true;
                IsEntryEnabled = false;
                IsEntryEnableds = false;
                MessageBox.Show("حدث خطأ غير متوقع: " + t.Exception!.GetBaseException().Message);
            }), TaskContinuationOptions.OnlyOnFaulted);
        }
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
    /// This is the backing field for InvoiceId. UpdateStatus uses it to reload the invoice after a
    /// request status changes.
    /// </summary>
    private int _invoiceId;

    /// <summary>
    /// This constructor sets the shared SessionService.CreateDate, collapses the create-invoice
    /// control, disables search entry and stores up in dis. Nothing else is initialized.
    /// </summary>
    public InvoiceViewModel(string se, string in_tp, TelInvoice invD, int id, bool up)
    {
        SessionService.CreateDate = _serverDateText;
        crinvoVisible = Visibility.Collapsed;

        IsSechEntryEnabled = false;
        dis = up;
    }


    public ICommand ApproveCommand { get; }
    public ICommand RejectCommand { get; }

    /// <summary>
    /// Because the property is expression-bodied, each read builds a new RelayCommand. The command
    /// acts only when its parameter is a boxed int. It then opens the history window modally over
    /// the main window, using a fresh DatabaseService.
    /// </summary>
    public ICommand ShowHistoryCommand =>
        new RelayCommand(param =>
        {
            if (param is int id)
            {
                var db = new DatabaseService();
                var window = new RequestHistoryWindow(db.GetRequestHistory(id));
                window.Owner = Application.Current.MainWindow;
                window.ShowDialog();
            }
        });

    /// <summary>
    /// The flow is to confirm with the user, update the request status off the UI thread, then
    /// reload the invoice and broadcast it so other views can refresh. Failures are reported to the
    /// user rather than thrown.
    /// </summary>
    private async Task UpdateStatus(object parameter, string statusName)
    {
        // Any parameter that is not an AdminRequest, null included, returns before any dialog is
        // shown.
        if (parameter is not AdminRequest request) return;

        // Only the exact string "ADMIN_APPROVE" selects the approve wording. Every other status,
        // such as "REJECTED", gets the reject wording.
        var actionText = statusName == "ADMIN_APPROVE" ? "موافقة على" : "رفض";

        // The try block covers only the confirmed path. Declining the dialog ends the method with
        // no database call.
        if (ConfirmDialog.Show($"هل أنت متأكد من {actionText} هذا الطلب؟"))
            try
            {
                var adminId = UserSession.UserId;

                var success = await Task.Run(() => _db.UpdateRequestStatus(
                    request.ID,
                    statusName,
                    adminId,
                    request.REQUEST_TYPE));


                // A false result is reported with an error toast. Only exceptions reach the catch
                // block.
                if (success)
                {
                    // The invoice is reloaded by InvoiceId and the first row is taken. An empty
                    // result makes the index throw, and that lands in the catch block below with
                    // the exception message.
                    var refreshinvoice = await Task.Run(() => _db.GetInvoices(InvoiceId));
                    var upinvoice = refreshinvoice[0];
                    SimpleMessenger.Send(upinvoice);

                    SuccessToast.Show("تم تحديث حالة الطلب بنجاح");
                }
                else
                {
                    ErrorToast.Show("لا يمكن تحديث الطلب. ربما تم تعديله من قبل مستخدم آخر.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ غير متوقع: " + ex.Message);
            }
    }

    private Visibility _gridVisibility = Visibility.Collapsed;

    public Visibility GridVisibility
    {
        get => _gridVisibility;
        set
        {
            _gridVisibility = value;
            OnPropertyChanged(nameof(GridVisibility));
        }
    }

    /// <summary>
    /// This fills the header fields and totals from the invoice, loads its items on the thread
    /// pool, sets column and paging state, computes the grand total and its text form, and ends
    /// with the form read-only. The steps depend on order, because later steps read values that
    /// earlier ones set.
    /// </summary>
    private async Task PopulateFormFromExisting(TelInvoice? existingInvoice)
    {
        is_display = true;
        GridVisibility = Visibility.Visible;
        BDelVisibility = Visibility.Visible;
        BDelVisibility1 = Visibility.Collapsed;
        buyersh1Visible = Visibility.Collapsed; // Hide handle section during edit
        INVOICE_NO = existingInvoice.InvoiceNo;
        INVOICE_NO2 = existingInvoice.InvoiceNo;
        Buyertin = existingInvoice.BuyerTin;

        CreateDate = existingInvoice.CreateDate.ToString("yyyy/MM/dd");
        ShowDate = existingInvoice.CreateDate.ToString("yyyy/MM/dd");
        Buyerarname = existingInvoice.BuyerName;


        ShowDate = existingInvoice.CreateDate.ToString();

        Buyerenname = existingInvoice.Buyerenname;
        BuyerNatId = existingInvoice.BuyerNatId;
        Phone = existingInvoice.Phone;
        Note = existingInvoice.Note;
        Amount = existingInvoice.Amount;
        Amount1 = existingInvoice.Amount;
        TaxAmount = existingInvoice.TaxAmount;
        // DisCount is converted to decimal explicitly before being assigned to Discount.
        Discount = (decimal)existingInvoice.DisCount;
        Totaldis = existingInvoice.Totaldis;

        // These five totals must be set before show_extar_box, which reads them to choose each
        // pair's visibility.
        BPTTOTAL = existingInvoice.BPTTOTAL;
        STAMPTOTAL = existingInvoice.STAMPTOTAL;
        FINALTOTAL = existingInvoice.FINALTOTAL;
        FEESTOTAL = existingInvoice.FEESTOTAL;
        TAX1PRETOTAL = existingInvoice.TAX1PRETOTAL;

        buyersh1Visibles = Visibility.Collapsed;

        buyersh1Visibles = Visibility.Collapsed; // Hide handle section during edit
        show_extar_box();

        // Update window label for edits and complementary notes
        UpdateWindowLabel(existingInvoice.IusseStatus);
        var cc = existingInvoice.invotypeck;
        // Both flags are assigned from the stored type. For "1", IsB2B sets the id to 1 and IsB2C
        // becomes false. For any value other than "1" or "2", both flags are false and
        // SelectedInvoiceTypeId keeps its previous value.
        IsB2B = existingInvoice.invotypeck == "1" ;
        IsB2C = existingInvoice.invotypeck == "2" ;


        buyersh1Visible = Visibility.Collapsed; // Hide handle section during edit

        // Handle visibility of buyer identification fields based on buyer type
        if (cc == "1")
        {
            BuyerTinLabv = Visibility.Visible;
            BuyerTinv = Visibility.Visible;
            BuyerNatLabv = Visibility.Collapsed;
            BuyerNatIdv = Visibility.Collapsed;
            Buyertin = existingInvoice.BuyerTin;
        }
        else if (cc == "2")
        {
            BuyerTinLabv = Visibility.Collapsed;
            BuyerTinv = Visibility.Collapsed;
            BuyerNatLabv = Visibility.Visible;
            BuyerNatIdv = Visibility.Visible;
            BuyerNatId = existingInvoice.BuyerNatId;
            BuyerNatId1 = existingInvoice.BuyerNatId;

        }


        await Task.Run(() => _db_service.GetInvoice(existingInvoice.InvoiceNo, SessionService.SellerId!));
        // The item load must finish before CheckAndHideColumns and the paging block, because both
        // read _db_service.invoItem.
        await Task.Run(() => { _db_service.LoadInvoiceItems_v3(existingInvoice.Id); });
        CheckAndHideColumns();

        Application.Current.Dispatcher.Invoke(() =>
        {
            // The field is assigned directly, which bypasses the allProducts setter, so no
            // allProducts notification fires. Setting CurrentPage afterwards raises PageInfo,
            // which then reads the new item count, so this order matters.
            _allProducts = new ObservableCollection<InvoiceDetail>(_db_service.invoItem);
            CurrentPage = 1;
            UpdatePagedItems();
        });

        // The dates are written again after the loads, so the yyyy/MM/dd form is what the form
        // finally shows for both CreateDate and ShowDate.
        CreateDate = existingInvoice.CreateDate.ToString("yyyy/MM/dd");
        ShowDate = existingInvoice.CreateDate.ToString("yyyy/MM/dd");

        INVOICE_NO = existingInvoice.InvoiceNo;
        Amount = existingInvoice.Amount;
        // The extra totals are added on top of the discounted amount plus tax. For example,
        // Totaldis 100, TaxAmount 16, BPTTOTAL 2, STAMPTOTAL 1 and the rest 0 give da 3 and
        // TotalInvoice 119.
        var da = existingInvoice.BPTTOTAL + existingInvoice.STAMPTOTAL +
                 existingInvoice.FEESTOTAL + existingInvoice.FINALTOTAL +
                 existingInvoice.TAX1PRETOTAL;
        TotalInvoice = (existingInvoice.Totaldis + TaxAmount) + da;

        // Only the wording is rounded, to 2 places with midpoints away from zero, so 119.005
        // becomes 119.01 in TotalInWord. TotalInvoice itself keeps its full precision.
        var sum1 = Math.Round(TotalInvoice, 2, MidpointRounding.AwayFromZero);

        TotalInWord = _db_service.GetAmountInWords(sum1);
        invVisible = Visibility.Visible;
        inv1Visible = Visibility.Hidden;
        serv1Visible = Visibility.Visible;
        servVisible = Visibility.Visible;
        crinvoVisible = Visibility.Collapsed;
        // Only the invoice_issuer role makes caninvVisible, reprtinvVisible, neginvVisible and
        // prtinvVisible visible. For other roles they keep their current state, which is Hidden at
        // start.
        if (UserSession.Role == "invoice_issuer")
        {
            caninvVisible = Visibility.Visible;
            reprtinvVisible = Visibility.Visible;
            neginvVisible = Visibility.Visible;
            prtinvVisible = Visibility.Visible;
        }

        // The method always ends with the form read-only and both entry flags off, whatever the
        // invoice type or role.
        crdVisible = Visibility.Visible;
        shdVisible = Visibility.Collapsed;
        IsReadOnly = true;
        IsEntryEnabled = false;
        IsEntryEnableds = false;
    }

    /// <summary>
    /// Each of the five totals is tested on its own. A value above zero shows its amount and label,
    /// and zero or a negative value collapses both. For example, STAMPTOTAL 1.50 shows the stamp
    /// pair while BPTTOTAL 0 hides the BPT pair.
    /// </summary>
    private void show_extar_box()
    {
        if (BPTTOTAL > 0.00m)
        {
            bptVisible = Visibility.Visible;
            bptlabVisible = Visibility.Visible;
        }
        else
        {
            bptVisible = Visibility.Collapsed;
            bptlabVisible = Visibility.Collapsed;
        }

        if (STAMPTOTAL > 0.00m)
        {
            stVisible = Visibility.Visible;
            stlabVisible = Visibility.Visible;
        }
        else
        {
            stVisible = Visibility.Collapsed;
            stlabVisible = Visibility.Collapsed;
        }

        if (FEESTOTAL > 0.00m)
        {
            feeVisible = Visibility.Visible;
            feelabVisible = Visibility.Visible;
        }
        else
        {
            feeVisible = Visibility.Collapsed;
            feelabVisible = Visibility.Collapsed;
        }

        if (FINALTOTAL > 0.00m)
        {
            finVisible = Visibility.Visible;
            finlabVisible = Visibility.Visible;
        }
        else
        {
            finVisible = Visibility.Collapsed;
            finlabVisible = Visibility.Collapsed;
        }

        if (TAX1PRETOTAL > 0.00m)
        {
            preVisible = Visibility.Visible;
            prelabVisible = Visibility.Visible;
        }
        else
        {
            preVisible = Visibility.Collapsed;
            prelabVisible = Visibility.Collapsed;
        }
    }


    /// <summary>
    /// The items are treated as dynamic, so members such as STAMPAMOUNT are resolved at run time,
    /// and an item without one of them throws. A column stays visible if any item is non-zero. For
    /// example, stamp amounts 0, 0 and 5 give st1Visible Visible. A null or empty list leaves all
    /// five flags unchanged.
    /// </summary>
    private void CheckAndHideColumns()
    {
        if (_db_service.invoItem != null && _db_service.invoItem.Any())
        {
            var items = _db_service.invoItem.Cast<dynamic>().ToList();

            if (items.Any())
            {
                // Hide each column if ALL items in the collection are zero
                var allStmpZero = items.All(item => (bool)(item.STAMPAMOUNT == 0));
                var allBtpZero = items.All(item => (bool)(item.BPTAMOUNT == 0));
                var allFeesZero = items.All(item => (bool)(item.FEESAMOUNT == 0));
                var allFinalZero = items.All(item => (bool)(item.FINALAMOUNT == 0));
                var allTaxPreZero = items.All(item => (bool)(item.TAX1PREAMOUNT == 0));

                st1Visible = (allStmpZero ? Visibility.Collapsed : Visibility.Visible);
                bpt1Visible = (allBtpZero ? Visibility.Collapsed : Visibility.Visible);
                fee1Visible = (allFeesZero ? Visibility.Collapsed : Visibility.Visible);
                fin1Visible = (allFinalZero ? Visibility.Collapsed : Visibility.Visible);
                pre1Visible = (allTaxPreZero ? Visibility.Collapsed : Visibility.Visible);
            }
        }
    }

    /// <summary>
    /// This constructor only stores the reference. It copies no fields and wires no commands, so
    /// those command properties stay null.
    /// </summary>
    public InvoiceViewModel(InvoiceViewModel selecteditem)
    {
        this.selecteditem = selecteditem;
    }

    /// <summary>
    /// Like the constructor above, this one only stores the message and sets up nothing else.
    /// </summary>
    public InvoiceViewModel(UpdateInvoiceMessage selecteditem1)
    {
        this.selecteditem1 = selecteditem1;
    }

    /// <summary>
    /// Pages are numbered from 1. _itemsPerPage fixes the page size used by UpdatePagedItems,
    /// PageInfo and NextPageCommand.
    /// </summary>
    private int _currentPage = 1;
    private int _itemsPerPage = 10;
    private ObservableCollection<InvoiceDetail> _allProducts = new ObservableCollection<InvoiceDetail>();
    private ObservableCollection<InvoiceDetail> _pagedProducts = new ObservableCollection<InvoiceDetail>();

    public ObservableCollection<InvoiceDetail> allProducts
    {
        get => _allProducts;
        set
        {
            _allProducts = value;
            OnPropertyChanged(nameof(allProducts));
        }
    }

    /// <summary>
    ///     الأصناف الظاهرة في الصفحة الحالية فقط
    /// </summary>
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
    ///     رقم الصفحة الحالية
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
    ///     نص عرض معلومات الصفحة مثل: 1 / 5
    /// </summary>
    public string PageInfo =>
        $"{CurrentPage} / {Math.Max(1, (int)Math.Ceiling(_allProducts.Count / (double)_itemsPerPage))}";

    /// <summary>
    ///     تحديث الأصناف الظاهرة حسب رقم الصفحة الحالية
    /// </summary>
    private void UpdatePagedItems()
    {
        // For example, with 23 items and CurrentPage 3, Skip(20) and Take(10) return the last 3
        // items. A page past the end yields an empty list rather than an error.
        var itemsForCurrentPage = _allProducts
            .Skip((CurrentPage - 1) * _itemsPerPage)
            .Take(_itemsPerPage)
            .ToList();

        // A new collection is assigned rather than the old one being edited, so the PagedProducts
        // setter fires one notification and the grid rebinds.
        PagedProducts = new ObservableCollection<InvoiceDetail>(itemsForCurrentPage);
    }

    /// <summary>
    ///     الزر التالي
    /// </summary>
    public ICommand NextPageCommand =>
        new RelayCommand(_ =>
        {
            // The bound here is the page count. With 23 items it is 3, so the command stops at
            // page 3. With no items the count is 0, so the command never advances.
            if (CurrentPage < (int)Math.Ceiling(_allProducts.Count / (double)_itemsPerPage))
            {
                CurrentPage++;
                UpdatePagedItems();
            }
        });

    /// <summary>
    ///     الزر السابق
    /// </summary>
    public ICommand PreviousPageCommand =>
        new RelayCommand(_ =>
        {
            // The command stops at page 1, so CurrentPage never drops below the first page.
            if (CurrentPage > 1)
            {
                CurrentPage--;
                UpdatePagedItems();
            }
        });

    /// <summary>
    /// This runs on every change to PagedServItems, so servVisible tracks whether that collection
    /// holds at least one item.
    /// </summary>
    private void UpdateGridVisibility()
    {
        servVisible = PagedServItems != null && PagedServItems.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the name when it is omitted. The explicit strings passed elsewhere
    /// must match the property names exactly, or bound controls will not refresh.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// The calculation is Amount minus Discount, then plus TaxAmount. For example, 100 minus 10
    /// gives 90, and adding 14.40 tax gives 104.40. The five extra totals that
    /// PopulateFormFromExisting adds are not included here, and TotalInvoice is passed to
    /// GetAmountInWords unrounded.
    /// </summary>
    private void RecalculateTotals()
    {
        Totaldis = Amount-Discount;
        TotalInvoice = Totaldis + TaxAmount;
        TotalInWord = _db_service.GetAmountInWords(TotalInvoice);
    }

    /// <summary>
    /// Any status other than 2, including 0 or 1, gives the plain tax invoice label. WindowTitle is
    /// not changed here.
    /// </summary>
    public void UpdateWindowLabel(int issueStatus)
    {
        // If IUSSE_STATUS = 2, this is a complementary note
        WindowLabel = issueStatus == 2 ? "فاتورة ضريبية تكميلية" : "فاتورة ضريبية";
    }
}
