/*
 * Builds a movement-order PDF with QuestPDF and then asks the operating system to open it. The
 * single public method reads an optional logo file, encodes the seller's tax number and name as a
 * PNG QR code, and describes one A4 right-to-left page layout. That layout has a watermark, a
 * header, a footer, a content area with shipper, source and destination details, an items table,
 * notes and a signature. The document is then written to the given path, and the file is opened
 * with up to two attempts. A private helper strips a few HTML tags and repeated spaces from
 * address strings before they are printed.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;
using taxpayer_terminal.Models;
using System;
using System.IO;

namespace taxpayer_terminal.Services
{
    /// <summary>
    /// Stateless static class: every value the layout needs comes from the order model passed in,
    /// or from images built inside the same call.
    /// </summary>
    public static class InvoicePdfGenerator
    {
        /// <summary>
        /// Writes the PDF to outputPath, creating or overwriting it, and then tries to open it. The
        /// logo and QR image are optional: when loading either one fails, its part of the layout is
        /// left out and the PDF is still produced.
        /// </summary>
        public static void PrintMoveOrder(MovementOrderPrintModel order, string outputPath)
        {
            // 1. تحميل الشعار
            byte[]? logoData = null;
            // The file name is appended directly to BaseDirectory, so the logo is looked up only
            // next to the application's binaries.
            string logoPath = $"{AppDomain.CurrentDomain.BaseDirectory}ASYCUDAWorldـlogo.png";

            if (File.Exists(logoPath))
            {
                // Read errors are swallowed so that a locked or unreadable logo leaves logoData
                // null, which makes the header skip the image instead of aborting the print.
                try { logoData = File.ReadAllBytes(logoPath); } catch { }
            }

            // 2. توليد QR Code
            byte[]? qrCodeImage = null;
            // Any exception from the QR library leaves qrCodeImage null, and the bottom row then
            // renders without a QR column.
            try
            {
                // محتوى الـ QR
                var qrContent = $"الرقم الضريبي : {order.SellerTin}, \n الاسم : {order.SellerName}";

                // استخدام كلاس مولد الـ QR الجاهز
                using var qrGenerator = new QRCodeGenerator();
                // Error-correction level Q lets a scanner recover roughly a quarter of damaged
                // modules, at the cost of a denser code.
                using var qrCodeData = qrGenerator.CreateQrCode(qrContent, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new PngByteQRCode(qrCodeData);

                // The argument is pixels per module, so the PNG's size grows with the amount of
                // encoded text. The PDF later scales it to a fixed width.
                qrCodeImage = qrCode.GetGraphic(20);
            }
            catch { /* فشل توليد الـ QR */ }

            // 3. إعداد المستند
            var document = Document.Create(container =>
            {
                // Only one page descriptor is defined. QuestPDF flows a long items table onto
                // further pages and repeats this header, footer and background on each of them.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontFamily("Arial"));
                    // In right-to-left mode a Row places its first declared item at the right
                    // edge, which explains the order of the row items below.
                    page.ContentFromRightToLeft();

                    // العلامة المائية للنسخة الأصلية
                    page.Background().AlignMiddle().AlignCenter().Column(c =>
                    {
                        // The watermark is drawn only when PrintCopy equals 0. Any other value
                        // leaves the background column empty, so copies carry no mark.
                        if (order.PrintCopy == 0)
                        {
                            c.Item().Text("إذن نقل - نسخة أصلية").FontSize(45).FontColor(Colors.Grey.Lighten3).SemiBold();
                            c.Item().AlignCenter().Text(" ديوان الضرائب ").FontSize(25).FontColor(Colors.Grey.Lighten3).SemiBold();
                        }
                    });

                    // Header
                    page.Header().Column(headerCol =>
                    {
                        headerCol.Item().Row(row =>
                        {
                            // التاريخ وأرقام العربات
                            row.RelativeItem(1f).AlignLeft().PaddingRight(30).Column(c =>
                            {
                                // The date is formatted as year-month-day, for example 2024-03-07,
                                // independent of the current culture.
                                c.Item().PaddingTop(15).Text($"التاريخ : {order.CreateDate:yyyy-MM-dd}").AlignRight();

                                c.Item().AlignRight().Row(r =>
                                {
                                    r.AutoItem().Text(order.CarNo);
                                    r.AutoItem().Text(" :  رقم العربة").Bold();
                                });
                                c.Item().AlignRight().Row(r =>
                                {
                                    // With no trailer number the row is still added but stays
                                    // empty, so the header keeps the same number of lines.
                                    if (!string.IsNullOrEmpty(order.TrailerNo))
                                    {
                                        r.AutoItem().Text(order.TrailerNo);
                                        r.AutoItem().Text(" :  رقم المقطورة").Bold();
                                    }
                                });
                            });

                            // العنوان والشعار
                            row.RelativeItem(1f).AlignRight().Row(headerRow =>
                            {
                                headerRow.RelativeItem(1f)
                                    .AlignRight()
                                    .AlignMiddle()
                                    .PaddingRight(10)
                                    .Column(c =>
                                    {
                                        c.Item().Text("إذن نقل سلع").FontSize(18).Bold().FontColor("#003399").AlignRight();
                                        c.Item().Text($"{order.OrderId} : رقم الطلب").AlignRight();
                                    });

                                // الشعار
                                if (logoData != null)
                                {
                                    // The logo gets a fixed 55-point-wide slot, and the title
                                    // column takes whatever width remains.
                                    headerRow.ConstantItem(55).AlignRight().Image(logoData);
                                }
                            });
                        });

                        headerCol.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });
                    // FooterContent
                    page.Footer().Column(fCol =>
                    {
                        // The seller address may contain line-break or bold markup, which would
                        // print literally, so it is normalised first.
                        string cleanAddress = CleanAddress(order.SellerAddress);

                        // العنوان في أعلى الفوتر
                        if (!string.IsNullOrWhiteSpace(cleanAddress))
                        {
                            fCol.Item().PaddingTop(5)
                                .AlignCenter()
                                .Row(row =>
                                {
                                    row.RelativeItem().AlignCenter().Text(cleanAddress).FontSize(9);
                                });
                        }

                        // صندوق تحذير أنيق
                        fCol.Item().PaddingTop(5).Border(1).BorderColor(Colors.Red.Lighten3)
                            .Padding(5)
                            .AlignCenter()
                            .Text("هذا المستند إذن نقل رسمي وتغيير البيانات يعرضك للمساءلة القانونية")
                            .FontSize(8).FontColor(Colors.Red.Medium);

                        fCol.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

                        fCol.Item().Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Text(text =>
                            {
                                text.Span("صفحة ").FontSize(8);
                                // The current page number and total page count are filled in when
                                // the document is rendered, so each footer shows, for example,
                                // page 2 of 3.
                                text.CurrentPageNumber().FontSize(8);
                                text.Span(" من ").FontSize(8);
                                text.TotalPages().FontSize(8);
                            });
                            row.RelativeItem().AlignRight().Text("نظام الفوترة الإلكترونية - ديوان الضرائب").FontSize(8);
                        });
                    });

                    // Content
                    page.Content().Column(x =>
                    {
                        // معلومات الشاحن
                        x.Item().Column(c =>
                        {
                            c.Item().AlignRight().Text("معلومات الشاحن").Bold().FontColor("#003399");
                            c.Item().AlignRight().Text($"الرقم التعريفي : {order.SellerTin}");
                            c.Item().AlignRight().Text($"الاسم : {order.SellerName}");
                        });

                        x.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().AlignRight().Text(" : إلى ").Bold().FontColor("#003399");

                                // The destination falls back in steps: FullDestination and the
                                // destination sale-point address are printed when present. Only
                                // when both are blank is the seller's address used instead.
                                string dest = order.FullDestination;
                                string destAd = CleanAddress(order.ToSalepointAddress);

                                if (!string.IsNullOrWhiteSpace(dest))
                                    c.Item().AlignRight().Text(dest);

                                if (!string.IsNullOrWhiteSpace(destAd))
                                    c.Item().AlignRight().Text(destAd).FontSize(10);

                                // ✅ Fallback: لو الوجهة فاضية، استخدم عنوان المورد
                                if (string.IsNullOrWhiteSpace(dest) && string.IsNullOrWhiteSpace(destAd))
                                {
                                    string sellerAd = CleanAddress(order.SellerAddress);
                                    if (!string.IsNullOrWhiteSpace(sellerAd))
                                        c.Item().AlignRight().Text(sellerAd).FontSize(10);
                                }
                            });

                            // A fixed 30-point gap separates the destination and source columns.
                            row.ConstantItem(30);

                            row.RelativeItem().Column(c =>
                            {
                                c.Item().AlignRight().Text(" : من  ").Bold().FontColor("#003399");

                                // لو موجود أعرضه، لو فاضي أعرض عنوان الشاحن
                                if (!string.IsNullOrWhiteSpace(order.FullSource))
                                {
                                    c.Item().AlignRight().Text(order.FullSource);
                                }
                                else
                                {
                                    // With no FullSource, the seller's cleaned address is printed
                                    // even when it is empty, which gives an empty text line.
                                    string srcAd = CleanAddress(order.SellerAddress);
                                    c.Item().AlignRight().Text(srcAd).FontSize(10);
                                }

                                // Despite its name, dateStr holds the cleaned source sale-point
                                // address, which is printed under the source whenever it is not
                                // blank.
                                string dateStr = CleanAddress(order.FromSalepointAddress);
                                if (!string.IsNullOrWhiteSpace(dateStr))
                                    c.Item().AlignRight().Text(dateStr).FontSize(10);

                            });
                        });

                        x.Item().PaddingVertical(5).LineHorizontal(1);
                        x.Item().Table(table =>
                        {
                            // 1. إعدادات الأعمدة
                            table.ColumnsDefinition(c =>
                            {
                                // The widths are relative: out of a total of 3.3, each of the
                                // first three columns gets about 30% of the table width and the
                                // last column about 9%.
                                c.RelativeColumn(1f); // الكمية
                                c.RelativeColumn(1f); // الوحدة
                                c.RelativeColumn(1f); // المنتج
                                c.RelativeColumn(0.3f);   // م
                            });

                            // 2. رؤوس الجدول
                            table.Header(h =>
                            {
                                // HeaderStyle and CellStyle are local functions declared at the
                                // end of the page lambda. C# allows them to be used before their
                                // declaration.
                                h.Cell().Element(HeaderStyle).AlignCenter().Text("الكمية").FontColor(QuestPDF.Helpers.Colors.Black);
                                h.Cell().Element(HeaderStyle).AlignCenter().Text("الوحدة").FontColor(QuestPDF.Helpers.Colors.Black);
                                h.Cell().Element(HeaderStyle).AlignCenter().Text("المنتج").FontColor(QuestPDF.Helpers.Colors.Black);
                                // الرقم المتسلسل
                                h.Cell().Element(HeaderStyle).AlignCenter().Text("م").FontColor(QuestPDF.Helpers.Colors.Black).FontSize(9);
                            });

                            // 3. البيانات
                            int index = 1;
                            // index starts at 1 and is incremented after each use, so three items
                            // are numbered 1, 2 and 3. An empty Items list renders only the header
                            // row.
                            foreach (var item in order.Items)
                            {
                                table.Cell().Element(CellStyle).AlignCenter().Text(item.Quantity.ToString());
                                table.Cell().Element(CellStyle).AlignCenter().Text(item.UnitName);
                                table.Cell().Element(CellStyle).AlignCenter().Text(item.ProductName);
                                // الرقم المتسلسل
                                table.Cell().Element(CellStyle).AlignCenter().Text(index++.ToString()).FontSize(9);
                            }
                        });

                        // 4. ملاحظات 
                        x.Item().Column(c =>
                        {
                            c.Item().Text(": ملاحظات").AlignRight().Bold().FontSize(11);
                            // The note is printed as given, with no CleanAddress pass, so any
                            // markup in it appears literally.
                            c.Item().Padding(5).Text(order.OrderNote).AlignRight().FontSize(10);
                        });

                        // 5. رمز QR والتوقيع
                        x.Item().Column(bottomCol =>
                        {
                            bottomCol.Item().Row(row =>
                            {
                                // عمود الـ QR
                                if (qrCodeImage != null)
                                {
                                    // The QR image is scaled to 120 points wide whatever its pixel
                                    // size, and it sits at the bottom of its column.
                                    row.RelativeItem().AlignLeft().AlignBottom().PaddingTop(10).Width(120)
                                             .Image(qrCodeImage);
                                }

                                // التوقيع
                                if (!string.IsNullOrWhiteSpace(order.FullName))
                                {
                                    // The 80-point top padding leaves blank space above the
                                    // issuer's name, and the whole block is omitted when FullName
                                    // is blank.
                                    row.RelativeItem()
                                             .PaddingTop(80)
                                             .Text(text =>
                                             {
                                                 text.AlignCenter();
                                                 text.Span(" : تم الإصدار بواسطة ");
                                                 // The empty Line call ends the label's line, so the
                                                 // issuer's name starts on a new line below it.
                                                 text.Line("");
                                                 text.AlignRight();
                                                 text.Span(order.FullName).FontSize(11).Bold();
                                             });
                                }

                                // عمود فاصل
                                row.ConstantItem(30);

                                row.RelativeItem().AlignRight().Column(c =>
                                {
                                });
                            });
                            bottomCol.Item().PaddingTop(20)
                                .Column(c =>
                                {
                                });
                        });

                    });
                    // Functions
                    IContainer HeaderStyle(IContainer c)
                    {
                        // Header cells get a grey background and semi-bold black text. The text
                        // style applies to all text placed inside the returned container.
                        return c.Background("#D3D3D3")      // لون خلفية الهيدر الرمادي الفاتح
                                .PaddingVertical(6)
                                .DefaultTextStyle(x => x.SemiBold().FontColor(Colors.Black));
                    }
                    IContainer CellStyle(IContainer c)
                    {
                        // Each data cell gets only a thin bottom border, which separates the rows
                        // without drawing vertical lines.
                        return c.BorderBottom(0.5f)
                                .BorderColor(Colors.Grey.Lighten2) // لون الحدود الفاصلة
                                .PaddingVertical(6)
                                .DefaultTextStyle(x => x.FontColor(Colors.Black));
                    }
                });
            });


            // حفظ وفتح
            // using تستطيع القيام ببعض الوظائف و بعد التوقف عن استخدامها يتم اغلاقها مثل الكود
            using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
            // FileMode.Create replaces any existing file at outputPath. FileShare.None blocks
            // other access while the PDF is being written, and the stream is closed before the
            // open attempts so the viewer can read the file.
            document.GeneratePdf(fs);
            fs.Close();

            // استخدام bool و try لمنع تكرار الفتح نتيجة اخطاء غير معروفة
            int Try_Again = 0;

            // At most two attempts: success sets the counter to 2, which ends the loop, and each
            // exception adds 1. Two failures therefore end the method without an error.
            while (Try_Again < 2)
            {
                try
                {
                    // UseShellExecute must be true so the shell opens the PDF with its associated
                    // viewer. With false, Process.Start would try to run the PDF file as an
                    // executable.
                    var psi = new System.Diagnostics.ProcessStartInfo(outputPath) { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                    Try_Again = 2;
                }
                catch
                {
                    Try_Again ++;
                }
            }
            
        }

        /// منع استخدام كلمة <br/> ضمن العنوان كعار html

        private static string CleanAddress(string address)
        {
            // A null or empty address yields an empty string, which every caller treats as
            // "nothing to print".
            if (string.IsNullOrEmpty(address)) return string.Empty;

            // Only these exact spellings are replaced. A mixed-case tag such as "<Br/>" passes
            // through unchanged.
            address = address.Replace("<br/>", " ");
            address = address.Replace("<br />", " ");
            address = address.Replace("<BR/>", " ");
            address = address.Replace("<BR />", " ");

            // Bold tags are removed without a space, so the enclosed text stays joined to its
            // neighbours.
            address = address.Replace("<b>", "");
            address = address.Replace("</b>", "");

            // Replace works on non-overlapping pairs, so it is repeated until no double space
            // remains. For example, "a<br/> <br/>b" becomes "a   b" (three spaces), then "a  b",
            // then "a b".
            while (address.Contains("  "))
            {
                address = address.Replace("  ", " ");
            }

            // Trimming removes spaces left at either end by a leading or trailing tag.
            return address.Trim();
        }
    }
}
