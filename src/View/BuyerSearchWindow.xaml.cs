/*
 * A window for picking, adding, editing and deleting buyers. It uses the Buyers collection of a
 * SessionService instance to feed the dgBuyers grid and InvoiceService for the database calls.
 * Double-clicking a row returns that buyer through SelectedBuyer with a true dialog result. The
 * form at the top serves both adding and editing: a row's edit button copies that buyer into the
 * form and turns is_up on, and AddBuyer_Click then takes the update path. Pressing Enter or Tab in
 * the key-down handler looks up the typed national ID in the database and fills the form from the
 * match, while preview-text handlers limit what can be typed into the ID, name and phone boxes.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View; 

public partial class BuyerSearchWindow : Window
{
    /// <summary>
    /// SelectedBuyer stays null unless a grid row holding a buyer is double-clicked.
    /// </summary>
    public TelBuyer SelectedBuyer { get; private set; }
    private InvoiceService _db = new InvoiceService();
    SessionService seserv=new SessionService();
    /// <summary>
    /// add_buyers holds the buyer being edited; ButtonUpdate_Click replaces it with the grid row's
    /// buyer.
    /// </summary>
    private TelBuyer add_buyers=new TelBuyer();
    
    
    /// <summary>
    /// is_up switches AddBuyer_Click between adding and updating, and only ButtonUpdate_Click sets
    /// it to true.
    /// </summary>
    private bool is_up = false;

    public BuyerSearchWindow()
    {
        InitializeComponent();
        
        // ربط الجدول ببيانات الجلسة المحملة مسبقاً
        dgBuyers.ItemsSource = seserv.Buyers; 
    }
    /// <summary>
    /// When opened with a national ID, the window pre-fills the ID box and selects the Arabic name
    /// box's text, so the remaining fields can be typed straight away.
    /// </summary>
    public BuyerSearchWindow(string nat)
    {
        InitializeComponent();
        // ربط الجدول ببيانات الجلسة المحملة مسبقاً
        txtNewNAT_ID.Text=nat;
        txtNewNameAr.Focus();	
        txtNewNameAr.SelectAll();	
        dgBuyers.ItemsSource = seserv.Buyers; 
    }

    private async void AddBuyer_Click(object sender, RoutedEventArgs e)
    {
        string newNatId = txtNewNAT_ID.Text.Trim();
        // All five fields must be non-empty before either path runs. The ID is checked after
        // trimming and the other fields as typed, so a field holding only spaces passes this
        // check.
        if (
            string.IsNullOrEmpty(newNatId) ||
            string.IsNullOrEmpty(txtNewNameAr.Text) ||
            string.IsNullOrEmpty(txtNewNameEn.Text) ||
            string.IsNullOrEmpty(txtPhone.Text) ||
                string.IsNullOrEmpty(txtAddress.Text))
        {
            ErrorToast.Show(" يجب ادخال جميع الحقول");
            return;
        }
        if(is_up){

            add_buyers.NAT_ID=txtNewNAT_ID.Text;
            add_buyers.BUYER_NAME=txtNewNameAr.Text;
            add_buyers.BUYER_NAME_EN=txtNewNameEn.Text;
            add_buyers.PHONE=txtPhone.Text;
            add_buyers.ADDRESS=txtAddress.Text;
            // The phone format is checked after the form has been copied into add_buyers; a format
            // failure returns before the confirmation dialog is shown.
            if(!validate_form()){
            ErrorToast.Show("صيغة رقم الهاتف غير صحيحة. يجب أن يكون 10 أرقام "); return;}
            if (ConfirmDialog.Show("هل تريد تعديل بيانات العميل؟"))
                {
                    int result = await Task.Run(() => _db.UpdateBuyer(add_buyers));
               
                    // A negative result from UpdateBuyer counts as success; any other value leaves
                    // the form filled and the window open.
                    if (result < 0)
                    {
                        SuccessToast.Show("تم تعديل بيانات العميل");
                       clear_form();
                        Close();
                    }
                }
        }
        if (!validate_form()) return;
        
        // If the session list already holds a buyer with this trimmed national ID, the method
        // returns without a message or a database call.
        bool exists = seserv.Buyers.Any(b => b.NAT_ID == newNatId);

        if (exists)
        {
         return;
        }
       
        var buyer = new TelBuyer()
        {
            NAT_ID = txtNewNAT_ID.Text,
            BUYER_NAME = txtNewNameAr.Text,
            BUYER_NAME_EN =txtNewNameEn.Text,
            PHONE =txtPhone.Text,
            ADDRESS =txtAddress.Text,
        };
        

        // The buyer is added to the session list before BuyerAdd runs, so the grid shows it
        // whatever the insert returns.
        seserv.Buyers.Add(new TelBuyer() { NAT_ID = txtNewNAT_ID.Text,BUYER_NAME=txtNewNameAr.Text,
            BUYER_NAME_EN=txtNewNameEn.Text,
            PHONE=txtPhone.Text,
            ADDRESS=txtAddress.Text});
           
      
        var result1 = await Task.Run(() => _db.BuyerAdd(buyer));
               
        // As with the update, only a negative BuyerAdd result counts as success; the form is then
        // cleared for the next entry and the window stays open.
        if (result1 < 0)
        {
            SuccessToast.Show("تم إضافة بيانات العميل");
              clear_form();
        }
          
    }
    
    /// <summary>
    /// A double-click while no buyer row is selected changes nothing.
    /// </summary>
    private void dgBuyers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (dgBuyers.SelectedItem is TelBuyer buyer)
        {
            SelectedBuyer = buyer;
            DialogResult = true;
        }
    }

    /// <summary>
    /// Example: 0912345678 matches ^0\d{9}$ (a 0 followed by nine digits), while 912345678 and
    /// 09123-45678 fail. An empty box is highlighted and focused without a toast.
    /// </summary>
    private bool validate_form(){
        
         if (string.IsNullOrWhiteSpace(txtPhone.Text))
         {
             ValidationUIHandler.HighlightInvalid(txtPhone); // أحمر
                          txtPhone.Focus();
                         
             return false;
         }
         
         string pattern = @"^0\d{9}$";
         if (!Regex.IsMatch(txtPhone.Text, pattern))
         {
             ErrorToast.Show("صيغة رقم الهاتف غير صحيحة. يجب أن يبدا 0 و يتكون 10 أرقام ");
             ValidationUIHandler.HighlightInvalid(txtPhone); // أحمر
             txtPhone.Focus();
             return false;
         }
        return true;
    }
    private void clear_form(){
        // إعادة تعيين قيم الحقول
        txtNewNAT_ID.Text = string.Empty;
        txtNewNameAr.Text = string.Empty;
        txtNewNameEn.Text = string.Empty;
        txtPhone.Text = string.Empty;
        txtAddress.Text = string.Empty;
    }
    
    private async void ButtonDelete_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        

		// The buyer comes from the clicked button's DataContext, which in a grid row is the row's
		// item.
		if (button?.DataContext is TelBuyer item)
		{
		    if (ConfirmDialog.Show("هل تريد حذف بيانات العميل؟"))
		     {
		        // DeteleBuyer runs on the UI thread. A negative result removes the buyer from the
		        // session list, and once deletion is confirmed the window closes whatever the
		        // result.
		        var result = _db.DeteleBuyer(item);
              
                     if (result < 0)
                     {
                         seserv.Buyers.Remove(item);
                        clear_form();
                       
                     }
                     Close();
         
    }
		}
    }


    private async void ButtonUpdate_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        

        if (button?.DataContext is TelBuyer item)
        {
            add_buyers = item;
            
            txtNewNAT_ID.Text = item.NAT_ID;
            txtNewNameAr.Text = item.BUYER_NAME;
            txtNewNameEn.Text = item.BUYER_NAME_EN;
            txtPhone.Text = item.PHONE;
            txtAddress.Text = item.ADDRESS;
            // The add button's caption changes to the edit label, and is_up makes its next click
            // run the update path.
            add_buyer.Content="تعديل ";
            is_up=true;


        }
    }

    

    private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
	    {
	        // Input is blocked whenever the typed text contains any character other than 0–9.
	        Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
	        e.Handled = regex.IsMatch(e.Text);
	    }

    private void Butclose_Click(object sender, RoutedEventArgs e)
    {
        if (ConfirmDialog.Show("هل تريد الخروج؟"))
        {
            this.Close();
        }
       
    }
    
    private void EnglishOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The typed text must consist only of ASCII letters; digits and Arabic letters are
        // rejected.
        Regex regex = new Regex("^[a-zA-Z]+$"); // يسمح فقط بالأحرف الإنجليزية
        e.Handled = !regex.IsMatch(e.Text);
    }

    private void ArabicOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // الأحرف العربية فقط
        Regex regex = new Regex(@"^[\u0600-\u06FF]+$");
        // U+0600 to U+06FF is the Unicode Arabic block; any character outside it, such as Latin
        // letters or ASCII digits, blocks the input.
        e.Handled = !regex.IsMatch(e.Text);
    }
    
    private void Phone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        
        
        // Digits and hyphens can be typed, but validate_form accepts only ten digits starting with
        // 0, so a phone number containing a hyphen is rejected on save.
        Regex regex = new Regex(@"[^0-9-]+");
        e.Handled = regex.IsMatch(e.Text);
        
    }
    /// <summary>
    /// When BuyerSearchNat finds the ID, it leaves the match in _db.srbuyer; the form is filled
    /// from it and the match is added to the session list, even if an entry with that ID is already
    /// there.
    /// </summary>
    private async void ButSearchInv()
    {
        if (txtNewNAT_ID.Text != null)
        {
            if (_db.BuyerSearchNat(txtNewNAT_ID.Text))
            {
                                
                                txtNewNAT_ID.Text = _db.srbuyer.NAT_ID;
                                txtNewNameAr.Text = _db.srbuyer.BUYER_NAME;
                                txtNewNameEn.Text=_db.srbuyer.BUYER_NAME_EN;
                                txtNewNAT_ID.Text=_db.srbuyer.NAT_ID;
                                txtPhone.Text=_db.srbuyer.PHONE;
                                txtAddress.Text=_db.srbuyer.ADDRESS;
                                 seserv.Buyers.Add(_db.srbuyer);
                                dgBuyers.ItemsSource = seserv.Buyers;


                           
                        
            }
        }
        else
        {
            ErrorToast.Show("ادخل الرقم الوطني ");
            txtNewNAT_ID.IsEnabled = true;
        }
    }
    private void txtNewNameAr_KeyDown(object sender, KeyEventArgs e)
    {
        // Because Tab is handled too, focus stays in this box after the lookup instead of moving
        // on.
        if (e.Key == Key.Enter || e.Key == Key.Tab)
        {
          
            ButSearchInv(); // استدعاء عند Enter أو Tab
            e.Handled = true; // منع القفز لعنصر آخر
        }
    }
}
