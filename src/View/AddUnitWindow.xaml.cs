/*
 * A dialog for adding, editing or deleting a unit that belongs to one seller. The Arabic name is
 * required and the English name is optional. The constructor used sets the mode: without a model
 * only Save is shown, and with a model the text boxes are filled from it and Update and Delete are
 * shown instead. Save and Update follow the same sequence: IsFormValid, then a duplicate-name
 * check on a worker thread, then the insert or update on a worker thread, with LoadingOverlay
 * visible the whole time. Each successful action shows a toast, sets DialogResult to true and
 * closes, so the opener can learn from the dialog result that something changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View;

public partial class AddUnitWindow : Window, IComponentConnector
{
    private List<LookupItem> _allRoles;
    /// <summary>
    /// _db is shared by the insert, update and delete calls, while each duplicate-name check
    /// creates its own DatabaseService instance.
    /// </summary>
    private readonly DatabaseService _db = new DatabaseService();
    
    /// <summary>
    /// Only the constructors set _isEditMode, and it is passed to IsUnitNameExists unchanged.
    /// </summary>
    private bool _isEditMode;
    private StaffUser _existingUser;
    /// <summary>
    /// _existingModel stays null in add mode; FillData, Update and Delete all dereference it, and
    /// the Update and Delete buttons stay collapsed in add mode.
    /// </summary>
    private UnitItem _existingModel;
    private int _sellerId;
    private string seller_Id;
    
    // إضافة وحدة جديدة
    public AddUnitWindow(int sellerId)
    {
        this.InitializeComponent();
        this._sellerId = sellerId;
        this._isEditMode = false;
        this.BtnDelete.Visibility = Visibility.Collapsed;
        this.BtnUpdate.Visibility = Visibility.Collapsed;
    }

    // تعديل وحدة
    public AddUnitWindow(int sellerId,UnitItem model)
    {
        this.InitializeComponent();
       _sellerId = sellerId;
        this._existingModel = model;
        this._isEditMode = true;
        // FillData must run after InitializeComponent, because it writes into the text boxes that
        // InitializeComponent creates.
        FillData();
        SwitchToEditUI();
    }

    private void FillData()
    {
        this.TxtUnitAr.Text = this._existingModel.UnitNameAr;
              this.TxtUnitEn.Text = this._existingModel.UnitNameEn;
              
             
              var _db = new taxpayer_terminal.Services.DatabaseService();
              _db.GetUnitById(_existingModel.Id);
    }

    private void SwitchToEditUI()
    {
        this.BtnSave.Visibility = Visibility.Collapsed;
        this.BtnUpdate.Visibility = Visibility.Visible;
        this.BtnDelete.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only the Arabic name is checked, so an empty English name passes. On failure the collected
    /// messages appear in one dialog, the box is highlighted, and false is returned so the caller
    /// stops.
    /// </summary>
    private bool IsFormValid()
    {
        var errors = new List<string>();
        bool isValid = true;

        // 1. اسم الوحدة بالعربية (إلزامي)
        if (string.IsNullOrWhiteSpace(TxtUnitAr.Text))
        {
            errors.Add("  يرجى إدخال الاسم الوحدة.");
            Helpers.ValidationUIHandler.HighlightInvalid(TxtUnitAr);
            isValid = false;
        }
       

        if (!isValid)
        {
            ValidationErrorDialog.Show(errors);
        }

        return isValid;
    }

    
    
    /// <summary>
    /// The duplicate check uses the trimmed Arabic name, while the insert stores both texts
    /// untrimmed.
    /// </summary>
    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var errors = new List<string>();

        if (!IsFormValid()) return;
    
        // The overlay is shown before the try block so that the finally block hides it on every
        // exit, including the duplicate-name return and any exception.
        LoadingOverlay.Visibility = Visibility.Visible;

        try
        {

            var unit = new UnitItem()
            {
                UnitNameAr = TxtUnitAr.Text,
                UnitNameEn = TxtUnitEn.Text
            };
            string pName = TxtUnitAr.Text.Trim();
            var db = new DatabaseService();
            // In add mode there is no unit yet, so null is passed as the unit id, whereas the
            // update path passes the edited unit's Id.
            bool isDuplicate = await Task.Run(() => db.IsUnitNameExists(pName, _sellerId, _isEditMode, null));
            
            if (isDuplicate)
            {
                errors.Add($"اسم الوحدة '{pName}' موجود مسبقاً لديك. يرجى اختيار اسم آخر.");
                ValidationErrorDialog.Show(errors);
                Helpers.ValidationUIHandler.HighlightInvalid(TxtUnitAr);
                return;
            }

            // استخدمنا كلمة await قبل الدالة، ووضعناها داخل Task.Run
            bool success = await Task.Run(() => _db.InsertUnit(unit));

            // When InsertUnit returns false, the window stays open, the overlay is hidden and no
            // message is shown.
            if (success)
            {
                SuccessToast.Show("تم الحفظ بنجاح");
                this.DialogResult = true;
                this.Close();
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside the Task.Run delegates are rethrown by await and caught
            // here, so a database failure appears in the error dialog.
            errors.Add("خطأ أثناء الحفظ: " + ex.Message);
            ValidationErrorDialog.Show(errors);
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }
    
    
    // التغيير: async void
    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        var errors = new List<string>();

        if (!IsFormValid()) return;
        LoadingOverlay.Visibility = Visibility.Visible;
        try
        {
            // UpdateUnit receives the whole model, so the edited text is copied into
            // _existingModel before the duplicate check and the update run.
            this._existingModel.UnitNameAr = this.TxtUnitAr.Text;
            this._existingModel.UnitNameEn = this.TxtUnitEn.Text;
            string pName = this.TxtUnitAr.Text.Trim();
             int pId = _existingModel.Id; // رقم الوحدة الحالية
        
            var db = new DatabaseService();
            bool isDuplicate = await Task.Run(() => db.IsUnitNameExists(pName, _sellerId, _isEditMode, pId));

            if (isDuplicate)
            {
                errors.Add($"اسم الوحده '{pName}' موجود مسبقاً لديك. يرجى اختيار اسم آخر.");
                ValidationErrorDialog.Show(errors);
                Helpers.ValidationUIHandler.HighlightInvalid(TxtUnitAr);
                return;
            }
            // Task.Run with await keeps the window responsive while LoadingOverlay is shown.
            bool success = await Task.Run(() => _db.UpdateUnit(this._existingModel));
           

            // As with Save, a false result leaves the dialog open and shows no message.
            if (success) {SuccessToast.Show("تم التعديل بنجاح"); this.DialogResult = true; this.Close(); }
        }
        catch (Exception ex) { errors.Add("خطأ أثناء التحديث: " + ex.Message);
            ValidationErrorDialog.Show(errors);}
        finally { LoadingOverlay.Visibility = Visibility.Collapsed; }
    }

    // التغيير: async void
    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        // Delete asks for confirmation first and, unlike Save and Update, runs without the loading
        // overlay or an error dialog.
        if (!ConfirmDialog.Show("هل أنت متأكد من عملية الحذف؟")) return;

        bool success = await Task.Run(() => _db.DeleteUnit(this._existingModel.Id));

        if (success) { SuccessToast.Show("تم الحذف بنجاح"); this.DialogResult = true; this.Close(); }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => this.Close();
    
    public string Error => null;
    public string this[string columnName] => null;

    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The invalid-input highlight is cleared on whichever Control raised the event as soon as
        // its selection changes.
        if (sender is Control cb) Helpers.ValidationUIHandler.ClearHighlight(cb);
    }
}
