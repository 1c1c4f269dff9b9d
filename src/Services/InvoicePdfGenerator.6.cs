/*
 * Renders a tax invoice preview as an A4 PDF written to a file path, using the QuestPDF fluent
 * API. The first item supplies every header-level field (invoice number, status, note, buyer,
 * seller), and every item becomes one row of the product table. A base64 QR image is decoded into
 * a memory stream that stays open until the PDF is written, because the footer reads the image
 * during generation. An optional discount column appears only when some item carries a discount,
 * and the column definitions, header cells and body cells must all agree on that choice.
 */
using QuestPDF.Fluent;
using taxpayer_terminal.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Helpers;
using System;
using System.Windows;
using QuestPDF;
using QuestPDF.Infrastructure;
using taxpayer_terminal.Infrastructure;
using taxpayer_terminal.Views;

namespace taxpayer_terminal.Services
{
    public static partial class InvoicePdfGenerator
    {
        public static void GeneratePreview(List<InvoicePrintDto> items, string filePath, string qrBase64, string balance)
        {
            // An empty list makes First throw before any document is built, so callers must pass
            // at least one item.
            var first = items.First();

            // --- معالجة النص المعكوس ---
            first.SellerName = MainWindow.CleanMirroredString(first.SellerName);
            first.BuyerName = MainWindow.CleanMirroredString(first.BuyerName);
            first.Note = MainWindow.CleanMirroredString(first.Note);
            first.bank_name = MainWindow.CleanMirroredString(first.bank_name);
            first.bank_account = MainWindow.CleanMirroredString(first.bank_account);
            // ----------------------------------------------

            if (first == null) return;
            // Invalid base64 makes FromBase64String throw before the file is created. The using
            // declaration keeps the stream alive to the end of the method, past GeneratePdf, which
            // is when the footer image actually reads it.
            using var stream = new MemoryStream(Convert.FromBase64String(qrBase64));

            // The layout lambdas only describe the document; GeneratePdf at the end runs them and
            // writes the result to filePath.
            Document.Create(container =>
            {
                // ✅ 1. Style Dictionary
                TextStyle defaultStyle = TextStyle.Default
                    .FontFamily("Tahoma")
                    .FontSize(10)
                    .FontColor("#003399");

                // Applied to the legal notice in the footer, small enough to fit the fixed
                // 200-point notice column.
                TextStyle noticeTextStyle = TextStyle.Default
                    .FontSize(7)
                    .FontColor(Colors.Black);

                TextStyle headerTableTextStyle = TextStyle.Default
                    .FontSize(9)
                    .Bold()
                    .FontColor(Colors.Black);

                // Graphical Styles
                IContainer CellStyle(IContainer container)
                    => container.BorderBottom(1).PaddingVertical(1).BorderColor("#C2D0E6");

                // Header cells share the body cell's bottom border and padding, so the header row
                // looks like the other table rows.
                IContainer HeaderStyle(IContainer container)
                    => container.BorderBottom(1).PaddingVertical(1).BorderColor("#C2D0E6");

                // ==========================================
                // A4 PDF Page
                // ==========================================
                container.Page(page =>
                {
                    // A 15 mm margin on every side of an A4 page; header, content and footer share
                    // the remaining area.
                    page.Size(PageSizes.A4);
                    page.Margin(15, Unit.Millimetre);
                    // The page default is black, while the product table overrides it with the
                    // blue Tahoma style defined above.
                    page.DefaultTextStyle(x => x.FontColor(QuestPDF.Helpers.Colors.Black));

                    // ------------------------------------------
                    // HEADER
                    // ------------------------------------------
                    page.Header()
                        .AlignRight()  // المحاذاة لليمين لعرض النصوص العربية بشكل صحيح
                        .Column(col =>
                        {
                            // Offline invoices are labelled with Invoice_Ref and others with
                            // Invoice_No. The value comes before the label in the string, so the
                            // label ends up on the right in the right-aligned header.
                            col.Item().Text("فاتورة ضريبية").FontSize(16).Bold().AlignRight();

                            // رقم الفاتورة
                            if (first.status == "OFFLINE")
                                col.Item().Text($"{first.Invoice_Ref} : رقم الفاتورة");
                            else
                                col.Item().Text($"{first.Invoice_No} : رقم الفاتورة");
                        });

                    // ------------------------------------------
                    // CONTENT
                    // ------------------------------------------
                    page.Content()
                        .Column(col =>
                        {
                            // Puts 15 points between the table-and-notes block and the
                            // buyer/seller block.
                            col.Spacing(15);

                            col.Item().PaddingBottom(20).Column(col =>
                            {
                                col.Item().Element(c =>
                                {
                                    // استخدام Style.DefaultStyle المحدد في الأعلى
                                    c.DefaultTextStyle(defaultStyle).Column(mainCol =>
                                    {
                                        // كتلة الجدول
                                        mainCol.Item().Table(table =>
                                        {
                                            // Computed once for the whole table. For discounts of
                                            // 0, 0 and 5 the table has seven columns, and when
                                            // every item has 0 it has six. The same flag gates the
                                            // header cell and each row's discount cell, so cells
                                            // stay aligned with their columns.
                                            bool showDiscountColumn = items.Any(i => i.ProductDiscount > 0);

                                            table.ColumnsDefinition(c =>
                                            {
                                                // Columns are declared from left to right with equal
                                                // widths, so tax is leftmost and the product code is
                                                // rightmost, giving a right-to-left reading order.
                                                c.RelativeColumn(1); // الضريبة
                                                c.RelativeColumn(1); // السعر الكلي بعد الخصم
                                                if (showDiscountColumn)
                                                {
                                                    c.RelativeColumn(1); // الخصم
                                                }
                                                c.RelativeColumn(1); // وحدة القياس - السعر
                                                c.RelativeColumn(1); // العدد، الكمية
                                                c.RelativeColumn(1); // اسم المنتج او الخدمة
                                                c.RelativeColumn(1); // الكود (وضع الكود دائماً)
                                            });

                                            // الترويسة Header (تم عكسها)
                                            table.Header(h =>
                                            {
                                                // Header cells must be added in the same order as
                                                // the column definitions; one missing or extra cell
                                                // would shift every later label.
                                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الضريبة").AlignCenter().FontColor(QuestPDF.Helpers.Colors.Black).Bold();
                                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السعر الكلي").AlignCenter().FontColor(QuestPDF.Helpers.Colors.Black).Bold();
                                                if (showDiscountColumn)
                                                {
                                                    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الخصم").AlignCenter().FontColor(QuestPDF.Helpers.Colors.Black).Bold();
                                                }
                                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("وحدة القياس - السعر").AlignCenter().FontColor(QuestPDF.Helpers.Colors.Black).Bold();
                                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("العدد").AlignCenter().FontColor(QuestPDF.Helpers.Colors.Black).Bold();
                                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السلعة/الخدمة").AlignCenter().FontColor(QuestPDF.Helpers.Colors.Black).Bold();
                                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الكود").AlignCenter().FontColor(QuestPDF.Helpers.Colors.Black).Bold();
                                            });

                                            // المحتوى / عرض العناصر (Body)
                                            foreach (var item in items)
                                            {
                                                // Whole numbers print without decimals and others
                                                // with two, both with group separators. For example,
                                                // 1234 gives "1,234" and 12.5 gives "12.50". The
                                                // separators follow the current culture.
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.TaxAmount % 1 == 0 ? $"{item.TaxAmount:N0}" : $"{item.TaxAmount:N2}");
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.AmountAfterDiscount % 1 == 0 ? $"{item.AmountAfterDiscount:N0}" : $"{item.AmountAfterDiscount:N2}");
                                                if (showDiscountColumn)
                                                {
                                                    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductDiscount % 1 == 0 ? $"{item.ProductDiscount:N0}" : $"{item.ProductDiscount:N2}");
                                                }
                                                // The unit name and price are joined as plain text,
                                                // so the price uses its default ToString rather than
                                                // the N0/N2 rule of the other numeric cells.
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.UnitName + " - " + item.ProductPrice);
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.QuantityNo % 1 == 0 ? $"{item.QuantityNo:N0}" : $"{item.QuantityNo:N2}");

                                                // منع كتابة (-) في حال لم تكن للصف بيانات في المنتج والكود
                                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductName ?? "");

                                                // Exactly one cell is added on either branch,
                                                // keeping the row at its full column count. A null,
                                                // empty or whitespace code shows "--".
                                                if (!string.IsNullOrWhiteSpace(item.ProductCode))
                                                {
                                                    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductCode ?? "");
                                                }
                                                else
                                                {
                                                    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text("--");
                                                }
                                            }
                                        });
                                    });
                                });

                                // الملاحظات
                                col.Item().Column(c =>
                                {
                                    c.Item().Text(": ملاحظات").AlignRight().Bold().FontSize(11);
                                    // The note is printed under its label even when it is blank,
                                    // so the label always appears.
                                    c.Item().Padding(5).Text(first.Note).AlignRight().FontSize(10);
                                });
                            });

