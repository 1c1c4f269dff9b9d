/*
 * Shows a PDF in a modal-style preview window and lets the user print it to a chosen local
 * printer. The bytes go to a temp file, which a WebView2 control displays and PdfiumViewer later
 * prints. The window and all its controls are built in code, and every other application window is
 * disabled while it is open. The returned task completes only when the window closes, with true
 * only if a print job was sent. A shared pdfLoaded flag, set when navigation completes, must be
 * true before either print button does anything.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using taxpayer_terminal.View;
using taxpayer_terminal.View.UserControls;
using PdfiumViewer;
using Brushes = System.Windows.Media.Brushes;

namespace taxpayer_terminal.Services
{
    public static class PrintService
    {
        /// <summary>
        /// Must run on the WPF UI thread because it creates and shows windows. pdfBytes must not be
        /// null, since its Length is read. The await at the end does not finish when the window is
        /// shown. It waits until the Closed handler resolves the completion source.
        /// </summary>
        public static async Task<bool> ShowPdfPreviewAndPrint(
     byte[] pdfBytes,
     string title)
        {
            // A fresh GUID in the name means two previews open at once never share a file.
            string tempPath = Path.Combine(
                Path.GetTempPath(),
                $"Doc_{Guid.NewGuid()}.pdf");

            // The stream is closed before WebView2 or PdfiumViewer open the path. The Closed
            // handler deletes the file.
            using (FileStream stream = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.ReadWrite))
            {
                stream.Write(
                    pdfBytes,
                    0,
                    pdfBytes.Length);
            }
            // These locals are captured by the event handlers below. isPrinted becomes true only
            // after a print succeeds, and the completion source carries that value out when the
            // window closes.
            bool pdfLoaded = false;
            var tcs = new TaskCompletionSource<bool>();
            bool isPrinted = false;
            // Every window is disabled before the preview exists, so the preview itself stays
            // enabled. The Closed handler re-enables every window in the collection at that point.
            foreach (Window item in Application.Current.Windows)
            {
                if (item != null)
                {
                    item.IsEnabled = false;
                }
            }
            Window previewWindow = new Window
            {
                Title = title,
                WindowState = WindowState.Maximized,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = false
            };

            if (Application.Current?.MainWindow != null &&
                Application.Current.MainWindow != previewWindow)
            {
                previewWindow.Owner = Application.Current.MainWindow;
                previewWindow.WindowStartupLocation =
                    WindowStartupLocation.CenterOwner;
            }

            // Reactivating on every deactivation keeps focus on the preview while the rest of the
            // application is disabled behind it.
            previewWindow.Deactivated += (s, e) =>
            {
                previewWindow.Activate();
            };

            // Row 0 is a 60-pixel toolbar. Row 1 takes the remaining height for the PDF view.
            Grid mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(
                new RowDefinition { Height = new GridLength(60) });

            mainGrid.RowDefinitions.Add(
                new RowDefinition
                {
                    Height = new GridLength(1, GridUnitType.Star)
                });

            Button exitBtn = new Button
            {
                Content = "خروج",
                Padding = new Thickness(15, 5, 15, 5),
                Margin = new Thickness(10),
                MinWidth = 120,
                MinHeight = 40,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Firebrick,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };

            Button printBtn = new Button
            {
                Content = "    طباعة    ",
                Margin = new Thickness(10),
                Background = Brushes.DarkBlue,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };

            Button testPrinterBtn = new Button
            {
                Content = "      اختبار الطابعة    ",
                Margin = new Thickness(10),
                Background = Brushes.DarkBlue,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };

            ComboBox printerCombo = new ComboBox
            {
                Width = 300,
                Margin = new Thickness(10),
                Cursor = Cursors.Hand,
                SelectedIndex = -1
            };
            // Hovering opens the drop-down, so the printer list shows without a click.
            printerCombo.MouseEnter += (s, e) =>
            {
                if (!printerCombo.IsDropDownOpen)
                {
                    printerCombo.IsDropDownOpen = true;
                }
            };
            printerCombo.ItemContainerStyle = new Style(typeof(ComboBoxItem))
            {
                Setters =
                            {
                new Setter(
                    ComboBoxItem.CursorProperty,
                    Cursors.Hand)
                            }
            };

            printerCombo.IsTextSearchEnabled = true;
            printerCombo.MaxDropDownHeight = 300;

            // The checkbox and its label start collapsed. UpdateColorCapability shows them only
            // when the selected printer reports color output.
            CheckBox chkColor = new CheckBox
            {
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
                Cursor = Cursors.Hand
            };

            TextBlock text = new TextBlock
            {
                Text = "   طباعة ملونة   "
                ,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(5, 0, 0, 0),
                FontSize = 14,
                Foreground = Brushes.DarkBlue
            };

            // PrinterSettings().PrinterName yields the system default printer. It stays null if an
            // exception fires first, and then no item matches it below.
            string defaultprinter = null;
            // Any failure while enumerating print queues is swallowed. The combo then keeps
            // whatever names were added before the error, possibly none.
            try
            {
            PrintServer server = new LocalPrintServer();

            var queues = server.GetPrintQueues();

            defaultprinter = new System.Drawing.Printing.PrinterSettings().PrinterName;

            // Virtual printers are skipped by a substring match on the lower-cased name. For
            // example, "Microsoft Print to PDF" becomes "microsoft print to pdf", which contains
            // "pdf", so it is never listed.
            foreach (PrintQueue queue in queues)
            {
                string name = queue.Name.ToLower();

                if (name.Contains("fax") ||
                    name.Contains("pdf") ||
                    name.Contains("xps") ||
                    name.Contains("onenote"))
                    continue;

                printerCombo.Items.Add(queue.Name);
            }
            }
            catch
            {
            }

            // With no printers, a placeholder message becomes the only item. The print button's
            // installed-printer check rejects it unless some printer has exactly that name.
            if (printerCombo.Items.Count == 0)
            {
                printerCombo.Items.Add("لم يتم العثور على طابعة");
                printerCombo.SelectedIndex = 0;
                printerCombo.IsEditable = false;
            }
            else
            {
                // Editable plus read-only shows the selected name in the text area while blocking
                // typed input. Text search still jumps to matching entries.
                printerCombo.IsEditable = true;
                printerCombo.IsReadOnly = true;

                // The system default printer is preselected when it passed the filter. Otherwise
                // the first listed printer is selected.
                if (printerCombo.Items.Contains(defaultprinter))
                {
                    printerCombo.SelectedItem = defaultprinter;
                    printerCombo.RaiseEvent(
                        new SelectionChangedEventArgs(
                            System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                            new System.Collections.Generic.List<object>(),
                            new System.Collections.Generic.List<object> { defaultprinter }));
                }
                else
                {
                    printerCombo.SelectedIndex = 0;
                }
            }

            // The control has no browser core yet. EnsureCoreWebView2Async attaches one after the
            // window is shown.
            WebView2 webView = new WebView2();

            // Two equal columns: the exit button on the left, and the print controls grouped on
            // the right.
            Grid buttonPanel = new Grid();
            buttonPanel.ColumnDefinitions.Add(new ColumnDefinition());
            buttonPanel.ColumnDefinitions.Add(new ColumnDefinition());

            Grid.SetColumn(exitBtn, 0);

            StackPanel rightPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            rightPanel.Children.Add(printBtn);
            rightPanel.Children.Add(testPrinterBtn);
            rightPanel.Children.Add(text);
            rightPanel.Children.Add(chkColor);
            rightPanel.Children.Add(printerCombo);
            Grid.SetColumn(rightPanel, 1);

            buttonPanel.Children.Add(exitBtn);
            buttonPanel.Children.Add(rightPanel);

            Grid.SetRow(buttonPanel, 0);
            Grid.SetRow(webView, 1);

            mainGrid.Children.Add(buttonPanel);
            mainGrid.Children.Add(webView);

            // The overlay spans both rows, covering the toolbar and the viewer, until
            // NavigationCompleted collapses it.
            var loadingControl =
            new LoadingUserControl
            {
                Visibility = Visibility.Visible,
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            Grid.SetRowSpan(loadingControl, 2);

            mainGrid.Children.Add(loadingControl);

            previewWindow.Content = mainGrid;

            // Closing raises Closed, which performs all cleanup and resolves the task.
            exitBtn.Click += (s, e) => previewWindow.Close();

            printerCombo.SelectionChanged += (s, e) =>
            {
                if (printerCombo.SelectedItem == null)
                    return;

                UpdateColorCapability(
                    printerCombo.SelectedItem.ToString(),
                    chkColor,
                    text);
            };

            // The selection above was made before this handler was attached, so color support for
            // the preselected printer is applied directly here.
            if (printerCombo.SelectedItem != null)
            {
                UpdateColorCapability(
                    printerCombo.SelectedItem.ToString(),
                    chkColor,
                    text);
            }

            // Test page: it needs the PDF to be loaded and a non-empty printer name. It then
            // prints two fixed text lines, one at (100,100) and one at (100,160), synchronously on
            // the UI thread. Unlike the print button, it does not check the name against the
            // installed printers.
            testPrinterBtn.Click += (s, e) =>
            {
                if (!pdfLoaded)
                {
                    ErrorToast.Show("لم يكتمل تحميل الملف بعد");
                    return;
                }

                try
                {
                    string printerName = printerCombo.SelectedItem?.ToString();

                    if (string.IsNullOrEmpty(printerName))
                    {
                        ErrorToast.Show("يرجى اختيار طابعة");
                        return;
                    }

                    using (PdfDocument pdfDocument = PdfDocument.Load(tempPath))
                    {
                        PrintDocument printDoc = new PrintDocument();
                        printDoc.PrinterSettings.PrinterName = printerName;

                        // HasMorePages is never set, so it stays false and exactly one page
                        // prints.
                        printDoc.PrintPage += (sender, args) =>
                        {
                            Font font = new Font("Arial", 20);
                            args.Graphics.DrawString(
                                "Printer Test Page",
                                font,
                                System.Drawing.Brushes.Black,
                                100,
                                100);

                            args.Graphics.DrawString(
                                "الطابعة تعمل بشكل صحيح",
                                font,
                                System.Drawing.Brushes.Black,
                                100,
                                160);
                        };

                        printDoc.Print();

                        SuccessToast.Show("تم إرسال صفحة اختبار للطابعة");
                    }
                }
                catch (Exception)
                {
                    ErrorToast.Show("فشل اختبار الطابعة ");
                }
            };

            // Cleanup runs however the window closes: the exit button, a successful print, or a
            // failed preview load. TrySetResult does not throw if the task is already resolved.
            previewWindow.Closed += (s, e) =>
            {
                DeleteTempFile(tempPath);
                foreach (Window win in Application.Current.Windows)
                {
                    if (win != null)
                    {
                        win.IsEnabled = true;
                    }
                }
                tcs.TrySetResult(isPrinted);
            };
            previewWindow.Loaded += (s, e) =>
            {
                previewWindow.Activate();
                previewWindow.Focus();
            };
            // The print path checks, in order: the PDF is loaded, the selected name matches an
            // installed printer ignoring case, and the user confirms. Only then does it build a
            // PdfiumViewer print document from the temp file.
            printBtn.Click += async (s, e) =>
            {
                try
                {
                    if (!pdfLoaded)
                    {
                        ErrorToast.Show("لم يكتمل تحميل الملف بعد");
                        return;
                    }
                    string printerName = printerCombo.SelectedItem?.ToString();
                    if (string.IsNullOrWhiteSpace(printerName) ||
                    !PrinterSettings.InstalledPrinters
                        .Cast<string>()
                        .Any(p =>
                        p.Equals(
                            printerName,
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        ErrorToast.Show("لم يتم اختيار طابعة");
                        return;
                    }
                    bool confirm =
                    ConfirmDialog.Show("سيتم إرسال نسخة للطابعة، هل تريد المتابعة؟");
                    if (!confirm)
                    {
                        return;
                    }
                    using (PdfDocument pdfDocument =
                            PdfDocument.Load(tempPath))
                    {
                        using (PrintDocument printDoc =
                        pdfDocument.CreatePrintDocument())
                        {
                            printDoc.PrinterSettings.PrinterName =
                            printerName;
                            printDoc.PrinterSettings.Copies = 1;

                            // Color is requested only when the printer reported color support
                            // (checkbox visible) and the box is checked. Otherwise color is turned
                            // off on both the document's page settings and the printer's default
                            // page settings.
                            if (chkColor.Visibility == Visibility.Visible &&
                            chkColor.IsChecked == true)
                            {
                                printDoc.DefaultPageSettings.Color = true;
                            }
                            else
                            {
                                printDoc.DefaultPageSettings.Color = false;
                                printDoc.PrinterSettings
                                .DefaultPageSettings.Color = false;
                            }

                            // StandardPrintController prints without the progress dialog that
                            // System.Drawing shows by default.
                            printDoc.PrintController =
                            new StandardPrintController();
                            // Printing runs on a thread-pool thread so the window stays
                            // responsive. The using blocks enclose the await, so the PDF and print
                            // document are disposed only after Print returns.
                            await Task.Run(() =>
                            {
                                printDoc.Print();
                            });
                            // Set only when Print returned without throwing. This is the value the
                            // Closed handler passes to the completion source.
                            isPrinted = true;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                SuccessToast.Show(
                                "تم إرسال النسخة الى الطابعة بنجاح");
                            });
                        }
                    }
                    // Closing here resolves the task with true through the Closed handler.
                    previewWindow.Close();
                }
                catch (Exception)
                {
                    // On failure the window stays open so the user can retry or exit.
                    ErrorToast.Show("خطأ أثناء الطباعة ");
                }
            };

            // The window is shown first so the loading overlay is visible while WebView2
            // initializes asynchronously.
            try
            {
                previewWindow.Show();

                webView.DefaultBackgroundColor = System.Drawing.Color.White;

                // WebView2 keeps its profile data in a fixed folder under the user's local
                // application data. CreateDirectory does nothing if the folder already exists.
                string userDataPath = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "TaxpayerTerminal",
                "WebView2");

                Directory.CreateDirectory(userDataPath);

                CoreWebView2Environment env =
                await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataPath,
                    null);

                await webView.EnsureCoreWebView2Async(env);

                // With browser context menus and accelerator keys turned off, the viewer's own
                // right-click menu and shortcuts such as save or print are unavailable. Printing
                // goes only through the toolbar buttons.
                webView.CoreWebView2.Settings
                .AreDefaultContextMenusEnabled = false;

                webView.CoreWebView2.Settings
                .AreBrowserAcceleratorKeysEnabled = false;

                // This marks the PDF as loaded and removes the overlay, which enables both print
                // buttons.
                webView.NavigationCompleted += (s, e) =>
                {
                    pdfLoaded = true;
                    loadingControl.Visibility = Visibility.Collapsed;
                    buttonPanel.Visibility = Visibility.Visible;
                };

                string fullPath = Path.GetFullPath(tempPath);

                webView.Source = new Uri(
                    "file:///" +
                    fullPath.Replace('\\', '/') + "#toolbar=0");
            }
            catch (Exception)
            {

                // If setup fails, the window is closed. This resolves the task with false and
                // deletes the temp file.
                ErrorToast.Show(
                "فشل تحميل المعاينة ");

                previewWindow.Close();
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Errors are ignored, so a locked or already-removed file never stops the close sequence.
        /// </summary>
        private static void DeleteTempFile(string tempPath)
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Queries the local print server for the named queue's capabilities. The color checkbox
        /// and its label are shown only if the output color list contains Color. In every other
        /// case, including any exception while querying, both are hidden and the box is unchecked,
        /// so a hidden checkbox never requests color.
        /// </summary>
        private static void UpdateColorCapability(
     string printerName,
     CheckBox chkColor,
     TextBlock text)
        {
            try
            {
                PrintServer server = new LocalPrintServer();

                PrintQueue queue = server.GetPrintQueue(printerName);

                PrintCapabilities capabilities =
                    queue.GetPrintCapabilities();

                if (capabilities.OutputColorCapability != null &&
                    capabilities.OutputColorCapability
                    .Contains(OutputColor.Color))
                {
                    chkColor.Visibility = Visibility.Visible;
                    text.Visibility = Visibility.Visible;
                }
                else
                {
                    chkColor.Visibility = Visibility.Collapsed;
                    text.Visibility = Visibility.Collapsed;
                    chkColor.IsChecked = false;
                }
            }
            catch
            {
                chkColor.Visibility = Visibility.Collapsed;
                text.Visibility = Visibility.Collapsed;
                chkColor.IsChecked = false;
            }
        }

    }
}
