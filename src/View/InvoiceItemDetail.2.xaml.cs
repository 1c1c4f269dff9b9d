/*
 * Code-behind for a WPF dialog that builds or edits one invoice line. The user picks a category
 * type, then a service filtered by that type and the currency, then a product whose price and unit
 * come from SessionService.seller_products. Edits to quantity, price or discount re-run
 * calculate_amount, CalculateDiscountAndTax and calculate_ExtraRate, which write gross, discount,
 * net, tax and extra-tax amounts into text boxes. Those methods read tax factors from fields of
 * the shared InvoiceService instance (rat, mul, div, sub_id). On save, BtnSave_Click recomputes
 * every figure, checks it against the text boxes, and then adds a new InvoiceDetail to
 * SessionService.ServItem, overwrites the line with the same service and product id, or merges
 * quantity into it. The edit constructor keeps isLoading set while its Loaded handler fills the
 * controls, because most handlers return early on that flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View
{
    public partial class InvoiceItemDetail : Window
    {
        /// <summary>
        /// Base tax rate before it is scaled by _db.mul and _db.div. The two add-mode constructors
        /// copy it from _db.rat. Product selection and calculate_amount replace it with the result
        /// of GetTaxRate, and a negative result is treated as a failed fetch that locks the inputs.
        /// The edit constructor does not assign it, so it stays 0 there until one of those fetches
        /// runs.
        /// </summary>
        private int tax_rate;

        /// <summary>
        /// Display name of the service picked in TxtCategory. A newly added line stores it as
        /// SERVICENAME.
        /// </summary>
        private string ptname;
        /// <summary>
        /// Id of the selected service, taken from the LookupItem R value of TxtCategory and always
        /// read through Convert.ToInt32. Together with prid1 it forms the key that finds an
        /// existing line in SessionService.ServItem. The edit constructor seeds it from
        /// SelectedItem.SERVICEID only while it is still null.
        /// </summary>
        private object prid;
        /// <summary>
        /// Id of the selected product from TxtProduct. It is the second half of the
        /// service-plus-product key that detects a line already on the invoice, in both the save
        /// paths and product selection.
        /// </summary>
        private object prid1;

        /// <summary>
        /// Shared data service. Apart from its query methods, this window reads several of its
        /// fields as state. rat, mul and div give the tax rate, mul1 and div1 are copied onto saved
        /// lines, and sub_id is read right after GetSerId and passed to GetExtraRate.
        /// </summary>
        private readonly InvoiceService _db = new();
        /// <summary>
        /// Unfiltered product list for the current service, replaced on each service selection.
        /// TxtProduct_TextChanged always filters from this list, so typed text never narrows a list
        /// that is already narrowed.
        /// </summary>
        private List<LookupItem> originalProductsList = new();
        private string invoiceno;
        private InvoiceViewModel inv_model = new();
        /// <summary>
        /// Every save attempt that passes validation and has a usable divisor appends its
        /// recomputed reference line (inv1) here.
        /// </summary>
        private ObservableCollection<InvoiceDetail> cal_itemss = new();
        /// <summary>
        /// Selected category type id, taken from TxtCatType or from SelectedItem.CATID in edit
        /// mode. It filters services by CAT_TYPE and is saved as CATID.
        /// </summary>
        public int ctypes;
        /// <summary>
        /// Category type name, set from the category type text when a product is chosen and saved
        /// as CATNAME on new lines.
        /// </summary>
        public string ctname;
        public int ctid;
        public decimal paytot = 0;
        public decimal taxtot = 0;
        public InvoiceDetail CreatedItem { get; private set; }
        /// <summary>
        /// Line being edited, passed to the edit constructor. The Loaded handler copies its ids and
        /// figures into the form.
        /// </summary>
        public InvoiceDetail SelectedItem { get; set; }
        public int Index;
        /// <summary>
        /// Edit mode flag. When it is true, saving a line whose service and product already exist
        /// overwrites that line. When it is false, saving merges the new quantity into the line,
        /// and product selection locks the discount type to the one the existing line uses.
        /// </summary>
        public bool isupdate = false;
        /// <summary>
        /// Set while the edit constructor's Loaded handler assigns selections and text. Most
        /// selection, text and discount handlers return at once while it is true, so those
        /// programmatic changes do not clear fields or trigger recalculations halfway through
        /// filling.
        /// </summary>
        public bool isLoading = false;
        private decimal old_quty = 0;
        /// <summary>
        /// Tax rate computed in BtnSave_Click and rounded to one decimal. The merge path and
        /// Buttonrecalc_Click use it. The recalc button only becomes visible after BtnSave_Click
        /// has already set this value.
        /// </summary>
        private decimal item_rate = 0;
        /// <summary>
        /// True while TxtProduct_TextChanged swaps the product list. myComboBoxPro_SelectionChanged
        /// ignores any selection change raised in that window, so filtering does not reload price,
        /// unit and quantity.
        /// </summary>
        private bool isFiltering = false;
        /// <summary>
        /// True when the current sub-category has extra tax entries. TxtQuty_TextChanged calls
        /// calculate_ExtraRate only when it is set, although calculate_ExtraRate also returns on
        /// its own when the list is empty.
        /// </summary>
        public bool have_extra = false;
        private bool c_adds = false;
        /// <summary>
        /// Currency id used to filter category types, services, products and product prices. It is
        /// 0 when the first constructor is used.
        /// </summary>
        private int selected_currency;

        private ObservableCollection<InvoiceDetail> AllServItems = new();

        private ObservableCollection<InvoiceDetail> PagedServItems = new();
        /// <summary>
        /// Extra tax entries for the current sub-category, as returned by GetExtraRate.
        /// calculate_ExtraRate writes each entry's Amount back into this list at the same index.
        /// </summary>
        public List<ExtraRateData> ex_rates;
        /// <summary>
        /// ExtraRate_confirm points this at the same list object as ex_rates, not a copy, so
        /// confirming also rewrites ex_rates. BtnSave_Click reads the extra amounts from it.
        /// </summary>
        public List<ExtraRateData> ex_rate_con;
        private UserControls.InvoiceIssueControl invoiceControl;
        /// <summary>
        /// Display name of the selected product. A newly added line stores it as PRODUCTNAME.
        /// </summary>
        private string ProdName = "";

        /// <summary>
        /// Add-mode window without a currency. selected_currency and islocal stay 0, and tax_rate
        /// starts from the service's current rat value.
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
        /// Add-mode window for a given currency. loc becomes islocal, which is passed on as the
        /// third argument of GetProductByService.
        /// </summary>
        public InvoiceItemDetail(string sellerid, string invoiceno, int selected_curr, int loc, bool adds)
        {
            InitializeComponent();
            _sellerId = sellerid;
            this.invoiceno = invoiceno;
            c_adds = adds;
            selected_currency = selected_curr;
            islocal = loc;
            tax_rate = _db.rat;
            LoadList();
        }

        /// <summary>
        /// Only builds the controls. No seller is set and LoadList is not called, so the category
        /// type selector starts empty.
        /// </summary>
        public InvoiceItemDetail()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Edit-mode window for the existing line at position i. Save stays disabled until a
        /// recalculation enables it. isLoading is set before LoadList so that filling the selectors
        /// does not fire the handlers that clear dependent fields. The real filling is deferred to
        /// the Loaded handler, so it runs after the window's controls are loaded.
        /// </summary>
        public InvoiceItemDetail(string sellerid, string invoiceno, int curr_id, InvoiceDetail ivd, int i, int locc, bool up)
        {
            InitializeComponent();
            _sellerId = sellerid;
            this.invoiceno = invoiceno;
            selected_currency = curr_id;
            isupdate = up;
            this.SelectedItem = ivd;
            islocal = locc;
            Index = i;
            btn_save.IsEnabled = false;
            isLoading = true;
            LoadList();
            // Rebuilds the cascade the user would otherwise walk through: category type, then
            // services, then products, selecting the stored id at each step. It then copies the
            // stored figures into the text boxes and recomputes the extra taxes from the stored
            // net amount. Finally it locks the three selectors, so in edit mode only quantity,
            // price and discount can change.
            this.Loaded += (s, e) =>
            {
                try
                {
                    if (SelectedItem != null)
                    {
                        TxtCatType.ItemsSource = _allCatTypes;
                        TxtCatType.SelectedValue = SelectedItem.CATID;

                        ctypes = SelectedItem.CATID;
                        if (prid == null)
                        {
                            prid = SelectedItem.SERVICEID;
                        }

                        List<Tel_Service_Detail> l = GetServicesByCategory(ctypes);
                        List<int> srvlist = _db.Get_Services_byCurrency(_sellerId, selected_currency);
                        // Only services of this category type whose id also appears in the list
                        // Get_Services_byCurrency returns for the seller and currency are offered.
                        List<LookupItem> c = (from service in (l.Where(service => srvlist.Contains(service.ID))).ToList()
                                              select new LookupItem { D = service.ServiceName, R = service.ID })
                                     .ToList();
                        TxtCategory.ItemsSource = c;
                        TxtCategory.SelectedValue = SelectedItem.SERVICEID;
                        var product = GetProductByService(SelectedItem.SERVICEID, selected_currency, islocal);
                        var d = product.Select(p => new LookupItem
                        {
                            D = p.ProductName,
                            R = p.Id
                        }).ToList();
                        TxtProduct.ItemsSource = d;

                        TxtProduct.SelectedValue = SelectedItem.ProdId;

                        // If the stored product id is not in the rebuilt list, the selector shows
                        // the stored product name as text instead of staying blank.
                        if (TxtProduct.SelectedValue == null && SelectedItem.ProdId != 0)
                        {
                            TxtProduct.Text = SelectedItem.PRODUCTNAME;
                        }
                        old_quty = SelectedItem.Quantity;
                        TxtUnit.Text = SelectedItem.UNITNAME;
                        TxtPrice.Text = SelectedItem.Price.ToString();
                        TxtQuty.Text = SelectedItem.Quantity.ToString("N2");

                        TxtTotalAmount.Text = SelectedItem.AMOUNT.ToString("N2");

                        TxtTaxDisv.Text = SelectedItem.DIS_PERCENT.ToString("N2");
                        TxtTaxDis.Text = SelectedItem.DisCount.ToString("N2");
                        TxtTotalAmountDis.Text = SelectedItem.Totaldis.ToString("N2");

                        TxtTaxAmount.Text = SelectedItem.TAX_AMOUNT.ToString("N2");
                        // Called for its effect on _db.sub_id, which the next lines use to load
                        // the extra tax entries and compute them.
                        _db.GetSerId(SelectedItem.SERVICEID);
                        ex_rates = _db.GetExtraRate(_db.sub_id);
                        have_extra = ex_rates != null && ex_rates.Count > 0;
                        calculate_ExtraRate(_db.sub_id);
                        TxtTaxDisv.IsEnabled = true;

                        RbDiscountPercent.IsChecked = SelectedItem.DIS_TYPE == 1;
                        RbDiscountValue.IsChecked = SelectedItem.DIS_TYPE == 2;

                        // Price stays editable only when the stored price is zero. Product
                        // selection applies the same rule, where a zero catalogue price makes the
                        // user type a price.
                        TxtPrice.IsEnabled = decimal.Parse(TxtPrice.Text) == 0;
                        TxtCategory.IsEnabled = false;
                        TxtCatType.IsEnabled = false;
                        TxtProduct.IsEnabled = false;
                    }
                }
                catch (Exception ex)
                {
                    ErrorToast.Show("حدث خطأ أثناء تحميل البيانات: " + ex.Message);
                }
                finally
                {
                    // Cleared in finally, so an exception while filling cannot leave every guarded
                    // handler switched off for the life of the window.
                    isLoading = false;
                }
            };
        }

        /// <summary>
        /// Main save path. After validation it rebuilds the line from price, quantity and discount
        /// and reconciles that with what the text boxes show. It then adds a new line, overwrites
        /// the existing line in edit mode, or adds the quantity to the existing line. If a mismatch
        /// survives reconciliation, it shows the recalc button instead of saving.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Disabled first, so a second click cannot start a second save. This handler never
            // re-enables it, so the calculation handlers or the recalc button must do that.
            btn_save.IsEnabled = false;

            try
            {
                if (!ValidateInvoiceDetails())
                {
                    return;
                }

                // Without a divisor no rate can be computed, so the handler stops silently and
                // leaves save disabled.
                if (_db.div == 0)
                {
                    btn_save.IsEnabled = false;
                    return;
                }

                // Example: rat 15, mul 1 and div 1 give 15.0, while rat 5, mul 1 and div 3 give
                // 1.666…, which rounds to 1.7. A zero rate is allowed here and only a negative one
                // is rejected.
                decimal rat = (decimal)(_db.rat * _db.mul) / _db.div;
                rat = Math.Round(rat, 1, MidpointRounding.AwayFromZero);
                item_rate = rat;

                if (rat < 0)
                {
                    ErrorToast.Show("معدل الضريبة غير صالح. يرجى التحقق من إعدادات المنتج.");
                    return;
                }

                // Convert.ToInt32 turns a null id into 0, so an id that was never selected looks
                // up key 0 instead of throwing.
                int serviceId = Convert.ToInt32(prid);
                int productId = Convert.ToInt32(prid1);
                string unitname = TxtUnit.Text;
                string ptname = this.ptname;
                // Quantity, price, gross and tax are parsed without a fallback because
                // ValidateInvoiceDetails has just checked them. Optional fields fall back to 0
                // when empty. The N2 text, group separators included, parses back under the same
                // culture.
                decimal qu = decimal.Parse(TxtQuty.Text);
                qu = Math.Round(qu, 2, MidpointRounding.AwayFromZero);
                decimal price = decimal.Parse(TxtPrice.Text);
                decimal total = Math.Round(decimal.Parse(TxtTotalAmount.Text), 2, MidpointRounding.AwayFromZero);
                decimal taxamount = Math.Round(decimal.Parse(TxtTaxAmount.Text), 2, MidpointRounding.AwayFromZero);
                decimal taxdiscountvalue = TxtTaxDisv.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDisv.Text);
                decimal taxdiscount = TxtTaxDis.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDis.Text);
                decimal totaldiscount = TxtTotalAmountDis.Text == string.Empty ? 0 : Math.Round(decimal.Parse(TxtTotalAmountDis.Text), 2, MidpointRounding.AwayFromZero);
                decimal taxDiscountValue = TxtTaxDisv.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDisv.Text);
                int diS_TYPE = (bool)RbDiscountPercent.IsChecked ? 1 : 2;
                string diS_TYPES = (bool)RbDiscountPercent.IsChecked ? "نسبة" : "قيمة";
                decimal bptv = BPTAmount.Text == string.Empty ? 0 : decimal.Parse(BPTAmount.Text);
                decimal stmpv = STAMPAmount.Text == string.Empty ? 0 : decimal.Parse(STAMPAmount.Text);
                decimal feesv = FEESAmount.Text == string.Empty ? 0 : decimal.Parse(FEESAmount.Text);
                decimal finalv = FINALAmount.Text == string.Empty ? 0 : decimal.Parse(FINALAmount.Text);
                decimal prev = TAX1PREAmount.Text == string.Empty ? 0 : decimal.Parse(TAX1PREAmount.Text);

                // Independent recomputation. Example: price 12.50 and quantity 3 give 37.50, a 10
                // percent discount gives 3.75 and a net of 33.75, and at rate 15.0 the tax is
                // 5.0625, rounded to 5.06. For a value discount, td_val keeps the amount read from
                // TxtTaxDis.
                decimal tot_val = Math.Round(price * qu, 2, MidpointRounding.AwayFromZero);
                decimal td_val = taxdiscount;

                if (diS_TYPE == 1)
                {
                    td_val = Math.Round(tot_val * (taxDiscountValue / 100), 2, MidpointRounding.AwayFromZero);
                }

                decimal amtd = tot_val - td_val;
                decimal t_rate = item_rate;
                decimal tax_val = Math.Round(amtd * t_rate / 100, 2, MidpointRounding.AwayFromZero);

                // Recomputes the extra taxes from the current net in TxtTotalAmountDis and writes
                // them to their text boxes before those boxes are read again below.
                ExtraRate_confirm();

                decimal bpt_val = 0, stamp_val = 0, fees_val = 0, final_val = 0, pre_val = 0;
                // Each extra box is fed by a pair of tax type ids, and the first id of each pair
                // is tried first. When several entries share an id, the first entry wins. Ids not
                // listed here add nothing to the line.
                if (ex_rate_con != null && ex_rate_con.Count > 0)
                {
                    bpt_val = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 9)?.Amount
                            ?? ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 1)?.Amount
                            ?? 0;

                    stamp_val = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 6)?.Amount
                              ?? ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 13)?.Amount
                              ?? 0;

                    fees_val = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 22)?.Amount ?? 0;

                    final_val = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 5)?.Amount
                              ?? ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 12)?.Amount
                              ?? 0;

                    pre_val = ex_rate_con.FirstOrDefault(x => x.TaxTypeId == 19)?.Amount ?? 0;
                }

                // Line built only from recomputed values. It is the reference that Check_inv_items
                // compares the saved line against.
                InvoiceDetail inv1 = new InvoiceDetail
                {
                    Quantity = qu,
                    Price = price,
                    AMOUNT = tot_val,
                    TAX_AMOUNT = tax_val,
                    TaxRate = t_rate,
                    multi = _db.mul1,
                    divi = _db.div1,
                    DisCount = td_val,
                    Totaldis = amtd,
                    BPTAMOUNT = bpt_val,
                    STAMPAMOUNT = stamp_val,
                    FEESAMOUNT = fees_val,
                    FINALAMOUNT = final_val,
                    TAX1PREAMOUNT = pre_val
                };

                // If any shown figure differs from its recomputed value by more than 0.01, all
                // shown figures are replaced by recomputed ones. A difference of exactly 0.01 does
                // not trigger this, so the exact comparison in Check_inv_items then fails and the
                // user is sent to the recalc button.
                if (Math.Abs(tot_val - total) > 0.01m ||
                    Math.Abs(tax_val - taxamount) > 0.01m ||
                    Math.Abs(amtd - totaldiscount) > 0.01m ||
                    Math.Abs(td_val - taxdiscount) > 0.01m ||
                    Math.Abs(bpt_val - bptv) > 0.01m ||
                    Math.Abs(stamp_val - stmpv) > 0.01m ||
                    Math.Abs(fees_val - feesv) > 0.01m ||
                    Math.Abs(final_val - finalv) > 0.01m ||
                    Math.Abs(pre_val - prev) > 0.01m)

                {
                    total = tot_val;
                    taxamount = tax_val;
                    totaldiscount = amtd;
                    taxdiscount = td_val;
                    bptv = bpt_val;
                    stmpv = stamp_val;
                    feesv = fees_val;
                    finalv = final_val;
                    prev = pre_val;
                }

                cal_itemss.Add(inv1);

                // ========== EXISTING ITEM (check for update) ==========
                InvoiceDetail existing = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serviceId && x.ProdId == productId);

                // Line built from the reconciled values. Its four compared fields equal those of
                // inv1 unless some shown figure differed by a nonzero amount of at most 0.01.
                InvoiceDetail inv3 = new InvoiceDetail
                {
                    Quantity = qu,
                    Price = price,
                    AMOUNT = total,
                    TAX_AMOUNT = taxamount,
                    TaxRate = t_rate,
                    multi = _db.mul1,
                    divi = _db.div1,
                    DisCount = taxdiscount,
                    Totaldis = totaldiscount,
                    BPTAMOUNT = bptv,
                    STAMPAMOUNT = stmpv,
                    FEESAMOUNT = feesv,
                    FINALAMOUNT = finalv,
                    TAX1PREAMOUNT = prev
                };

                bool check_inv = Check_inv_items(inv1, inv3);
                // A match means the same service and product id are already on the invoice, so
                // this path never adds a second line for that pair.
                if (existing != null)
                {
                    if (check_inv)
                    {
                        // ---- تحديث عنصر موجود ----
                        if (isupdate)
                        {
                            btn_save.IsEnabled = false;

                            // Overwrite puts this form's quantity, price, amounts, discount
                            // details and extra taxes onto the line. After an overwrite the window
                            // closes without setting DialogResult, while declining sets
                            // DialogResult to true.
                            if (ConfirmDialog.Show("  هل تريد تعديل بيانات السلعة"))
                            {
                                existing.Quantity = qu;
                                existing.Price = price;
                                existing.AMOUNT = total;
                                existing.TAX_AMOUNT = taxamount;
                                existing.DisCount = taxdiscount;
                                existing.Totaldis = totaldiscount;
                                existing.DIS_PERCENT = taxdiscountvalue;
                                existing.DIS_TYPE = diS_TYPE;
                                existing.DIS_TYPES = diS_TYPES;
                                existing.BPTAMOUNT = bptv;
                                existing.STAMPAMOUNT = stmpv;
                                existing.FEESAMOUNT = feesv;
                                existing.FINALAMOUNT = finalv;
                                existing.TAX1PREAMOUNT = prev;
                                // The object was already changed in place above, and writing it
                                // back at the same index stores the same reference again.
                                int index = SessionService.ServItem.IndexOf(existing);
                                SessionService.ServItem[index] = existing;
                                SuccessToast.Show("تم التعديل بنجاح");
                                isupdate = false;
                                ClearForm();
                                Close();
                            }
                            else
                            {
                                DialogResult = true;
                                Close();
                            }
                        }
                        else
                        {
                            // Merge into the existing line at the line's own price. Example: the
                            // line holds 2 at 10.00 with 10 percent off (amount 20.00, discount
                            // 2.00). Adding 3 gives total2 30.00 and td_val1 3.00, so quantity
                            // becomes 5, amount 50.00, discount 5.00 and DIS_PERCENT
                            // 5.00×100/50.00 = 10.00. The net grows by 27.00 and, at rate 15.0,
                            // the tax grows by 4.05.
                            if (ConfirmDialog.Show("الفاتورة تحتوي على هذه السلعة، هل تريد إضافة كمية جديدة؟"))
                            {
                                existing.Quantity += qu;
                                decimal total2 = Math.Round(qu * existing.Price, 2, MidpointRounding.AwayFromZero);
                                existing.AMOUNT += total2;
                                // Value discounts are summed. For a percentage, DIS_PERCENT is
                                // set from the merged discount and amount further below.
                                if (diS_TYPE != 1)
                                {
                                    existing.DIS_PERCENT += taxdiscountvalue;
                                }
                                existing.DIS_TYPE = diS_TYPE;
                                existing.DIS_TYPES = diS_TYPE == 1 ? "نسبة" : "قيمة";
                                decimal td_val1;
                                if (diS_TYPE == 1)
                                {
                                    td_val1 = Math.Round(total2 * taxDiscountValue / 100, 2, MidpointRounding.AwayFromZero);
                                }
                                else
                                {
                                    // A value discount is added to the line's discount exactly as
                                    // typed.
                                    td_val1 = taxDiscountValue;
                                }

                                existing.DisCount += td_val1;
                                if (diS_TYPE == 1 && existing.AMOUNT != 0)
                                {
                                    existing.DIS_PERCENT = Math.Round(existing.DisCount * 100 / existing.AMOUNT, 2, MidpointRounding.AwayFromZero);
                                }
                                decimal amtd1 = total2 - td_val1;
                                existing.Totaldis += amtd1;
                                decimal tax1_val = Math.Round(amtd1 * item_rate / 100, 2, MidpointRounding.AwayFromZero);
                                existing.TAX_AMOUNT += tax1_val;
                                // The extra taxes in the form were computed on the net of the
                                // quantity being added, so they are summed onto the line's totals.
                                existing.BPTAMOUNT += bptv;
                                existing.STAMPAMOUNT += stmpv;
                                existing.FEESAMOUNT += feesv;
                                existing.FINALAMOUNT += finalv;
                                existing.TAX1PREAMOUNT += prev;
                                int index = SessionService.ServItem.IndexOf(existing);
                                SessionService.ServItem[index] = existing;
                                SuccessToast.Show("تم التعديل بنجاح");
                                ClearForm();
                                DialogResult = true;
                                Close();
                            }
                            else
                            {
                                DialogResult = true;
                                Close();
                            }
                        }
                    }
                    else
                    {
                        // Reached when reconciliation left a difference. The recalc button
                        // rebuilds the figures from quantity and price and turns save back on.
                        ErrorToast.Show(" اضغط زر إعادة الحساب\n خطأ في الحسابات: يرجى التحقق من المبلغ الإجمالي، مبلغ الضريبة، والخصم.");
                        recalc.Visibility = Visibility.Visible;
                        recalc.IsEnabled = true;
                        btn_save.IsEnabled = false;
                        return;
                    }
                }
                else
                {
                    // New line. SUBCAT takes the sub_id left by the last GetSerId call. DisCount,
                    // DIS_PERCENT and the extra amounts are read again from the text boxes, so
                    // they hold the shown values rather than the reconciled ones.
                    InvoiceDetail inv2 = new InvoiceDetail
                    {
                        Invoiceno = SessionService.Invoice_num,
                        SERVICEID = serviceId,
                        SUBCAT = _db.sub_id,
                        ProdId = productId,
                        SERVICENAME = ptname,
                        PRODUCTNAME = ProdName,
                        CATID = ctypes,
                        CATNAME = ctname,
                        UNITNAME = unitname,
                        Quantity = qu,
                        Price = price,
                        AMOUNT = total,
                        TAX_AMOUNT = taxamount,
                        TaxRate = rat,
                        multi = _db.mul1,
                        divi = _db.div1,
                        DisCount = TxtTaxDis.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDis.Text),
                        Totaldis = totaldiscount,
                        DIS_PERCENT = TxtTaxDisv.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDisv.Text),
                        DIS_TYPE = (bool)RbDiscountPercent.IsChecked ? 1 : 2,
                        DIS_TYPES = (bool)RbDiscountPercent.IsChecked ? "نسبة" : "قيمة",
                        BPTAMOUNT = BPTAmount.Text == string.Empty ? 0 : decimal.Parse(BPTAmount.Text),
                        FEESAMOUNT = FEESAmount.Text == string.Empty ? 0 : decimal.Parse(FEESAmount.Text),
                        FINALAMOUNT = FINALAmount.Text == string.Empty ? 0 : decimal.Parse(FINALAmount.Text),
                        TAX1PREAMOUNT = TAX1PREAmount.Text == string.Empty ? 0 : decimal.Parse(TAX1PREAmount.Text),
                        STAMPAMOUNT = STAMPAmount.Text == string.Empty ? 0 : decimal.Parse(STAMPAmount.Text)
                    };
                    // For a new line the comparison uses inv2, whose DisCount came straight from
                    // TxtTaxDis and not from the reconciled variables.
                    bool check_inv1 = Check_inv_items(inv1, inv2);
                    if (check_inv1)
                    {
                        SessionService.ServItem.Add(inv2);
                        // Confirming keeps the window open and clears it for another line.
                        // Declining closes the window with a true dialog result.
                        if (ConfirmDialog.Show("تمت الإضافة بنجاح هل تريد إضافة سلعة/ خدمة اخرى ؟"))
                        {
                            ClearForm();
                            TxtCatType.Focus();
                        }
                        else
                        {
                            DialogResult = true;
                            Close();
                        }
                    }
                    else
                    {
                        ErrorToast.Show(" اضغط زر إعادة الحساب\n خطأ في الحسابات: يرجى التحقق من المبلغ الإجمالي، مبلغ الضريبة، والخصم.");
                        recalc.Visibility = Visibility.Visible;
                        recalc.IsEnabled = true;
                        btn_save.IsEnabled = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors and any other failure end up here, and save stays disabled.
                ErrorToast.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Second save path. It uses tax_rate and the displayed amounts and stores no discount type
        /// or extra taxes. It rejects a zero rate, unlike BtnSave_Click, and has no divisor check,
        /// so a zero _db.div throws and is reported by the catch. Save is re-enabled in finally
        /// whatever the outcome.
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

                decimal rat = (decimal)(tax_rate * _db.mul) / _db.div;
                rat = Math.Round(rat, 1, MidpointRounding.AwayFromZero);

                if (rat <= 0)
                {
                    ErrorToast.Show("معدل الضريبة غير صالح. يرجى التحقق من إعدادات المنتج.");
                    return;
                }

                int serviceId = Convert.ToInt32(prid);
                int productId = Convert.ToInt32(prid1);
                // GetSerId runs on a worker thread, and its returned string becomes the service
                // name of a new line.
                string serviceName = await Task.Run(() => _db.GetSerId(prid));
                decimal qu = decimal.Parse(TxtQuty.Text);
                decimal price = decimal.Parse(TxtPrice.Text);
                decimal total = decimal.Parse(TxtTotalAmount.Text);
                decimal taxamount = decimal.Parse(TxtTaxAmount.Text);
                decimal taxdiscount = TxtTaxDis.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDis.Text);
                decimal totaldiscount = TxtTotalAmountDis.Text == string.Empty ? 0 : decimal.Parse(TxtTotalAmountDis.Text);

                // ========== CHECK EXISTING ITEM ==========
                InvoiceDetail existing = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serviceId && x.ProdId == productId);
                if (existing != null)
                {
                    if (isupdate)
                    {
                        if (ConfirmDialog.Show("هل تريد تعديل البيانات"))
                        {
                            existing.Quantity = qu;
                            existing.Price = price;
                            existing.AMOUNT = total;
                            existing.TAX_AMOUNT = taxamount;
                            existing.DisCount = taxdiscount;
                            existing.Totaldis = totaldiscount;
                            int index = SessionService.ServItem.IndexOf(existing);
                            SessionService.ServItem[index] = existing;
                            SuccessToast.Show("تم التعديل بنجاح");
                            isupdate = false;
                            ClearForm();
                            Close();
                        }
                        else
                        {
                            Close();
                        }
                    }
                    else
                    {
                        if (ConfirmDialog.Show("هذه البيانات مضافة مسبقا هل تريد تعديل البيانات"))
                        {
                            // The merge recomputes the whole line at the stored price without
                            // rounding. Example: 2 plus 3 at 10.00 gives an amount of 50.00, a
                            // combined discount of 5.00 leaves a net of 45.00, and tax at 15.0 is
                            // 6.75.
                            existing.Quantity += qu;
                            existing.AMOUNT = existing.Quantity * existing.Price;
                            existing.DisCount += taxdiscount;
                            existing.Totaldis = existing.AMOUNT - existing.DisCount;
                            existing.TAX_AMOUNT = existing.Totaldis * rat / 100;
                            int index = SessionService.ServItem.IndexOf(existing);
                            SessionService.ServItem[index] = existing;
                            SuccessToast.Show("تم التعديل بنجاح");
                            TxtTaxDis.Text = "0";
                            ClearForm();
                            DialogResult = true;
                            Close();
                        }
                        else
                        {
                            DialogResult = true;
                            Close();
                        }
                    }
                }
                else
                {
                    // ========== ADD NEW ITEM ==========
                    InvoiceDetail invoiceitems = new InvoiceDetail
                    {
                        Invoiceno = SessionService.Invoice_num,
                        SERVICEID = serviceId,
                        ProdId = productId,
                        SERVICENAME = serviceName,
                        PRODUCTNAME = TxtProduct.Text,
                        CATID = ctypes,
                        CATNAME = ctname,
                        UNITNAME = TxtUnit.Text,
                        Quantity = qu,
                        Price = price,
                        AMOUNT = total,
                        TAX_AMOUNT = taxamount,
                        TaxRate = rat,
                        multi = _db.mul1,
                        divi = _db.div1,
                        DisCount = TxtTaxDis.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDis.Text),
                        Totaldis = TxtTotalAmountDis.Text == string.Empty ? 0 : decimal.Parse(TxtTotalAmountDis.Text)
                    };
                    SessionService.ServItem.Add(invoiceitems);
                    SuccessToast.Show("تمت الإضافة بنجاح ");
                    ClearForm();
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("Error: " + ex.Message);
            }
            finally
            {
                btn_save.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the form to its state before any selection: the three selections are cleared,
        /// the service and product lists are removed and the product selector is disabled. It also
        /// empties every amount and hides the extra boxes, but leaves ext_border as it is, unlike
        /// ClearExtra.
        /// </summary>
        private void ClearForm()
        {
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

            BPTAmount.Text = string.Empty;
            STAMPAmount.Text = string.Empty;
            FEESAmount.Text = string.Empty;
            FINALAmount.Text = string.Empty;
            TAX1PREAmount.Text = string.Empty;

            RbDiscountPercent.IsChecked = false;
            RbDiscountValue.IsChecked = false;
            TxtTaxDisv.IsEnabled = false;
            TAX1PREAmount.Visibility = Visibility.Hidden;
            pre.Visibility = Visibility.Hidden;
            BPTAmount.Visibility = Visibility.Hidden;
            BPT.Visibility = Visibility.Hidden;
            STAMPAmount.Visibility = Visibility.Hidden;
            stamp.Visibility = Visibility.Hidden;
            FINALAmount.Visibility = Visibility.Hidden;
            final.Visibility = Visibility.Hidden;
            FEESAmount.Visibility = Visibility.Hidden;
            fees.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clears amounts, discount and extra taxes but keeps all three selections and their lists,
        /// so a new service or product choice starts from empty figures.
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

            BPTAmount.Text = string.Empty;
            STAMPAmount.Text = string.Empty;
            FEESAmount.Text = string.Empty;
            FINALAmount.Text = string.Empty;
            TAX1PREAmount.Text = string.Empty;

            RbDiscountPercent.IsChecked = false;
            RbDiscountValue.IsChecked = false;
            TxtTaxDisv.IsEnabled = false;
            TAX1PREAmount.Visibility = Visibility.Hidden;
            pre.Visibility = Visibility.Hidden;
            BPTAmount.Visibility = Visibility.Hidden;
            BPT.Visibility = Visibility.Hidden;
            STAMPAmount.Visibility = Visibility.Hidden;
            stamp.Visibility = Visibility.Hidden;
            FINALAmount.Visibility = Visibility.Hidden;
            final.Visibility = Visibility.Hidden;
            FEESAmount.Visibility = Visibility.Hidden;
            fees.Visibility = Visibility.Hidden;
            ext_border.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Loads the seller's category types for the current currency and gives the other two
        /// selectors the session-wide service and product lists. The cascade handlers later replace
        /// those with filtered lists.
        /// </summary>
        private void LoadList()
        {
            try
            {
                _allCatTypes = _db.Get_CatType_bySeller(_sellerId, selected_currency);
                TxtCatType.ItemsSource = _allCatTypes;
                TxtCategory.ItemsSource = SessionService.seller_services;

                TxtProduct.ItemsSource = SessionService.seller_products;
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        private List<LookupItem> _allCategories;
        private List<LookupItem> _allProducts;
        private List<LookupItem> _allCatTypes;
        private string _sellerId;
        /// <summary>
        /// Currency id passed to GetProductByService as its third argument.
        /// </summary>
        private int islocal;

        /// <summary>
        /// Filter for typed text in an editable selector. A control named TxtCategory is filtered
        /// against _allCategories and any other against _allProducts. Matching is a
        /// case-insensitive substring test, and empty text restores the full list. Events raised
        /// before the control is loaded are ignored.
        /// </summary>
        private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is ComboBox cb) || !cb.IsLoaded)
            {
                return;
            }

            string filter = cb.Text;
            if (string.IsNullOrEmpty(filter))
            {
                cb.ItemsSource = (cb.Name == "TxtCategory") ? _allCategories : _allProducts;
                return;
            }

            var sourceList = (cb.Name == "TxtCategory") ? _allCategories : _allProducts;
            cb.ItemsSource = sourceList.Where(x => x.D.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>
        /// Service selection. It clears all figures, loads the service's products for the current
        /// currency and fetches the sub-category's extra tax entries. ClearExtra runs before the
        /// isLoading check, which the edit Loaded handler tolerates because it selects the service
        /// before it fills the text boxes.
        /// </summary>
        private async void myComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TxtQuty.Text = 1.ToString("N2");

            try
            {
                ClearExtra();

                // منع التنفيذ أثناء التحميل
                if (isLoading)
                {
                    return;
                }

                // The product list is cleared before the null check, so a cleared service also
                // leaves the product selector empty.
                TxtProduct.ClearValue(ComboBox.ItemsSourceProperty);

                if (TxtCategory.SelectedItem == null)
                {
                    return;
                }

                LookupItem ssp1 = (LookupItem)TxtCategory.SelectedItem;
                if (ssp1 != null)
                {
                    ptname = ssp1.D;
                    prid = ssp1.R;
                }

                int serviceId = Convert.ToInt32(prid);

                // جلب الـ SubCategory
                _db.GetSerId(Convert.ToInt32(prid));
                int sub_id = _db.sub_id;

                // تحميل المنتجات مباشرة من القائمة المعدلة
                if (SessionService.seller_products != null)
                {
                    var product = GetProductByService(serviceId, selected_currency, islocal);
                    var filteredproduct = product.Select(p => new LookupItem
                    {
                        D = p.ProductName,
                        R = p.Id
                    }).ToList();
                    TxtProduct.ItemsSource = filteredproduct;
                    originalProductsList = filteredproduct; // حفظ نسخة تعمل كمرجع للفلترة
                    TxtProduct.IsEnabled = true;
                }
                else
                {
                    originalProductsList = new List<LookupItem>();
                    TxtProduct.IsEnabled = false;
                }
                // Extra tax entries for the new sub-category. have_extra is only set to true here
                // and is not reset to false when a service has no entries.
                ex_rates = _db.GetExtraRate(sub_id);
                if (ex_rates != null && ex_rates.Count > 0)
                {
                    have_extra = true;
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// Computes each known extra tax from the net in TxtTotalAmountDis, using 0 if it does not
        /// parse. Each result is stored back into ex_rates, written to its box and, when nonzero,
        /// made visible. Ids 19, 9 or 1, 6 or 13, 5 or 12, and 22 map to the five boxes, and other
        /// ids are skipped. Boxes are only shown here, never hidden, and the surrounding border
        /// appears if any box is visible.
        /// </summary>
        private void calculate_ExtraRate(int servid)
        {
            if (ex_rates == null || ex_rates.Count == 0)
            {
                return;
            }

            if (!decimal.TryParse(TxtTotalAmountDis.Text, out decimal totalAmount))
            {
                totalAmount = 0;
            }

            for (int i = 0; i < ex_rates.Count; i++)
            {
                ExtraRateData ex = ex_rates[i];
                ExtraRateData calc_tax;
                // Combine tax-type checks with shared logic
                switch (ex.TaxTypeId)
                {
                    case 19:  // PRE
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rates[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            TAX1PREAmount.Visibility = Visibility.Visible;
                            pre.Visibility = Visibility.Visible; }
                        TAX1PREAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 9:   
                    case 1:
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rates[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            BPTAmount.Visibility = Visibility.Visible;
                            BPT.Visibility = Visibility.Visible; }
                        BPTAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 6:
                    case 13: // Stamp / STAMP

                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rates[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            STAMPAmount.Visibility = Visibility.Visible;
                            stamp.Visibility = Visibility.Visible; }
                        STAMPAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 5:
                    case 12:
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rates[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            FINALAmount.Visibility = Visibility.Visible;
                            final.Visibility = Visibility.Visible;
                        }
                        FINALAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 22:
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rates[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            FEESAmount.Visibility = Visibility.Visible;
                            fees.Visibility = Visibility.Visible; }
                        FEESAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                }
            }

            if (FEESAmount.Visibility == Visibility.Visible || FINALAmount.Visibility == Visibility.Visible || STAMPAmount.Visibility == Visibility.Visible || TAX1PREAmount.Visibility == Visibility.Visible||BPTAmount.Visibility == Visibility.Visible)
            {
                ext_border.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same calculation as calculate_ExtraRate, run at save time. ex_rate_con is pointed at
        /// ex_rates first, so a missing or empty list leaves it null or empty, and BtnSave_Click
        /// then takes every extra as 0. It does not touch ext_border.
        /// </summary>
        private void ExtraRate_confirm()
        {
            ex_rate_con = ex_rates;

            if (ex_rates == null || ex_rates.Count == 0)
            {
                return;
            }

            if (!decimal.TryParse(TxtTotalAmountDis.Text, out decimal totalAmount))
            {
                totalAmount = 0;
            }

            for (int i = 0; i < ex_rate_con.Count; i++)
            {
                ExtraRateData ex = ex_rate_con[i];
                ExtraRateData calc_tax;
                // Combine tax-type checks with shared logic
                switch (ex.TaxTypeId)
                {
                    case 19:  // PRE
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rate_con[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            TAX1PREAmount.Visibility = Visibility.Visible;
                            pre.Visibility = Visibility.Visible;
                        }
                        TAX1PREAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 9:   
                    case 1:
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rate_con[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            BPTAmount.Visibility = Visibility.Visible;
                            BPT.Visibility = Visibility.Visible;
                        }
                        BPTAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 6:
                    case 13: // Stamp / STAMP

                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rate_con[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            STAMPAmount.Visibility = Visibility.Visible;
                            stamp.Visibility = Visibility.Visible;
                        }
                        STAMPAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 5:
                    case 12:
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rate_con[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            FINALAmount.Visibility = Visibility.Visible;
                            final.Visibility = Visibility.Visible;
                        }
                        FINALAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                    case 22:
                        calc_tax = calculate_ExtraRate_amount(ex.TaxTypeId, totalAmount, ex);
                        ex_rate_con[i] = calc_tax;
                        if (calc_tax.Amount != 0) {
                            FEESAmount.Visibility = Visibility.Visible;
                            fees.Visibility = Visibility.Visible;
                        }
                        FEESAmount.Text = calc_tax.Amount.ToString("N2");
                        break;
                }
            }
        }

        /// <summary>
        /// The effective rate is TaxRate × multi / divi rounded to two decimals, and the amount is
        /// that percentage of the net, also rounded to two. Example: TaxRate 1, multi 1 and divi 2
        /// give 0.50, so a net of 200.00 gives 1.00. A zero rate leaves Amount as it was. Callers
        /// store the returned value back at its index, which keeps the list right whether
        /// ExtraRateData is a class or a struct.
        /// </summary>
        private ExtraRateData calculate_ExtraRate_amount(int tax_id, decimal totalAmount, ExtraRateData ex_rate)
        {
            decimal ex_t_rate = Math.Round(ex_rate.TaxRate * ex_rate.multi / ex_rate.divi, 2, MidpointRounding.AwayFromZero);
            if (ex_t_rate != 0)
            {
                decimal ex_t_amount = Math.Round(totalAmount * ex_t_rate / 100, 2, MidpointRounding.AwayFromZero);
                ex_rate.Amount = ex_t_amount;
            }
            return ex_rate;
        }

        /// <summary>
        /// Product selection. It stores the product id and name, checks that a tax rate can be
        /// fetched, and matches the discount type to any line already on the invoice. Unless
        /// isLoading is set, it then fills price and unit from the seller's products for the
        /// current currency, sets quantity to 1.00 and moves focus to the next field.
        /// </summary>
        private async void myComboBoxPro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isFiltering)
            {
                return;
            }
            if (TxtProduct.SelectedItem == null || !(TxtProduct.SelectedItem is LookupItem))
            {
                return;
            }

            LookupItem ssp2 = (LookupItem)TxtProduct.SelectedItem;

            try
            {

                string ProdName = this.ProdName = ssp2.D;

                prid1 = ssp2.R;
                RbDiscountValue.IsEnabled = true;
                RbDiscountPercent.IsEnabled = true;
                // A negative rate signals a failed fetch. Quantity and discount inputs stay locked
                // until another product is chosen.
                if (_db.GetTaxRate(TxtCategory.SelectedValue) < 0)
                {
                    ErrorToast.Show("فشل في الشبكة ادى الى خطا في جلب بيانات السلع");
                    TxtQuty.IsEnabled = false;
                    RbDiscountPercent.IsEnabled = false;
                    RbDiscountValue.IsEnabled = false;
                    TxtTaxDisv.IsEnabled = false;
                    return;
                }
                else
                {
                    TxtQuty.IsEnabled = true;
                    RbDiscountPercent.IsEnabled = true;
                    RbDiscountValue.IsEnabled = true;
                    TxtTaxDisv.IsEnabled = true;
                }

                // تحقق من وجود العنصر في SessionService.ServItem
                int serviceId = Convert.ToInt32(prid);
                int productId = Convert.ToInt32(prid1);
                InvoiceDetail existingItem = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serviceId && x.ProdId == productId);

                // In add mode the discount type is fixed to the existing line's type, so the merge
                // in BtnSave_Click combines like with like. A line whose discount is zero unlocks
                // both types again just below.
                if (existingItem != null && !isupdate)
                {
                    if (existingItem.DIS_TYPE == 1)
                    {
                        RbDiscountPercent.IsChecked = true;
                        RbDiscountValue.IsChecked = false;  // إلغاء اختيار نوع الخصم الآخر
                        RbDiscountValue.IsEnabled = false; // تعطيل نوع الخصم الثاني
                    }
                    else if (existingItem.DIS_TYPE == 2)
                    {
                        RbDiscountValue.IsChecked = true;
                        RbDiscountPercent.IsChecked = false; // إلغاء اختيار نوع الخصم الآخر
                        RbDiscountPercent.IsEnabled = false;  // تعطيل نوع الخصم الثاني
                    }
                }
                if (existingItem != null)
                {
                    if (existingItem.DisCount == 0)
                    {
                        RbDiscountValue.IsEnabled = true;
                        RbDiscountPercent.IsEnabled = true;
                    }
                }

                if (isLoading)
                {
                    return;
                }
                // Price lookup by product id and currency. An unmatched product leaves price and
                // unit empty.
                Tel_product_Detail p = SessionService.seller_products.FirstOrDefault(p => p.Id == productId && p.ProductCurrency == selected_currency);
                if (p != null)
                {
                    TxtPrice.Text = p.price.ToString("N2");
                    TxtUnit.Text = p.UnitName;
                }
                else
                {
                    TxtPrice.Text = string.Empty;
                    TxtUnit.Text = string.Empty;
                }
                TxtQuty.Text = 1.ToString("N2");
                // A zero catalogue price makes the price editable and focuses it. Otherwise the
                // price is locked and focus goes to quantity.
                if (p.price == 0)
                {
                    TxtPrice.IsEnabled = true;

                    // Focus changes are queued on the dispatcher so they run after the current
                    // selection event has finished.
                    Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TxtPrice.Focus();
                            TxtPrice.SelectAll();
                        }));
                }
                else
                {
                    TxtPrice.IsEnabled = false;

                    Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TxtQuty.Focus();
                            TxtQuty.SelectAll();
                        }));
                }

                InvoiceDetail ssitem =
                    SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == Convert.ToInt32(prid) &&
                                                                x.ProdId == Convert.ToInt32(prid1));
                // When the line already exists with a nonzero price, its stored price is shown.
                // The merge path uses that same price.
                if (ssitem != null && ssitem.Price != 0)
                {
                    TxtPrice.IsEnabled = false;

                    TxtPrice.Text = ssitem.Price.ToString("N2");

                    Dispatcher.BeginInvoke(new Action(() => { TxtPrice.Focus(); TxtPrice.SelectAll(); }));
                }

                // جلب بيانات الضريبة
                string cartype = TxtCatType.Text?.Trim();
                // The category type text decides the flow. The literal that sets ctid to 2
                // computes a quantity-1 total and its tax straight away from a freshly fetched
                // rate. The literal that sets ctid to 1 only moves focus to quantity.
                if (cartype == "خدمات")
                {
                    TxtQuty.Text = 1.ToString("N2");
                    TxtQuty.IsEnabled = true;
                    ctname = "خدمات";
                    ctid = 2;
                    decimal price;
                    if (decimal.TryParse(TxtPrice.Text, out price))
                    {
                        decimal mul = 1.00m;
                        decimal vtotal = Math.Round(price * mul, 2, MidpointRounding.AwayFromZero);
                        TxtTotalAmount.Text = vtotal.ToString("N2");

                        // حساب الضريبة
                        tax_rate = await Task.Run(() => _db.GetTaxRate(prid));

                        if (tax_rate < 0)
                        {
                            ErrorToast.Show("فشل في الشبكة ادى الى خطا في جلب بيانات السلع");
                            this.TxtQuty.IsEnabled = false;
                            this.RbDiscountPercent.IsEnabled = false;
                            this.RbDiscountValue.IsEnabled = false;
                            this.TxtTaxDisv.IsEnabled = false;
                            return;
                        }
                        // Example: price 100.00 with tax_rate 15, mul 1 and div 1 gives rate 15.0
                        // and tax 15.00. A zero _db.div throws here, and the catch reports it.
                        decimal rate = Math.Round((decimal)(tax_rate * _db.mul) / _db.div, 1, MidpointRounding.AwayFromZero);
                        decimal vmul = vtotal * rate / 100;
                        decimal vDiv = Math.Round(vmul, 2, MidpointRounding.AwayFromZero);
                        TxtTaxAmount.Text = vDiv.ToString("N2");
                    }
                }
                else if (cartype == "سلع")
                {
                    TxtQuty.IsEnabled = true;
                    ctname = "سلع";
                    ctid = 1;

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtQuty.Focus();
                        TxtQuty.SelectAll();
                    }));
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// On leaving quantity it locks the gross and tax boxes and checks that price and quantity
        /// parse, showing the parse error if not. It then resets the discount amount to 0.0.
        /// </summary>
        private async void QtyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TxtTaxAmount.IsEnabled = false;
            TxtTotalAmount.IsEnabled = false;
            try
            {
                decimal p_amount = decimal.Parse(TxtPrice.Text);
                decimal qu = decimal.Parse(TxtQuty.Text);

                TxtTaxDis.Text = "0.0";
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Live recalculation on each quantity edit. It needs all three selections and both ids.
        /// The control null checks cover TextChanged firing while the window's controls are still
        /// being created. An unparseable price or quantity shows zero figures instead of an error.
        /// </summary>
        private async void TxtQuty_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // تحقق من أن كل الـ ComboBoxes تحتوي على عنصر محدد
                if (TxtCategory.SelectedItem == null || TxtCatType.SelectedItem == null || TxtProduct.SelectedItem == null)
                {
                    return;
                }

                if (TxtPrice == null || TxtQuty == null || TxtTotalAmount == null || TxtTaxDis == null || TxtTotalAmountDis == null || TxtTaxAmount == null || btn_save == null)
                {
                    return;
                }

                if (prid == null || prid1 == null)
                {
                    return;
                }

                display_item_visiable();
                int serviceId = Convert.ToInt32(prid);
                int productId = Convert.ToInt32(prid1);
                InvoiceDetail existingItem = SessionService.ServItem?.FirstOrDefault(x => x.SERVICEID == serviceId && x.ProdId == productId);

                // قيم افتراضية للتجنب من null
                if (!decimal.TryParse(TxtPrice.Text, out decimal price) || !decimal.TryParse(TxtQuty.Text, out decimal quantity))
                {
                    TxtTotalAmount.Text = "0.00";
                    TxtTotalAmountDis.Text = "0.00";
                    TxtTaxAmount.Text = "0.00";
                    return;
                }

                // Example: price 12.50 and quantity 2.5 give a gross of 31.25.
                decimal total = Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero);
                TxtTotalAmount.Text = total.ToString("N2");

                //  كود الضريبة
                if (string.IsNullOrWhiteSpace(TxtTaxDis.Text))
                {
                    TxtTaxDis.Text = "0.0";
                }

                // حسابات الضرائب فقط إذا كانت البيانات صحيحة
                if (_db.div != 0)
                {
                    // This path uses _db.rat. CalculateDiscountAndTax, called next, writes
                    // TxtTaxAmount from tax_rate, and the lines below overwrite it with the figure
                    // based on _db.rat.
                    decimal rat = Math.Round((decimal)_db.rat * _db.mul / _db.div, 1, MidpointRounding.AwayFromZero);

                    CalculateDiscountAndTax(); // حساب الخصم واجمالي الضريبة

                    // The net is gross minus the discount amount that CalculateDiscountAndTax has
                    // just written. A failed parse counts as 0.
                    decimal.TryParse(TxtTaxDis.Text, out decimal taxDiscount);
                    decimal totalAfterDiscount = total - taxDiscount;

                    TxtTotalAmountDis.Text = totalAfterDiscount.ToString("N2");

                    decimal taxAmount = Math.Round(totalAfterDiscount * rat / 100, 2, MidpointRounding.AwayFromZero);
                    TxtTaxAmount.Text = taxAmount.ToString("N2");
                }
                else
                {
                    TxtTaxAmount.Text = "0.00";
                }
                if (have_extra)
                {
                    calculate_ExtraRate(_db.sub_id);
                }

                // Any recalculation that reaches this point enables and shows the save button.
                btn_save.IsEnabled = true;
                btn_save.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ErrorToast.Show("حدث خطأ في الحسابات: " + ex.Message);
            }
        }

        /// <summary>
        /// Category type selection. It clears the service and product lists, then lists the
        /// seller's services of that type whose ids also appear in the currency's service list from
        /// Get_Services_byCurrency. It is ignored during edit loading.
        /// </summary>
        private async void TxtCatType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isLoading)
            {
                return;
            }

            TxtCategory.ClearValue(System.Windows.Controls.ItemsControl.ItemsSourceProperty);
            TxtProduct.ClearValue(System.Windows.Controls.ItemsControl.ItemsSourceProperty);

            if (TxtCatType.SelectedItem == null)
            {
                return;
            }

            try
            {
                int index = 0;
                // A seller id that is not a number throws here, and the catch reports it.
                int saller_id = Convert.ToInt32(_sellerId);

                LookupItem ssp = (LookupItem)TxtCatType.SelectedItem;
                if (ssp != null)
                {
                    string name = ssp.D;
                    index = Convert.ToInt32(ssp.R);
                    ctypes = index;
                }

                if (SessionService.seller_services != null)
                {
                    List<Tel_Service_Detail> l = GetServicesByCategory(ctypes);
                    List<int> srvlist = _db.Get_Services_byCurrency(_sellerId, selected_currency);
                    List<LookupItem> c = (from s in (l.Where(service => srvlist.Contains(service.ID))).ToList()
                                          select new LookupItem { D = s.ServiceName, R = s.ID })
                                     .ToList();
                    TxtCategory.ItemsSource = c;
                    TxtCategory.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// Checks every field before reporting, so one dialog lists all the problems. The rules
        /// are: each selector has a value, quantity is above 0, price is at least 0, gross is above
        /// 0, tax is at least 0, discount is at least 0 and net is above 0. A 100 percent discount
        /// therefore fails, and so does a zero price. Selectors take focus at once, but text boxes
        /// take it through queued Input-priority calls, so the last invalid text box queued ends up
        /// focused.
        /// </summary>
        private bool ValidateInvoiceDetails()
        {
            List<string> errorMessages = new List<string>();
            bool isValid = true;

            if (TxtCatType.SelectedValue == null)
            {
                errorMessages.Add("يرجى اختيار نوع التصنيف من القائمة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtCatType);
                TxtCatType.Focus();
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtCatType);
            }

            if (TxtCategory.SelectedValue == null)
            {
                errorMessages.Add("يرجى اختيار تصنيف السلع من القائمة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtCategory);
                TxtCategory.Focus();
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtCategory);
            }

            if (TxtProduct.SelectedValue == null)
            {
                errorMessages.Add("يرجى اختيار السلعة/الخدمة القائمة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtProduct);
                TxtProduct.Focus();
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtProduct);
            }
            if (!decimal.TryParse(TxtQuty.Text, out decimal qty) || qty <= 0)
            {
                errorMessages.Add("الكمية يجب أن تكون أكبر من صفر.");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtQuty);
                
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtQuty.Focus();
                    TxtQuty.SelectAll();
                }), DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtQuty);
            }

            if (!decimal.TryParse(TxtPrice.Text, out decimal itemrate) || itemrate < 0)
            {
                errorMessages.Add("السعر يجب أن يكون أكبر من او بساوي صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtPrice);
                
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtPrice.Focus();
                    TxtPrice.SelectAll();
                }), DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtPrice);
            }

            if (!decimal.TryParse(TxtTotalAmount.Text, out decimal tot_amt) || tot_amt <= 0)
            {
                errorMessages.Add("المبلغ الاجمالي يجب أن تكون أكبر من صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtTotalAmount);
                
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtTotalAmount.Focus();
                    TxtTotalAmount.SelectAll();
                }), DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtTotalAmount);
            }

            if (!decimal.TryParse(TxtTaxAmount.Text, out decimal tot_tax_amt) || tot_tax_amt < 0)
            {
                errorMessages.Add("اجمالي الضريبه يجب أن يكون قيمة موجبة");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtTaxAmount);
                
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtTaxAmount.Focus();
                    TxtTaxAmount.SelectAll();
                }), DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtTaxAmount);
            }

            if (!decimal.TryParse(TxtTaxDis.Text, out decimal tot_dis_amt) || tot_dis_amt < 0)
            {
                errorMessages.Add("قيمة الخصم يجب أن تكون أكبر من او تساوي صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtTaxDis);
                
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtTaxDis.Focus();
                    TxtTaxDis.SelectAll();
                }), DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtTaxDis);
            }

            if (!decimal.TryParse(TxtTotalAmountDis.Text, out decimal annu) || annu <= 0)
            {
                errorMessages.Add("الاجمالي بعد الخصم يجب أن تكون أكبر من  صفر");
                isValid = false;
                ValidationUIHandler.HighlightInvalid(TxtTotalAmountDis);
                
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtTotalAmountDis.Focus();
                    TxtTotalAmountDis.SelectAll();
                }), DispatcherPriority.Input);
            }
            else
            {
                ValidationUIHandler.ClearHighlight(TxtTotalAmountDis);
            }

            if (!isValid)
            {
                ValidationErrorDialog.Show(errorMessages);
            }

            return isValid;
        }

        /// <summary>
        /// Enter or Tab in price recalculates when quantity is a non-negative number, then moves to
        /// quantity either way.
        /// </summary>
        private void TxtPrice_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                // Check if we can move to quantity
                if (!string.IsNullOrWhiteSpace(TxtQuty.Text) &&
                    decimal.TryParse(TxtQuty.Text, out decimal quantity) &&
                    quantity >= 0)
                {
                    calculate_amount();

                    // Move focus to quantity field
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtQuty.Focus();
                        TxtQuty.SelectAll();
                    }), DispatcherPriority.Input);
                }
                else
                {
                    // If quantity is invalid, just move to quantity anyway
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtQuty.Focus();
                        TxtQuty.SelectAll();
                    }), DispatcherPriority.Input);
                }
            }
        }

        /// <summary>
        /// Clicking the discount input enables save and recalculates. Marking the event handled
        /// keeps the click from reaching the control's own mouse handling.
        /// </summary>
        private void Txtdis_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isLoading)
            {
                return;
            }

            // If there's a valid discount value, enable the save button
            if (TxtTaxDisv.Text != null)
            {
                btn_save.IsEnabled = true;
            }

            CalculateDiscountAndTax();
            e.Handled = true;
        }

        /// <summary>
        /// A click on quantity recalculates figures and extras when the quantity is a nonzero
        /// number, then selects the whole text. Handling the event keeps the click from placing the
        /// caret and undoing that selection.
        /// </summary>
        private void TxtQuty_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(TxtQuty.Text) &&
                decimal.TryParse(TxtQuty.Text, out decimal quantity) &&
                quantity != 0)
            {
                calculate_amount();
                calculate_ExtraRate(_db.sub_id);
            }
            // Move focus regardless
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtQuty.Focus();
                TxtQuty.SelectAll();
            }), DispatcherPriority.Input);
            e.Handled = true;
        }

        /// <summary>
        /// Accepts a keystroke only if the resulting text is digits with at most one point and at
        /// most two decimals. Example: typing '.' after 12 gives 12., which is accepted, while
        /// typing 5 after 12.34 gives 12.345, which is rejected. Minus signs and letters are
        /// rejected. The check inserts the new text at the caret without removing any selected
        /// text.
        /// </summary>
        private void TxtPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextBox tb))
            {
                return;
            }
            string newText = tb.Text.Insert(tb.SelectionStart, e.Text);
            var regex = new System.Text.RegularExpressions.Regex(@"^[0-9]*(\.[0-9]{0,2})?$");

            // منع إدخال حرف غير مسموح به فور ظهوره
            e.Handled = !regex.IsMatch(newText);
        }

        /// <summary>
        /// An empty, unparseable or zero price turns the border red, shows the error label and
        /// sends focus back to the box. A valid value restores the normal border. Zero is refused
        /// here although ValidateInvoiceDetails accepts it.
        /// </summary>
        private void TxtPrice_LostFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;

            // تحقق من الفراغ أو الصفر
            if (string.IsNullOrWhiteSpace(tb.Text) || !decimal.TryParse(tb.Text, out decimal value) || value == 0)
            {
                // تغيير لون الحدود للأحمر
                tb.BorderBrush = Brushes.Red;
                tb.BorderThickness = new Thickness(2);

                // إظهار رسالة خطأ
                TxtPriceError.Visibility = Visibility.Visible;

                // إعادة التركيز للـ TextBox
                Dispatcher.BeginInvoke(new Action(() => tb.Focus()));
            }
            else
            {
                // إعادة الحدود إلى حالتها الطبيعية لو القيمة صحيحة
                tb.BorderBrush = Brushes.Gray;
                tb.BorderThickness = new Thickness(1);
                TxtPriceError.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Checks the typed discount against the selected type: a percentage must be between 0 and
        /// 100, and a value between 0 and the gross. Example: with a gross of 80.00, a value
        /// discount of 100 is refused. Valid input recalculates discount, totals and extras, while
        /// invalid input disables save and resets the discount fields. When neither type is
        /// checked, nothing happens after the guards.
        /// </summary>
        private void Discount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isLoading)
            {
                return;
            }

            display_item_visiable();

            if (TxtCategory.SelectedItem == null ||
                TxtCatType.SelectedItem == null ||
                TxtProduct.SelectedItem == null)
            {
                return;
            }

            if (TxtTaxDisv == null || RbDiscountPercent == null || RbDiscountValue == null || btn_save == null || TxtTotalAmount == null)
            {
                return;
            }
            string discountText = string.IsNullOrWhiteSpace(TxtTaxDisv.Text) ? "0" : TxtTaxDisv.Text.Trim();
            decimal totalAmount = string.IsNullOrWhiteSpace(TxtTotalAmount.Text) ? 0 : decimal.Parse(TxtTotalAmount.Text.Trim());

            if (!decimal.TryParse(discountText, out decimal discount))
            {
                btn_save.IsEnabled = false;
                return;
            }
            if (RbDiscountPercent.IsChecked == true)
            {
                if (discount >= 0 && discount <= 100)
                {
                    btn_save.IsEnabled = true;
                    CalculateDiscountAndTax();
                    calculate_amount();
                    calculate_ExtraRate(_db.sub_id);
                }
                else
                {
                    btn_save.IsEnabled = false;
                    ErrorToast.Show("قيمة الخصم بالنسبة المئوية يجب أن تكون بين 0 و 100.");
                    ResetDiscountFields();
                }
            }
            else if (RbDiscountValue.IsChecked == true)
            {
                if (discount < 0)
                {
                    btn_save.IsEnabled = false;
                    ErrorToast.Show("قيمة الخصم يجب أن تكون أكبر من أو تساوي 0.");
                    ResetDiscountFields();
                }
                else if (discount > totalAmount)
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

        /// <summary>
        /// Setting TxtTaxDisv to 0 raises Discount_TextChanged again, and that second pass is
        /// accepted and recalculates. The net is reset to the gross text, and tax and extra amounts
        /// to 0.0.
        /// </summary>
        private void ResetDiscountFields()
        {
            if (TxtTaxDisv != null)
            {
                TxtTaxDisv.Text = "0";
            }

            if (TxtTotalAmountDis != null && TxtTotalAmount != null)
            {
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
        /// Blocks only a price text of exactly 0.00, the zero format the code itself writes.
        /// Otherwise it recalculates totals, discount and extras.
        /// </summary>
        private void TxtQuty_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                if (TxtPrice.Text == "0.00")
                {
                    ErrorToast.Show("السعر يجب أن يكون أكبر من صفر.");
                    return;
                }
                else
                {
                    display_item_visiable();
                    calculate_amount();

                    CalculateDiscountAndTax();
                    calculate_ExtraRate(_db.sub_id);
                }
            }
        }

        /// <summary>
        /// A price edit recalculates figures and extras when quantity is a non-negative number.
        /// Otherwise focus moves to quantity.
        /// </summary>
        private void TxtPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isLoading)
            {
                return;
            }

            // تحقق من وجود عناصر ComboBoxes أولاً
            if (TxtCategory.SelectedItem == null ||
                TxtCatType.SelectedItem == null ||
                TxtProduct.SelectedItem == null)
            {
                return;
            }

            display_item_visiable();

            if (!string.IsNullOrWhiteSpace(TxtQuty.Text) &&
                decimal.TryParse(TxtQuty.Text, out decimal quantity) &&
                quantity >= 0)
            {
                calculate_amount();
                calculate_ExtraRate(_db.sub_id);
            }
            else
            {
                // Move to quantity if invalid
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtQuty.Focus();
                    TxtQuty.SelectAll();
                }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Both modes hide the save button. Edit mode also disables it, while add mode enables it.
        /// </summary>
        private void SetUIMode(bool isEditMode)
        {
            if (isEditMode)
            {
                // === وضع التعديل ===
                btn_save.Visibility = Visibility.Hidden;
                btn_save.IsEnabled = false;                     // يفعل لاحقاً بعد الحساب
            }
            else
            {
                // === وضع الإضافة ===
                btn_save.Visibility = Visibility.Hidden;
                btn_save.IsEnabled = true;
            }
        }

        /// <summary>
        /// Recomputes the gross from price and quantity, fetches the tax rate on a worker thread,
        /// then derives discount, net and tax. Because it is async void, callers continue as soon
        /// as the first await is reached, with only the gross updated, and the rest runs later on
        /// the UI thread.
        /// </summary>
        private async void calculate_amount()
        {
            try
            {
                // For a blank price TryParse fails and leaves price at 0, so this guard returns
                // whenever the price text is blank.
                if (string.IsNullOrWhiteSpace(TxtPrice.Text) && (decimal.TryParse(TxtPrice.Text, out var price) || price == 0))
                {
                    return;
                }

                if (!decimal.TryParse(TxtPrice.Text, out decimal itemRate) ||
                    !decimal.TryParse(TxtQuty.Text, out decimal quantity))
                {
                    return;
                }

                // Calculate base amounts
                decimal total = Math.Round(itemRate * quantity, 2, MidpointRounding.AwayFromZero);
                TxtTotalAmount.Text = total.ToString("N2");

                if (string.IsNullOrWhiteSpace(TxtTaxDis.Text))
                {
                    TxtTaxDis.Text = "0.0";
                }

                // Get tax rate
                tax_rate = await Task.Run(() => _db.GetTaxRate(prid));

                // A negative result means the fetch failed, so quantity and discount inputs are
                // locked.
                if (tax_rate < 0)
                {
                    ErrorToast.Show("فشل في الشبكة ادى الى خطا في جلب بيانات السلع");
                    TxtQuty.IsEnabled = false;
                    RbDiscountPercent.IsEnabled = false;
                    RbDiscountValue.IsEnabled = false;
                    TxtTaxDisv.IsEnabled = false;
                    return;
                }

                // Calculate tax amounts only if needed
                if (_db.div > 0) // Only calculate if we have valid tax config
                {
                    CalculateDiscountAndTax(); // Recalculate discount dependencies

                    decimal rat = Math.Round((decimal)tax_rate * _db.mul / _db.div, 1, MidpointRounding.AwayFromZero);
                    decimal taxDiscount = TxtTaxDis.Text == string.Empty ? 0 : decimal.Parse(TxtTaxDis.Text);
                    decimal totalAfterDiscount = total - taxDiscount;

                    // Clearing first makes sure TextChanged fires even when the new figure equals
                    // the old one.
                    TxtTotalAmountDis.Text = string.Empty;
                    TxtTotalAmountDis.Text = totalAfterDiscount.ToString("N2");

                    decimal taxAmount = Math.Round(totalAfterDiscount * rat / 100, 2, MidpointRounding.AwayFromZero);
                    TxtTaxAmount.Text = string.Empty;
                    TxtTaxAmount.Text = taxAmount.ToString("N2");
                }

                btn_save.IsEnabled = true;
                btn_save.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ErrorToast.Show(ex.Message);
            }
        }

        /// <summary>
        /// Turns the discount input into an amount, either a percentage of the gross or the typed
        /// value. Example: a gross of 200.00 at 12.5 percent gives 25.00 and a net of 175.00, and
        /// at rate 15.0 the tax is 26.25. The net is clamped at 0, and a zero _db.div is treated as
        /// 1. Errors are shown only once the window is loaded.
        /// </summary>
        private void CalculateDiscountAndTax()
        {
            try
            {
                // تأمين القيمة الادخالية
                if (!decimal.TryParse(TxtTaxDisv.Text, out decimal discountInput))
                {
                    discountInput = 0;
                }

                if (!decimal.TryParse(TxtTotalAmount.Text, out decimal totalAmount))
                {
                    TxtTotalAmountDis.Text = "0.00";
                    return;
                }

                decimal discountAmount = 0;

                if (RbDiscountPercent.IsChecked == true)
                {
                    // حساب خصم النسبة المئوية
                    discountAmount = Math.Round(totalAmount * (discountInput / 100m), 2, MidpointRounding.AwayFromZero);
                }
                else // خصم القيمة المباشر
                {
                    // خصم القيمة مباشرة
                    discountAmount = discountInput;
                }

                // تحديث الحقول لعرض قيمة الخصم أيضًا
                TxtTaxDis.Text = discountAmount.ToString("N2");

                decimal finalAmount = totalAmount - discountAmount;
                if (finalAmount < 0)
                {
                    finalAmount = 0;
                }

                TxtTotalAmountDis.Text = string.Empty;
                TxtTotalAmountDis.Text = finalAmount.ToString("N2");

                decimal vdiv = (decimal)(_db.div == 0 ? 1 : _db.div);
                decimal rat = Math.Round((decimal)tax_rate * _db.mul / vdiv, 1, MidpointRounding.AwayFromZero);

                decimal taxAmount = Math.Round(finalAmount * (rat / 100m), 2, MidpointRounding.AwayFromZero);
                TxtTaxAmount.Text = string.Empty;
                TxtTaxAmount.Text = taxAmount.ToString("N2");
            }
            catch (Exception ex)
            {
                if (this.IsLoaded)
                {
                    ErrorToast.Show("Error calculating discount: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Changing the discount type enables the discount input and recalculates the current value
        /// under the new type.
        /// </summary>
        private void DiscountType_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoading)
            {
                return;
            }

            // Enable discount input
            TxtTaxDisv.IsEnabled = true;
            TxtTaxDisv.Focus();
            CalculateDiscountAndTax();
        }

        /// <summary>
        /// Rebuilds gross, discount, net and tax from quantity and price using item_rate from the
        /// last save attempt. It writes them to the boxes and shows save again, but does not
        /// recompute extras. Example: 3 at 12.50 with 10 percent gives 37.50, 3.75 and 33.75, with
        /// tax at 15.0 of 5.06. An empty discount amount leaves the net equal to the gross.
        /// </summary>
        private void Buttonrecalc_Click(object sender, RoutedEventArgs e)
        {
            int serid = Convert.ToInt32(prid);
            int pid = Convert.ToInt32(prid1);
            decimal qu = Math.Round(decimal.Parse(TxtQuty.Text), 2, MidpointRounding.AwayFromZero);
            decimal price = Math.Round(decimal.Parse(TxtPrice.Text), 2, MidpointRounding.AwayFromZero);
            decimal total = Math.Round((price * qu), 2, MidpointRounding.AwayFromZero);
            decimal taxdiscountvalue = string.IsNullOrWhiteSpace(TxtTaxDisv.Text) ? 0 : Math.Round(decimal.Parse(TxtTaxDisv.Text), 2, MidpointRounding.AwayFromZero);
            decimal taxdiscount = TxtTaxDis.Text == string.Empty ? 0 : Math.Round(decimal.Parse(TxtTaxDis.Text), 2, MidpointRounding.AwayFromZero);

            if (RbDiscountPercent.IsChecked == true)
            {
                taxdiscount = Math.Round(total * taxdiscountvalue / 100, 2, MidpointRounding.AwayFromZero);
            }
            decimal total1 = TxtTaxDis.Text == string.Empty ? total : total - taxdiscount;
            decimal tax_amount = Math.Round(total1 * item_rate / 100, 2, MidpointRounding.AwayFromZero);

            TxtTotalAmount.Text = total.ToString("N2");
            TxtTaxAmount.Text = tax_amount.ToString("N2");
            TxtTotalAmountDis.Text = total1.ToString("N2");
            TxtTaxDis.Text = taxdiscount.ToString("N2");
            TxtTaxDisv.Text = taxdiscountvalue.ToString("N2");
            btn_save.IsEnabled = true;
            btn_save.Visibility = Visibility.Visible;
            recalc.Visibility = Visibility.Hidden;

            // ========== EXISTING ITEM (check for update) ==========
            InvoiceDetail existing = SessionService.ServItem.FirstOrDefault(x => x.SERVICEID == serid && x.ProdId == pid);

            // When that line is being edited, its amount, tax and net total are changed here
            // straight away, before the next save is confirmed.
            if (existing != null && isupdate)
            {
                existing.AMOUNT = total;
                existing.TAX_AMOUNT = tax_amount;
                existing.Totaldis = total1;
            }
        }

        /// <summary>
        /// Enter or Tab in the discount input recalculates everything and keeps focus in that
        /// input.
        /// </summary>
        private void Txtdis_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                // Process the input
                display_item_visiable();
                CalculateDiscountAndTax();
                calculate_amount();
                calculate_ExtraRate(_db.sub_id);
                // Move focus back to the discount field
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtTaxDisv.Focus();
                    TxtTaxDisv.SelectAll();
                }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Runs the same checks as Discount_TextChanged for whichever type is checked at the time.
        /// Errors go through ShowValidationError, which zeroes the amounts but keeps the typed
        /// input.
        /// </summary>
        private void RbDiscountValue_Checked(object sender, RoutedEventArgs e)
        {
            if (isLoading)
            {
                return;
            }

            display_item_visiable();

            if (TxtCategory.SelectedItem == null ||
                TxtCatType.SelectedItem == null ||
                TxtProduct.SelectedItem == null)
            {
                return;
            }

            if (TxtTaxDisv == null || RbDiscountPercent == null || RbDiscountValue == null || TxtTotalAmount == null)
            {
                return;
            }
            TxtTaxDisv.IsEnabled = true;
            TxtTaxDisv.Focus();

            // Handle empty input safely
            string discountText = string.IsNullOrWhiteSpace(TxtTaxDisv.Text) ? "0" : TxtTaxDisv.Text.Trim();
            decimal totalAmount = string.IsNullOrWhiteSpace(TxtTotalAmount.Text) ? 0 : decimal.Parse(TxtTotalAmount.Text.Trim());

            if (!decimal.TryParse(discountText, out decimal discount))
            {
                ShowValidationError("يرجى إدخال قيمة رقمية صحيحة.");
                return;
            }

            if (RbDiscountPercent.IsChecked == true)
            {
                if (discount < 0 || discount > 100)
                {
                    ShowValidationError("يجب أن تكون النسبة بين 0 و 100");
                    return;
                }

                CalculateDiscountAndTax();
                calculate_ExtraRate(_db.sub_id);
            }
            else if (RbDiscountValue.IsChecked == true)
            {
                if (!decimal.TryParse(TxtTotalAmount.Text, out decimal total_amount_check))
                {
                    total_amount_check = 0;
                }

                if (discount < 0)
                {
                    ShowValidationError("لا يمكن أن يكون الخصم بالسالب");
                    return;
                }
                if ((total_amount_check - discount) < 0)
                {
                    ShowValidationError("الخصم لا يمكن أن يتجاوز إجمالي المبلغ.");
                    return;
                }

                CalculateDiscountAndTax();
                calculate_ExtraRate(_db.sub_id);
            }
        }

        /// <summary>
        /// Resets discount and tax to zero and the net to the gross text, leaving the typed
        /// discount for the user to correct.
        /// </summary>
        private void ShowValidationError(string errorMessage)
        {
            ErrorToast.Show(errorMessage);
            TxtTaxDis.Text = "0"; // Reset to zero

            TxtTaxAmount.Text = "0.0";  // Reset tax amount

            TxtTotalAmountDis.Text = TxtTotalAmount.Text;
            TxtTaxDisv.Focus();  // Focus back to the tax discount field
        }

        /// <summary>
        /// Returns true only when both lines exist and their amount, tax, net and discount are
        /// exactly equal.
        /// </summary>
        private bool Check_inv_items(InvoiceDetail inv1, InvoiceDetail inv2)
        {
            bool check_bool = false;
            if (inv2 != null && inv1 != null)
            {
                if (inv2.AMOUNT != inv1.AMOUNT || inv2.TAX_AMOUNT != inv1.TAX_AMOUNT || inv2.Totaldis != inv1.Totaldis || inv2.DisCount != inv1.DisCount)
                {
                    check_bool = false;
                }
                else
                {
                    check_bool = true;
                }
            }
            return check_bool;
        }

        private void Button_Click_new(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        private void BPTAmount1_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Search-as-you-type for the editable product selector. Text equal to the selected item's
        /// name comes from committing a selection and is left alone. isFiltering stays set while
        /// the list is swapped. The caret is put back at the end because changing the list can
        /// select the typed text. Whenever filtering runs, the drop-down ends up open.
        /// </summary>
        private void TxtProduct_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool showSuggestions = false;
            if (originalProductsList == null || !originalProductsList.Any())
            {
                return;
            }

            TextBox searchBox = e.OriginalSource as TextBox;
            if (searchBox == null)
            {
                return;
            }

            string filterText = searchBox.Text;

            // 1. كشف "التثبيت": إذا كان الحقل يساوي تماماً الخيار المختار حالياً
            if (TxtProduct.SelectedItem is LookupItem selected && selected.D == filterText)
            {
                return;
            }

            isFiltering = true;

            if (string.IsNullOrWhiteSpace(filterText))
            {
                TxtProduct.ItemsSource = originalProductsList;
            }
            else
            {
                // الفلترة غير الحساسة لحالة الأحرف
                var filtered = originalProductsList
                    .Where(p => p.D != null && p.D.ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                TxtProduct.ItemsSource = filtered;
                showSuggestions = filtered.Any();
            }

            // 3. التحكم اليدوي في القائمة
            if (showSuggestions)
            {
                TxtProduct.IsDropDownOpen = true;
            }
            else
            {
                TxtProduct.IsDropDownOpen = false;
            }
            TxtProduct.IsDropDownOpen = true;
            // 3. وضع المؤشر في المكان الصحيح
            searchBox.SelectionStart = filterText.Length;
            searchBox.SelectionLength = 0;

            isFiltering = false;
        }

        /// <summary>
        /// Hides the second set of extra-tax boxes and dis_border. The null-conditional assignments
        /// skip controls that do not exist yet.
        /// </summary>
        private void display_item_visiable()
        {
            BPTAmount1?.Visibility = Visibility.Hidden;
            BPT1?.Visibility = Visibility.Hidden;
            FEESAmount1?.Visibility = Visibility.Hidden;
            fees1?.Visibility = Visibility.Hidden;
            FINALAmount1?.Visibility = Visibility.Hidden;
            final1?.Visibility = Visibility.Hidden;
            STAMPAmount1?.Visibility = Visibility.Hidden;

            stamp1?.Visibility = Visibility.Hidden;
            TAX1PREAmount1?.Visibility = Visibility.Hidden;
            pre1?.Visibility = Visibility.Hidden;

            dis_border?.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the same second set of boxes and dis_border.
        /// </summary>
        private void display_item_show()
        {
            BPTAmount1?.Visibility = Visibility.Visible;
            BPT1?.Visibility = Visibility.Visible;

            FEESAmount1?.Visibility = Visibility.Visible;
            fees1?.Visibility = Visibility.Visible;
            FINALAmount1?.Visibility = Visibility.Visible;
            final1?.Visibility = Visibility.Visible;
            STAMPAmount1?.Visibility = Visibility.Visible;

            stamp1?.Visibility = Visibility.Visible;
            TAX1PREAmount1?.Visibility = Visibility.Visible;
            pre1?.Visibility = Visibility.Visible;

            dis_border?.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides all five extra-tax boxes and their border but clears only the BPT and fees text.
        /// </summary>
        private void display_extraitem_visiable()
        {
            BPTAmount.Text = string.Empty;
            FEESAmount.Text = string.Empty;

            BPTAmount.Visibility = Visibility.Hidden;
            BPT.Visibility = Visibility.Hidden;
            FEESAmount.Visibility = Visibility.Hidden;
            fees.Visibility = Visibility.Hidden;
            FINALAmount.Visibility = Visibility.Hidden;
            final.Visibility = Visibility.Hidden;
            STAMPAmount.Visibility = Visibility.Hidden;
            stamp.Visibility = Visibility.Hidden;
            TAX1PREAmount.Visibility = Visibility.Hidden;
            pre.Visibility = Visibility.Hidden;
            ext_border?.Visibility = Visibility.Hidden;
        }

        private void TxtProduct_MouseEnter(object sender, MouseEventArgs e)
        {
            TxtProduct.IsDropDownOpen = true;
        }

        /// <summary>
        /// Runs synchronously. Lists the seller's services of the given category type that have at
        /// least one product with an active price row in the current currency. TxtCategory is
        /// enabled only if some were found. The parameters are listed in the order their
        /// placeholders appear in the query.
        /// </summary>
        private void LoadCategoriesAsync(int catType)
        {
            try
            {
                int seller_id = Convert.ToInt32(_sellerId);
                string sql = @"SELECT s.service_name, s.id 
                          FROM tel_service s 
                          WHERE s.seller_id = :seller_id 
                            AND s.cat_type = :c 
                            AND s.id IN (
                                SELECT pt.CATEGORY_ID 
                                FROM tel_product_price r, tel_product pt 
                                WHERE r.product_id = pt.id 
                                  AND pt.seller_id = s.seller_id 
                                  AND r.status = 'Y' 
                                  AND r.currency_id = :selected_currency
                            )";

                List<Oracle.ManagedDataAccess.Client.OracleParameter> parameters =
                new List<Oracle.ManagedDataAccess.Client.OracleParameter>
                {
    new Oracle.ManagedDataAccess.Client.OracleParameter("seller_id", Oracle.ManagedDataAccess.Client.OracleDbType.Int32)
    {
        Value = seller_id
    },
    new Oracle.ManagedDataAccess.Client.OracleParameter("c", Oracle.ManagedDataAccess.Client.OracleDbType.Int32)
    {
        Value = catType
    },
    new Oracle.ManagedDataAccess.Client.OracleParameter("selected_currency", Oracle.ManagedDataAccess.Client.OracleDbType.Int32)
    {
        Value = selected_currency
    }
            };
                _allCategories = _db.FetchLookup(sql, parameters);
                TxtCategory.ItemsSource = _allCategories;
                TxtCategory.IsEnabled = (_allCategories != null && _allCategories.Count > 0);
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في جلب التصنيفات: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously. Lists the category's products that have an active price in the
        /// current currency. A product with several such price rows appears once per row, because
        /// the join is not made distinct.
        /// </summary>
        private void LoadProductsAsync(int categoryId)
        {
            try
            {
                int seller_id = Convert.ToInt32(_sellerId);
                string sql = @"SELECT pt.product_name, pt.id 
                          FROM tel_product pt, tel_product_price r 
                          WHERE pt.id = r.product_id 
                            AND pt.seller_id = :seller_id 
                            AND pt.category_id = :cat_id 
                            AND r.status = 'Y' 
                            AND r.currency_id = :selected_currency";
                List<Oracle.ManagedDataAccess.Client.OracleParameter> parameters =
                new List<Oracle.ManagedDataAccess.Client.OracleParameter>
                {
    new Oracle.ManagedDataAccess.Client.OracleParameter("seller_id", Oracle.ManagedDataAccess.Client.OracleDbType.Int32)
    {
        Value = seller_id
    },
    new Oracle.ManagedDataAccess.Client.OracleParameter("cat_id", Oracle.ManagedDataAccess.Client.OracleDbType.Int32)
    {
        Value = categoryId
    },
    new Oracle.ManagedDataAccess.Client.OracleParameter("selected_currency", Oracle.ManagedDataAccess.Client.OracleDbType.Int32)
    {
        Value = selected_currency
    }
            };
                List<LookupItem> loaded = _db.FetchLookup(sql, parameters);

                TxtProduct.ItemsSource = loaded;
                TxtProduct.IsEnabled = (loaded != null && loaded.Count > 0);
            }
            catch (Exception ex)
            {
                ErrorToast.Show("خطأ في جلب المنتجات: " + ex.Message);
            }
        }

        /// <summary>
        /// Filters the session's service list by CAT_TYPE and returns a new list.
        /// </summary>
        public static List<Tel_Service_Detail> GetServicesByCategory(int categoryType)
        {
            var solvedItemss = SessionService.seller_services
                .Where(s => s.CAT_TYPE == categoryType)
                .ToList();

            return solvedItemss;
        }

        /// <summary>
        /// Both branches apply the same filter, so the result depends only on service id and
        /// currency, whatever lo holds.
        /// </summary>
        public static List<Tel_product_Detail> GetProductByService(int service_id, int curr_id, int lo)
        {
            if (curr_id != lo)
            {
                return SessionService.seller_products
                        .Where(s => s.CategoryId == service_id && s.ProductCurrency == curr_id)
                        .ToList();
            }
            return SessionService.seller_products
                .Where(s => s.CategoryId == service_id && s.ProductCurrency == curr_id)
                .ToList();
        }
    }
}
