/*
 * Edits one invoice line in a WPF window and writes it into the shared SessionService.ServItem
 * collection. The user picks a category type, then a category, then a product, and each pick fills
 * the next combo box through FetchLookup queries on the InvoiceService field _db. That service
 * object also supplies the product's price and unit, and the parts of the tax rate (a base rate
 * times mul divided by div, rounded to one decimal). Quantity, price and discount handlers call
 * calculate_amount, CalculateDiscountAndTax and calculate_ExtraRate, which rewrite the total,
 * discount, after-discount, tax and extra-levy text boxes. Saving recomputes those values from
 * quantity, price and discount, compares them with what is shown, and then adds a row, merges into
 * a row with the same service and product ids, or shows the recalculate button. The isLoading flag
 * stops most handlers while the edit constructor pushes a stored row into the form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View.UserControls;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for InvoiceItemDetail.xaml
    /// </summary>
    public partial class InvoiceItemDetail : Window
    {



        /// <summary>
        /// Unfiltered copy of the product lookup for the selected category; TxtProduct_TextChanged
        /// filters from it, so it must be refreshed whenever the product list is reloaded.
        /// </summary>
        private List<LookupItem> originalProductsList = new List<LookupItem>();
        /// <summary>
        /// Shared service object: besides running queries it holds the last loaded product and
        /// service values (sub_id, p_price, p_unit, prod_name, rat, mul, div, mul1, div1) that the
        /// calculation code reads after the lookup calls.
        /// </summary>
        private readonly InvoiceService _db = new InvoiceService();
        private      InvoiceViewModel inv_model = new InvoiceViewModel();
        /// <summary>
        /// Base tax rate used by calculate_amount, CalculateDiscountAndTax and Btnupdate_Click; it
        /// is overwritten by each GetTaxRate call, and the percent is this value times _db.mul
        /// divided by _db.div.
        /// </summary>
        private  int tax_rate;
        private string ptname;
        /// <summary>
        /// Value (R) of the selected category lookup item; converted with Convert.ToInt32 wherever
        /// a service id is needed and used as the key when matching rows in
        /// SessionService.ServItem.
        /// </summary>
        private object prid;
        /// <summary>
        /// Value (R) of the selected product lookup item; paired with prid to find an existing
        /// invoice row with the same SERVICEID and ProdId.
        /// </summary>
        private object prid1;
        private string invoiceno;
        /// <summary>
        /// Id of the selected category type, set in TxtCatType_SelectionChanged; it filters the
        /// product query and is stored as CATID on new rows.
        /// </summary>
        public int ctypes;
        public string ctname;
        public int ctid;
        public decimal paytot = 0;
        public decimal taxtot = 0;
        public int Index = 0;        
        public bool isupdate =false;
        /// <summary>
        /// True while the edit constructor's Loaded handler copies a stored row into the controls;
        /// text, discount and selection handlers that check it return early so they do not
        /// recompute or overwrite the stored values.
        /// </summary>
        public bool isLoading = false;
        private decimal old_quty;
        /// <summary>
        /// Tax percent from the last save attempt (rat × mul ÷ div, rounded to one decimal); the
        /// merge branch of BtnSave_Click and Buttonrecalc_Click compute tax with it.
        /// </summary>
        private decimal item_rate;
        /// <summary>
        /// Raised by TxtProduct_TextChanged while it swaps the product ItemsSource, so the product
        /// selection handler ignores the selection changes that the swap causes.
        /// </summary>
        private bool isFiltering = false;
        /// <summary>
        /// Receives each computed row built by BtnSave_Click; nothing in this class reads it back.
        /// </summary>
        ObservableCollection<InvoiceDetail> cal_itemss = new ObservableCollection<InvoiceDetail>();
        public InvoiceDetail CreatedItem { get; private set; }
        /// <summary>
        /// Set to true in the category selection handler when GetExtraRate returns any rows; this
        /// class never sets it back to false, and TxtQuty_TextChanged only recalculates levies when
        /// it is true.
        /// </summary>
        public bool have_extra = false;
        bool c_adds = false;
        public InvoiceDetail SelectedItem { get; set; }

        private ObservableCollection<InvoiceDetail> AllServItems;
        private ObservableCollection<InvoiceDetail> PagedServItems;
        #region constructors
        /// <summary>
        /// Extra levy definitions for the selected sub-category; calculate_ExtraRate fills each
        /// entry's Amount and writes it back into the same slot.
        /// </summary>
        public List<ExtraRateData> ex_rates;
        /// <summary>
        /// Assigned the same list object as ex_rates in ExtraRate_confirm, so writes through either
        /// field change both.
        /// </summary>
        public List<ExtraRateData> ex_rate_con;
        InvoiceIssueControl invoiceControl;
        string _sellerId;
        private List<LookupItem> _allCategories;
        private List<LookupItem> _allProducts;
        private List<LookupItem> _allCatTypes;
        /// <summary>
        /// Opens the form for adding a line: it stores the seller and invoice numbers, takes the
        /// initial tax rate from _db.rat and loads the category types for the seller.
        /// </summary>
        public InvoiceItemDetail(string sellerid, string invoiceno, bool adds)
        {
            InitializeComponent();
            _sellerId = sellerid;
            this.invoiceno = invoiceno;
            c_adds = adds;
            tax_rate = _db.rat;
            LoadList();
           
        }

        /// <summary>
        /// Builds only the XAML; _sellerId and the lookup lists stay null, so LoadList and the
        /// category-type handler have nothing to query with.
        /// </summary>
        public InvoiceItemDetail()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Opens the form for editing the row ivd at position i; the stored values are pushed into
        /// the controls only once the window has loaded, because the combo boxes need their items
        /// first.
        /// </summary>
        public InvoiceItemDetail(string sellerid, string invoiceno, InvoiceDetail ivd, int i,bool up)
        {
            InitializeComponent();
            _sellerId = sellerid;
            this.invoiceno = invoiceno;
            // Runs before isupdate and SelectedItem are set, so the category-type list is in place
            // when the Loaded handler selects a value in it.
            LoadList();
            isupdate = up;
            this.SelectedItem = ivd;
            // Binds the window to itself so XAML bindings can reach SelectedItem and the other
            // public members.
            this.DataContext = this;
            Index = i;

            // Save stays disabled until a later recalculation or discount handler enables it, so
            // an unchanged row is not saved straight away.
            btn_save.IsEnabled = false;
            isLoading = true;
            if (isupdate)
            {
               btn_save.Content = "حفظ التعديل";
            }
            // Matching by SelectedValue needs the combo items loaded; category and product lists
            // are filled by the selection handlers that the category-type and category selections
            // trigger.
            this.Loaded += (s, e) =>
            {
                try
                {
                    // Sync ComboBoxes via SelectedValue (requires SelectedValuePath="R" in XAML)
                    TxtCatType.SelectedValue = SelectedItem.CATID;
                    TxtCategory.SelectedValue = SelectedItem.SERVICEID;
                    TxtProduct.SelectedValue = SelectedItem.ProdId; // ProdId is Int32

                    // Set quantity and pricing fields
                    old_quty = SelectedItem.Quantity;
                    TxtUnit.Text = SelectedItem.UNITNAME;
                    TxtPrice.Text = SelectedItem.Price.ToString();
                    TxtQuty.Text = SelectedItem.Quantity.ToString("N2");
                    TxtTotalAmount.Text = SelectedItem.AMOUNT.ToString("N2");
                    TxtTaxDisv.Text = SelectedItem.DIS_PERCENT.ToString("N2");

                    TxtTaxDis.Text = SelectedItem.DisCount.ToString("N2");
                    TxtTotalAmountDis.Text = SelectedItem.Totaldis.ToString("N2");
                    TxtTaxAmount.Text = SelectedItem.TAX_AMOUNT.ToString("N2");

                    // Recomputes the extra levies from the after-discount total just written to
                    // TxtTotalAmountDis, showing each levy field whose amount is non-zero.
                    calculate_ExtraRate(_db.sub_id);

                    TxtTaxDisv.IsEnabled = true;

                    // DIS_TYPE 1 marks a percentage discount and 2 a value discount, the same
                    // coding BtnSave_Click writes back.
                    RbDiscountPercent.IsChecked = SelectedItem.DIS_TYPE == 1;
                    RbDiscountValue.IsChecked = SelectedItem.DIS_TYPE == 2;

                    // In edit mode the row's identity (type, category, product) is fixed; only
                    // quantity, price and discount can change.
                    TxtCategory.IsEnabled = false;
                    TxtCatType.IsEnabled = false;
                    TxtProduct.IsEnabled = false;

                    // A product stored with price 0 in _db.p_price has a free price, so the price
                    // box opens for input; otherwise the price is locked.
                    if (_db.p_price == 0)
                    {
                        TxtPrice.IsEnabled = true;
                    }
                    else
                    {
                        TxtPrice.IsEnabled = false;
                    }

                }
                catch (Exception)
                {
                }
                finally
                {
                    // Cleared even when an exception was thrown above, so the handlers never stay
                    // blocked after loading.
                    isLoading = false;
                }

               
            };
        }
        #endregion




        #region Actions
        /// <summary>
        /// Saves the line: it validates, recomputes every amount from quantity, price and discount,
        /// then either merges into an existing row with the same service and product ids, adds a
        /// new row, or shows the recalculate button when the shown amounts do not match the
        /// computed ones.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Disabled first so repeated clicks cannot add the row twice; the error branches leave
            // it disabled until a recalculation enables it again.
            btn_save.IsEnabled = false;


            try
            {

                InvoiceDetail old_ivd = new InvoiceDetail();
                InvoiceDetail new_ivd = new InvoiceDetail();

                // Validation highlights every faulty field and shows the error list itself, so
                // this only needs to stop.
                if (!ValidateInvoiceDetails())
                {
                    return;
                }

                // A zero divisor would make the tax percent below throw, so the save stops
                // silently with the button disabled.
                if (_db.div == 0)
                {
                    btn_save.IsEnabled = false;
                    return;
                }
                decimal divino = 0;
                // Tax percent from _db.rat, not from the tax_rate field; for example rat 15, mul
                // 1, div 1 gives 15.0, and rat 1, mul 1, div 3 gives 0.333… which rounds to 0.3.
                divino = (decimal)(_db.rat*_db.mul)/ (decimal)_db.div;
                divino = Math.Round(divino, 1, MidpointRounding.AwayFromZero);
                item_rate = divino;

                // Only a negative percent is rejected here; zero is allowed, unlike
                // Btnupdate_Click, which rejects zero as well.
                if (divino < 0)
                {
                    ErrorToast.Show("معدل الضريبة غير صالح. يرجى التحقق من إعدادات المنتج.");
                    return;
                }


                // Convert.ToInt32 on a null prid returns 0, so an unselected category would give
                // service id 0; validation has already required selections by this point.
                int serviceId = Convert.ToInt32(prid);
                int productId = Convert.ToInt32(prid1);
                string prod_name = ptname;

                // Decimal.Parse accepts the N2 text written by the calculation methods, including
                // group separators, under the current culture; unparsable text throws and ends in
                // the catch at the bottom.
                decimal quanty = Decimal.Parse(TxtQuty.Text);
                quanty = Math.Round(quanty, 2, MidpointRounding.AwayFromZero);
                decimal prix = Decimal.Parse(TxtPrice.Text);
                decimal tott = Math.Round(Decimal.Parse(TxtTotalAmount.Text), 2, MidpointRounding.AwayFromZero);
                decimal taxtot = Math.Round(Decimal.Parse(TxtTaxAmount.Text), 2, MidpointRounding.AwayFromZero);

                // Empty discount boxes count as 0, but whitespace or other non-numeric text still
                // throws from Decimal.Parse.
                decimal dis_totval = TxtTaxDisv.Text == string.Empty ? 0 : Decimal.Parse(TxtTaxDisv.Text);
                decimal distot = TxtTaxDis.Text == string.Empty ? 0 : Decimal.Parse(TxtTaxDis.Text);
                decimal distotamt = TxtTotalAmountDis.Text == string.Empty ? 0 : Math.Round(Decimal.Parse(TxtTotalAmountDis.Text), 2, MidpointRounding.AwayFromZero);

                decimal dissubval = TxtTaxDisv.Text == string.Empty ? 0 : Decimal.Parse(TxtTaxDisv.Text);
                int DIS_TYPE = RbDiscountPercent.IsChecked == true ? 1 : 2;

               string DIS_TYPES = RbDiscountPercent.IsChecked == true ? "نسبة" : "قيمة";

                // الحصول على قيم المبالغ الإضافية بأمان
                decimal BPTAMOUNT = BPTAmount.Text == string.Empty ? 0 : Decimal.Parse(BPTAmount.Text);
                // These levy values are read before ExtraRate_confirm rewrites the levy boxes, so
                // they are the amounts the user saw and are compared with the fresh ones below.
                decimal STAMPAMOUNT = STAMPAmount.Text == string.Empty ? 0 : Decimal.Parse(STAMPAmount.Text);
                decimal FEESAMOUNT = FEESAmount.Text == string.Empty ? 0 : Decimal.Parse(FEESAmount.Text);
                decimal FINALAMOUNT = FINALAmount.Text == string.Empty ? 0 : Decimal.Parse(FINALAmount.Text);
                decimal TAX1PREAMOUNT = TAX1PREAmount.Text == string.Empty ? 0 : Decimal.Parse(TAX1PREAmount.Text);

                // هذه القيم ستستخدم للمقارنة لاحقاً


                decimal r_tott = Math.Round(prix * quanty, 2, MidpointRounding.AwayFromZero);
                // Starts as the entered discount money; only a percentage discount is recomputed,
                // so a value discount is taken as typed.
                decimal r_distot= distot;
               
                item_rate = divino;
                // Example: price 10, quantity 3, 10 percent, rate 15.0 gives r_tott 30.00,
                // r_distot 3.00, r_totdis 27.00 and r_taxtot 4.05.
                if (DIS_TYPE == 1)
                {
                    // الخصم كنسبة
                    r_distot = Math.Round(r_tott * (dis_totval / 100), 2, MidpointRounding.AwayFromZero);
                }
                
                // No clamp at zero here, unlike CalculateDiscountAndTax, which sets a negative
                // after-discount total to 0.
                decimal r_totdis = r_tott - r_distot;
                divino = item_rate;
                // Rounded to two decimals away from zero, the same rule the on-screen calculation
                // uses, so matching inputs give identical cents.
                decimal r_taxtot = Math.Round(r_totdis * divino / 100, 2, MidpointRounding.AwayFromZero);
                
                // Recomputes every levy from the current TxtTotalAmountDis text and rewrites the
                // levy boxes; the reads of BPTAmount and the other levy boxes further down
                // therefore see these new amounts.
                ExtraRate_confirm();
                // Each levy field takes the first entry whose tax type id matches, trying the
                // first id and falling back to the second, and uses 0 when neither is in the list.
                decimal BPTAMOUNTx= ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 9) 
                              ?.Amount ?? ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 1)
                              ?.Amount ?? 0;
                decimal STAMPAMOUNTx = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 6)
                              ?.Amount ?? ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 13)
                              ?.Amount ?? 0;
                decimal FEESAMOUNTx = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 22)
                              ?.Amount ?? 0;
                decimal FINALAMOUNTx = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 5)
                              ?.Amount ?? ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 12)
                              ?.Amount ?? 0;
                decimal TAX1PREAMOUNTx = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 19)
                              ?.Amount ?? 0;
                // Row built only from recomputed values; it is the reference that Check_inv_items
                // compares against.
                new_ivd = new InvoiceDetail
                {
                    Quantity = quanty,
                    Price = prix,
                    AMOUNT = r_tott,
                    TAX_AMOUNT = r_taxtot,
                    TaxRate = divino,
                    multi = _db.mul1,
                    divi = _db.div1,
                    DisCount = r_distot,
                    Totaldis = r_totdis,
                    BPTAMOUNT  = BPTAMOUNTx,
                    STAMPAMOUNT = STAMPAMOUNTx,
                    FEESAMOUNT  = FEESAMOUNTx,
                    FINALAMOUNT = FINALAMOUNTx,
                    TAX1PREAMOUNT = TAX1PREAMOUNTx

                };

                // إذا تجاوز الفرق 0.01 تعتمد القيم المحسوبة
                if (Math.Abs(r_tott - tott) > 0.01m ||
                    Math.Abs(r_taxtot - taxtot) > 0.01m ||
                    Math.Abs(r_totdis - distotamt) > 0.01m ||
                    Math.Abs(r_distot - distot) > 0.01m ||
                    Math.Abs(BPTAMOUNTx - BPTAMOUNT) > 0.01m ||
                    Math.Abs(STAMPAMOUNTx - STAMPAMOUNT) > 0.01m ||
                    Math.Abs(FEESAMOUNTx - FEESAMOUNT) > 0.01m ||
                    Math.Abs(FINALAMOUNTx - FINALAMOUNT) > 0.01m ||
                    Math.Abs(TAX1PREAMOUNTx - TAX1PREAMOUNT) > 0.01m)
                {
                    // When any computed value differs from the shown one by more than 0.01, all
                    // shown values are replaced by computed ones, so the comparison below then
                    // passes for an existing row; differences of at most 0.01 keep the shown
                    // values, and any non-zero one still fails the exact comparison.
                    tott = r_tott;
                    taxtot = r_taxtot;
                    distotamt = r_totdis;
                    distot = r_distot;
                    BPTAMOUNT = BPTAMOUNTx;
                    STAMPAMOUNT = STAMPAMOUNTx;
                    FEESAMOUNT = FEESAMOUNTx;
                    FINALAMOUNT = FINALAMOUNTx;
                    TAX1PREAMOUNT = TAX1PREAMOUNTx;
                }

                // Only collected; the invoice itself is changed through SessionService.ServItem
                // below.
                cal_itemss.Add(new_ivd);

                // Shown values, possibly replaced above, in the same shape as new_ivd; an existing
                // row is validated against this.
                old_ivd = new InvoiceDetail
                {
                    Quantity = quanty,
                    Price = prix,
                    AMOUNT = tott,
                    TAX_AMOUNT = taxtot,
                    TaxRate = divino,
                    multi = _db.mul1,
                    divi = _db.div1,
                    DisCount = distot,
                    Totaldis = distotamt,
                    BPTAMOUNT = BPTAMOUNT,
                    STAMPAMOUNT = STAMPAMOUNT,
                    FEESAMOUNT = FEESAMOUNT,
                    FINALAMOUNT = FINALAMOUNT,
                    TAX1PREAMOUNT = TAX1PREAMOUNT
                };

                InvoiceDetail s;
                // Row to append for a new product; its amounts come from the possibly replaced
                // values, while discount and levy fields are re-read from the text boxes below.
                s = new InvoiceDetail
                {
                    Invoiceno = SessionService.Invoice_num,
                    SERVICEID = serviceId,
                    SUBCAT = _db.sub_id,
                    ProdId = productId,
                    SERVICENAME = prod_name,
                    PRODUCTNAME = _db.prod_name,
                    CATID = ctypes,
                    CATNAME = ctname,
                    UNITNAME = _db.p_unit,
                    Quantity = quanty,
                    Price = prix,
                    AMOUNT = tott,
                    TAX_AMOUNT = taxtot,
                    TaxRate = divino,
                    multi = _db.mul1,
                    divi = _db.div1
                };
                // DisCount is taken from TxtTaxDis again rather than from distot, so for a new row
                // the validity check compares the typed discount money, not a replaced one.
                s.DisCount = TxtTaxDis.Text == string.Empty ? 0 : Decimal.Parse(TxtTaxDis.Text);
                s.Totaldis = distotamt;
                // الحصول على قيم النسبة و نوع الخصم
                s.DIS_PERCENT = TxtTaxDisv.Text == string.Empty ? 0 : Decimal.Parse(TxtTaxDisv.Text);
                s.DIS_TYPE = RbDiscountPercent.IsChecked == true ? 1 : 2;
                s.DIS_TYPES = RbDiscountPercent.IsChecked == true ? "نسبة" : "قيمة";

                // الحصول على قيم المبالغ الإضافية بأمان
                s.BPTAMOUNT = BPTAmount.Text == string.Empty ? 0 : Decimal.Parse(BPTAmount.Text);
                // The levy boxes were just rewritten by ExtraRate_confirm, so these parse back the
                // fresh amounts as formatted with N2.
                s.FEESAMOUNT = FEESAmount.Text == string.Empty ? 0 : Decimal.Parse(FEESAmount.Text);
                s.FINALAMOUNT = FINALAmount.Text == string.Empty ? 0 : Decimal.Parse(FINALAmount.Text);
                s.TAX1PREAMOUNT = TAX1PREAmount.Text == string.Empty ? 0 : Decimal.Parse(TAX1PREAmount.Text);
                s.STAMPAMOUNT = STAMPAmount.Text == string.Empty ? 0 : Decimal.Parse(STAMPAmount.Text);

                // An invoice holds at most one row per service and product id pair as far as this
                // class is concerned: a match is edited or merged rather than duplicated.
                var existingItem = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serviceId && x.ProdId == productId);
                // An existing row is checked against old_ivd, a new one against s; both must equal
                // new_ivd exactly in amount, tax, after-discount total and discount money.
                bool isVal = Check_inv_items(new_ivd, existingItem != null ? old_ivd : s);
                if (existingItem != null)
                {
                    
                    if (isVal)
                    {
                        // Edit mode overwrites the stored row with the form values; the add mode
                        // below adds to it instead.
                        if (isupdate)
                        {
                            btn_save.IsEnabled = false;
                            // On confirmation the window closes without setting DialogResult,
                            // while a refusal sets it to true before closing.
                            if (ConfirmDialog.Show($"  هل تريد تعديل بيانات السلعة"))
                            {
                                existingItem.Quantity = quanty;
                                existingItem.Price = prix;
                                existingItem.AMOUNT = tott;
                                existingItem.TAX_AMOUNT = taxtot;
                                existingItem.DisCount = distot;
                                existingItem.Totaldis = distotamt;
                                existingItem.DIS_PERCENT = dissubval;
                                existingItem.DIS_TYPE = DIS_TYPE;
                                existingItem.DIS_TYPES = DIS_TYPES;

                                // تحديث المبالغ الإضافية
                                existingItem.BPTAMOUNT = BPTAMOUNT;
                                existingItem.STAMPAMOUNT = STAMPAMOUNT;
                                existingItem.FEESAMOUNT = FEESAMOUNT;
                                existingItem.FINALAMOUNT = FINALAMOUNT;
                                existingItem.TAX1PREAMOUNT = TAX1PREAMOUNT;

                                // Assigning the same object back through the indexer makes the
                                // ObservableCollection raise a replace notification, so bound
                                // views refresh the row.
                                int x= SessionService.ServItem.IndexOf(existingItem);

                                SessionService.ServItem[x]=existingItem;
                                SuccessToast.Show("تم التعديل بنجاح");
                                isupdate = false;
                                ClearForm();
                                this.Close();
                            }
                            else
                            {
                                // Refusing the edit still closes the window, and the stored row
                                // stays unchanged.
                                this.DialogResult = true;
                                this.Close();
                            }
                        }
                        else
                        {
                            // Merges the new quantity into the existing row; amount, discount,
                            // after-discount total, tax and levies are increased by the new part
                            // rather than recomputed for the whole row.
                            if (ConfirmDialog.Show(
                                      "الفاتورة تحتوي على هذه السلعة، هل تريد إضافة كمية جديدة؟"))
                            {
                                // Update existing row
                                existingItem.Quantity += quanty;
                                // The added amount uses the stored row's price, not the typed
                                // price; for example 3 more units on a row priced 10 add 30.00.
                                decimal inctot = Math.Round(quanty * existingItem.Price, 2, MidpointRounding.AwayFromZero);
                                existingItem.AMOUNT += inctot;
                                // A discount percentage is replaced, not summed, so the row keeps
                                // the rate each merge's discount money was worked out at. A value
                                // discount is summed.
                                existingItem.DIS_PERCENT = DIS_TYPE == 1 ? dissubval : existingItem.DIS_PERCENT + dissubval;
                                existingItem.DIS_TYPE = DIS_TYPE;
                                existingItem.DIS_TYPES = DIS_TYPES == "نسبة" ? "نسبة" : "قيمة";
                                // Discount money for the added part only: a percentage applies to
                                // inctot, a value discount is added as typed.
                                decimal dis_calin = 0;
                                if (DIS_TYPE == 1)
                                {
                                    // الخصم كنسبة
                                    dis_calin = Math.Round(inctot * dissubval / 100, 2, MidpointRounding.AwayFromZero);
                                }
                                else
                                {
                                    // الخصم كقيمة
                                    dis_calin = dissubval;
                                }
                                // Continuing the example, 10 percent of 30.00 adds 3.00 of
                                // discount, 27.00 to the after-discount total and, at rate 15.0,
                                // 4.05 of tax.
                                existingItem.DisCount += dis_calin;

                                decimal totinc = inctot - dis_calin;
                                existingItem.Totaldis += totinc;
                                // Uses item_rate, the rate computed at the start of this save, so
                                // the added tax matches the rate the save was checked with.
                                decimal taxinc = Math.Round(totinc * item_rate / 100, 2, MidpointRounding.AwayFromZero);
                                existingItem.TAX_AMOUNT += taxinc;

                                // إضافة المبالغ الإضافية
                                existingItem.BPTAMOUNT += BPTAMOUNT;
                                // Levies are summed with the row's earlier amounts, each computed
                                // on its own after-discount part.
                                existingItem.STAMPAMOUNT += STAMPAMOUNT;
                                existingItem.FEESAMOUNT += FEESAMOUNT;
                                existingItem.FINALAMOUNT += FINALAMOUNT;
                                existingItem.TAX1PREAMOUNT += TAX1PREAMOUNT;


                                int x = SessionService.ServItem.IndexOf(existingItem);

                                // Replaced through the indexer so bound views see the merged
                                // values.
                                SessionService.ServItem[x] = existingItem;
                                SuccessToast.Show("تم التعديل بنجاح");
                               
                                ClearForm();

                                this.DialogResult = true;
                                this.Close();
                            }
                            else
                            {
                                this.DialogResult = true;
                                this.Close();
                            }

                            
                        }
                    }
                    else
                    {
                        // The recalculate button rewrites the amounts from quantity, price and
                        // discount; save stays disabled until it has been used.
                        ErrorToast.Show(" اضغط زر إعادة الحساب" +
                                                 "\n خطأ في الحسابات: " +
                                                 "يرجى التحقق من المبلغ الإجمالي، مبلغ الضريبة، والخصم.");
                        recalc.Visibility = Visibility.Visible;
                        recalc.IsEnabled = true;
                        btn_save.IsEnabled = false;
                    }
                }
                else
                {

                   
                    if (isVal)
                    {
                        // Appended before the question, so the line is kept whatever the user
                        // answers.
                        SessionService.ServItem.Add(s);
                        if (ConfirmDialog.Show(
                                    "تمت الإضافة بنجاح هل تريد إضافة سلعة/ خدمة اخرى ؟"))
                        {

                            // Clearing the selections and their item sources makes the next line
                            // start again from the category type.
                            ClearForm();
                            TxtCatType.Focus();
                        }
                        else
                        {
                            this.DialogResult = true;
                            this.Close();
                        }
                    }
                    else
                    {
                        ErrorToast.Show( " اضغط زر إعادة الحساب" +
                                                "\n خطأ في الحسابات: " +
                                                "يرجى التحقق من المبلغ الإجمالي، مبلغ الضريبة، والخصم.");
                        recalc.Visibility = Visibility.Visible;
                        recalc.IsEnabled = true;
                        btn_save.IsEnabled = false;
                    }
                }


            }
            catch (Exception ex) { ErrorToast.Show("Error: " + ex.Message); }
        }

        /// <summary>
        /// Simpler save path that writes the shown amounts without the consistency check; it uses
        /// the tax_rate field instead of _db.rat and re-enables the save button in finally, even
        /// after the window has closed.
        /// </summary>
        private async void Btnupdate_Click(object sender, RoutedEventArgs e)
        {
            btn_save.IsEnabled = false;

            try
            {
                if (!ValidateInvoiceDetails())
                {
                    return;
                }

                // Example: tax_rate 15, mul 1, div 1 gives 15.0; a div of 0 throws, and the catch
                // shows the message.
                decimal divino = (decimal)(tax_rate * _db.mul) / (decimal)_db.div;
                divino = Math.Round(divino, 1, MidpointRounding.AwayFromZero);

                // Zero and negative rates are both refused here.
                if (divino <= 0)
                {
                    ErrorToast.Show("معدل الضريبة غير صالح. يرجى التحقق من إعدادات المنتج.");
                    return;
                }

                int serviceId = Convert.ToInt32(prid);
                int productId = Convert.ToInt32(prid1);

                // The service name comes from GetSerId on a worker thread; the rest of the method
                // runs on the UI thread again after the await.
                string serviceName = await Task.Run(() => _db.GetSerId(prid));

                decimal quanty = Decimal.Parse(TxtQuty.Text);
                decimal prix = Decimal.Parse(TxtPrice.Text);
                decimal tott = Decimal.Parse(TxtTotalAmount.Text);
                decimal taxtot = Decimal.Parse(TxtTaxAmount.Text);
                decimal distot = TxtTaxDis.Text == string.Empty ? 0 : Decimal.Parse(TxtTaxDis.Text);
                decimal distotamt = TxtTotalAmountDis.Text == string.Empty ? 0 : Decimal.Parse(TxtTotalAmountDis.Text);

                // Same key as the main save: service id plus product id.
                var existingItem = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serviceId && x.ProdId == productId);
                if (existingItem != null)
                {
                    if (isupdate)
                    {
                        // Edit mode overwrites quantity, price and amounts but leaves discount
                        // type, percent and levies as they were.
                        if (ConfirmDialog.Show("هل تريد تعديل البيانات"))
                        {
                            existingItem.Quantity = quanty;
                            existingItem.Price = prix;
                            existingItem.AMOUNT = tott;
                            existingItem.TAX_AMOUNT = taxtot;
                            existingItem.DisCount = distot;
                            existingItem.Totaldis = distotamt;

                            int index = SessionService.ServItem.IndexOf(existingItem);
                            SessionService.ServItem[index] = existingItem;
                            SuccessToast.Show("تم التعديل بنجاح");
                            isupdate = false;
                            ClearForm();
                            this.Close();
                            return;
                        }

                        // Closes without DialogResult whether or not the edit was confirmed.
                        this.Close();
                        return;
                    }

                    // Outside edit mode a matching row is merged: quantity is added and the row's
                    // totals are recomputed from the summed quantity.
                    if (ConfirmDialog.Show("هذه البيانات مضافة مسبقا هل تريد تعديل البيانات"))
                    {
                        existingItem.Quantity += quanty;
                        // Recomputed for the whole row without rounding, e.g. quantity 2 + 3 at
                        // price 10 gives 50; discount money is summed, so 5 then 2 gives 7 and an
                        // after-discount total of 43.
                        existingItem.AMOUNT = existingItem.Quantity * existingItem.Price;
                        existingItem.DisCount = existingItem.DisCount + distot;
                        existingItem.Totaldis = existingItem.AMOUNT - existingItem.DisCount;
                        // Not rounded here; at 15.0 percent the 43 in the example gives 6.45, but
                        // other totals can leave more than two decimals.
                        existingItem.TAX_AMOUNT = existingItem.Totaldis * divino / 100;

                        int index = SessionService.ServItem.IndexOf(existingItem);
                        SessionService.ServItem[index] = existingItem;
                        SuccessToast.Show("تم التعديل بنجاح");
                        TxtTaxDis.Text = "0";
                        ClearForm();
                        this.DialogResult = true;
                        this.Close();
                        return;
                    }

                    this.DialogResult = true;
                    this.Close();
                    return;
                }

                // New row built straight from the text boxes; unlike BtnSave_Click it sets no
                // sub-category, discount type or levy fields.
                InvoiceDetail s = new InvoiceDetail
                {
                    Invoiceno = SessionService.Invoice_num,
                    SERVICEID = serviceId,
                    ProdId = productId,
                    SERVICENAME = serviceName,
                    PRODUCTNAME = _db.prod_name,
                    CATID = ctypes,
                    CATNAME = ctname,
                    UNITNAME = _db.p_unit,
                    Quantity = quanty,
                    Price = prix,
                    AMOUNT = tott,
                    TAX_AMOUNT = taxtot,
                    TaxRate = divino,
                    multi = _db.mul1,
                    divi = _db.div1,
                    DisCount = TxtTaxDis.Text == string.Empty ? 0 : Decimal.Parse(TxtTaxDis.Text),
                    Totaldis = TxtTotalAmountDis.Text == string.Empty ? 0 : Decimal.Parse(TxtTotalAmountDis.Text)
                };

                SessionService.ServItem.Add(s);
                SuccessToast.Show("تمت الإضافة بنجاح ");
                ClearForm();
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex) { ErrorToast.Show("Error: " + ex.Message); }
            finally
            {
                // Runs after every path, including the early returns and the Close calls above.
                btn_save.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resets the whole form for a new line: selections and the category and product item
        /// sources are cleared, all amount fields are emptied and the levy fields hidden.
        /// </summary>
        private void ClearForm()
        {
            // Setting SelectedIndex to -1 raises selection changes; the selection handlers return
            // early when nothing is selected.
            TxtProduct.SelectedIndex = -1;
            TxtCategory.SelectedIndex = -1;
            TxtCatType.SelectedIndex = -1;
            TxtProduct.ItemsSource = null;
            TxtCategory.ItemsSource = null;
            TxtProduct.IsEnabled = false;
            TxtPrice.Text = string.Empty;
            TxtQuty.Text = string.Empty;
            TxtTaxAmount.Text = string.Empty;
            TxtTotalAmount.Text = string.Empty;
            TxtUnit.Text = string.Empty;
            TxtTaxDis.Text = string.Empty;
            TxtTaxDisv.Text = string.Empty;
            TxtTotalAmountDis.Text = string.Empty;

            // تصفير الحقول الإضافية
            BPTAmount.Text = string.Empty;
            STAMPAmount.Text = string.Empty;
            FEESAmount.Text = string.Empty;
            FINALAmount.Text = string.Empty;
            TAX1PREAmount.Text = string.Empty;

            // إلغاء تحديد أنواع الخصم
            RbDiscountPercent.IsChecked = false;
            RbDiscountValue.IsChecked = false;
            
// تعطيل إدخال نسبة الخصم
            TxtTaxDisv.IsEnabled = false;

            // إخفاء الحقول الإضافية
            TAX1PREAmount.Visibility = Visibility.Collapsed;
            pre.Visibility = Visibility.Collapsed;
            BPTAmount.Visibility = Visibility.Collapsed;
            BPT.Visibility = Visibility.Collapsed;
            STAMPAmount.Visibility = Visibility.Collapsed;
            stamp.Visibility = Visibility.Collapsed;
            FINALAmount.Visibility = Visibility.Collapsed;
            final.Visibility = Visibility.Collapsed;
            FEESAmount.Visibility = Visibility.Collapsed;
            fees.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Empties the amount, discount and levy fields and hides the levy panel but keeps the
        /// type, category and product selections; the category selection handler calls it so that
        /// values from the previous product do not remain.
        /// </summary>
        private void ClearExtra()
        {

            TxtPrice.Text = string.Empty;
            TxtQuty.Text = string.Empty;
            TxtTaxAmount.Text = string.Empty;
            TxtTotalAmount.Text = string.Empty;
            TxtUnit.Text = string.Empty;
            TxtTaxDis.Text = string.Empty;
            TxtTaxDisv.Text = string.Empty;
            TxtTotalAmountDis.Text = string.Empty;

            // تصفير الحقول الإضافية
            BPTAmount.Text = string.Empty;
            STAMPAmount.Text = string.Empty;
            FEESAmount.Text = string.Empty;
            FINALAmount.Text = string.Empty;
            TAX1PREAmount.Text = string.Empty;

            // إلغاء تحديد أنواع الخصم
            RbDiscountPercent.IsChecked = false;
            RbDiscountValue.IsChecked = false;

            // تعطيل إدخال نسبة الخصم
            TxtTaxDisv.IsEnabled = false;

            // إخفاء الحقول الإضافية
            TAX1PREAmount.Visibility = Visibility.Collapsed;
            pre.Visibility = Visibility.Collapsed;
            BPTAmount.Visibility = Visibility.Collapsed;
            BPT.Visibility = Visibility.Collapsed;
            STAMPAmount.Visibility = Visibility.Collapsed;
            stamp.Visibility = Visibility.Collapsed;
            FINALAmount.Visibility = Visibility.Collapsed;
            final.Visibility = Visibility.Collapsed;
            FEESAmount.Visibility = Visibility.Collapsed;
            fees.Visibility = Visibility.Collapsed;
            // Also hides the surrounding levy border, which ClearForm leaves as it is.
            ext_border.Visibility = Visibility.Collapsed;
           
        }


        #endregion

        #region methods
        /// <summary>
        /// Fills the category-type combo with the distinct types that occur among the seller's
        /// services; an exception shows its message and leaves the list empty.
        /// </summary>
        private void LoadList()
        {
            string sellerId = _sellerId;

            try
            {
               
                // Joins services to category types for the seller; each row gives a name and an id
                // for a LookupItem.
                string sql = "select distinct t.cat_name,s.cat_type from tel_service s,cat_type t where s.cat_type=t.id and s.seller_id=:se";
                _allCatTypes = _db.FetchLookup(sql, new List<OracleParameter>
                                         { new OracleParameter("seller_id",OracleDbType.Int32) { Value = sellerId } } );
                TxtCatType.ItemsSource = _allCatTypes;

            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// Filters the category or product combo by its typed text; any combo not named TxtCategory
        /// is treated as the product combo.
        /// </summary>
        private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            // Skipped until the combo is loaded, so text set while the window is being built does
            // not filter anything.
            if (comboBox == null || !comboBox.IsLoaded)
                return;

            string filter = comboBox.Text;

            if (string.IsNullOrEmpty(filter))
            {
                // Empty text restores the full list.
                comboBox.ItemsSource = (comboBox.Name == "TxtCategory")
                                       ? _allCategories
                                       : _allProducts;
                return;
            }

            var sourceList = (comboBox.Name == "TxtCategory")
                            ? _allCategories
                            : _allProducts;

            // Case-insensitive substring match on the display text D; for example typing "ab"
            // keeps "Cable" and "ABC".
            var filteredList = sourceList
                               .Where(x => x.D.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                               .ToList();

            comboBox.ItemsSource = filteredList;
        }

        /// <summary>
        /// Reacts to a category pick: it clears the form values, stores the category name and id,
        /// loads that category's active products for the current category type, and loads the extra
        /// levies for the category's sub-category.
        /// </summary>
        private async void myComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Runs before the null check, so clearing the category also clears the amounts.
            ClearExtra();
            TxtProduct.ClearValue(ItemsControl.ItemsSourceProperty);

            // Product list was already cleared above, so an empty category leaves no products
            // selectable.
            if (TxtCategory.SelectedItem == null)
                return;

            var selectedItem = (LookupItem)TxtCategory.SelectedItem;

            if (selectedItem != null)
            {
                ptname = selectedItem.D;
                prid = selectedItem.R;
            }


            // Its return value is ignored; the next line reads sub_id from the same service object
            // afterwards.
            _db.GetSerId(Convert.ToInt32(prid)); // لاستخراج معلومات الخدمة

            int subcat = _db.sub_id;

            // Only products with status 'Y' whose category matches both the selected category id
            // and the selected category type are listed.
            string sql = "SELECT p.PRODUCT_NAME, p.id FROM tel_PRODUCT p , tel_service s " +
                         "WHERE p.CATEGORY_ID = s.id and p.CATEGORY_ID = :prid and s.cat_type=:ctypes and p.status='Y'";

            _allProducts = _db.FetchLookup(sql, new List<OracleParameter>
                       {
                         new OracleParameter("CATEGORY_ID",OracleDbType.Int32) { Value = prid },
                         new OracleParameter("cat_type",OracleDbType.Int32) { Value = ctypes }

                        });

            TxtProduct.ItemsSource = _allProducts;

            // The filter copy is refreshed together with the list, so product filtering always
            // works on the current category.
            if (_allProducts != null)
            {
                originalProductsList = _allProducts.Cast<LookupItem>().ToList(); // نحدث النسخة الأصلية
                TxtProduct.IsEnabled = true;
            }
            else
            {
                originalProductsList = new List<LookupItem>();
                TxtProduct.IsEnabled = false;
            }

            // Levy definitions are reloaded on every category pick; calculate_ExtraRate iterates
            // this list, so it is expected to be non-null there.
            ex_rates = _db.GetExtraRate(subcat);

            if (ex_rates !=null&&ex_rates.Count > 0)
            {
                have_extra = true;
            }

        }

        /// <summary>
        /// Computes every levy in ex_rates from the current after-discount total and shows it; a
        /// levy field becomes visible when its amount is non-zero, and the parameter is not read.
        /// </summary>
        private void calculate_ExtraRate(int servid)
        {
            decimal tot;
           
            // Unparsable or empty text counts as a total of 0, which makes every freshly computed
            // levy 0.
            if (!decimal.TryParse(TxtTotalAmountDis.Text, out tot))
            {
                tot = 0;
            }
            
            // data
            for (int i = 0; i < ex_rates.Count; i++)
            {
                // Each entry is recomputed and written back into the same list position, so later
                // readers of ex_rates see the new Amount.
                var rate = ex_rates[i];

            // Tax type ids are grouped into five display fields; when two ids share a field, the
            // later one in the list wins the displayed text.
            switch (rate.TaxTypeId)
            {
                case 19:
                        var tax1pre_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rates[i] = tax1pre_rates;

                        // A zero amount does not hide a field that is already visible; hiding only
                        // happens in ClearForm, ClearExtra and display_extraitem_visiable.
                        if (tax1pre_rates.Amount!= 0)
                        {
                            TAX1PREAmount.Visibility = Visibility.Visible;
                            pre.Visibility = Visibility.Visible;
                        }

                        // Text is written even when the amount is 0, so a visible field shows
                        // 0.00.
                        TAX1PREAmount.Text = tax1pre_rates.Amount.ToString("N2");
                        break;
                // Ids 1 and 9 both feed the BPT fields, matching the fallback order used when
                // saving.
                case 1:
                case 9:
                        var bpt_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rates[i] = bpt_rates;

                        if (bpt_rates.Amount != 0)
                        {
                            BPTAmount.Visibility = Visibility.Visible;
                            BPT.Visibility = Visibility.Visible;
                        }

                        BPTAmount.Text = bpt_rates.Amount.ToString("N2");
                        break;
                case 6:
                case 13:
                        var st_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rates[i] = st_rates;

                        if (st_rates.Amount != 0)
                        {
                            STAMPAmount.Visibility = Visibility.Visible;
                            stamp.Visibility = Visibility.Visible;
                        }
                        STAMPAmount.Text = st_rates.Amount.ToString("N2");
                        break;
                case 5:
                case 12:
                    var fn_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rates[i] = fn_rates;

                        if (fn_rates.Amount != 0)
                        {
                            FINALAmount.Visibility = Visibility.Visible;
                            final.Visibility = Visibility.Visible;
                        }
                        FINALAmount.Text = fn_rates.Amount.ToString("N2");
                        break;
                case 22:
                        var f1_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rates[i] = f1_rates;

                        if (f1_rates.Amount != 0)
                        {
                            FEESAmount.Visibility = Visibility.Visible;
                            fees.Visibility = Visibility.Visible;
                        }
                        FEESAmount.Text = f1_rates.Amount.ToString("N2");
                            break;
            }
            }

            // The levy border becomes visible as soon as any levy field is visible; this method
            // never hides it.
            if(FEESAmount.Visibility == Visibility.Visible ||
                FINALAmount.Visibility == Visibility.Visible || 
                STAMPAmount.Visibility == Visibility.Visible||
                TAX1PREAmount.Visibility == Visibility.Visible||
                BPTAmount.Visibility == Visibility.Visible)
            {
                ext_border.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Same computation as calculate_ExtraRate, run at save time to fill ex_rate_con, which
        /// BtnSave_Click then searches by tax type id; it does not touch the levy border.
        /// </summary>
        private void ExtraRate_confirm()
        {
            // This copies the reference, not the entries, so ex_rate_con and ex_rates are the same
            // list from here on.
            ex_rate_con = ex_rates;
            decimal tot;

            // Uses the after-discount total currently shown; if it is not numeric every levy
            // computes to 0.
            if (!decimal.TryParse(TxtTotalAmountDis.Text, out tot))
            {
                tot = 0;
            }

            // data
            for (int i = 0; i < ex_rate_con.Count; i++)
            {
                var rate = ex_rate_con[i];

                switch (rate.TaxTypeId)
                {
                    case 19:
                        var tax1pre_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rate_con[i] = tax1pre_rates;
                        
                        if (tax1pre_rates.Amount != 0)
                        {
                            TAX1PREAmount.Visibility = Visibility.Visible;
                            pre.Visibility = Visibility.Visible;
                        }

                        TAX1PREAmount.Text = tax1pre_rates.Amount.ToString("N2");
                        break;
                    case 1:
                    case 9:
                        var bpt_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rate_con[i] = bpt_rates;
                       
                        if (bpt_rates.Amount != 0)
                        {
                            BPTAmount.Visibility = Visibility.Visible;
                            BPT.Visibility = Visibility.Visible;
                        }

                        BPTAmount.Text = bpt_rates.Amount.ToString("N2");
                        break;
                    case 6:
                    case 13:
                        var st_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rate_con[i] = st_rates;
                        
                        if (st_rates.Amount != 0)
                        {
                            STAMPAmount.Visibility = Visibility.Visible;
                            stamp.Visibility = Visibility.Visible;
                        }
                        STAMPAmount.Text = st_rates.Amount.ToString("N2");
                        break;
                    case 5:
                    case 12:
                        var fn_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rate_con[i] = fn_rates;
                        
                        if (fn_rates.Amount != 0)
                        {
                            FINALAmount.Visibility = Visibility.Visible;
                            final.Visibility = Visibility.Visible;
                        }
                        FINALAmount.Text = fn_rates.Amount.ToString("N2");
                        break;
                    case 22:
                        var f1_rates = calculate_ExtraRate_amount(rate.TaxTypeId, tot, rate);

                        ex_rate_con[i] = f1_rates;
                       
                        if (f1_rates.Amount != 0)
                        {
                            FEESAmount.Visibility = Visibility.Visible;
                            fees.Visibility = Visibility.Visible;
                        }
                        FEESAmount.Text = f1_rates.Amount.ToString("N2");
                        break;
                }
            }
        }

        /// <summary>
        /// Sets Amount on ex_rate and returns it; the percent is TaxRate × multi ÷ divi rounded to
        /// two decimals, and the amount is that percent of totalAmount, also rounded to two
        /// decimals away from zero.
        /// </summary>
        private ExtraRateData calculate_ExtraRate_amount(int tax_id, decimal totalAmount, ExtraRateData ex_rate)
        {
            // Example: TaxRate 5, multi 1, divi 2 gives 2.50; a divi of 0 throws
            // DivideByZeroException, which this method does not catch.
            var tax = Math.Round(
                  ex_rate.TaxRate * ex_rate.multi / (decimal)ex_rate.divi,
                  2, MidpointRounding.AwayFromZero);

            // A zero percent leaves Amount unchanged, so any value set earlier stays.
            if (tax != 0)
            {
                // Continuing the example, a total of 27.00 at 2.50 percent is 0.675, which rounds
                // to 0.68.
                decimal am = Math.Round(totalAmount * (tax /
                         100), 2, MidpointRounding.AwayFromZero);
                ex_rate.Amount   = (am);
            }
            return ex_rate;
           
        }

        /// <summary>
        /// Reacts to a product pick: it loads the product's details, locks the discount type to the
        /// one an existing row already uses, fills price, unit and quantity, and for the services
        /// category type computes total and tax directly.
        /// </summary>
        private async void myComboBoxPro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes caused by TxtProduct_TextChanged swapping the item list are
            // ignored.
            if (isFiltering)
                return;

            if (TxtProduct.SelectedItem == null || !(TxtProduct.SelectedItem is LookupItem))
                return;

            var selectedItem = (LookupItem)TxtProduct.SelectedItem;

                                string Pname = selectedItem.D;
            // Stored as the raw lookup value; it is converted to int only where needed.
            prid1 = selectedItem.R;

            try
            {
                // Both discount types start enabled; the block below may then disable one of them.
                RbDiscountValue.IsEnabled = true;
                RbDiscountPercent.IsEnabled = true;

                // Its return value is not used; the lines below and the save methods read p_price,
                // p_unit and prod_name from _db afterwards.
                _db.GetProduct_item(prid1 ,prid);

                int serviceId = Convert.ToInt32(prid);
                int productId = Convert.ToInt32(prid1);

                // 4. البحث عن السطر الموجود (حتى في وضع التعطيل)
                var existingItem = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serviceId && x.ProdId == productId);

                // 5. إذا كان الصنف موجود، ضع إعدادات خصمه في الواجهة ثم عطّلها
                if (existingItem != null && !isupdate)
                {
                    // When adding to a row that already has a percentage or a value discount, the
                    // other type is disabled so the merge in BtnSave_Click combines discounts of
                    // one kind.
                    if (existingItem.DIS_TYPE == 1)
                    {
                        RbDiscountPercent.IsChecked = true;
                        RbDiscountValue.IsChecked = false;
                        RbDiscountValue.IsEnabled = false; // تعطيل خانة القيمة
                    }
                    else if (existingItem.DIS_TYPE == 2)
                    {
                        RbDiscountValue.IsChecked = true;
                        RbDiscountPercent.IsChecked = false;
                        RbDiscountPercent.IsEnabled = false; // تعطيل خانة النسبة
                    }
                    
                }
                // A row without discount money gives no reason to lock the type, so both options
                // are enabled again, also in edit mode.
                if( existingItem != null && existingItem.DisCount==0)
                {
                    RbDiscountValue.IsEnabled = true; 
                    RbDiscountPercent.IsEnabled = true;
                }

                // In edit mode the stored price, unit and quantity are already set by the Loaded
                // handler and must not be replaced by product defaults.
                if (isLoading)
                    return;

                // Quantity starts at 1; the price comes from the product and shows with two
                // decimals.
                TxtPrice.Text = _db.p_price.ToString("N2");
                TxtUnit.Text = (_db.p_unit).ToString();
                TxtQuty.Text = (1).ToString("N2");
                
                // Focus moves through Dispatcher.BeginInvoke so it happens after the selection
                // change has finished; a zero price sends the user to the price box, otherwise to
                // quantity.
                if (_db.p_price == 0)
                {
                    TxtPrice.IsEnabled = true;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtPrice.Focus();
                        TxtPrice.SelectAll();

                    }));
                }
                else
                {
                    TxtPrice.IsEnabled = false;
                    this.Dispatcher.BeginInvoke(
                       new Action(() =>
                       {
                           TxtQuty.Focus();
                         TxtQuty.SelectAll();

                        }));
                }

                // إذا كان الصنف موجود

                var existingItem1 = SessionService.ServItem.FirstOrDefault(x =>
                             x.SERVICEID == Convert.ToInt32(prid) && x.ProdId == Convert.ToInt32(prid1));
                // An existing row with a non-zero price fixes the price, so a merge adds quantity
                // at the row's price.
                if (existingItem1 != null && existingItem1.Price != 0)
                {
                    TxtPrice.IsEnabled = false;
                    TxtPrice.Text = existingItem1.Price.ToString("N2");

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtPrice.Focus();
                        TxtPrice.SelectAll();

                    }));
                   
                }

                string subtxt3 = TxtCatType.Text?.Trim();

                // The category type is chosen by its shown text: the "خدمات" text fixes quantity
                // at 1 and computes amount and tax at once, the "سلع" text lets the quantity be
                // typed.
                if (subtxt3 == "خدمات")
                {
                    TxtQuty.Text = 1.ToString("N2");
                    TxtQuty.IsEnabled = false;
                    ctname = "خدمات";
                    ctid= 2;
                    if (decimal.TryParse(TxtPrice.Text, out decimal price))
                    {
                        decimal serviceQty = 1.00m;
                        decimal vtotal = Math.Round(price * serviceQty, 2, MidpointRounding.AwayFromZero);
                        TxtTotalAmount.Text = vtotal.ToString("N2");

                        // Reloads the base tax rate on a worker thread; after the await the code
                        // continues on the UI thread.
                        tax_rate = await Task.Run(() => _db.GetTaxRate(prid));

                        // Example: price 200, rate 15, mul 1, div 1 gives a total of 200.00 and a
                        // tax of 30.00; the discount and after-discount fields are not filled by
                        // this path.
                        decimal dtaxrate = Math.Round((decimal)tax_rate* _db.mul/ _db.div, 1, MidpointRounding.AwayFromZero);
                        var tax_amt = Math.Round(vtotal * dtaxrate / 100, 2, MidpointRounding.AwayFromZero);
                        TxtTaxAmount.Text = tax_amt.ToString("N2");
                    }
                }
                else if (subtxt3 == "سلع")
                {
                    // For goods the quantity is typed, and the quantity handlers compute the
                    // amounts afterwards.
                    TxtQuty.IsEnabled = true;
                    ctname = "سلع";
                    ctid = 1;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtQuty.Focus();
                        TxtQuty.SelectAll();
                    }));
                }
            }
            catch (Exception ex) { ErrorToast.Show(ex.Message); }

           
        }

        /// <summary>
        /// When quantity loses focus, the total and tax boxes are locked and the discount money is
        /// reset to 0.0; non-numeric price or quantity text throws, shows a toast and skips the
        /// reset.
        /// </summary>
        private async void QtyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {

            try
            {
                TxtTaxAmount.IsEnabled = false;
                TxtTotalAmount.IsEnabled = false;

                decimal prix = Decimal.Parse(TxtPrice.Text);
                decimal qut = Decimal.Parse(TxtQuty.Text);

                //  قيمة الخصم هي 0
                TxtTaxDis.Text = "0.0";
            }
            catch (Exception ex) { ErrorToast.Show(ex.Message); }


        }

       




        /// <summary>
        /// Closes without saving; rows already written to SessionService.ServItem stay there.
        /// </summary>
        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

        /// <summary>
        /// Recomputes amounts whenever the quantity text changes, as long as a full selection
        /// exists and the text parses to a value above 0.
        /// </summary>
        private void TxtQuty_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Blocked while the edit form is being filled, so the stored amounts are not replaced.
            if (isLoading)
                return;

            if (TxtCategory.SelectedItem == null ||
                TxtCatType.SelectedItem == null ||
                TxtProduct.SelectedItem == null)
                return;

            if (prid == null || prid1 == null)
                return;

            // Hides the secondary summary fields before recomputing.
            display_item_visiable();

            decimal quty;

            // 7. الانتقال للخطوة التالية بأمان
            if (decimal.TryParse(TxtQuty.Text, out quty) && quty > 0)
            {
                // Levies are only recomputed when the category has extra rates.
                calculate_amount();

                if (have_extra)
                    calculate_ExtraRate(_db.sub_id);
            }
            else
            {
                // Zero, negative or non-numeric quantity puts focus back on the quantity box with
                // its text selected.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtQuty.Focus();
                    TxtQuty.SelectAll();
                }));
            }

        }

        /// <summary>
        /// Reacts to a category-type pick: it clears both dependent combos, stores the type id in
        /// ctypes and loads the seller's categories of that type.
        /// </summary>
        private async void TxtCatType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the dependent lists first means an emptied type selection leaves no stale
            // categories or products.
            TxtCategory.ClearValue(ItemsControl.ItemsSourceProperty);
            TxtProduct.ClearValue(ItemsControl.ItemsSourceProperty);

            if (TxtCatType.SelectedItem == null)
                return;

            try
            {
                int catType = 0;
                int sellerId = Convert.ToInt32(_sellerId);

                var selectedItem = (LookupItem)TxtCatType.SelectedItem;
                if (selectedItem != null)
                {
                    catType = Convert.ToInt32(selectedItem.R);
                    ctypes = catType;
                }

                // Lists only services of this seller whose cat_type matches the selected type.
                string sql = "SELECT service_name,id from tel_service where seller_id=:se and cat_type=:c";
                _allCategories = _db.FetchLookup(sql, new List<OracleParameter>
                       {
                         new OracleParameter("seller_id",OracleDbType.Int32) { Value = sellerId },
                         new OracleParameter("cat_type",OracleDbType.Int32) { Value = catType }
                        });

                if (_allCategories != null)
                {
                    TxtCategory.ItemsSource = _allCategories;
                    TxtCategory.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// Checks the three selections and six amount fields, highlights each failing control, and
        /// shows all messages in one dialog; it returns true only when every check passes.
        /// </summary>
        private bool ValidateInvoiceDetails()
        {
            List<string> errors = new List<string>();
            bool isValid = true;

            // Focus is set at once, so when several combos fail the last failing one keeps focus.
            void CheckSelection(ComboBox combo, string message)
            {
                if (combo.SelectedValue == null)
                {
                    errors.Add(message);
                    isValid = false;
                    ValidationUIHandler.HighlightInvalid(combo);
                    combo.Focus();
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(combo);
                }
            }

            // Focus and selection are queued at input priority, so the last failing amount box in
            // the order below ends up focused.
            void CheckAmount(TextBox box, bool valid, string message)
            {
                if (!valid)
                {
                    errors.Add(message);
                    isValid = false;
                    ValidationUIHandler.HighlightInvalid(box);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        box.Focus();
                        box.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    ValidationUIHandler.ClearHighlight(box);
                }
            }

            // Every check runs without stopping early, so all faulty fields are marked in one
            // pass.
            CheckSelection(TxtCatType, "يرجى اختيار نوع التصنيف من القائمة");
            CheckSelection(TxtCategory, "يرجى اختيار تصنيف السلع من القائمة");
            CheckSelection(TxtProduct, "يرجى اختيار السلعة/الخدمة القائمة");

            // Rules: quantity above 0, price 0 or more, total above 0, tax 0 or more, discount
            // money 0 or more, and after-discount total above 0; a price of 0 passes only if
            // quantity × price still makes the total positive.
            CheckAmount(TxtQuty,
                decimal.TryParse(TxtQuty.Text, out decimal qty) && qty > 0,
                "الكمية يجب أن تكون أكبر من صفر.");
            CheckAmount(TxtPrice,
                decimal.TryParse(TxtPrice.Text, out decimal price) && price >= 0,
                "السعر يجب أن يكون أكبر من او بساوي صفر");
            CheckAmount(TxtTotalAmount,
                decimal.TryParse(TxtTotalAmount.Text, out decimal total) && total > 0,
                "المبلغ الاجمالي يجب أن تكون أكبر من صفر");
            CheckAmount(TxtTaxAmount,
                decimal.TryParse(TxtTaxAmount.Text, out decimal tax) && tax >= 0,
                "اجمالي الضريبه يجب أن يكون قيمة موجبة");
            CheckAmount(TxtTaxDis,
                decimal.TryParse(TxtTaxDis.Text, out decimal discount) && discount >= 0,
                "قيمة الخصم يجب أن تكون أكبر من او تساوي صفر");
            CheckAmount(TxtTotalAmountDis,
                decimal.TryParse(TxtTotalAmountDis.Text, out decimal totalAfter) && totalAfter > 0,
                "الاجمالي بعد الخصم يجب أن تكون أكبر من  صفر");

            // One dialog lists every error collected above.
            if (!isValid)
            {
                ValidationErrorDialog.Show(errors);
            }

            return isValid;
        }

        /// <summary>
        /// Enter or Tab in the price box recomputes the amounts when quantity is a number of 0 or
        /// more, and in every case moves focus to quantity.
        /// </summary>
        private void TxtPrice_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                decimal qty;
                // الانتقال للكمية والتحديث في حال كانت الكمية مدخلة
                if (!string.IsNullOrWhiteSpace(TxtQuty.Text) && decimal.TryParse(TxtQuty.Text, out qty) && qty >= 0)
                {
                    // Extra levies are not recomputed on this path.
                    calculate_amount();

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtQuty.Focus();
                        TxtQuty.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtQuty.Focus();
                        TxtQuty.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
            }
        }

        /// <summary>
        /// Clicking the discount field recomputes discount and tax and enables saving; marking the
        /// event handled stops the TextBox's own handling of that click.
        /// </summary>
        private void Txtdis_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isLoading) return;
            // A WPF TextBox gives an empty string, not null, for an empty box, so this condition
            // holds whenever this line is reached.
            if (TxtTaxDisv.Text != null)
            {
                btn_save.IsEnabled = true;
            }
            CalculateDiscountAndTax();
            e.Handled = true;
        }

        /// <summary>
        /// Clicking the quantity box recomputes amounts and levies when quantity is a non-zero
        /// number, then selects its text; the click itself is marked handled.
        /// </summary>
        private void TxtQuty_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(TxtQuty.Text) &&
                decimal.TryParse(TxtQuty.Text, out decimal qty) && qty != 0)
             {
                calculate_amount();
                calculate_ExtraRate(_db.sub_id);
             }

            // تحديد نص الكمية
            this.Dispatcher.BeginInvoke(
                   new Action(() =>
                   {
                       TxtQuty.Focus();
                       TxtQuty.SelectAll();

                   }), System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true;
        }

        /// <summary>
        /// Blocks any keystroke that would make the price text invalid: digits with at most one
        /// decimal point and at most two decimals.
        /// </summary>
        private void TxtPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // The prediction inserts the new text at the caret without removing any selected text.
            string futureText = textBox.Text.Insert(textBox.SelectionStart, e.Text);

            // تعبير عادي: يسمح بالأرقام + نقطة عشرية واحدة + حتى خانتين عشريتين
            Regex regex = new Regex(@"^[0-9]*(\.[0-9]{0,2})?$");

            // Example: "12.3" plus "4" gives "12.34" and is allowed; "12.34" plus "5" gives
            // "12.345" and is blocked, as are letters and a second point.
            e.Handled = !regex.IsMatch(futureText);
        }

        /// <summary>
        /// Marks the price box red and shows the price error when it is left empty, non-numeric or
        /// zero; focus is sent back to the box.
        /// </summary>
        private void TxtPrice_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            decimal qty;

            // التحقق من صحة المدخلات عند مغادرة الحقل
            if (string.IsNullOrWhiteSpace(tb.Text) || !decimal.TryParse(tb.Text, out qty) || qty == 0)
            {
                // تعيين إطار أحمر وإظهار رسالة الخطأ
                tb.BorderBrush = Brushes.Red;
                tb.BorderThickness = new Thickness(2);
                // The red border and message stay until the box is left again with a valid
                // non-zero price.
                TxtPriceError.Visibility = Visibility.Visible;

                // التركيز مجدداً على الحقل لتصحيح السعر
                this.Dispatcher.BeginInvoke(new Action(() => tb.Focus()));
            }
            else
            {
                // تعيين إطار عادي وإخفاء رسالة الخطأ
                tb.BorderBrush = Brushes.Gray;
                tb.BorderThickness = new Thickness(1);
                TxtPriceError.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Checks the typed discount against its type and either recomputes everything and enables
        /// saving, or shows an error, disables saving and resets the discount fields.
        /// </summary>
        private void Discount_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (isLoading) return;
            display_item_visiable();

            // Nothing is checked until a type, category and product are selected.
            if (TxtCategory.SelectedItem == null ||
                TxtCatType.SelectedItem == null||
                TxtProduct.SelectedItem == null)
                return;


            // Named controls can still be null while the XAML is being built, when this handler
            // may already fire.
            if (TxtTaxDisv == null ||
                RbDiscountPercent == null ||
                RbDiscountValue == null ||
                btn_save == null || TxtTotalAmount == null)
                return;


            // An empty discount counts as 0.
            string raw = string.IsNullOrWhiteSpace(TxtTaxDisv.Text) ? "0" : TxtTaxDisv.Text.Trim();
            // An empty total counts as 0; other non-numeric total text throws from decimal.Parse.
            decimal totalAmount = string.IsNullOrWhiteSpace(TxtTotalAmount.Text)
                ? 0m
                : decimal.Parse(TxtTotalAmount.Text.Trim());

            // Non-numeric discount text only disables saving and leaves the fields as they are.
            if (!decimal.TryParse(raw, out decimal discountValue))
            {   
                btn_save.IsEnabled = false;


                return;
            }

            // تحقق حسب نوع الخصم
            if (RbDiscountPercent.IsChecked == true)
            {
                // تحقق من نسبة الخصم بين 0 و 100
                if (discountValue >= 0 && discountValue <= 100)
                {
                    // Example: 10 percent of a 30.00 total becomes 3.00 of discount money.
                    btn_save.IsEnabled = true;
                    CalculateDiscountAndTax(); 
                    calculate_amount();
                    calculate_ExtraRate(_db.sub_id);
                }
                else
                {
                    // Values outside 0 to 100 are refused and reset, so the percentage cannot push
                    // the after-discount total below 0.
                    btn_save.IsEnabled = false;
                    ErrorToast.Show("قيمة الخصم بالنسبة المئوية يجب أن تكون بين 0 و 100.");
                    ResetDiscountFields();
                }
            }
            else if (RbDiscountValue.IsChecked == true)
            {

                
                if (discountValue < 0)
                {
                    btn_save.IsEnabled = false;
                    ErrorToast.Show("قيمة الخصم يجب أن تكون أكبر من أو تساوي 0.");
                    ResetDiscountFields();
                    return;
                }
                else
                {
                    // A value discount may equal but not exceed the total; for example 30.00 on a
                    // 30.00 total is accepted and leaves 0.00, which validation then rejects when
                    // saving.
                    if (discountValue > totalAmount)
                    {
                        btn_save.IsEnabled = false;
                        ErrorToast.Show("قيمة الخصم لا يمكن أن تتجاوز إجمالي المبلغ الأصلي.");
                        ResetDiscountFields();
                    }
                    else
                    {
                        btn_save.IsEnabled = true;
                        CalculateDiscountAndTax();
                        calculate_amount();
                        calculate_ExtraRate(_db.sub_id);
                    }
                }
            }

        }
        /// <summary>
        /// Puts the form back to no discount: discount input 0, after-discount total equal to the
        /// total, and tax and every levy shown as 0.0.
        /// </summary>
        private void ResetDiscountFields()
        {

            if (TxtTaxDisv != null)
            {
                TxtTaxDisv.Text = "0";
            }

            if (TxtTotalAmountDis != null && TxtTotalAmount != null)
            {
                // Copies the text as shown, so the after-discount total matches the total exactly.
                TxtTotalAmountDis.Text = TxtTotalAmount.Text;
            }

            if (TxtTaxAmount != null)
            {
                TxtTaxAmount.Text = "0.0";
            }
            if (BPTAmount != null)
            {
                BPTAmount.Text = "0.0";
            }
            if (FEESAmount != null)
            {
                FEESAmount.Text = "0.0";
            }
            if (FINALAmount != null)
            {
                FINALAmount.Text = "0.0";
            }
            if (TAX1PREAmount != null)
            {
                TAX1PREAmount.Text = "0.0";
            }
            if (STAMPAmount != null)
            {
                STAMPAmount.Text = "0.0";
            }

            if (TxtTaxDisv != null)
            {
                TxtTaxDisv.Focus();
            }
        }

        /// <summary>
        /// Enter or Tab in the quantity box recomputes amounts and levies unless the price text is
        /// exactly "0.00".
        /// </summary>
        private void TxtQuty_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {

                // Only the exact text "0.00" is caught, which is what the product handler writes
                // for a zero price; other ways of writing zero pass through.
                if(TxtPrice.Text == "0.00")
                {
                    ErrorToast.Show("السعر يجب أن يكون أكبر من صفر.");
                    return;
                }

                display_item_visiable();

                calculate_amount();

                calculate_ExtraRate(_db.sub_id);
            }
        }

        /// <summary>
        /// Recomputes amounts and levies when the price text changes and a full selection exists; a
        /// missing or non-numeric quantity moves focus to the quantity box.
        /// </summary>
        private void TxtPrice_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (isLoading) return;
            if (TxtCategory.SelectedItem == null ||
                TxtCatType.SelectedItem == null ||
                TxtProduct.SelectedItem == null)
                return;

            display_item_visiable();

            decimal qty;
            if (!string.IsNullOrWhiteSpace(TxtQuty.Text) &&  decimal.TryParse(TxtQuty.Text, out qty) && qty >= 0)
            {
                calculate_amount();
                calculate_ExtraRate(_db.sub_id);
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtQuty.Focus();
                    TxtQuty.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }

        }

        /// <summary>
        /// Both branches collapse the save button; only its enabled state differs.
        /// </summary>
        private void SetUIMode(bool isEditMode)
        {
            if (isEditMode)
            {
                btn_save.Visibility = Visibility.Collapsed;
                btn_save.IsEnabled = false;
            }
            else
            {
                btn_save.Visibility = Visibility.Collapsed;
                btn_save.IsEnabled = true;
            }
        }

        /// <summary>
        /// Computes total = price × quantity, then reloads the base tax rate and computes discount,
        /// after-discount total and tax; because it is async void, callers go on as soon as the
        /// await is reached and the last fields are written later.
        /// </summary>
        private async void calculate_amount()
        {
            
            try
            {
                // For empty or whitespace price text TryParse fails and leaves price at 0, so this
                // condition returns for a blank price.
                if ((string.IsNullOrWhiteSpace(TxtPrice.Text) ) &&
                    (decimal.TryParse(TxtPrice.Text, out decimal price) || price == 0))
                {
                    return;
                }

              

                // Non-numeric price or quantity leaves all fields unchanged.
                if (!decimal.TryParse(TxtPrice.Text, out decimal price1) || !decimal.TryParse(TxtQuty.Text, out decimal quty))
                {
                   
                    return;

                }

                // Example: price 10 and quantity 3 give 30.00; a quantity of 2.555 with price 1
                // gives 2.56, rounded away from zero.
                decimal vtotal = Math.Round(price1 * quty, 2, MidpointRounding.AwayFromZero);
                TxtTotalAmount.Text = vtotal.ToString("N2");

                // An empty discount money box is set to 0.0 so later parsing does not fail on it.
                if (string.IsNullOrWhiteSpace(TxtTaxDis.Text))
                {
                    TxtTaxDis.Text = "0.0";
                }

                // tax_rate is reloaded for the selected category on a worker thread;
                // CalculateDiscountAndTax below reads the new value.
                tax_rate = await Task.Run(() => _db.GetTaxRate(prid));

                // With a zero divisor the tax part is skipped and the earlier tax value stays
                // shown.
                if (_db.div != 0)
                {
                    decimal tax_rate_1 = Math.Round(tax_rate * _db.mul / (decimal)_db.div, 1, MidpointRounding.AwayFromZero);

                    // Writes the discount money from the current discount input and type, which
                    // the next line reads back.
                    CalculateDiscountAndTax();

                    // Example: total 30.00 with 3.00 discount gives 27.00 after discount, and at
                    // rate 15.0 a tax of 4.05.
                    var dis_parsed = TxtTaxDis.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDis.Text);

                    decimal total_dis = vtotal - dis_parsed;
                    TxtTotalAmountDis.Text = String.Empty;
                    TxtTotalAmountDis.Text = total_dis.ToString("N2");

                    // The same figure CalculateDiscountAndTax has just written, computed again
                    // with this method's rate.
                    decimal tax_amt = Math.Round(total_dis * tax_rate_1 / 100, 2, MidpointRounding.AwayFromZero);
                    TxtTaxAmount.Text = String.Empty;
                    TxtTaxAmount.Text = tax_amt.ToString("N2");
                }

                // تحديث زر الحفظ
                btn_save.IsEnabled = true;
                // Any successful price and quantity calculation makes save visible and enabled.
                btn_save.Visibility = Visibility.Visible;
                
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        

        /// <summary>
        /// حساب الخصم والضريبة
        /// </summary>
        private void CalculateDiscountAndTax()
        {
            // Reads the discount input and the total, derives the discount money, the
            // after-discount total and the tax, and writes all three back to the form.
            try
            {
                // الخطوة 1: الحصول على قيمة الخصم من الحقل
                decimal discountValue;
                // A missing or non-numeric discount counts as 0.
                if (!decimal.TryParse(TxtTaxDisv.Text, out discountValue))
                {
                    discountValue = 0;
                }

                // الخطوة 2: الحصول على المبلغ الإجمالي
                decimal totalAmount;
                // Without a numeric total only the after-discount total is set to 0.00 and the
                // discount and tax fields are left as they are.
                if (!decimal.TryParse(TxtTotalAmount.Text, out totalAmount))
                {
                    TxtTotalAmountDis.Text = "0.00";
                    return;
                }

                // الخطوة 3: حساب قيمة الخصم النقدية
                decimal discountAmount = 0;

                // When neither radio button is checked the input is taken as a value discount.
                if (RbDiscountPercent.IsChecked == true)
                {
                    // ✅ إذا كان "خصم بنسبة": نحسب النسبة المئوية من إجمالي المبلغ
                    discountAmount = Math.Round(totalAmount * (discountValue / 100), 2, MidpointRounding.AwayFromZero);
                }
                else // RbDiscountValue.IsChecked == true
                {
                    // ✅ إذا كان "خصم بقيمة": المبلغ المدخل هو الخصم المباشر
                    // نستخدم discountValue مباشرة كقيمة الخصم النقدية
                    discountAmount = discountValue;
                }

                // الخطوة 4: تعيين قيمة الخصم النقدية في  TxtTaxDis
                TxtTaxDis.Text = discountAmount.ToString("N2");

                // الخطوة 5: حساب المبلغ بعد الخصم (قبل الضريبة)
                decimal totalAfter = totalAmount - discountAmount;

                // التأكد من عدم وجود مبلغ سالب
                if (totalAfter < 0)
                {
                    // A value discount larger than the total would go negative; it is held at 0 so
                    // tax cannot be negative.
                    totalAfter = 0;
                }

                // تحديث المبلغ الإجمالي بعد الخصم
                TxtTotalAmountDis.Text = String.Empty;
                TxtTotalAmountDis.Text = totalAfter.ToString("N2");

                // الخطوة 6: حساب الضريبة على المبلغ المخفض

                decimal divi = _db.div;
                // A zero divisor is treated as 1 here, whereas calculate_amount skips the tax and
                // BtnSave_Click stops.
                if (divi == 0)
                    divi = 1;

                // Example: tax_rate 15, mul 1, divisor 1 gives 15.0; on 27.00 after discount the
                // tax is 4.05.
                decimal taxRatePerc = Math.Round((decimal)tax_rate * _db.mul / divi, 1, MidpointRounding.AwayFromZero);
                decimal taxAmount = Math.Round(totalAfter * taxRatePerc / 100, 2, MidpointRounding.AwayFromZero);

                // تحديث مبلغ الضريبة
                TxtTaxAmount.Text = String.Empty;
                TxtTaxAmount.Text = taxAmount.ToString("N2");

           

            }
            catch (Exception ex)
            {

                // Errors are shown only once the window has loaded, so failures while the XAML is
                // built stay silent.
                if (this.IsLoaded)
                {
                    ErrorToast.Show("Error calculating discount: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Switching discount type enables the discount input, moves focus to it and recomputes
        /// discount and tax with the new type.
        /// </summary>
        private void DiscountType_Changed(object sender, RoutedEventArgs e)
        {
            // Radio buttons set by the edit constructor's Loaded handler do not trigger a
            // recomputation.
            if (isLoading) return;
            
                // نسمح بالكتابة في النسبة المئوية
                TxtTaxDisv.IsEnabled = true;
                // نضع TAXDIS كقيمة للخصم المباشر
                TxtTaxDisv.Focus();
            
            

            // نحسب الخصم والإجماليات
            CalculateDiscountAndTax();
        }

        /// <summary>
        /// Rebuilds total, discount, after-discount total and tax from quantity, price and the
        /// discount input, shows them, re-enables save and hides the recalculate button.
        /// </summary>
        private void Buttonrecalc_Click(object sender, RoutedEventArgs e)
        {

            int serid = Convert.ToInt32(prid);
            int pid = Convert.ToInt32(prid1);
            // Quantity and price are rounded to two decimals before multiplying; non-numeric text
            // throws, and this handler has no catch.
            decimal quta = Math.Round(Decimal.Parse(TxtQuty.Text), 2, MidpointRounding.AwayFromZero);
            decimal priz = Math.Round(Decimal.Parse(TxtPrice.Text), 2, MidpointRounding.AwayFromZero);
            decimal tot = Math.Round( priz * quta, 2, MidpointRounding.AwayFromZero);
            // An empty discount input counts as 0.
            decimal dispercen = string.IsNullOrWhiteSpace(TxtTaxDisv.Text) ? 0 : Math.Round(Decimal.Parse(TxtTaxDisv.Text), 2, MidpointRounding.AwayFromZero);
            decimal r_distot = TxtTaxDis.Text == string.Empty ? 0 : Math.Round(Decimal.Parse(TxtTaxDis.Text), 2, MidpointRounding.AwayFromZero);

    
            // Only a percentage discount is recomputed; a value discount keeps the money shown in
            // TxtTaxDis.
            if (RbDiscountPercent.IsChecked == true)
            {
                // الخصم كنسبة
                r_distot = Math.Round(tot * (dispercen / 100), 2, MidpointRounding.AwayFromZero);
            }



            // When TxtTaxDis is empty the after-discount total is the full total, even if a
            // percentage discount was computed above.
            decimal r_totdis = TxtTaxDis.Text == string.Empty ? tot : tot - r_distot;

            // item_rate is set by BtnSave_Click, which is also the only code here that shows the
            // recalculate button, so this uses the rate of the failed save; quantity 3, price 10,
            // 10 percent and rate 15.0 give 30.00, 3.00, 27.00 and 4.05.
            decimal taxtot = Math.Round(r_totdis * item_rate / 100, 2, MidpointRounding.AwayFromZero);
            // عرض القيم
            TxtTotalAmount.Text = tot.ToString("N2");
            TxtTaxAmount.Text = taxtot.ToString("N2");
            TxtTotalAmountDis.Text = r_totdis.ToString("N2");
            TxtTaxDis.Text = r_distot.ToString("N2");
            TxtTaxDisv.Text = dispercen.ToString("N2");

            // تفعيل زر الحفظ
            btn_save.IsEnabled = true;
            btn_save.Visibility = Visibility.Visible;
            recalc.Visibility = Visibility.Collapsed;

                     
            // In edit mode an existing row gets only amount, tax and after-discount total
            // rewritten. Quantity, discount and levies on it stay as they were.
            var existingItem = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serid && x.ProdId == pid);
            if (existingItem != null && isupdate)
            {
                existingItem.AMOUNT = tot;
                existingItem.TAX_AMOUNT = taxtot;
                existingItem.Totaldis = r_totdis;
            }
        }

        /// <summary>
        /// Enter or Tab in the discount field recomputes discount, amounts and levies, then returns
        /// focus to the discount input with its text selected.
        /// </summary>
        private void Txtdis_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                display_item_visiable();
                CalculateDiscountAndTax();
                calculate_amount();
                calculate_ExtraRate(_db.sub_id);

                // الانتقال لنسبة الخصم بعد الحساب
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtTaxDisv.Focus();
                    TxtTaxDisv.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Checks the discount input against the chosen type and recomputes discount, tax and
        /// levies when it fits; out-of-range values go to ShowValidationError, which clears the
        /// discount.
        /// </summary>
        private void RbDiscountValue_Checked(object sender, RoutedEventArgs e)
        {
            // تجاهل الحدث إذا كان في وضع التحميل
            if (isLoading) return;
            display_item_visiable();
            // Runs display_item_visiable before this check, so the summary fields are hidden even
            // without a full selection.
            if (TxtCategory.SelectedItem == null ||
                TxtCatType.SelectedItem == null||
                TxtProduct.SelectedItem == null)
                return;

            if (TxtTaxDisv == null ||
                RbDiscountPercent == null ||
                RbDiscountValue == null ||
                TxtTotalAmount == null)
                return;

            // نسمح بالكتابة في النسبة المئوية
            TxtTaxDisv.IsEnabled = true;
            TxtTaxDisv.Focus();


            // An empty input counts as 0, so switching type on an empty field computes a zero
            // discount.
            string raw = string.IsNullOrWhiteSpace(TxtTaxDisv.Text) ? "0" : TxtTaxDisv.Text.Trim();
            decimal Discount1 = string.IsNullOrWhiteSpace(TxtTotalAmount.Text) ? 0m : Decimal.Parse(TxtTotalAmount.Text.Trim());
            // Non-numeric input shows an error and zeroes the discount fields.
            if (!Decimal.TryParse(raw, out decimal discountValue))
            {

                this.ShowValidationError("يرجى إدخال قيمة رقمية صحيحة.");
                return;
            }

            // اختبار بناءً على نوع الخصم المختار
            if (RbDiscountPercent.IsChecked == true)
            {
                // Percentages from 0 to 100 inclusive are accepted; 100 gives an after-discount
                // total of 0.
                if (discountValue < 0 || discountValue > 100)
                {
                    this.ShowValidationError("يجب أن تكون النسبة بين 0 و 100");
                    return;
                }

                CalculateDiscountAndTax();
                calculate_ExtraRate(_db.sub_id);
                return;
            }

            if (RbDiscountValue.IsChecked == true)
            {
                // A non-numeric total counts as 0, so any positive value discount is then refused.
                if (!decimal.TryParse(TxtTotalAmount.Text, out decimal tot1))
                {
                    tot1 = 0;
                }

                if (discountValue < 0)
                {
                    this.ShowValidationError("لا يمكن أن يكون الخصم بالسالب");
                    return;
                }
                // Example: a total of 30.00 with a 31 discount gives -1 and is refused; 30 exactly
                // is accepted.
                if ((tot1 - discountValue) < 0)
                {
                    this.ShowValidationError("الخصم لا يمكن أن يتجاوز إجمالي المبلغ.");
                    return;
                }

                CalculateDiscountAndTax();
                calculate_ExtraRate(_db.sub_id);
            }
        }
        /// <summary>
        /// Shows the message and resets discount money to 0, tax to 0.0 and the after-discount
        /// total to the total, then returns focus to the discount input; levy fields are not
        /// touched.
        /// </summary>
        private void ShowValidationError(string errorMessage)
        {


            ErrorToast.Show(errorMessage);
            TxtTaxDis.Text = "0";
            TxtTaxAmount.Text = "0.0";
            TxtTotalAmountDis.Text = TxtTotalAmount.Text;

            TxtTaxDisv.Focus();
        }


    // Compares the calculated amounts with the entered ones
    private bool Check_inv_items(InvoiceDetail ivd1 , InvoiceDetail ivd2)
        {
            // Returns true only when both rows exist and AMOUNT, TAX_AMOUNT, Totaldis and DisCount
            // are exactly equal; decimal equality ignores trailing zeros, so 4.05 and 4.050 match,
            // but 4.04 and 4.05 do not, as there is no tolerance.
            bool is_sae = false;

            // Any null argument gives false.
            if ((ivd2 != null) && (ivd1 != null))
            {

                if (ivd2.AMOUNT != ivd1.AMOUNT ||
                    ivd2.TAX_AMOUNT != ivd1.TAX_AMOUNT ||
                    ivd2.Totaldis != ivd1.Totaldis ||
                    ivd2.DisCount != ivd1.DisCount)
                {
                    is_sae = false;

                }
                else
                {
                    is_sae = true;
                }

            }

            return is_sae;
        }

        /// <summary>
        /// Clears the form for a fresh line without closing the window.
        /// </summary>
        private void Button_Click_new(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        private void BPTAmount1_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Filters the product list by the text typed into the editable product combo, keeping the
        /// caret at the end so typing can continue.
        /// </summary>
        private void TxtProduct_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool find_one = false;
            // Nothing to filter before a category has loaded products.
            if (originalProductsList == null || !originalProductsList.Any())
                return;

            // The text comes from the TextBox inside the editable combo, which is the event's
            // original source.
            TextBox editableTextBox = e.OriginalSource as TextBox;
            if (editableTextBox == null)
                return;

            string filterText = editableTextBox.Text;

            // لا حاجة للفلترة إذا كان النص يطابق العنصر المحدد
            if (TxtProduct.SelectedItem is LookupItem selected
                                    && selected.D == filterText)
                return;


            // Set for the whole swap so the product selection handler ignores selection changes
            // caused by replacing ItemsSource.
            isFiltering = true;

            if (string.IsNullOrWhiteSpace(filterText))
            {
                // Empty text restores the full product list.
                TxtProduct.ItemsSource = originalProductsList ?? new List<LookupItem>();
            }
            else
            {
                // استخدام List<LookupItem> أكثر وضوحاً في الفلترة
                var filtered = originalProductsList
                    .Where(p => p.D != null &&
                               p.D.ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                // Case-insensitive substring match on the display text; for example "pen" matches
                // "Pencil" and "Open".
                TxtProduct.ItemsSource = filtered;
                find_one = filtered.Any();

            }

            if (find_one)
                TxtProduct.IsDropDownOpen = true;
            else
                TxtProduct.IsDropDownOpen = false;

            // The drop-down ends open in every case because this assignment comes after the
            // find_one branch.
            TxtProduct.IsDropDownOpen = true;
            // Replacing ItemsSource can move the caret, so it is put back at the end of the typed
            // text.
            editableTextBox.SelectionStart = filterText.Length;
            editableTextBox.SelectionLength = 0;
            // Cleared again at the end; an exception in the lines above would leave it set.
            isFiltering = false;
        }

        /// <summary>
        /// Hides the secondary summary fields (the ones named with a 1) and the discount border;
        /// the null checks let it run from handlers that fire while the XAML is still being built.
        /// </summary>
        private void display_item_visiable()
        {
            // Returns without hiding anything when any of the eleven controls is still null.
            if (BPTAmount1 == null|| BPT1 == null ||
                FEESAmount1 == null|| fees1 == null ||
                FINALAmount1 == null||final1 == null ||
                STAMPAmount1==null ||stamp1 == null||
                TAX1PREAmount1 == null||pre1 == null|| dis_border == null)
                return;

            BPTAmount1.Visibility = Visibility.Collapsed;
            BPT1.Visibility = Visibility.Collapsed;
            FEESAmount1.Visibility = Visibility.Collapsed;
            fees1.Visibility = Visibility.Collapsed;
            FINALAmount1.Visibility = Visibility.Collapsed;
            final1.Visibility = Visibility.Collapsed;
            STAMPAmount1.Visibility = Visibility.Collapsed;
            stamp1.Visibility = Visibility.Collapsed;
            TAX1PREAmount1.Visibility = Visibility.Collapsed;
            pre1.Visibility = Visibility.Collapsed;
            dis_border.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Reverse of display_item_visiable: shows the same eleven controls, with the same null
        /// guard.
        /// </summary>
        private void display_item_show()
        {
            if (BPTAmount1 == null || BPT1 == null ||
                FEESAmount1 == null || fees1 == null ||
                FINALAmount1 == null || final1 == null ||
                STAMPAmount1 == null || stamp1 == null ||
                TAX1PREAmount1 == null || pre1 == null || dis_border == null)
                return;

            BPTAmount1.Visibility = Visibility.Visible;
            BPT1.Visibility = Visibility.Visible;
            FEESAmount1.Visibility = Visibility.Visible;
            fees1.Visibility = Visibility.Visible;
            FINALAmount1.Visibility = Visibility.Visible;
            final1.Visibility = Visibility.Visible;
            STAMPAmount1.Visibility = Visibility.Visible;
            stamp1.Visibility = Visibility.Visible;
            TAX1PREAmount1.Visibility = Visibility.Visible;
            pre1.Visibility = Visibility.Visible;
            dis_border.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the levy fields and their border; only the BPT and fees texts are emptied, the
        /// other levy texts keep their values.
        /// </summary>
        private void display_extraitem_visiable()
        {

            BPTAmount.Text = string.Empty;
            
            FEESAmount.Text = string.Empty;

            // إخفاء الحقول الإضافية
            BPTAmount.Visibility = Visibility.Collapsed;
            BPT.Visibility = Visibility.Collapsed;
            FEESAmount.Visibility = Visibility.Collapsed;
            fees.Visibility = Visibility.Collapsed;
            FINALAmount.Visibility = Visibility.Collapsed;
            final.Visibility = Visibility.Collapsed;
            STAMPAmount.Visibility = Visibility.Collapsed;
            stamp.Visibility = Visibility.Collapsed;
            TAX1PREAmount.Visibility = Visibility.Collapsed;
            pre.Visibility = Visibility.Collapsed;
            ext_border.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Opens the product drop-down when the mouse enters the combo, so the list is visible
        /// without a click.
        /// </summary>
        private void TxtProduct_MouseEnter(object sender, MouseEventArgs e)
        {
            TxtProduct.IsDropDownOpen = true;
        }
    }
}
