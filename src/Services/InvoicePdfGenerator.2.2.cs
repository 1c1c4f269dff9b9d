/*
 * Builds one A4 PDF of goods movement orders with QuestPDF and writes it to a timestamped file in
 * the given directory, returning its full path. The logo is read once before layout and shared by
 * every page. Each order becomes one or more pages, and each page has a watermark banner, a header
 * with date, vehicle and order number, the destination and shipper block, the items table,
 * optional notes and a footer. Only pages of the last order in the list get the issuer block at
 * the bottom.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.IO;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public static partial class InvoicePdfGenerator
    {
        /// <summary>
        /// Creates a multi-page A4 PDF from a list of movement orders.
        /// When printCopy == 0 (Original), each order is printed twice.
        /// When printCopy == 1 (Copy) or 2 (Re-printed), single copy only.
        /// </summary>
        public static string PrintMoveOrder(List<MovementOrderPrintModel> orders, string outputDirectory)
        {
            // A null or empty list is rejected before any directory or file is touched.
            if (orders == null || orders.Count == 0)
                throw new InvalidOperationException("No orders to print.");

            // CreateDirectory also creates any missing parent folders, so a nested output path
            // works on first use.
            if (!Directory.Exists(outputDirectory))
                Directory.CreateDirectory(outputDirectory);

            // The name uses local time to the second, so two calls in the same second resolve to
            // the same path and the later file replaces the earlier one.
            string fileName = $"PrintInvoices_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            // This combined path is both the write target and the return value.
            string filePath = Path.Combine(outputDirectory, fileName);

            // Stays null when the logo file is absent or unreadable, and the header then leaves
            // out the logo column instead of failing.
            byte[]? logoData = null;
            try
            {
                // The logo is looked up next to the application binaries, not in the output
                // directory, so it moves with the installed app.
                string logoPath = Path.Combine(AppContext.BaseDirectory, "Icons", "MyLogo2.bmp");
                if (File.Exists(logoPath))
                    logoData = File.ReadAllBytes(logoPath);
            }
            catch { /* Fail silently if logo file is missing or unreadable */ }

            // The QR image cell below is only laid out when this holds image bytes.
            byte[]? qrCodeImage = null;

            // QuestPDF requires a license type to be set before a document is generated; it is a
            // process-wide setting, assigned again on every call.
            QuestPDF.Settings.License = LicenseType.Community;

            // Every page for every order goes into this single document, so the whole list ends up
            // in one file.
            Document.Create(document =>
            {
                foreach (var order in orders)
                {
                    // Original: two pages, Copy (1) or Reprinted (2): single page
                    int pageCount = order.PrintCopy == 0 ? 2 : 1;
                    // Worked example: orders A with PrintCopy 0 and B with PrintCopy 2 give 2 + 1
                    // = 3 pages. Each pass rebuilds the page from the same order, so the copies
                    // are identical.
                    for (int i = 0; i < pageCount; i++)
                    {
                        document.Page(page =>
                        {
                            // A4 with 1.5 cm margins on every side leaves 180 mm of usable width,
                            // which the relative columns and items below share.
                            page.Size(PageSizes.A4);
                            page.Margin(1.5f, Unit.Centimetre);
                            // Arial at 11 pt is the default for all text on the page; only the
                            // calls that set their own size or weight differ.
                            page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Arial"));
                            // Right-to-left mode mirrors the horizontal order of rows and columns
                            // for the Arabic layout, so the order of the code does not match the
                            // left-to-right order on the page.
                            page.ContentFromRightToLeft();

                            // ── Document type banner ──────────────────────────────────
                            page.Background().Column(c =>
                            {
                                // The banner sits in the background layer in a very light grey, so
                                // it shows behind the content like a watermark. Originals get a
                                // distinct first line; PrintCopy 1 and 2 share the same text.
                                if (order.PrintCopy == 0)
                                {
                                    c.Item().Text("إذن نقل - نسخة أصلية").FontSize(45).SemiBold().FontColor(Colors.Grey.Lighten3);
                                    c.Item().AlignCenter().Text(" ديوان الضرائب ").FontSize(25).SemiBold().FontColor(Colors.Grey.Lighten3);
                                }
                                else
                                {
                                    c.Item().Text("إذن نقل  - نسخة").FontSize(45).SemiBold().FontColor(Colors.Grey.Lighten3);
                                    c.Item().AlignCenter().Text(" ديوان الضرائب ").FontSize(25).SemiBold().FontColor(Colors.Grey.Lighten3);
                                }
                            });

                            // ── Document header ───────────────────────────────────────
                            page.Header().Column(headerCol =>
                            {
                                headerCol.Item().Row(row =>
                                {
                                    // The two header halves are equal relative items, each taking
                                    // half of the header width.
                                    row.RelativeItem(1).AlignLeft().PaddingRight(30).Column(c =>
                                    {
                                        // The date is printed as year-month-day whatever the
                                        // machine culture is.
                                        c.Item().PaddingTop(15).Text($"التاريخ : {order.CreateDate:yyyy-MM-dd}").AlignRight();

                                        c.Item().AlignRight().Row(row =>
                                        {
                                            row.AutoItem().Text(order.CarNo);
                                            row.AutoItem().Text(" :  رقم العربة").Bold();
                                        });
                                        c.Item().AlignRight().Row(row =>
                                        {
                                            // The trailer row is always added but stays empty when
                                            // there is no trailer number, so the header keeps the
                                            // same structure.
                                            if (!string.IsNullOrEmpty(order.TrailerNo))
                                            {
                                                row.AutoItem().Text(order.TrailerNo);
                                                row.AutoItem().Text(" :  رقم المقطورة").Bold();
                                            }
                                        });
                                    });

                                    // Inside this half, the title column takes the free width and
                                    // the logo, when present, takes a fixed 55-point slot.
                                    row.RelativeItem(1).AlignRight().Row(headerRow =>
                                    {
                                        // Title + info
                                        headerRow.RelativeItem(1)
                                                 .AlignMiddle()
                                                 .AlignRight()
                                                 .PaddingRight(10)
                                                 .Column(c =>
                                                 {
                                                     c.Item().Text("إذن نقل بضاعة")
                                                          .FontSize(18)
                                                          .Bold()
                                                          .FontColor("#003399")
                                                          .AlignRight();

                                                     // The order id is interpolated before a label in the
                                                     // same string.
                                                     c.Item().Text($"{order.OrderId} : رقم الطلب").AlignRight();
                                                 });

                                        // Logo (if exists)
                                        if (logoData != null)
                                        {
                                            headerRow.ConstantItem(55)
                                                     .AlignRight()
                                                     .Image(logoData);
                                        }
                                    });
                                });

                                // A thin light-grey rule under the header separates it from the
                                // body on every page.
                                headerCol.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                            });

                            page.Content().Column(col =>
                            {
                                System.Console.WriteLine(order.SellerAddress);

                                col.Item().Row(row =>
                                {
                                    // Destination and shipper share the width equally, with the
                                    // fixed 50-point spacer from the next item between them.
                                    row.RelativeItem(1).Column(c =>
                                    {
                                        c.Item().AlignRight().Text("وجهة النقل").Bold().FontColor("#003399");
                                        c.Item().AlignRight().Text(order.FullDestination);

                                    });

                                    row.ConstantItem(50);

                                    row.RelativeItem(1).Column(c =>
                                    {
                                        c.Item().AlignRight().Text("معلومات الشاحن").Bold().FontColor("#003399");
                                        // Plain concatenation, so a null SellerTin prints as an
                                        // empty value followed by the label.
                                        c.Item().AlignRight().Text(order.SellerTin + " : الرقم التعريفي");
                                        c.Item().AlignRight().Text($" الاسم : {order.SellerName}");
                                    });
                                });

                                // ── Items table ───────────────────────────────────────────
                                col.Item()
                                .PaddingTop(10)
                                .Table(table =>
                                {
                                    // Widths are relative: total 3.3 units over 180 mm gives about
                                    // 54.5 mm to each of the first three columns and about 16.4 mm
                                    // to the narrow index column.
                                    table.ColumnsDefinition(c =>
                                    {
                                        c.RelativeColumn(1);
                                        c.RelativeColumn(1);
                                        c.RelativeColumn(1);
                                        c.RelativeColumn(0.3f);
                                    });

                                    // Table header cells are repeated on each page the table
                                    // spans, so a long item list stays labelled after a page
                                    // break.
                                    table.Header(h =>
                                    {
                                        h.Cell().Element(HeaderStyle).AlignCenter().Text("الكمية").FontColor(Colors.Black);
                                        h.Cell().Element(HeaderStyle).AlignCenter().Text("الوحدة").FontColor(Colors.Black);
                                        h.Cell().Element(HeaderStyle).AlignCenter().Text("المنتج").FontColor(Colors.Black);
                                        h.Cell().Element(HeaderStyle).AlignCenter().Text("م").FontSize(9).FontColor(Colors.Black);
                                    });

                                    // Declared inside the table builder, so numbering restarts at
                                    // 1 on every page built, including the second copy of an
                                    // original.
                                    int rowIndex = 1;
                                    foreach (var item in order.Items)
                                    {
                                        table.Cell().Element(CellStyle).AlignCenter().Text(item.Quantity.ToString());
                                        table.Cell().Element(CellStyle).AlignCenter().Text(item.UnitName);
                                        table.Cell().Element(CellStyle).AlignCenter().Text(item.ProductName);
                                        // Post-increment prints the current number and then
                                        // advances it, giving 1, 2, 3 for three items.
                                        table.Cell().Element(CellStyle).AlignCenter().Text((rowIndex++).ToString()).FontSize(9);
                                    }
                                });

                                // ── Notes ─────────────────────────────────────────────────
                                if (!string.IsNullOrEmpty(order.OrderNote))
                                {
                                    // The colour is ARGB hex: 0x33 alpha over light grey gives a
                                    // faint tint behind the notes.
                                    col.Item()
                                       .PaddingTop(10)
                                       .Background("#33EEEEEE")
                                       .Padding(10)
                                       .Column(c =>
                                       {
                                           c.Item().Text(": ملاحظات").Bold().FontSize(11).AlignRight();
                                           c.Item().Padding(5).Text(order.OrderNote).FontSize(10).AlignRight();
                                       });
                                }

                                // An empty padded item adds vertical space before the issuer
                                // block.
                                col.Item().PaddingTop(10);

                                // ── Issuer and QR code ────────────────────────────────────
                                if (order == orders.Last())
                                {
                                    // ExtendVertical fills the space left on the page and
                                    // AlignBottom pushes the row to its bottom, so the issuer
                                    // block sits just above the footer.
                                    col.Item()
                                       .PaddingTop(30)
                                       .ExtendVertical()
                                       .AlignBottom()
                                       .Row(row =>
                                       {
                                           // QR code
                                           if (qrCodeImage != null)
                                           {
                                               // The image is fixed at 120 points wide and aligned
                                               // to the bottom-left of its cell.
                                               row.RelativeItem()
                                                  .AlignBottom()
                                                  .AlignLeft()
                                                  .PaddingTop(20)
                                                  .Width(120)
                                                  .Image(qrCodeImage);
                                           }

                                           // Whitespace-only names are treated as absent here,
                                           // which is stricter than the empty checks used for the
                                           // trailer and notes.
                                           if (!string.IsNullOrWhiteSpace(order.FullName))
                                           {
                                               row.RelativeItem()
                                                  .PaddingTop(80)
                                                  .Text(text =>
                                                  {
                                                      text.AlignCenter();
                                                      text.Span(" : تم الإصدار بواسطة ");
                                                      // Ending the line here places the issuer name on its
                                                      // own line below the label.
                                                      text.Line("");
                                                      text.AlignRight();
                                                      text.Span(order.FullName).Bold().FontSize(11);
                                                  });
                                           }

                                           row.ConstantItem(30);

                                           // This empty column still takes an equal share of the
                                           // row, which keeps the other items from spreading
                                           // across the full width.
                                           row.RelativeItem()
                                              .AlignRight()
                                              .Column(fCol => { });
                                       });
                                }

                                // ── Footer ────────────────────────────────────────────────
                                page.Footer().Column(fCol =>
                                {
                                    // The footer is registered from inside the content builder but
                                    // still belongs to the page; the address line is added only
                                    // when the cleaned address has visible text.
                                    var cleanAddress = CleanAddress(order.SellerAddress);
                                    if (!string.IsNullOrWhiteSpace(cleanAddress))
                                    {
                                        fCol.Item().PaddingTop(5).AlignCenter().Row(row =>
                                        {
                                            row.RelativeItem().AlignCenter().Text(cleanAddress)
                                                        .FontSize(9);

                                        });
                                    }

                                    // This boxed red line is printed on every page, for originals
                                    // and copies alike.
                                    fCol.Item().PaddingTop(5)
                                        .Border(1).BorderColor(Colors.Red.Lighten3)
                                        .Padding(5).AlignCenter()
                                        .Text("هذا المستند إذن نقل رسمي وتغيير البيانات يعرضك للمساءلة القانونية")
                                        .FontSize(8)
                                        .FontColor(Colors.Red.Medium);

                                    fCol.Item().PaddingVertical(5)
                                        .LineHorizontal(0.5f)
                                        .LineColor(Colors.Grey.Medium);

                                    fCol.Item().Row(row =>
                                    {
                                        row.RelativeItem().AlignLeft()
                                            .Text(text =>
                                            {
                                                text.Span("صفحة ").FontSize(8);
                                                // Page numbers count across the whole document, so
                                                // with three orders as originals the last page reads
                                                // 6 of 6, not 2 of 2.
                                                text.CurrentPageNumber().FontSize(8);
                                                text.Span(" من ").FontSize(8);
                                                text.TotalPages().FontSize(8);
                                            });

                                        row.RelativeItem().AlignRight()
                                            .Text("نظام الفوترة الإلكترونية - ديوان الضرائب")
                                            .FontSize(8);
                                    });
                                });
                            });
                        });
                    }
                }
            })
            .GeneratePdf(filePath);

            // The caller gets the full path of the file just written.
            return filePath;
        }
    }
}
