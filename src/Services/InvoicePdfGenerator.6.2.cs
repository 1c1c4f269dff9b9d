/*
 * Renders a tax invoice for a list of line items as an A4 PDF with QuestPDF. GeneratePreview
 * returns the PDF as bytes, while GenerateAndOpenFromBasket writes it to a file and opens it. Both
 * take the invoice number, seller, buyer, address and note from the first item only and add one
 * table row per item, so header values on later items are ignored. Both run the buyer address
 * through CleanAddress and style table cells through HeaderStyle and CellStyle. One discount flag
 * drives the column definitions, header cells and row cells together, so the table is six or seven
 * columns wide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    /// <summary>
    /// Has no fields. The only state it touches is QuestPDF's process-wide license setting, which
    /// each public method assigns before building.
    /// </summary>
    public static class InvoicePdfGenerator
    {
        // دالة التنظيف لإزالة تكرار الأندرلاين في العنوان
        private static string CleanAddress(string? rawAddress)
        {
            // Null, empty or whitespace input returns a fixed placeholder text, not an empty
            // string.
            if (string.IsNullOrWhiteSpace(rawAddress)) return "لا يوجد عنوان";
            // Splits on hyphens, trims each part, drops empty parts, keeps the first of each exact
            // (case-sensitive) duplicate, then reverses the order. For example, "A - B - A - C"
            // gives A, B, C, and then "C - B - A".
            var parts = rawAddress.Split('-')
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct()
                .Reverse();
            // Input made only of hyphens and spaces, such as " - - ", leaves no parts and returns
            // an empty string. That is the case the callers' whitespace checks skip.
            return string.Join(" - ", parts);
        }

        /// <summary>
        /// Builds the invoice in memory and returns the PDF bytes without writing a file. It has no
        /// logo and no date line.
        /// </summary>
        [Obsolete("Obsolete")]
        public static byte[] GeneratePreview(List<InvoicePrintDto> items)
        {
            // A null or empty list returns a zero-length array without rendering anything.
            if (items == null || items.Count == 0) return new byte[0];

            var first = items.First();

            // Assigned on every call and before Document.Create, because the setting is global to
            // QuestPDF.
            QuestPDF.Settings.License = LicenseType.Community;

            try
            {
                // GeneratePdf() with no path renders the whole document to a byte array.
                var bytes = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(1, Unit.Centimetre);
                        // This is the only page definition; content that overflows continues onto
                        // further A4 pages with the same margins.
                        page.Content().Column(col =>
                        {
                            col.Spacing(15);
                            col.Item().PaddingBottom(20).Column(headerCol =>
                            {
                                headerCol.Item().Column(c =>
                                {
                                    c.Item().Text("فاتورة ضريبية").FontSize(16).Bold().AlignRight();
                                    // Exact, case-sensitive match. An OFFLINE invoice shows
                                    // Invoice_Ref, and any other status, including null, shows
                                    // Invoice_No.
                                    if (first.status == "OFFLINE")
                                    {
                                        c.Item().Text($"{first.Invoice_Ref} : رقم الفاتورة");
                                        // This return leaves only this column lambda, so the
                                        // Invoice_No line is skipped while the rest of the
                                        // document is still built.
                                        return;
                                    }
                                    c.Item().Text($"{first.Invoice_No} : رقم الفاتورة");
                                });

                                headerCol.Item().Row(row =>
                                {
                                    row.RelativeItem(1).Column(c =>
                                    {
                                        c.Item().AlignRight().Text("معلومات المشتري").Bold().FontColor("#003399");
                                        // Only the exact type "B2B" shows BuyerTin; every other
                                        // value shows NatId.
                                        if (first.InvoiceTypeName == "B2B")
                                            c.Item().AlignRight().Text($"{first.BuyerTin} : الرقم التعريفي");
                                        else
                                            c.Item().AlignRight().Text($"{first.NatId} : الرقم الوطني");
                                        c.Item().AlignRight().Text($" اسم المشتري : {first.BuyerName} ");
                                        string cleanAddress = CleanAddress(first.Address);
                                        // CleanAddress returns a placeholder for a missing
                                        // address, so this row is left out only when the address
                                        // holds nothing but hyphens and whitespace.
                                        if (!string.IsNullOrWhiteSpace(cleanAddress))
                                        {
                                            c.Item().AlignRight().Row(addressRow =>
                                            {
                                                // The address text takes the remaining width and the
                                                // label auto-sizes to its own width beside it.
                                                addressRow.RelativeItem(1).AlignRight().Text(cleanAddress).FontSize(10);
                                                addressRow.AutoItem().AlignRight().Text(" : العنوان").FontSize(10).Bold();
                                            });
                                        }
                                    });
                                    // A fixed 50-point empty gap separates the buyer column on the
                                    // left from the seller column on the right.
                                    row.ConstantItem(50);
                                    row.RelativeItem(1).Column(c =>
                                    {
                                        c.Item().AlignRight().Text("معلومات البائع").Bold().FontColor("#003399");
                                        c.Item().AlignRight().Text($"{first.SellerTin} : الرقم التعريفي");
                                        c.Item().AlignRight().Text($" اسم البائع : {first.SellerName}");
                                    });
                                });
                            });

                            // ExtendVertical makes this item fill the rest of the page height, and
                            // AlignBottom pushes the notes and table to the bottom. ShowEntire
                            // asks QuestPDF to keep the block whole on one page instead of
                            // splitting it.
                            col.Item().ExtendVertical().ShowEntire().AlignBottom().PaddingTop(5).Row(bottomRow =>
                            {
                                bottomRow.RelativeItem(1).Column(noteCol =>
                                {
                                    noteCol.Item().Text(": ملاحظات").AlignRight().Bold().FontSize(11);
                                    noteCol.Item().Padding(5).Text(first.Note).AlignRight().FontSize(10);
                                });
                                bottomRow.ConstantItem(50);
                                bottomRow.RelativeItem(1).Column(bottomCol =>
                                {
                                    bottomCol.Spacing(5);
                                    bottomCol.Item().AlignRight().Table(table =>
                                    {
                                        // Only a strictly positive discount turns the column on.
                                        // When every discount is zero or negative, the table has
                                        // six columns.
                                        bool showDiscountColumn = items.Any(i => i.ProductDiscount > 0);

                                        // QuestPDF fills cells left to right, row by row, so the
                                        // number of columns here must equal the cells added per
                                        // header and per item. The tax column comes first and so
                                        // is leftmost, and the code column is rightmost.
                                        table.ColumnsDefinition(c =>
                                        {
                                            c.RelativeColumn(); c.RelativeColumn();
                                            if (showDiscountColumn) c.RelativeColumn();
                                            c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn();
                                        });

                                        table.Header(h =>
                                        {
                                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الضريبة").AlignCenter().FontColor(Colors.Black).Bold();
                                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السعر الكلي").AlignCenter().FontColor(Colors.Black).Bold();
                                            if (showDiscountColumn)
                                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الخصم").AlignCenter().FontColor(Colors.Black).Bold();
                                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("وحدة القياس - السعر").AlignCenter().FontColor(Colors.Black).Bold();
                                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("العدد").AlignCenter().FontColor(Colors.Black).Bold();
                                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السلعة/الخدمة").AlignCenter().FontColor(Colors.Black).Bold();
                                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الكود").AlignCenter().FontColor(Colors.Black).Bold();
                                        });

                                        foreach (var item in items)
                                        {
                                            // Whole values use N0 and others N2, both with group
                                            // separators. Under en-US, 1500 shows as 1,500 and
                                            // 12.5 as 12.50.
                                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.TaxAmount % 1 == 0 ? item.TaxAmount.ToString("N0") : item.TaxAmount.ToString("N2"));
                                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.AmountAfterDiscount % 1 == 0 ? item.AmountAfterDiscount.ToString("N0") : item.AmountAfterDiscount.ToString("N2"));
                                            if (showDiscountColumn)
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductDiscount % 1 == 0 ? item.ProductDiscount.ToString("N0") : item.ProductDiscount.ToString("N2"));
                                            // The price uses its default ToString, not the N0/N2
                                            // rule applied to the other numbers.
                                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text($"{item.UnitName} - {item.ProductPrice}");
                                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.QuantityNo % 1 == 0 ? item.QuantityNo.ToString("N0") : item.QuantityNo.ToString("N2"));
                                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductName ?? "");
                                            // A null or blank code still gets a "--" cell, so the
                                            // row keeps its full cell count and the next item
                                            // starts on a new row.
                                            if (!string.IsNullOrWhiteSpace(item.ProductCode))
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductCode ?? "");
                                            else
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text("--");
                                        }
                                    });
                                });
                            });
                        });
                    });
                }).GeneratePdf();

                // A null or empty result falls through to the throw after the try block. That
                // throw is outside the catch, so it is not rewrapped.
                if (bytes != null && bytes.Length > 0)
                {
                    return bytes;
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or rendering is replaced by a new exception that
                // carries only the original message text.
                throw new Exception($"فشل محرك QuestPDF في إنشاء الملف: {ex.Message}");
            }

            throw new Exception("تم إنشاء بايت صفري. يرجى التأكد من صحة اللوجو.");
        }

        /// <summary>
        /// Builds the invoice with an optional logo and an EffectiveDate line, writes it to
        /// destinationPath or a default file, then asks the shell to open it. The seller sits on
        /// the left and the buyer on the right, the reverse of GeneratePreview.
        /// </summary>
        [Obsolete("Obsolete")]
        public static void GenerateAndOpenFromBasket(List<InvoicePrintDto> items, string destinationPath = null)
        {
            // A null or empty list returns without writing or opening any file.
            if (items == null || items.Count == 0) return;

            var first = items.First();
            // تنظيف العنوان
            string cleanedAddress = CleanAddress(first.Address); 
            
            // Computed once, outside the document lambdas, and reused for the columns, header and
            // rows.
            bool showDiscountColumn = items.Any(i => i.ProductDiscount > 0);
            
            // Without a destination, every call writes to the same temp_invoice.pdf in the
            // application directory.
            var savePath = string.IsNullOrEmpty(destinationPath)
                ? System.IO.Path.Combine(AppContext.BaseDirectory, "temp_invoice.pdf")
                : destinationPath;
            var logoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Images", "valtemex_logo.png");
            // The loaded image only decides whether the logo slot is added; the slot itself reads
            // the file again from logoPath.
            Image? logo1 = System.IO.File.Exists(logoPath) ? Image.FromFile(logoPath) : null;

            QuestPDF.Settings.License = LicenseType.Community;

            // GeneratePdf(savePath) writes the file directly, and nothing is returned to the
            // caller.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.Content().Column(col =>
                {
                    col.Item().AlignCenter().Text("فاتورة ضريبية").FontSize(16).Bold().AlignRight();
                    // Same choice as in GeneratePreview: Invoice_Ref for status OFFLINE,
                    // Invoice_No otherwise.
                    if (first.status == "OFFLINE")
                    {
                        col.Item().Text($"{first.Invoice_Ref} : رقم الفاتورة");
                    }
                    else
                    {
                        col.Item().Text($"{first.Invoice_No} : رقم الفاتورة");
                    }
                    // In the custom format, '/' is replaced by the current culture's date
                    // separator.
                    col.Item().Text($"{first.EffectiveDate:dd/MM/yyyy} : تاريخ التدقيق");

                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().AlignRight().Text("معلومات البائع").FontColor("#003399").Bold();
                                // الترتيب: الرقم ثم الاسم 
                                c.Item().AlignRight().Text($"{first.SellerTin} : الرقم التعريفي");
                                c.Item().AlignRight().Text($" اسم البائع : {first.SellerName}");
                            });
                            // Without the logo file, the seller and buyer columns sit side by side
                            // with no gap between them.
                            if (logo1 != null)
                                row.ConstantItem(50).Image(logoPath).FitArea();
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().AlignRight().Text("معلومات المشتري").FontColor("#003399").Bold();
                            // الترتيب حسب النوع 
                            if (first.InvoiceTypeName == "B2B")
                                c.Item().AlignRight().Text($"{first.BuyerTin} : الرقم التعريفي");
                            else
                                c.Item().AlignRight().Text($"{first.NatId} : الرقم الوطني");
                            // عرض الاسم مرة واحدة 
                            c.Item().AlignRight().Text($" اسم المشتري : {first.BuyerName} ");
                                // As in GeneratePreview, the address row is left out only for
                                // addresses made of hyphens and whitespace.
                                if (!string.IsNullOrWhiteSpace(cleanedAddress))
                                {
                                    // الترتيب: النص أولاً ثم كلمة العنوان
                                    c.Item().AlignRight().Row(row =>
                                    {
                                        row.RelativeItem().AlignRight().Text(cleanedAddress).FontSize(10);
                                        row.AutoItem().Text(" : العنوان").FontSize(10).Bold();
                                    });
                                }
                            });
                        });

                        // The lambda parameter col names this nested column, so the spacing and
                        // bottom block below belong to it, not to the page column.
                        col.Item().PaddingBottom(20).Column(col =>
                    {
                        col.Spacing(15);
                        // The notes and table fill the remaining height and sit at the bottom,
                        // kept whole by ShowEntire.
                        col.Item().ExtendVertical().ShowEntire().AlignBottom().PaddingTop(5).Row(bottomRow =>
                        {
                            // Adds 5 points between the row's items, on top of the fixed 50-point
                            // gap.
                            bottomRow.Spacing(5);
                            // نص الملاحظات في منتصف الصفحة 
                            bottomRow.RelativeItem(1).Column(noteCol =>
                            {
                                noteCol.Item().Text(": ملاحظات").FontSize(11).AlignRight().Bold();
                                noteCol.Item().Padding(5).Text(first.Note).AlignRight().FontSize(10);
                            });
                            bottomRow.ConstantItem(50); // مساحة فاصلة لتجنب تراكب النصوص

                            // الجدول في اليمين 
                            bottomRow.RelativeItem(1).Column(bottomCol =>
                            {
                                bottomCol.Spacing(5);
                                bottomCol.Item().AlignRight().Table(table =>
                                {
                                    // ترتيب الأعمدة يطابق ترتيب الأسماء 
                                    table.ColumnsDefinition(c =>
                                    {
                                        // Six or seven columns, which must match the cells each
                                        // header and item row adds below.
                                        c.RelativeColumn(); c.RelativeColumn(); 
                                        if (showDiscountColumn) c.RelativeColumn(); 
                                        c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn();
                                    });
                                // الهيدر 
                                table.Header(h =>
                                {
                                    h.Cell().Element(HeaderStyle).AlignCenter().Text("الضريبة").Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignCenter().Text("السعر الكلي").Bold().FontColor(Colors.Black);
                                    if (showDiscountColumn)
                                        h.Cell().Element(HeaderStyle).AlignCenter().Text("الخصم").Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignCenter().Text("وحدة القياس - السعر").Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignCenter().Text("العدد").Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignCenter().Text("السلعة/الخدمة").Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignCenter().Text("الكود").Bold().FontColor(Colors.Black);
                                });
                                // البيانات 
                                foreach (var item in items)
                                {
                                    // الترتيب يطابق الهيدر 
                                    table.Cell().Element(CellStyle).AlignCenter().Text(item.TaxAmount % 1 == 0 ? item.TaxAmount.ToString("N0") : item.TaxAmount.ToString("N2"));
                                    // Same N0/N2 rule: 250 shows as 250 and 7.456 as 7.46 under
                                    // en-US.
                                    table.Cell().Element(CellStyle).AlignCenter().Text(item.AmountAfterDiscount % 1 == 0 ? item.AmountAfterDiscount.ToString("N0") : item.AmountAfterDiscount.ToString("N2"));
                                    if (showDiscountColumn)
                                        table.Cell().Element(CellStyle).AlignCenter().Text(item.ProductDiscount % 1 == 0 ? item.ProductDiscount.ToString("N0") : item.ProductDiscount.ToString("N2"));
                                    table.Cell().Element(CellStyle).AlignCenter().Text($"{item.UnitName} - {item.ProductPrice}");
                                    table.Cell().Element(CellStyle).AlignCenter().Text(item.QuantityNo % 1 == 0 ? item.QuantityNo.ToString("N0") : item.QuantityNo.ToString("N2"));
                                    table.Cell().Element(CellStyle).AlignCenter().Text(item.ProductName ?? "");
                                    // A blank code prints "--" so every row still fills its last
                                    // column.
                                    if (!string.IsNullOrWhiteSpace(item.ProductCode)) 
                                        table.Cell().Element(CellStyle).AlignCenter().Text(item.ProductCode ?? ""); 
                                    else 
                                        table.Cell().Element(CellStyle).AlignCenter().Text("--"); 
                                }
                            });
                            });
                                                  
                        });                                               
                        });
                    });
                });
            }).GeneratePdf(savePath);
            // Opens the written PDF with the system's default handler. A launch failure is
            // ignored, so the call still succeeds with the file already on disk.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = savePath, UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Header cells get 4-point padding, a black border, a white background and SemiBold
        /// default text; the header calls then set Bold on top.
        /// </summary>
        static IContainer HeaderStyle(IContainer container) => container.Padding(4).Border(1).BorderColor(Colors.Black).Background(Colors.White).DefaultTextStyle(x => x.SemiBold());
        /// <summary>
        /// Body cells get the same padding and border, with no background or default text style.
        /// </summary>
        static IContainer CellStyle(IContainer container) => container.Padding(4).Border(1).BorderColor(Colors.Black);
    }
}
