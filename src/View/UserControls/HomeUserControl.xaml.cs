/*
 * Code-behind for the home view, which shows the signed-in user's invoices with date and number
 * filters. The constructor that takes a LoginResponse wraps it in a HomeViewModel and makes that
 * the DataContext; on Loaded, the full-name column and user filter panel appear only for admins.
 * The date pickers are limited to today or earlier, and the "to" date is held at or after the
 * "from" date. The buyer TIN and invoice number boxes accept only digits. Clicking a row's toggle
 * stores the invoice and its index in SessionService's static state, then opens InvoiceDisplayData
 * modally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.View;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View.UserControls;

public partial class HomeUserControl : UserControl
{
    /// <summary>
    /// Refilled from SessionService on every update click and passed to the display window, so they
    /// hold the values from the latest click.
    /// </summary>
    private string _seller_id;
    private string in_tp;

    public HomeUserControl()
    {
        InitializeComponent();
        // The LoginResponse constructor chains to this one through this(), so both constructors
        // attach the Loaded handler.
        Loaded += HomeUserControl_Loaded;
    }

    public HomeUserControl(LoginResponse currentUser)
        : this()
    {
        // The DataContext is set before Loaded fires, so the Loaded handler can read IsAdmin from
        // it.
        DataContext = new HomeViewModel(currentUser);
    }

    private void HomeUserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // With the parameterless constructor, the DataContext is not a HomeViewModel here, and
        // both elements keep the visibility the XAML gives them.
        if (DataContext is HomeViewModel vm)
        {
            if (FullNameColumn != null)
                FullNameColumn.Visibility = vm.IsAdmin
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            if (UserFilterPanel != null)
                UserFilterPanel.Visibility = vm.IsAdmin
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }
    }

    private void DatePicker_Loaded(object sender, RoutedEventArgs e)
    {
        var picker = sender as DatePicker;
        if (picker == null)
            return;

        // Capping DisplayDateEnd at today stops future dates from being picked in the calendar.
        picker.DisplayDateEnd = DateTime.Today;
        picker.DisplayDate = DateTime.Today;

        // When the "to" picker loads after a "from" date is set, earlier days are hidden. For
        // example, with from = 10th, the "to" calendar starts at the 10th.
        if (picker == dpTo && dpFrom?.SelectedDate.HasValue == true)
        {
            picker.DisplayDateStart = dpFrom.SelectedDate.Value.Date;
        }

        // Applying the templates first creates the template parts, so FindName can find the text
        // box and watermark before the first render.
        picker.ApplyTemplate();

        if (
            picker.Template?.FindName("PART_TextBox", picker) is DatePickerTextBox textBox
        )
        {
            textBox.ApplyTemplate();

            if (
                textBox.Template?.FindName("PART_Watermark", textBox) is ContentControl watermark
            )
            {
                watermark.Content = "اختر التاريخ";
            }
        }
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T, or null if there is none or
    /// depObj is null.
    /// </summary>
    public static T GetChildOfType<T>(DependencyObject depObj)
        where T : DependencyObject
    {
        if (depObj == null)
            return null;

        for (
            int i = 0;
            i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj);
            i++
        )
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
            // Each child is tested before its own subtree, so one whole branch is searched before
            // the next sibling is looked at.
            var result = (child as T) ?? GetChildOfType<T>(child);

            if (result != null)
                return result;
        }

        return null;
    }

    private void DashboardUserControl_Loaded(object sender, RoutedEventArgs e) { }

    private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Pull properties from the session
        _seller_id = SessionService.SellerId;
        in_tp = SessionService.InvoCreateTp;

        bool ItemIsup = false;
        TelInvoice selInvoices = null;

        try
        {
            // Only a ToggleButton whose DataContext is a TelInvoice opens the window; any other
            // sender does nothing.
            if (sender is ToggleButton toggle && toggle.DataContext is TelInvoice clickedInvoice)
            {
                ItemIsup = true;

                // Capture index and context
                int index = SessionService.invoicedata.IndexOf(clickedInvoice);
                // IndexOf returns -1 when the invoice is not in SessionService.invoicedata, and
                // that -1 is stored and passed on unchanged.
                SessionService.selInvoices = clickedInvoice;
                SessionService.indexitem = index;
                SessionService.ItemIsup = ItemIsup;

                // Open the invoice display window
                InvoiceDisplayData displayWindow = new InvoiceDisplayData(
                    _seller_id,
                    in_tp,
                    clickedInvoice,
                    index,
                    ItemIsup
                );

                // ShowDialog blocks this handler until the display window closes.
                displayWindow.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            // Any exception from creating or showing the window is shown to the user instead of
            // propagating.
            MessageBox.Show(ex.Message);
        }
    }

    private void DatePicker_PreventTyping(object sender, KeyEventArgs e)
    {
        // Every key except the navigation and confirm keys is swallowed, so a date can only be
        // chosen from the calendar.
        if (
            e.Key != Key.Tab
            && e.Key != Key.Enter
            && e.Key != Key.Escape
            && e.Key != Key.Left
            && e.Key != Key.Right
            && e.Key != Key.Up
            && e.Key != Key.Down
        )
        {
            e.Handled = true;
        }

        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V)
            e.Handled = true;
    }

    private void TextBox_PreventPaste(object sender, KeyEventArgs e)
    {
        if (
            Keyboard.Modifiers == ModifierKeys.Control
            && (e.Key == Key.C || e.Key == Key.V)
        )
        {
            e.Handled = true;
        }
    }

    private void DatePicker_FromDate_Changed(
        object sender,
        SelectionChangedEventArgs e
    )
    {
        if (!(sender is DatePicker pickerFrom))
            return;

        if (!pickerFrom.SelectedDate.HasValue)
            return;

        DateTime selectedFrom = pickerFrom.SelectedDate.Value.Date;

        // A future date is replaced by today. Setting SelectedDate raises this handler again with
        // today, which passes, and the return skips the rest for the rejected date.
        if (selectedFrom > DateTime.Today)
        {
            pickerFrom.SelectedDate = DateTime.Today;
            return;
        }

        if (dpTo == null)
            return;

        dpTo.DisplayDateStart = selectedFrom;

        // A "to" date earlier than the new "from" date is pulled up. For example, from = 15th and
        // to = 10th makes to = 15th.
        if (dpTo.SelectedDate.HasValue && dpTo.SelectedDate.Value.Date < selectedFrom)
        {
            dpTo.SelectedDate = selectedFrom;
        }
    }

    private void DatePicker_ToDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!(sender is DatePicker pickerTo))
            return;

        if (!pickerTo.SelectedDate.HasValue)
            return;

        DateTime selectedTo = pickerTo.SelectedDate.Value.Date;

        if (selectedTo > DateTime.Today)
        {
            pickerTo.SelectedDate = DateTime.Today;
            return;
        }

        // This mirrors the "from" handler: a "to" date before the "from" date snaps up to the
        // "from" date.
        if (dpFrom.SelectedDate.HasValue && selectedTo < dpFrom.SelectedDate.Value.Date)
        {
            pickerTo.SelectedDate = dpFrom.SelectedDate.Value.Date;
        }
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, and only the first character of the input
    /// text is checked.
    /// </summary>
    private void BuyerTin_PreviewTextInput(
        object sender,
        TextCompositionEventArgs e
    )
    {
        // Only allow digits 0-9
        e.Handled = !char.IsDigit(e.Text[0]);
    }

    private void BuyerTin_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Disable space
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    private void BuyerTin_PreviewExecuted(
        object sender,
        ExecutedRoutedEventArgs e
    )
    {
        // A paste is blocked unless the clipboard text is all digits; for example, "12 34" fails
        // because of the space. Empty clipboard text is let through.
        if (e.Command == ApplicationCommands.Paste)
        {
            string clipboard = Clipboard.GetText();

            if (
                !string.IsNullOrEmpty(clipboard)
                && !System.Text.RegularExpressions.Regex.IsMatch(clipboard, @"^\d+$")
            )
            {
                e.Handled = true; // Block paste if not numeric
            }
        }
    }

    /// <summary>
    /// Same digit rule as the buyer TIN box, with only the first character checked.
    /// </summary>
    private void Invoiceno_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only allow digits 0-9
        e.Handled = !char.IsDigit(e.Text[0]);
    }

    private void LoadingUserControl_Loaded(object sender, RoutedEventArgs e) { }
}
