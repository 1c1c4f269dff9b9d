/*
 * Data models for an invoicing terminal: invoice headers and lines, print records, login replies,
 * lookups, movement orders, staff, buyers, products, services, units and version data. Nearly all
 * members are auto-properties, so the logic lives in a few computed getters. InvoiceDetail works
 * out its own line totals from quantity, price, discount and tax factors. The print models add
 * read-only aliases that copy other properties under the names a layout reads. TelInvoice,
 * TelService and MovementOrderLine raise PropertyChanged for UI binding, and
 * InvoiceDataModel.ServItem is one static collection shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace taxpayer_terminal.Models
{
    /// <summary>
    /// Internal holder of a signed amount with its currency symbol; it has no behaviour, so
    /// anything that formats or converts the amount must do so elsewhere.
    /// </summary>
    internal class CurrencyData
{
    public decimal Amount { get; set; }       // القيمة بالسالب أو الموجب
    public string Symbol { get; set; } = string.Empty;       // الرمز ($ أو ج.س)
}
    /// <summary>
    /// Record of an extra rate applied to a service on an invoice. It carries TaxRate, multi and
    /// divi just as InvoiceDetail does, but computes nothing from them itself.
    /// </summary>
    public class ExtraRateData 
    {
        public int Id { get; set; }
        public int ServiceId { get; set; }
        public int RateId { get; set; }
        public int UserId { get; set; }
        public DateTime CreateDate { get; set; }
        public string? InvoiceNo { get; set; }
        public decimal Amount { get; set; }
        public decimal TaxRate { get; set; }
        public int multi { get; set; }
        public int divi { get; set; }
        public int TaxTypeId { get; set; }

    }
  
 /// <summary>
 /// One invoice line. Quantity, Price, DisCount, TaxRate, multi and divi are inputs, and
 /// TotalAMOUNT, Totaldis, TotalTAX and INVTOTAL are recomputed from them on every read, so
 /// changing an input changes all four at once.
 /// </summary>
 public class InvoiceDetail
    {
        public int id { get; set; }
        public string? Invoiceno { get; set; }
        public int SERVICEID { get; set; }//item
        public decimal AMOUNT { get; set; }//item
        public decimal TAX_AMOUNT { get; set; }//item
        public int SERVICEQUOTA { get; set; }
        public decimal Quantity { get; set; }//item
        public decimal Price { get; set; }//item
        public int ProdId { get; set; }

        public decimal TaxRate { get; set; }
        public int multi { get; set; }
        public int divi { get; set; }

        public string? SERVICENAME { get; set; }
        public string? PRODUCTNAME { get; set; }
        public string? UNITNAME { get; set; }
        public string? UNITId { get; set; }
        public string? TotalInWord { get; set; }
        public string? CATNAME { get; set; }//item
        public int CATID { get; set; }//item
        public decimal DisCount { get; set; }//item
        /// <summary>
        /// Gross line amount before any discount; for example Quantity 2 and Price 50 give 100.
        /// </summary>
        public decimal TotalAMOUNT => Quantity * Price;
        private decimal _totaldis;
        /// <summary>
        /// Reading always returns TotalAMOUNT minus DisCount; a value written through the setter
        /// goes into _totaldis and does not change what the getter returns. With TotalAMOUNT 100
        /// and DisCount 10 this reads 90.
        /// </summary>
        public decimal Totaldis 
        { 
            get => TotalAMOUNT - DisCount;
            set => _totaldis = value; 
        }
        /// <summary>
        /// Effective rate is TaxRate scaled by multi/divi, and the result is a percentage of
        /// Totaldis. The arithmetic is decimal, so no integer truncation happens: TaxRate 10, multi
        /// 1, divi 2 gives 5, and Totaldis 90 then yields 4.5. multi and divi both default to 0, so
        /// reading this before divi is set throws DivideByZeroException.
        /// </summary>
        public decimal TotalTAX => Totaldis * (TaxRate * multi / divi) / 100;
        /// <summary>
        /// Line total after tax; continuing the example, 4.5 + 90 gives 94.5. It inherits the
        /// divide-by-zero from TotalTAX when divi is 0.
        /// </summary>
        public decimal INVTOTAL => TotalTAX + Totaldis;
        
        public decimal DIS_PERCENT { get; set; }//item
        public int DIS_TYPE { get; set; }
        public string? DIS_TYPES { get; set; }//item
        public decimal BPTAMOUNT { get; set; }//item
        public decimal STAMPAMOUNT { get; set; }//item
        public decimal VATAMOUNT { get; set; }//item
        public decimal FINALAMOUNT { get; set; }//item
        public decimal FEESAMOUNT { get; set; }//item
        public decimal TAX1PREAMOUNT { get; set; }//item
        public int SUBCAT { get; set; }
    }
    /// <summary>
    /// Invoice header. Its totals are plain settable values; none of them is computed from the
    /// lines in ServItem.
    /// </summary>
    public class InvoiceDataModel
    {
        public int Id { get; set; }
        public string? INVOICENO { get; set; }
        public string? Buyertin { get; set; }
        public string? Buyerarname { get; set; }
        public string? Buyerenname { get; set; }
        public string? Sellerids { get; set; }
        public decimal Payamount { get; set; }
        public decimal Taxamount { get; set; }
        public string? Phone { get; set; }
        public string? Note { get; set; }
        public string? Userids { get; set; }
        public int TaxRate { get; set; }
        public decimal DisCount { get; set; }
        public decimal Totaldis { get; set; }
        public DateTime CreateDate { get; set; }
        public string? ShowDate { get; set; }

        public string? invoiceTypes { get; set; }

        public string? BuyerNatId { get; set; }
        public int IusseStatus { get; set; }
        public string? TotalInWord { get; set; }
        public string? invoice_ref { get; set; }

        public decimal BPTTOTAL { get; set; }
        public decimal STAMPTOTAL { get; set; }
        public decimal VATTOTAL { get; set; }
        public decimal FINALTOTAL { get; set; }
        public decimal FEESTOTAL { get; set; }
        public decimal TAX1PRETOTAL { get; set; }
        public decimal Total_tax { get; set; }
        public decimal Total_extra_tax { get; set; }
        public decimal Total_invoice { get; set; }
        public string? Total_in_word { get; set; }
        public string? App_ver { get; set; }

        /// <summary>
        /// Defaults to the text "1", so an invoice type is present even if no caller sets one.
        /// </summary>
        public string invotypeck { get; set; } = 1.ToString();
        public int currency_id { get; set; } = 1;

        /// <summary>
        /// Static, so every InvoiceDataModel instance and every screen reads and writes the same
        /// line collection. Lines stay until someone removes them, and changes raise
        /// CollectionChanged for bound views.
        /// </summary>
        public static ObservableCollection<InvoiceDetail> ServItem { get; set; } = new ObservableCollection<InvoiceDetail>();

    }
    /// <summary>
    /// Flat record for printing an invoice, one per line, with header, party and transport fields
    /// repeated on each. The string properties have no initializers and stay null until assigned.
    /// </summary>
    public class InvoicePrintDto
{
    public int InvoiceId { get; set; }          // للاستعلام الداخلي
    public DateTime CreateDate { get; set; }    // لعرض التاريخ الميلادي في الفاتورة
    public string Invoice_Ref { get; set; }     // رقم المرجع (يظهر في QR والرسالة)
    public string Invoice_No { get; set; }      // رقم الفاتورة الرسمي من الضرائب
    
    // بيانات الأطراف
    public string BuyerTin { get; set; }
    public string BuyerName { get; set; }
    public string SellerTin { get; set; }
    public string SellerName { get; set; }
    public string ServiceName { get; set; }
    public string ServiceDec { get; set; }
    
    // بيانات الهوية
    public string NatId { get; set; }
    public string InvoiceTypeName { get; set; } // فاتورة بيع، رد بيع، إلخ
    
    // بيانات المنتج
    public string UnitName { get; set; }
    public string ProductName { get; set; }
    public string ProductPrice { get; set; }
    public decimal QuantityNo { get; set; }
    public decimal Amount { get; set; }         // المبلغ قبل الضريبة
    public decimal Discount { get; set; }
    public decimal Total_Discount { get; set; }
    public decimal TaxAmount { get; set; }      // مبلغ الضريبة المحسوب للسطر
    public int PrintCount { get; set; }
    
    // إجماليات الفاتورة
    public string FullName { get; set; }
        public string PrintCopyPremission { get; set; }
    public decimal Total_Amount { get; set; }   // الإجمالي قبل الضريبة
    public decimal Total_Tax { get; set; }      // إجمالي الضرائب
    public string Address { get; set; }
    public string Note { get; set; }
    public string status { get; set; }
    public string SellerAddress { get; set; }
    public string ProductCode { get; set; }
    public string CanPrintCopy { get; set; }
    public int SellerPrintMax { get; set; }
    public string CurrencyName { get; set; } // اسم العملة بالعربي (من الجدول T_CURRENCY)
    public string SubUnitAr { get; set; }    // اسم الوحدة الفرعية بالعربي (للنقل المجمع)
    public decimal BptAmount { get; set; }// منتج
    public decimal StampAmount { get; set; }// منتج
    public decimal FinalAmount { get; set; }// منتج
    public decimal FeesAmount { get; set; }// منتج
    public decimal PreTaxAmount { get; set; }// منتج
    public decimal TotalInvoiceTax { get; set; }// منتج
    public decimal TotalExtraInvoice { get; set; }
    public decimal TotalInvoice { get; set; }
    public decimal ProductDiscount { get; set; }
    public decimal AmountAfterDiscount { get; set; }
    public string BRANCH_ADDRESS { get; set; }
    public string BRANCH_Name { get; set; }
    /// <summary>
    /// Distinct from BRANCH_Name above; each is stored separately, so setting one leaves the other
    /// unchanged.
    /// </summary>
    public string Branch_Name { get; set; }
    public string CompanyName { get; set; }
    public string CompanyTin { get; set; }
    public string DestinationName { get; set; }
    public string DriverMobile { get; set; }
    public string DriverName { get; set; }
    public string DriverPassport { get; set; }
    public string MotionNo { get; set; }
    public string Nationality { get; set; }
    public string POS_SERIAL_NO { get; set; }
    public string ResponsibleName { get; set; }
    public string RoadName { get; set; }
    public string TaxpayerMobile { get; set; }
    public string TrailorTruckNo { get; set; }
    public string TruckNo { get; set; }
    public decimal PricePerKG { get; set; }
    public decimal Weight { get; set; }
    public decimal StaticTariff { get; set; }
    public decimal ToursFees { get; set; }
    public decimal VisitNationalFees { get; set; }
    public decimal TotalAmountAfterDiscount { get; set; }
    // The invoice layout (InvoicePdfGenerator) reads the invoice under these names: the seller
    // provides the service to the buyer.
    public string Commodity => ProductName;
    /// <summary>
    /// Wraps QuantityNo as a nullable value, so it is never actually null.
    /// </summary>
    public decimal? LDU => QuantityNo;
    /// <summary>
    /// Formats CreateDate as day-month-year with dashes, for example the 5th of March gives 05-03
    /// followed by the year.
    /// </summary>
    public string TaxCredentialsDate => CreateDate.ToString("dd-MM-yyyy");
    public string Taxpayer_Name => SellerName;
    public string S_Name => SellerName;
    public string D_Name => BuyerName;
    /// <summary>
    /// Falls back to NatId only when BuyerTin is null or empty. A BuyerTin made only of spaces is
    /// still printed as it stands.
    /// </summary>
    public string ReceiverTinPrint => string.IsNullOrEmpty(BuyerTin) ? NatId : BuyerTin;
}

    /// <summary>
    /// Reply to a login request, with fields named in the reply's own style.
    /// </summary>
    public class LoginResponse
    {
        public int user_id { get; set; }
        public string? success { get; set; }
        public string? message { get; set; }
        public string? full_name { get; set; }
        public string? role_name { get; set; }
        public string? seller_name { get; set; }
        public string? seller_Id { get; set; }
        /// <summary>
        /// A field kept separate from the UserId property; writing one does not change the other.
        /// </summary>
        internal string? user_Id;
        public string? UserId { get; set; }
        public string? InvoiceType { get; set; }
        public string? lang { get; set; }
        private string? userId;
        public string? HasCurrency { get; set; }
    }
    public class LookupItem
    {
        public string? D { get; set; }
        public object? R { get; set; }
    }
    /// <summary>
    /// Header of a goods movement order between two sale points, with its lines in Lines.
    /// </summary>
    public class MovementOrder
    {
        public int Id { get; set; }
        public int SellerId { get; set; }
        public int LineCount { get; set; }
        public decimal TotalQuantity { get; set; }
        public int ToSailpointId { get; set; }
        public string? CarNo { get; set; }
        public string? TrailerNo { get; set; }
        public string? OrderNote { get; set; }

        public string? ToSailpointName { get; set; }
        public DateTime CreateDate { get; set; }
        public int FromSailpointId { get; set; }
        public string? FromSailpointName { get; set; }
        public string? Status { get; set; }
        public int PrintCopy { get; set; }
        /// <summary>
        /// The match is exact and case-sensitive, so "issued", a null Status or any other value
        /// falls through to the default label.
        /// </summary>
        public string StatusAr => Status switch
        {
            "ISSUED" => "ساري",
            "CANCELLED" => "ملغي",
            _ => "غير معروف"
        };

        /// <summary>
        /// Starts as an empty list, so callers can add lines without a null check unless the list
        /// is replaced with null.
        /// </summary>
        public List<MovementOrderLine> Lines { get; set; } = new List<MovementOrderLine>();

    }
    /// <summary>
    /// One product line of a movement order. Its setters raise PropertyChanged so bound grids
    /// refresh when a product, unit or quantity is picked; HeaderId does not notify.
    /// </summary>
    public class MovementOrderLine : System.ComponentModel.INotifyPropertyChanged
    {
        private int _productId;
        private int _unitId;
        private string _productName;
        private string _unitName;
        private decimal _quantity;

        public int HeaderId { get; set; }
        // --- خصائص القيمة المختارة ---
        public int ProductId
        {
            get => _productId;
            // Raises the event on every assignment, even when the value is the same, so handlers
            // must tolerate repeated notifications.
            set { _productId = value; OnPropertyChanged(nameof(ProductId)); }
        }
        public int UnitId
        {
            get => _unitId;
            set { _unitId = value; OnPropertyChanged(nameof(UnitId)); }
        }

        // --- الخصائص النصية للعرض ---
        public string? ProductName
        {
            get => _productName;
            set { _productName = value; OnPropertyChanged(nameof(ProductName)); }
        }
        public string? UnitName
        {
            get => _unitName;
            set { _unitName = value; OnPropertyChanged(nameof(UnitName)); }
        }
        public decimal Quantity { 
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(nameof(Quantity)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass the name explicitly with nameof, so CallerMemberName only matters if
        /// this is called with no argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Print record for a movement permit. It joins the order with its seller and its source and
    /// destination points, and adds aliases for the permit layout.
    /// </summary>
    public class MovementOrderPrintModel
    {
        public int OrderId { get; set; }
        public DateTime CreateDate { get; set; }
        public string? CarNo { get; set; }
        public string? TrailerNo { get; set; }
        public string? OrderNote { get; set; }
        public int SellerId { get; set; }
        public string? SellerTin { get; set; }

        // بيانات البائع
        public string? SellerName { get; set; }
        public string? SellerAddress { get; set; }
        public int PrintCopy { get; set; }
        public string? FullName { get; set; }

        // بيانات الوجهة
        public int ToSailpointId { get; set; }
        public string? ToSailpointName { get; set; }
        public string? StateName { get; set; }
        public string? CityName { get; set; }

        // دالة مساعدة لدمج وجهة السير النهائية للعرض
        public string FullDestination => $"{StateName} - {CityName} - {ToSailpointName}";

        // إجمالي الكمية بالحاوية
        public decimal TotalOrderQty { get; set; }

        public string? ToSalepointAddress { get; set; }
        public string? FromSalepointName { get; set; }
        public string? FromStateName { get; set; }
        public string? FromCityName { get; set; }
        public string? FromSalepointAddress { get; set; }
        public string? DRIVERNAME { get; set; }
        public string? DRIVER_MOBILE { get; set; }
        /// <summary>
        /// Separate from DRIVER_MOBILE; each holds its own value.
        /// </summary>
        public string? DRIVERMOBILE { get; set; }
        public string? CARRIER_ROAD { get; set; }
        public string? STATUSNAME { get; set; }
        // The permit layout (InvoicePdfGenerator.PrintMoveOrder) reads the order under these names:
        // the seller moves its own goods, so it is both the carrier and the receiver.
        public string ORDER_NO => OrderId.ToString();
        public DateTime ORDER_DATE => CreateDate;
        public string? COMPANYNAME => SellerName;
        public string? COMPANYTIN => SellerTin;
        public string? RECEIVERNAME => SellerName;
        public string? RECEIVERTIN => SellerTin;
        public string? TRUCKNO => CarNo;
        public string? TRAILOR_TRUCKNO => TrailerNo;
        public string STATION_NAME => FullDestination;
        public string? ASSIGN_USER_NAME => FullName;
        /// <summary>
        /// Settable like PRICE below, not derived from Items or TotalOrderQty.
        /// </summary>
        public decimal? TOTAL_WEIGHT { get; set; }
        public decimal? PRICE { get; set; }
        // قائمة أصناف الحاوية
        public List<MovementOrderLine> Items { get; set; } = new List<MovementOrderLine>();
    }
    /// <summary>
    /// One status change in a request's history.
    /// </summary>
    public class RequestHistory
    {
        public int ID { get; set; }
        public string? Status { get; set; }
        public DateTime ChangeDate { get; set; }
        public string? UserName { get; set; }

        public string StatusText
        {
            get
            {
                // Case-sensitive exact match on the stored code; null or any unlisted code gives
                // the default label.
                return Status switch
                {
                    "ADMIN_APPROVE" => "إكتمال - المدير",
                    "TAX_APPROVE" => " إكتمال",
                    "SUBMITED" => "مصدره",
                    "REJECTED" => "رفض - المدير",
                    "TAX_REJECT" => "رفض - الضرائب",
                    _ => "غير معروف"
                };
            }
        }
    }
    /// <summary>
    /// Staff account row, including role, seller and optional sale point links.
    /// </summary>
    public class StaffUser
    {
        public int ID { get; set; }
        public string? FULL_NAME { get; set; }
        public string? LOGIN_NAME { get; set; }
        public string? PHONE { get; set; }
        public string? EMAIL { get; set; }
        public string? STATUS { get; set; }
        public string? ROLE_NAME_AR { get; set; }
        public DateTime? LAST_LOGIN { get; set; }
        public int TEL_ROLE_ID { get; set; }
        public int SELLER_ID { get; set; }
        public string? FORCE_PWD_CHANGE { get; set; }
        public string? PASSWORD { get; set; }
        /// <summary>
        /// Nullable because a user may have no sale point; SAILPOINT_NAME is then presumably empty
        /// too, but nothing here enforces that.
        /// </summary>
        public int? SP_ID { get; set; }
        public string? SAILPOINT_NAME { get; set; }
    }
    public class TelBuyer
    {
        public string? BUYER_TIN { get; set; }
        public string? BUYER_NAME { get; set; }
        public string? BUYER_NAME_EN { get; set; }
        public string? PHONE { get; set; }
        public string? STATUS { get; set; }   // الحالة
        public string? NAT_ID { get; set; }  // الهوية الوطنية
        public string? ADDRESS { get; set; } // العنوان
    }
    /// <summary>
    /// Invoice row for lists and grids. Pairs such as ID/Id, Status/STATUS, Note/NOTE and
    /// Amount/AMOUNT are independent properties, and the display helpers read only one member of
    /// each pair. Only IsRecentlyUpdated raises PropertyChanged, so changing any other property
    /// does not refresh a bound view on its own.
    /// </summary>
    public class TelInvoice : INotifyPropertyChanged
    {
        private bool _isRecentlyUpdated;
        public int ID { get; set; }
        public int Id { get; set; }
        public string InvoiceNo { get; set; } = string.Empty;
        public DateTime CreateDate { get; set; }

        public string? BuyerName { get; set; }
        public string? BuyerTin { get; set; }

        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalTax { get; set; }

        public string? user_id { get; set; }
        public string? saler_id { get; set; }
        public string Status { get; set; }
        public string? Note { get; set; }
        public int isUp { get; set; }
        public string? Buyerenname { get; set; }
        public decimal TaxRate { get; set; }
        /// <summary>
        /// An int here, while InvoiceDetail and InvoiceDataModel hold DisCount as decimal.
        /// </summary>
        public int DisCount { get; set; }
        public decimal Totaldis { get; set; }
        public string? ShowDate { get; set; }
        public string? invoiceTypes { get; set; }

        /// <summary>
        /// Has no initializer and stays null until assigned.
        /// </summary>
        public ObservableCollection<InvoiceDetail> Products { get; set; }
        public String invotypeck { get; set; } = 1.ToString();
        public string? BuyerNatId { get; set; }
        public string? FullName { get; set; }
        public string? TotalInWord { get; set; }
        public decimal TotalInvoice { get; set; }

        public string FormattedDate => CreateDate.ToString("yyyy-MM-dd");
        /// <summary>
        /// Shows Totaldis, not Amount, as two-decimal text in the current culture, for example
        /// 1234.5 as 1,234.50 under an English culture.
        /// </summary>
        public string FormattedAmount => Totaldis.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        public string FormattedTax => TotalTax.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

        // --- دوال مساعدة للواجهة (UI Helpers) ---

        // عرض الرقم التعريفي أو الوطني
        public string DisplayTin => !string.IsNullOrWhiteSpace(BuyerTin) ? BuyerTin : BuyerNatId ?? string.Empty;

        // عرض رقم الفاتورة (إذا كان أوفلاين يعرض المرجعي)
        public string DisplayInvoiceNo => Status?.ToLowerInvariant() == "offline" && !string.IsNullOrWhiteSpace(INVOICE_REF) ? INVOICE_REF : InvoiceNo;

        // ترجمة الحالة للعربي
        public string StatusDisplay
        {
            get
            {
                // Lowercasing first makes the match case-insensitive. A null Status yields a null
                // switch value, which reaches the default branch and gets the blank-status label.
                // Any other unlisted status is shown as its raw text.
                return Status?.ToLowerInvariant() switch
                {

                    "paid" => "تم السداد",
                    "cancel" => "تم الإلغاء",
                    "submit" => "مصدره",
                    "issued" => "مصدره",
                    "unpaid" => "في إنتظار السداد",
                    "pend_cancel" => "مرجأ للإلغاء",
                    "pend_reprint" => "مرجأ لإعادة الطباعة",
                    "pend_negative" => "مرجأ لفاتوره عكسية",
                    "negative" => "فاتوره سالبة",
                    "reversed" => "فاتوره سالبة",
                    "pend_tax_cancel" => "مرجأ للإلغاء - الضرائب",
                    "pend_tax_negative" => "مرجأ فاتورة سالبة - الضرائب",
                    "offline" => "الفاتورة التكميلية",
                    _ => string.IsNullOrWhiteSpace(Status) ? "غير محدد" : Status
                };
            }
        }

        public string StatusColor
        {
            get
            {
                // Uses the same lowercased status. pend_reprint, pend_negative, unlisted values
                // and null fall to the gray hex colour.
                return Status?.ToLowerInvariant() switch
                {
                    "paid" => "Black",
                    "cancel" => "Black",
                    "submit" => "Black",
                    "negative" => "Black",
                    "issued" => "Black",
                    "unpaid" => "Black",
                    "offline" => "Black",
                    "reversed" => "Black",
                    "pend_cancel" => "Black",
                    "pend_tax_cancel" => "Black",
                    "pend_tax_negative" => "Black",
                    _ => "#6B7280"
                };
            }
        }

        // هل الفاتورة تحتوي على ملاحظات
        public bool HasNote => !string.IsNullOrWhiteSpace(Note);

        // معلومات للتلميح عند مرور الماوس (Tooltip)
        public string TooltipInfo =>
            $"رقم الفاتورة: {DisplayInvoiceNo}\n" +
            $"التاريخ: {FormattedDate}\n" +
            $"المشتري: {BuyerName ?? "غير محدد"}\n" +
            $"الرقم التعريفي/الوطني: {BuyerTin ?? BuyerNatId}\n" +
            $"المبلغ: {FormattedAmount}\n" +
            $"الضريبة: {FormattedTax}\n" +
            $"الحالة: {StatusDisplay}" +
            $"{(HasNote ? "\nملاحظة: " + Note : "")}";

        /// <summary>
        /// Raises PropertyChanged on each set so a bound row can update its look, for example a
        /// highlight that is set and later cleared.
        /// </summary>
        public bool IsRecentlyUpdated
        {
            get => _isRecentlyUpdated;
            set
            {
                _isRecentlyUpdated = value;
                OnPropertyChanged(nameof(IsRecentlyUpdated));
            }
        }

        // المسميات من قاموس الجدول
        public int PRINT_COUNT { get; set; }
        public int USER_ID { get; set; }
        public int SALER_ID { get; set; }
        public string? INVOICE_REF { get; set; }
        public string? BUYER_TIN { get; set; }
        public string? BUYER_NAME { get; set; }
        public string? E15_RECEIPT { get; set; }
        public string? STATUS { get; set; }
        public string? PRINT_COPY { get; set; }
        public string? NatId { get; set; }
        public string? NOTE { get; set; }
        public string? Phone { get; set; }
        public decimal TAX_AMOUNT { get; set; }
        public string? CurrencyCode { get; set; }
        public string? CurrencySymbol { get; set; }
        public string? CurrencyNameAr { get; set; }
        public decimal AMOUNT { get; set; }
        public string? DESCRIPTION { get; set; }
        public int IusseStatus { get; set; }
        public decimal BPTTOTAL { get; set; }
        public decimal STAMPTOTAL { get; set; }
        public decimal VATTOTAL { get; set; }
        public decimal FINALTOTAL { get; set; }
        public decimal FEESTOTAL { get; set; }
        public decimal TAX1PRETOTAL { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Option for a status picker: Value is the stored code and Display is the shown text.
    /// </summary>
    public class StatusItem
    {
        public string? Value { get; set; }
        public string Display { get; set; } = string.Empty;
        /// <summary>
        /// The "" fallback covers a Display that was set to null after construction.
        /// </summary>
        public override string ToString() => Display ?? "";
    }
/// <summary>
/// Product row. UNIT_ID is a string here but an int on TelService, so values moving between the two
/// must be converted.
/// </summary>
public class TelProduct
    {
        public int ID { get; set; }
        public int SERVICE_ID { get; set; }
        public string? PRODUCT_CODE { get; set; }
        public string? PRODUCT_NAME { get; set; }
        public string? LOCAL_NAME { get; set; }
        public string? SPECIFICATION { get; set; }
        public string? UNIT_ID { get; set; }
        /// <summary>
        /// Nullable, so a product may have no price; PRICE on TelService is not nullable.
        /// </summary>
        public decimal? PRICE { get; set; }
        public string? DESCRIPTION { get; set; }
        public int SELLER_ID { get; set; }
        public int CAT_TYPE { get; set; }
        public string? STATUS { get; set; }
    }
/// <summary>
/// Service or product row for a grid with search. Only IsRecentlyUpdated raises PropertyChanged.
/// </summary>
public class TelService : INotifyPropertyChanged
    {
        private bool _isRecentlyUpdated;
        public int ID { get; set; }
        public string? ServiceName { get; set; }
        public string? ServiceNameEn { get; set; }
        public decimal Rate { get; set; }
        public string? ServiceDesc { get; set; }
        public int SellerId { get; set; }

        // --- الخصائص المطلوبة للربط مع الـ DataGrid والبحث ---
        public int SERVICE_ID { get; set; }
        public int CAT_TYPE { get; set; }
        public string? SERVICE_NAME { get; set; }
        public string? PRODUCT_CODE { get; set; }
        public string? PRODUCT_NAME { get; set; }
        public string? LOCAL_NAME { get; set; }
        public string? SPECIFICATION { get; set; }
        public int UNIT_ID { get; set; }
        public string? UNIT_NAME { get; set; }
        public decimal PRICE { get; set; }
        /// <summary>
        /// Starts empty so prices can be added at once; the list itself raises no change events.
        /// </summary>
        public List<ProductPriceInput> Prices { get; set; } = new List<ProductPriceInput>();
        public string? DESCRIPTION { get; set; }
        public string? STATUS { get; set; }
        public bool IsRecentlyUpdated
        {
            get => _isRecentlyUpdated;
            set
            {
                _isRecentlyUpdated = value;
                OnPropertyChanged(nameof(IsRecentlyUpdated));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    public class UnitItem
    {
        public int Id { get; set; }        // يحسب من T_UNIT.ID
        public int ProductId { get; set; } // يحسب من T_UNIT.PROD_ID
        public string? UnitNameAr { get; set; }// الاسم العربي من T_UNIT.UNIT_NAME
        public string? UnitNameEn { get; set; }
    }
    /// <summary>
    /// Version and maintenance data. Every field is a string, so comparing versions or reading
    /// IS_MAINTENANCE as a flag is left to the caller.
    /// </summary>
    public class VersionControlInfo
{
    public string? CURRENT_VERSION { get; set; }
    public string? MIN_REQUIRED_VERSION { get; set; }
    public string? UPDATE_URL { get; set; }
    public string? IS_MAINTENANCE { get; set; }
}
}
