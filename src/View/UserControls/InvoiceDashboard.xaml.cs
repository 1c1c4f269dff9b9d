/*
 * Lists the session seller's invoices in a grid and handles cancel, negative and reprint requests
 * on the selected row. A request reads the row's ID and CREATE_DATE, refuses a cancellation more
 * than 15 days after creation, asks for a reason in an input box and then calls SaveRequestToDb.
 * When the selection changes, the print button is enabled and coloured according to
 * IsReprintApproved for that invoice.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View.UserControls;

public partial class InvoiceDashBoard : UserControl
{
    private object dgInvoices;
    private readonly InvoiceService _db = new InvoiceService();
    /// <summary>
    /// Read once, when the control is constructed; later session changes do not affect this
    /// instance.
    /// </summary>
    private readonly string _seller_id = SessionService.SellerId;

    public InvoiceDashBoard()
    {
        InitializeComponent();
        LoadInvoices();
    }

    private void LoadInvoices()
    {
        DataTable data = new DataTable();
        if (data != null)
        {
            data = _db.GetInvoices(_seller_id);
            // Binding the DefaultView makes each grid item a DataRowView, which ProcessRequest and
            // the selection handler cast SelectedItem to.
            dgrInvoices.ItemsSource = data.DefaultView;
        }
    }

    private void BtnAddInv_Click(object sender, RoutedEventArgs e)
    {
        InvoiceIssueControl invoiceIssueControl = new InvoiceIssueControl();
    }

    /// <summary>
    /// Each button passes a type code, and only "CANCEL" is checked against the invoice's age.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) =>
        ProcessRequest("CANCEL");

    private void BtnNegative_Click(object sender, RoutedEventArgs e) =>
        ProcessRequest("NEGATIVE");

    private void BtnReprint_Click(object sender, RoutedEventArgs e) =>
        ProcessRequest("REPRINT");

    private void BtnViewReport_Click(object sender, RoutedEventArgs e) { }

    private void ProcessRequest(string type)
    {
        if (dgrInvoices.SelectedItem == null)
            return;

        // 1. Get data from selected row
        DataRowView row = (DataRowView)dgrInvoices.SelectedItem;
        // The selected row must have an ID convertible to long and a CREATE_DATE column.
        long invId = Convert.ToInt64(row["ID"]);
        string createDateStr = row["CREATE_DATE"].ToString();

        // 2. Parse date (handling the format from Oracle/XML)
        DateTime createDate;
        try
        {
            // Expects text such as "05-Mar-24 02.30.15.0000000 PM +03:00". DateTime keeps the
            // clock time and drops the offset.
            createDate = DateTimeOffset
                .ParseExact(
                    createDateStr,
                    "dd-MMM-yy hh.mm.ss.fffffff tt K",
                    System.Globalization.CultureInfo.InvariantCulture
                )
                .DateTime;
        }
        catch
        {
            // If the date cannot be parsed, the invoice counts as created now, so daysSince is
            // about 0 and the 15-day check passes.
            createDate = DateTime.Now;
        }

        // For example, 16.2 days blocks a cancellation, while exactly 15.0 days is allowed because
        // the test is strictly greater.
        double daysSince = (DateTime.Now - createDate).TotalDays;

        // 3. Validation: 15-day rule for Cancellation
        if (type == "CANCEL" && daysSince > 15)
        {
            MessageBox.Show(
                "لا يمكن الإلغاء بعد مرور 15 يوم. يرجى اختيار 'إشعار مدين'.",
                "تنبيه"
            );
            return;
        }

        // 4. Input for Reason (Simple InputBox)
        string reason = Microsoft.VisualBasic.Interaction.InputBox(
            "الرجاء إدخال سبب الطلب:",
            "سبب الطلب",
            ""
        );

        // Cancelling the InputBox returns an empty string, so it stops the request the same way a
        // blank reason does.
        if (string.IsNullOrWhiteSpace(reason))
        {
            MessageBox.Show("يجب إدخال السبب.");
            return;
        }

        // 5. Save the request
        SaveRequestToDb(invId, type, reason);
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e) { }

    private void SaveRequestToDb(long invId, string type, string reason) { }

    private void dgInvoices_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e
    )
    {
        // With no row selected, printing stays disabled.
        if (dgrInvoices.SelectedItem == null)
        {
            btnPrint.IsEnabled = false;
            return;
        }

        DataRowView row = (DataRowView)dgrInvoices.SelectedItem;
        // Whether printing is allowed is decided by the approval check for this invoice's ID,
        // which also sets the button's colour.
        long invId = Convert.ToInt64(row["ID"]);

        // Check if this specific invoice has an APPROVED request
        if (IsReprintApproved(invId))
        {
            btnPrint.IsEnabled = true;
            btnPrint.Background = Brushes.LightGreen; // Visual cue
        }
        else
        {
            btnPrint.IsEnabled = false;
            btnPrint.Background = Brushes.LightGray;
        }
    }

    private bool IsReprintApproved(long invId)
    {
        return false;
    }
}
