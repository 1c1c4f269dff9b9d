/*
 * Shows a read-only PDF preview of one TelInvoice in a WebView2 and offers print, reprint, cancel
 * and negative-invoice actions. On load it asks PreviewInvoiceViewModel for the invoice and its
 * PDF bytes, fetches print records from DatabaseService on a worker thread, and enables or
 * disables the buttons from print counts, copy permission and invoice status. The PDF is written
 * to a temp file that the viewer navigates to, and it is deleted on unload or when the parent
 * window closes. Cancel, negative and reprint clicks share ExecuteRequest, which checks time
 * limits, asks for confirmation and a reason, submits the request and marks the invoice pending in
 * memory.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View.UserControls
{
    public partial class PreviewInvoiceUserControl : UserControl
    {
        /// <summary>
        /// Win32 call applied to the hosting window handle so the window's contents are excluded
        /// from screen capture while the preview is shown.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        /// <summary>
        /// The previewed invoice; its Id and USER_ID key every print-data query, and its Status
        /// gates the actions and is changed in memory after a request succeeds.
        /// </summary>
        private readonly TelInvoice selected_invoice;
        private readonly DatabaseService invoiceService = new DatabaseService();
        /// <summary>
        /// Latest GetInvoiceForPrint result, filled on a worker thread and read on the UI thread
        /// after the await; both the Loaded handler and PrintInvoice_Click overwrite it.
        /// </summary>
        private List<InvoicePrintDto> invoiceData;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
        /// <summary>
        /// Each LoadPdf call replaces this with a new GUID-named path, and DeleteTempPdf removes
        /// only the file it currently names.
        /// </summary>
        private string _tempPdfFile;
        public PreviewInvoiceUserControl(TelInvoice selected_invoice)
        {
            InitializeComponent();
            this.selected_invoice = selected_invoice;
            var selected_invoicedata = selected_invoice.BuyerName;
            var vm = new PreviewInvoiceViewModel(selected_invoice);
            // Set before Loaded fires because the Loaded handler casts DataContext back to
            // PreviewInvoiceViewModel.
            DataContext = vm;
            // عند اكتمال تحميل الواجهة
            Loaded += PreviewInvoiceUserControl_Loaded;
            // Unloaded disposes the viewer and deletes the temp PDF; ParentWindow_Closed repeats
            // the deletion when the hosting window closes.
            Unloaded += PreviewInvoiceUserControl_Unloaded;
        }

        private async void PreviewInvoiceUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The spinner stays up until PDF navigation completes, or is hidden directly when
            // there are no PDF bytes or an exception occurs.
            AppSpinner.Show();
            // GetWindow returns null when the control is not hosted in a window, in which case
            // capture exclusion and the Closed hook are skipped.
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                SetWindowDisplayAffinity(new WindowInteropHelper(parentWindow).Handle, WDA_EXCLUDEFROMCAPTURE);
                parentWindow.Closed += ParentWindow_Closed;
            }
            var vm = (PreviewInvoiceViewModel)DataContext;

            // Any failure in the steps below hides the spinner and shows an error toast, leaving
            // the buttons in whatever state they had reached.
            try
            {

                // 1. تحميل بيانات الفاتورة
                await vm.LoadInvoiceDataAsync();

                // 2. جلب البيانات للطباعة في Background
                await Task.Run(() =>
                {
                    // Runs on a thread-pool thread to keep the UI responsive; only the first
                    // returned record drives the print rules below.
                    invoiceData = invoiceService.GetInvoiceForPrint(selected_invoice.Id, selected_invoice.USER_ID);
                });

                // 3. التحقق من الصلاحيات والبيانات (تحكم في واجهة المستخدم)
                if (invoiceData != null && invoiceData.Any())
                {
                    var firstRecord = invoiceData.First();

                    // Reprint stays disabled while the invoice has never been printed, copy
                    // printing is flagged Y, or prints remain under the seller maximum; e.g.
                    // PrintCount 1 with SellerPrintMax 3 disables RePrintInv.
                    if (Equals(selected_invoice.PRINT_COUNT, 0) || selected_invoice.PRINT_COPY == "Y" || firstRecord.PrintCount < firstRecord.SellerPrintMax)
                    {
                        RePrintInv.IsEnabled = false;
                    }
                    else if ((firstRecord.PrintCount > 0 && firstRecord.PrintCopyPremission == "N" && firstRecord.PrintCount == firstRecord.SellerPrintMax) ||
                             (firstRecord.PrintCount > firstRecord.SellerPrintMax && firstRecord.PrintCopyPremission == "N"))
                    {
                        // Reached only when reprint was left enabled: printing is blocked once
                        // copies are not permitted (N) and the count equals the maximum with at
                        // least one print, or exceeds it; e.g. count 3, max 3.
                        PrintInv.IsEnabled = false;
                    }
                }

                // 4. منطق الحالة
                if (selected_invoice.Status != "ISSUED")
                {
                    // Runs after the print-count rules, so any status other than ISSUED disables
                    // all four actions regardless of those results.
                    PrintInv.IsEnabled = false;
                    NegInv.IsEnabled = false;
                    RePrintInv.IsEnabled = false;
                    CanInv.IsEnabled = false;
                }

                // 5. تحميل الـ PDF في العارض
                if (vm.PdfBytes != null)
                {
                    // LoadPdf hides the spinner once navigation completes; without PDF bytes the
                    // spinner is hidden in the else branch instead.
                    await LoadPdf(vm.PdfBytes);
                }
                else
                {
                    AppSpinner.Hide();
                }
            }
            catch (Exception ex)
            {
                AppSpinner.Hide();
                ErrorToast.Show("حدث خطأ أثناء تحميل معاينة الفاتورة");
            }
        }

        private void PreviewInvoiceUserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // تنظيف الموارد
            try { PdfViewer.Dispose(); } catch { }
            // The viewer is disposed first with any disposal error swallowed, so deleting the temp
            // file still happens.
            DeleteTempPdf();
        }

        // ─── تحميل ملف PDF في العارض ───
        public async Task LoadPdf(byte[] pdfBytes)
        {
            // A failure in writing, environment setup or viewer configuration only hides the
            // spinner; no message is shown to the user.
            try
            {
                // استخدام ID فريد لتجنب مشاكل الـ Cache
                _tempPdfFile = Path.Combine(Path.GetTempPath(), $"Invoice_{Guid.NewGuid()}.pdf");
                // _tempPdfFile is set before the write, so DeleteTempPdf can still remove the file
                // if a later step throws.
                await Task.Run(() => File.WriteAllBytes(_tempPdfFile, pdfBytes));

                // توحيد مسار بيانات العارض دائماً في مجلد AppData المشترك
                var webView2DataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TaxpayerTerminal", "WebView2");
                // CreateDirectory does nothing when the folder already exists, so every load
                // reuses the same WebView2 user data folder.
                Directory.CreateDirectory(webView2DataPath);

                // تهيئة بيئة التشغيل
                var env = await CoreWebView2Environment.CreateAsync(null, webView2DataPath);
                // CoreWebView2 is null until this completes, so the settings below must come after
                // it.
                await PdfViewer.EnsureCoreWebView2Async(env);

                PdfViewer.DefaultBackgroundColor = System.Drawing.Color.White;
                // Turning off browser accelerator keys, context menus, dev tools and zoom controls
                // removes the viewer's built-in shortcuts such as Ctrl+P and Ctrl+S.
                PdfViewer.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                PdfViewer.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                PdfViewer.CoreWebView2.Settings.AreDevToolsEnabled = false;
                PdfViewer.CoreWebView2.Settings.IsZoomControlEnabled = false;
                // Zoom is fixed at 1.0 now and set back to 1.0 after every completed navigation.
                PdfViewer.ZoomFactor = 1.0;

                // إخفاء مؤشر التحميل بمجرد اكتمال التحميل
                PdfViewer.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    PdfViewer.ZoomFactor = 1.0;
                    // NavigationCompleted fires for failed as well as successful navigation, so
                    // the spinner is hidden either way; a new handler is added on each LoadPdf
                    // call.
                    AppSpinner.Hide();
                };

                // منع اختصارات الطباعة والحفظ والزوم
                PdfViewer.PreviewKeyDown += (s, e) =>
                {
                    // isCtrl is true only when Control is the sole held modifier; then every key
                    // is swallowed, together with Print Screen, F12 and the plus/minus keys.
                    bool isCtrl = Keyboard.Modifiers == ModifierKeys.Control;
                    if (isCtrl || e.Key == Key.PrintScreen || e.Key == Key.F12 || e.Key == Key.Add || e.Key == Key.Subtract ||
                        e.Key == Key.OemPlus || e.Key == Key.OemMinus)
                    {
                        e.Handled = true;
                    }
                };
                string safePath = Path.GetFullPath(_tempPdfFile);
                PdfViewer.Source = new Uri("file:///" + safePath.Replace('\\', '/')+"#toolbar=0"); // إخفاء شريط الأدوات

            }
            catch (Exception ex)
            {
                AppSpinner.Hide();
            }
        }

        private async void ExecuteRequest(object sender, RoutedEventArgs e)
        {
            // All failed checks are gathered and shown together in one dialog, and any message
            // stops the request.
            List<string> Mess = new List<string>();
            var button = (Button)sender;
            // The clicked button's Tag picks the request: CANCEL, NEGATIVE or REPRINT; another tag
            // passes the checks and confirmation but matches no case.
            var requestType = button.Tag.ToString();
            string getType = button.Tag.ToString();
            if (selected_invoice.Status != "ISSUED")
            {
                Mess.Add("يجب ان تكون حالة الفاتورة مصدرة لمعالجة الطلب");
            }
            // --- تحديد الغاء الفاتورة ---------------
            TimeSpan SyriaOffset = TimeSpan.FromHours(2);
            DateTime createdLocal = selected_invoice.CreateDate;
            // The creation time is read as UTC+2 and the current UTC time is shifted to the same
            // offset, so diff is the elapsed time whatever the machine's time zone; created 10:00,
            // now 12:00 the next day gives 26 hours.
            DateTimeOffset createdTime = new DateTimeOffset(createdLocal, SyriaOffset);
            TimeSpan diff = DateTimeOffset.UtcNow.ToOffset(SyriaOffset) - createdTime;
            // ---------- تحديد سالبة الفاتورة
            DateTime now = DateTime.Today;
            // The negative deadline is the 15th of the month after creation: the 1st of that
            // month, plus one month, plus 14 days; created 20 March gives 15 April.
            DateTime cutoff = new DateTime(createdLocal.Year, createdLocal.Month, 1)
                                .AddMonths(1)
                                .AddDays(14);

            // Exactly 24 hours still passes; only more than 24 is rejected.
            if (getType == "CANCEL" && diff.TotalHours > 24)
            {
                Mess.Add("! هذه الفاتورة تجاوزت 24 ساعة من تاريخ الإصدار");
            }
            // Today is a midnight date, so on the cutoff day itself now equals cutoff and the
            // request is allowed.
            if (getType == "NEGATIVE" && now > cutoff)
            {
                Mess.Add("! تجاوزت الفاتورة يوم 15 من الشهر التالي من تاريخ الإصدار");
            }
            if (Mess.Any())
            {
                ValidationErrorDialog.Show(Mess);
                return;
            }

            // Nothing is sent unless the user confirms; each handler then asks for a reason
            // separately.
            if (ConfirmDialog.Show("هل أنت متأكد من تنفيذ الطلب للفاتورة رقم " + selected_invoice.InvoiceNo + "؟"))
            {
                switch (getType)
                {
                    case "CANCEL":
                        HandleCancellation();
                        break;
                    case "NEGATIVE":
                        HandleNegativeNotice();
                        break;
                    case "REPRINT":
                        // The handlers are async void and not awaited, so ExecuteRequest returns
                        // once each reaches its first await.
                        HandleReprintAsync();
                        break;
                }
            }

        }

        /// <summary>
        /// Asks for a reason, submits a CANCEL request on a worker thread and on success marks the
        /// invoice PEND_CANCEL; a false result shows nothing, and exceptions show their message in
        /// a toast.
        /// </summary>
        private async void HandleCancellation()
        {
            string? reason = PromptForReason("إلغاء فاتورة", "أدخل سبب الإلغاء:");
            // Whitespace-only text is not treated as cancelled and is submitted as the reason.
            if (string.IsNullOrEmpty(reason)) return; // المستخدم ألغى الإدخال

            try
            {
                bool success = await Task.Run(() =>
                {
                    return invoiceService.SubmitInvoiceRequest(
                        selected_invoice.Id,
                        "CANCEL",
                        UserSession.UserId,
                        reason
                    );
                });

                if (success)
                {
                    // Only the in-memory invoice changes and the buttons are not re-evaluated, but
                    // ExecuteRequest now rejects further requests because the status is no longer
                    // ISSUED.
                    selected_invoice.Status = "PEND_CANCEL";
                    SuccessToast.Show("تم إرسال طلب الإلغاء بنجاح");
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
            }
        }
        /// <summary>
        /// Same flow as HandleCancellation with request type NEGATIVE and pending status
        /// PEND_NEGATIVE.
        /// </summary>
        public async void HandleNegativeNotice()
        {
            string? reason = PromptForReason("إصدار فاتوره سالبة", "أدخل السبب لإصدار فاتوره سالبة:");
            if (string.IsNullOrEmpty(reason)) return; // إذا المستخدم ألغى الإدخال

            try
            {
                bool success = await Task.Run(() =>
                {
                    return invoiceService.SubmitInvoiceRequest(
                        selected_invoice.Id,
                        "NEGATIVE",
                        UserSession.UserId,
                        reason
                    );
                });

                if (success)
                {
                    selected_invoice.Status = "PEND_NEGATIVE";
                    SuccessToast.Show("تم إرسال طلب الفاتورة السالبة بنجاح");
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
            }
        }
        /// <summary>
        /// Same flow with REPRINT and PEND_REPRINT; it returns void, so callers cannot await it.
        /// </summary>
        private async void HandleReprintAsync()
        {
            string? reason = PromptForReason("إعادة طباعة الفاتورة", "أدخل سبب إعادة الطباعة :");
            if (string.IsNullOrEmpty(reason)) return; // المستخدم ألغى الإدخال

            try
            {
                bool success = await Task.Run(() =>
                {
                    return invoiceService.SubmitInvoiceRequest(
                        selected_invoice.Id,
                        "REPRINT",
                        UserSession.UserId,
                        reason
                    );
                });

                if (success)
                {
                    selected_invoice.Status = "PEND_REPRINT";
                    SuccessToast.Show("تم إرسال طلب إعادة الطباعة بنجاح");
                }
            }
            catch (Exception ex)
            {
                ErrorToast.Show("فشل في معالجة الطلب: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns the dialog text only when ShowDialog reports true; closing or cancelling yields
        /// null, which callers treat as abandoning the request.
        /// </summary>
        private string? PromptForReason(string title, string content)
        {
            var dialog = new ReasonDialog { WindowTitle = title, ContentHeader = content };
            if (dialog.ShowDialog() == true)
            {
                return dialog.ResponseText;
            }
            return null;
        }

        /// <summary>
        /// Re-reads print records, blocks printing when the rules fail, generates a PDF with
        /// InvoicePdfGenerator, shows PrintService's preview and, after a confirmed print, updates
        /// the counters and re-evaluates the buttons.
        /// </summary>
        private async void PrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int invoiceId = selected_invoice.Id;
                // The query uses the invoice's own USER_ID, not the session user.
                int currentUserId = selected_invoice.USER_ID;

                // 1. جلب البيانات من الداتا بيز (في Thread منفصل لعدم تجميد الواجهة)
                await Task.Run(() =>
                {
                    invoiceData = invoiceService.GetInvoiceForPrint(invoiceId, currentUserId);
                });

                if (invoiceData == null || !invoiceData.Any())
                {
                    ErrorToast.Show("لا توجد بيانات لهذه الفاتورة");
                    return;
                }

                var firstRecord = invoiceData.First();

                // 2. التحقق من صلاحيات الطباعة (القواعد)
                if ((firstRecord.PrintCount > 0 && firstRecord.PrintCopyPremission == "N" && firstRecord.PrintCount == firstRecord.SellerPrintMax) ||
                    (selected_invoice.Status != "ISSUED") ||
                    (firstRecord.PrintCount > firstRecord.SellerPrintMax && firstRecord.PrintCopyPremission == "N"))
                {
                    // Same blocking rule as on load plus a status check: copies not permitted with
                    // the count at a nonzero maximum or above it, or any status other than ISSUED.
                    ErrorToast.Show("لا يمكنك طباعة الفاتورة ..");
                    return;
                }

                // 3. توليد ملف PDF
                var pdfBytes = InvoicePdfGenerator.Generate(invoiceData);

                // 4. معاينة وطباعة
                bool printConfirmed = await PrintService.ShowPdfPreviewAndPrint(pdfBytes, "معاينة الفاتورة");

                // With copies allowed, a count below the maximum runs UpdateInvoicePrintCount and
                // otherwise UpdateInvoicePrintCopy; without copy rights both run. E.g.
                // CanPrintCopy Y, count 2, max 3 runs only UpdateInvoicePrintCount.
                if (printConfirmed)
                {
                    // 5. تحديث العدادات في قاعدة البيانات بعد الطباعة الناجحة
                    if (firstRecord.CanPrintCopy == "Y")
                    {
                        if (firstRecord.PrintCount < firstRecord.SellerPrintMax)
                        {
                            // This IsEnabled value is replaced by RefreshButtonsAsync right after
                            // the update.
                            PrintInv.IsEnabled = true;

                            await Task.Run(() =>
                            {
                                invoiceService.UpdateInvoicePrintCount(invoiceId);
                            });
                            await RefreshButtonsAsync();
                        }
                        else
                        {
                            PrintInv.IsEnabled = false;

                            await Task.Run(() =>
                            {
                                invoiceService.UpdateInvoicePrintCopy(invoiceId);
                            });
                            await RefreshButtonsAsync();
                        }
                    }
                    else
                    {
                        await Task.Run(() =>
                        {
                            invoiceService.UpdateInvoicePrintCount(invoiceId);
                            invoiceService.UpdateInvoicePrintCopy(invoiceId);
                        });
                        await RefreshButtonsAsync();
                    }
                }
                // Runs on every path that reaches here, so after a declined preview the buttons
                // are still resynced, and after a confirmed print this is a second refresh.
                await RefreshButtonsAsync();
            }
            catch (Exception ex)
            {
                // Unlike the request handlers, the exception message is not shown.
                ErrorToast.Show("حدث خطأ أثناء الطباعة ");
            }
        }
        // دالة لتحديث البيانات وحالة الأزرار دون الحاجة لرسم الفاتورة (WebView) كلها
        private async Task RefreshButtonsAsync()
        {
            // Reads into a local rather than invoiceData, so the records cached by the load and
            // print handlers are left as they were.
            List<InvoicePrintDto>? data = null;
            await Task.Run(() =>
            {
                data = invoiceService.GetInvoiceForPrint(selected_invoice.Id, selected_invoice.USER_ID);
            });
            // With no records the buttons keep their current state.
            if (data == null || !data.Any()) return;
            var firstRecord = data.First();
            // Uses >=, so copies not permitted with a count at or beyond a nonzero maximum
            // disables Print and enables Reprint; count 3, max 3, N gives that result, anything
            // else the reverse.
            if ((firstRecord.PrintCount > 0 && firstRecord.PrintCopyPremission == "N" && firstRecord.PrintCount >= firstRecord.SellerPrintMax))
            {
                PrintInv.IsEnabled = false;
                RePrintInv.IsEnabled = true;
            }
            else
            {
                PrintInv.IsEnabled = true;
                RePrintInv.IsEnabled = false;
            }
        }
        /// <summary>
        /// Subscribed in the Loaded handler to the hosting window's Closed event.
        /// </summary>
        private void ParentWindow_Closed(object sender, EventArgs e)
        {
            // هنا يتم الحذف عندما يتأكد المستخدم من إغلاق البرنامج تماماً
            DeleteTempPdf();
        }

        /// <summary>
        /// Callable more than once: an unset path or missing file is skipped, and deletion errors
        /// such as a file still in use are swallowed.
        /// </summary>
        private void DeleteTempPdf()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_tempPdfFile) && File.Exists(_tempPdfFile))
                {
                    File.Delete(_tempPdfFile);
                }
            }
            catch
            {
            }
        }

    }
}