                            // BUYER & SELLER STYLE
                            col.Item().ExtendVertical().ShowEntire().AlignBottom().PaddingTop(5).Row(row =>
                            {
                                // column 1 content
                                row.RelativeItem(1).Column(c =>
                                {
                                    // Buyer Information
                                    c.Item().AlignRight().Text($"معلومات المشتري").Bold().FontColor("#003399");
                                    // The buyer/seller row is stretched to fill the remaining
                                    // content height and aligned to its bottom, so it sits just
                                    // above the footer, and ShowEntire keeps it from being split
                                    // across pages. B2B invoices identify the buyer by BuyerTin,
                                    // and all other types by NatId.
                                    if (first.InvoiceTypeName == "B2B")
                                        c.Item().AlignRight().Text($"{first.BuyerTin} : الرقم التعريفي");
                                    else
                                        c.Item().AlignRight().Text($"{first.NatId} : الرقم الوطني");

                                    // The buyer name shown here has already been passed through
                                    // CleanMirroredString at the top of the method.
                                    c.Item().AlignRight().Text($" اسم المشتري : {first.BuyerName} ");

                                    // تنظيف العنوان قبل العرض
                                    string cleanAddress = CleanAddress(first.Address);

                                    // The address row is left out completely when cleaning leaves
                                    // nothing visible, so no empty label is printed.
                                    if (!string.IsNullOrWhiteSpace(cleanAddress))
                                    {
                                        // The value takes the flexible width on the left, and the
                                        // bold label is sized to its own text on the right. Long
                                        // addresses wrap inside the value cell instead of pushing
                                        // the label.
                                        c.Item().AlignRight().Row(row =>
                                        {
                                            // نقوم بعرض القيمة النظيفة cleanAddress بدلاً من first.Address
                                            row.RelativeItem().AlignRight().Text(cleanAddress).FontSize(10);
                                            row.AutoItem().AlignRight().Text(" : العنوان").FontSize(10).Bold();
                                        });
                                    }
                                });

                                // column separator
                                row.ConstantItem(50);

                                // column 3 content
                                row.RelativeItem(1).Column(c =>
                                {
                                    // العنوان (Title)
                                    c.Item().AlignRight().Text("معلومات البائع").Bold().FontColor("#003399");

                                    // البيانات
                                    c.Item().AlignRight().Text($"{first.SellerTin} : الرقم التعريفي");
                                    // Mirrors the buyer column with the seller's TIN and cleaned
                                    // name. A 50-point spacer keeps the two halves apart.
                                    c.Item().AlignRight().Text($" اسم البائع : {first.SellerName}");
                                });
                            });
                        });

                    // ------------------------------------------
                    // FOOTER
                    // ------------------------------------------
                    page.Footer()
                        .AlignBottom()  // تثبيت الفوتر أسفل الصفحة
                        .Column(bottomCol =>
                        {
                            // The footer is reserved on every page, so the QR, notice and balance
                            // repeat on each page the invoice spans.
                            bottomCol.Spacing(5);

                            // One row with three explicit columns: QR on the left, legal notice in
                            // the middle and status/balance on the right.
                            bottomCol.Item()
                                .AlignRight()
                                .Table(table =>
                                {
                                    // The QR and notice widths are fixed in points, and the
                                    // balance text gets whatever width the page leaves after
                                    // margins.
                                    table.ColumnsDefinition(c =>
                                    {
                                        c.ConstantColumn(40);  // QR Column
                                        c.ConstantColumn(200); // Notice Column
                                        c.RelativeColumn();    // Balance Column
                                    });

                                    // Cells are placed by explicit row and column, so the order
                                    // they are added (3, 2, 1) does not affect where they land.
                                    // items[0] is the same element as first, and the balance
                                    // string is inserted exactly as the caller passes it.
                                    table.Cell().Row(1).Column(3)
                                        .AlignCenter().AlignMiddle()
                                        .Text($"{items[0].status} \n رصيدك الحالي بعد العملية: {balance}\n\n شكراً لاختياركم منصة آس جي ").FontSize(10)
                                        .FontColor(Colors.Black);

                                    // The notice text is fixed and does not depend on any invoice
                                    // data.
                                    table.Cell().Row(1).Column(2)
                                        .AlignCenter().AlignMiddle()
                                        .Text("هذه الفاتورة تم اصدارها تحت أحكام قانون الضريبة العامة على المبيعات (الضريبة غير المباشرة) وتعديلاته واللائحة التنفيذية له رقم 166 لسنة 2025")
                                        .Style(noticeTextStyle)
                                        .FontColor(Colors.Black);

                                    // The image box is 35 points tall inside a 40-point column,
                                    // and FitArea scales the QR to fit that box while keeping its
                                    // proportions. The stream decoded at the top is read here
                                    // during generation.
                                    table.Cell().Row(1).Column(1)
                                        .AlignCenter().AlignMiddle()
                                        .Height(35)
                                        .Image(stream)
                                        .FitArea();
                                });

                            // A second footer row carries a small grey attribution line, aligned
                            // to the opposite side from the right-aligned table.
                            bottomCol.Item()
                                .Row(row =>
                                {
                                    // The relative item spans the full footer width, so AlignLeft
                                    // pins the text to the left margin.
                                    row.RelativeItem()
                                        .AlignLeft()
                                        .Text("Cyrilix Saas AI-Driven Taxation and E-Invoice platform")
                                        .FontSize(7)
                                        .FontColor("#999999");
                                });
                        });
                });
            })
            .GeneratePdf(filePath);
        }
    }
}
