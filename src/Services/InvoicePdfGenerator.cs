/*
 * Builds PDF documents with QuestPDF and returns each as a byte array. PrintMoveOrder lays out one
 * A4 page per movement order. Generate and GeneratePreview each lay out a single page definition
 * from a list of invoice lines, and GeneratePreview adds a watermark and leaves out the QR code.
 * Each public builder sets QuestPDF's global license and font settings, then loads the logo from
 * the application's resources; if that fails, the header shows a text line instead. It then
 * composes a header, the data tables, signature lines and notes. Cells are styled by the shared
 * container-style methods at the end, QR images come from GenerateQrCodeImage (null when encoding
 * fails), and CleanAddress reorders the words of a mixed Arabic and Latin address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using taxpayer_terminal.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Net.Codecrete.QrCodeGenerator;
using System.Windows;
using System.Windows.Resources;
using System.Text.RegularExpressions;

namespace taxpayer_terminal.Services
{
    
    public static partial class InvoicePdfGenerator
    {
        /// <summary>
        /// Returns one PDF holding one A4 page per entry of orders, in list order. Every value on a
        /// page comes from that page's order and its Items collection. The order list and the items
        /// are only read, never changed. A page whose content is too tall continues onto further
        /// sheets, and QuestPDF repeats the header and background of that page definition on each
        /// sheet.
        /// </summary>
        public static byte[] PrintMoveOrder(List<MovementOrderPrintModel> orders)
        {
         
            // These are process-wide QuestPDF statics. Setting them on every call means they are
            // in place before GeneratePdf runs, whichever builder is called first.
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true; // installed fonts: Calibri, then Arial for the Arabic letters Calibri lacks
            // Throws InvalidOperationException when orders is empty, so callers must pass at least
            // one order. The QR link and every other field on a page come from the loop variable
            // for that page.
            var first = orders.First();

            // 2. تحويل الصورة
            byte[]? logoData = null;
            // The logo is optional. Any exception from the resource lookup or the copy is
            // swallowed, so logoData stays null and the header falls back to a text line instead
            // of failing the whole document.
            try
            {
                // A WPF pack URI that resolves to a resource compiled into the taxpayer_terminal
                // assembly, not to a file on disk. It is looked up again on every call; nothing is
                // cached between calls.
                StreamResourceInfo sri = Application.GetResourceStream(
                    new Uri("pack://application:,,,/taxpayer_terminal;component/Resources/logo_dorrira2.png"));

                // The null check covers a lookup that yields no resource. In that case logoData
                // also stays null.
                if (sri != null)
                {
                    // The resource stream is copied into memory because the header's Image call
                    // takes a byte array. The using declaration disposes the MemoryStream at the
                    // end of this block, after ToArray has already taken its own array.
                    using var ms = new MemoryStream();
                    sri.Stream.CopyTo(ms);
                    logoData = ms.ToArray();
                }
            }
            catch { /* تجاهل الخطأ */ }

            // 4. التصميم
            var document = Document.Create(container =>
            {
                // Each iteration adds a separate page definition to the same document, so n orders
                // give at least n pages. The lambdas inside capture this iteration's order and
                // qrCodeImage, which keeps each page's values apart from the others.
                foreach (var order in orders)
                {
                    // 3. إعداد QR Code
                    string qrUrl = $"https://portal.example/ords/r/app/b2b/verify_move?P416_ORDER_ID={order.OrderId}";
                    // Built for this page's order. When encoding fails this is null, and the page
                    // then carries no QR at all.
                    byte[]? qrCodeImage = GenerateQrCodeImage(qrUrl);
                    // Size, margin and default text style are set for each page definition,
                    // because QuestPDF keeps these per page and does not carry them over from the
                    // previous order.
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        // Margins and the other sizes in this layout are QuestPDF's default unit,
                        // points, so 20 leaves about 7 mm on every edge of the A4 sheet.
                        page.Margin(20);
                        page.DefaultTextStyle(x => x.FontSize(12).FontFamily("Calibri", "Arial"));
                        // The background layer is drawn behind the header and content and is
                        // rotated 45 degrees counter-clockwise. Its two grey text lines appear as
                        // a faint diagonal watermark on every sheet of this order.
                        page.Background()
                            .AlignMiddle()
                            .AlignCenter()
                            .PaddingTop(20)
                            .Rotate(-45)
                            .Column(col =>
                            {
                                // Lighten3 grey keeps the watermark faint enough for the
                                // foreground text to stay readable over it.
                                col.Item()
                                    .Text(" النسخة الأصلية")
                                    .FontSize(50)
                                    .Bold()
                                    .FontColor(Colors.Grey.Lighten3)
                                    .AlignCenter();

                                col.Item()
                                    .Text(" ديوان الضرائب ")
                                    .FontSize(30)
                                    .Bold()
                                    .FontColor(Colors.Grey.Lighten3)
                                    .AlignCenter();
                            });
                        // الترويسة
                        page.Header().Column(col =>
                        {
                            // A 5-point gap is put between consecutive header items: the
                            // label/value rows, the logo and the fallback text.
                            col.Spacing(5);

                            // السطر 1
                            col.Item().Row(row =>
                            {
                                // Each header row is two RelativeItem halves of equal width. The
                                // label is right-aligned in the first half and the value is
                                // left-aligned in the second, so label and value meet near the
                                // centre line.
                                row.RelativeItem().AlignRight().Text(t =>
                                {
                                    t.Span("ولاية الخرطوم").FontSize(12).Bold();
                                });
                                          // A fixed Latin caption with no value from the order.
                                          row.RelativeItem().AlignLeft()
                                   .Text(t => t.Span("FORM No")
                                       .FontSize(12)
                                       .Bold());
                            });
                            // The tax number here is a fixed literal and the second half prints
                            // only a pair of empty parentheses. Neither comes from the order.
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().AlignRight().Text(t =>
                                {
                                    t.Span("الرقم الضريبي (54404987)").FontSize(12).Bold();
                                });
                                row.RelativeItem()
                                                                               .AlignLeft()
                                                                                                      .Text(t => t.Span("()")
                                .FontSize(12)
                                .Bold());
                            });
                            // السطر 2
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().AlignRight().Text(t =>
                                {
                                    t.Span("التاريخ الضريبي").FontSize(12).Bold();
                                });
                                row.RelativeItem().AlignLeft().Text(t =>
                                {
                                    // The date is printed as zero-padded day, month and four-digit
                                    // year, joined by hyphens, in a darker grey box (Lighten2)
                                    // than the other value boxes (Lighten5).
                                    t.Span(order.ORDER_DATE.ToString("dd-MM-yyyy") ?? "N/A").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten2);
                                });
                            });

                   

                            // شعار الضرائب في الوسط
                            if (logoData != null)
                            {
                                // The logo is fitted into a 200 by 200 point box. FitArea scales
                                // it to the largest size that fits while keeping its aspect ratio,
                                // so a wide image leaves space above and below.
                                col.Item().AlignCenter()
                                  .Width(200)
                                  .Height(200)
                                  .Image(logoData)
                                  .FitArea();
                            }
                            else
                            {
                                // Used when the logo could not be loaded. It keeps the header in
                                // the same order of items but makes it shorter than with the
                                // 200-point image.
                                col.Item().AlignCenter()

                                   .Text("دائرة الضرائب الولائية والمحلية")
                                   .FontSize(16)
                                   .Bold();
                            }

                            // السطر 3
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().AlignRight().Text(t =>
                                {
                                    t.Span("الرقم الداخلي").FontSize(12).Bold();
                                });
                                row.RelativeItem().AlignLeft().Text(t =>
                                {
                                    // ORDER_NO is shown here and again in the last header row
                                    // below. Any change to how the number is formatted has to be
                                    // made in both places.
                                    t.Span($"{order.ORDER_NO}").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                                });
                            });

                            // السطر 4
                            col.Item().Row(row =>
                            {
                                // Unlike the other label cells, this one has no AlignRight call,
                                // so the label uses the text's default alignment.
                                row.RelativeItem()
                                      .Text(t =>
                                      {
                                          t.Span("محطة انطلاق المركبة")
                                           .FontSize(12)
                                           .Bold();
                                      });
                                row.RelativeItem()
                                   .AlignLeft()
                                   .Text(t =>
                                   {
                                       // The start point is the state, city and sale point joined
                                       // with " - ". A null part becomes an empty string inside
                                       // the interpolation, which leaves two separators next to
                                       // each other, for example "A -  - C".
                                       t.Span($"{order.FromStateName} - {order.FromCityName} - {order.FromSalepointName}")
                                        .FontSize(12)
                                        .Bold().BackgroundColor(Colors.Grey.Lighten5);
                                   });
                            });

                            // السطر 5
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().AlignRight().Text(t =>
                                {
                                    t.Span("محطة وصول المركبة").FontSize(12).Bold();
                                });
                                // STATION_NAME is also printed as the direction row of the vehicle
                                // table below.
                                row.RelativeItem().AlignLeft().Text(t => t.Span(order.STATION_NAME).FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5));
                            });
                            // السطر 6
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().AlignRight().Text(t =>
                                {
                                    t.Span("حالة المستند").FontSize(12).Bold();
                                });
                                row.RelativeItem().AlignLeft().Text(t =>
                                {

                                    // STATUSNAME is printed as text with no mapping, so whatever
                                    // status text the model holds appears on the page.
                                    t.Span($"{order.STATUSNAME}").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                                });
                            });
                            // السطر 7
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().AlignRight().Text(t =>
                                {
                                    t.Span("أمر التشحين").FontSize(12).Bold();
                                });
                                row.RelativeItem().AlignLeft().Text(t =>
                                {
                                    t.Span($"{order.ORDER_NO}").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                                });
                            });
                        });

                        // المحتوى الرئيسي
                        page.Content().PaddingVertical(15).Column(col =>
                        {
                            // بيانات الناقل
                            col.Item().Table(table =>
                            {
                                // The 3:7 ratio gives the label column 30% of the table width and
                                // the value column 70%.
                                table.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(3);  // التسمية
                                    c.RelativeColumn(7);  // القيمة
                                });

                                // QuestPDF fills table cells left to right and starts a new row
                                // after as many cells as there are columns. Each call adds exactly
                                // two cells, so label and value stay on the same row. A call that
                                // added one cell would shift every later row by half.
                                void AddRow(string label, string value)
                                {
                                    // The label cell uses a grey background with a white border,
                                    // which draws the gaps between label cells. The value cell
                                    // only has a grey rule underneath.
                                    table.Cell().Element(LabelCellStyle)
                                      .Text(t => t.Span(label).SemiBold());

                                    table.Cell().Element(ValueCellStyle)
                                      .Text(t => t.Span(value ?? ""));
                                }

                                // Rows appear in the order of these calls. To move a row, move its
                                // call.
                                AddRow("اسم الشركة الناقلة ", order.COMPANYNAME);
                                AddRow("اسم القائد", order.DRIVERNAME);
                                AddRow("الرقم الضريبي (للناقل)", order.COMPANYTIN.ToString());
                                AddRow("اسم المستلم", order.RECEIVERNAME ?? "N/A");
                                AddRow("الرقم الضريبي (للمستلم)", order.RECEIVERTIN.ToString() ?? "N/A");
                                // The purpose row is a fixed text and does not depend on the
                                // order.
                                AddRow("الغرض", "نقل عبر المحطة");
                            });

                            // An empty 15-point item used as vertical spacing between the two
                            // tables.
                            col.Item().Height(15);

                            // بيانات المركبة
                            col.Item().Table(table =>
                            {
                                // Three columns in a 2:3:1 ratio: a label, a value, and a narrow
                                // column for the running number passed as index.
                                table.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(2); // التسمية
                                    c.RelativeColumn(3); // القيمة
                                    c.RelativeColumn(1); // الرقم التسلسلي
                                });

                                // Each call adds three cells, matching the three columns. The
                                // index is printed as given and is not counted automatically, so
                                // the literal numbers in the calls below set what the third column
                                // shows.
                                void AddVehicleRow(string label, string value, int index)
                                {
                                    table.Cell().Element(VehicleLabelStyle).Text(t => t.Span(label).SemiBold());
                                    table.Cell().Element(VehicleValueStyle).Text(t => t.Span(value ?? ""));
                                    table.Cell().Element(VehicleValueStyle).Text(t => t.Span(index.ToString()));
                                }

                                // Rows are numbered 1 to 7 by hand. If a row is inserted or
                                // removed, the later literals must be renumbered by hand to keep
                                // the sequence.
                                AddVehicleRow("رقم العربة", order.TRUCKNO.ToString() , 1);
                                AddVehicleRow("رقم العربة المجرورة", order.TRAILOR_TRUCKNO ?? "N/A", 2);
                                AddVehicleRow("رقم القائد", order.DRIVER_MOBILE ?? "N/A", 3);
                                AddVehicleRow("جهة التوجه", order.STATION_NAME ?? "N/A", 4);
                                AddVehicleRow("اسم المسئول", order.ASSIGN_USER_NAME ?? "N/A", 5);
                                AddVehicleRow("رقم الهاتف", order.DRIVERMOBILE ?? "N/A", 6);
                                // ?? "N/A" puts a placeholder in the cell when the route value is
                                // null. AddVehicleRow's own ?? "" is only reached for null values
                                // that these calls do not replace.
                                AddVehicleRow("الخط والمسار", order.CARRIER_ROAD ?? "N/A", 7);
                               
                            });

                            // Spacing before the goods section title.
                            col.Item().Height(15);

                            // الأصناف
                            col.Item().Element(SectionTitleStyle).Text(" السلع: ")
          .FontSize(12).Bold().AlignCenter();

                            // The goods table has six columns in a 1:3:2:2:2:2 ratio, so the
                            // description column is three times the width of the number column and
                            // 1.5 times each of the others.
                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(1);  // م
                                    cols.RelativeColumn(3);  // البيان
                                    cols.RelativeColumn(2);  // العدد
                                    cols.RelativeColumn(2);  // الوزن
                                    cols.RelativeColumn(2);  // السعر
                                    cols.RelativeColumn(2);  // الإجمالي
                                });

                                // Cells added inside table.Header form the table's header row.
                                // QuestPDF repeats that row at the top of each sheet when the
                                // goods table breaks across sheets.
                                table.Header(header =>
                                {
                                    header.Cell().Element(GridCellStyle).Text("م").SemiBold().AlignCenter();
                                    header.Cell().Element(GridCellStyle).Text("البيان").SemiBold().AlignCenter();
                                    header.Cell().Element(GridCellStyle).Text("العدد").SemiBold().AlignCenter();
                                    header.Cell().Element(GridCellStyle).Text("الوزن كجم").SemiBold().AlignCenter();
                                    header.Cell().Element(GridCellStyle).Text("سعر التحميل").SemiBold().AlignCenter();
                                    header.Cell().Element(GridCellStyle).Text("الإجمالي").SemiBold().AlignCenter();
                                });

                                // One row per line of the order; weight and prices are not kept
                                // for movement orders, so those cells stay empty.
                                int n = 1;
                                foreach (var line in order.Items)
                                {
                                    // n is increased after it is read, so the first line shows 1,
                                    // the second 2, and so on. It restarts at 1 for each order
                                    // because it is declared inside that order's page lambda.
                                    table.Cell().Element(GridCellStyle).Text((n++).ToString()).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(line.ProductName ?? "");
                                    // The custom format 0.## prints at most two decimals and drops
                                    // trailing zeros. For example 3 gives "3", 2.50 gives "2.5"
                                    // and 1.256 gives "1.26". The unit name follows after a space.
                                    table.Cell().Element(GridCellStyle).Text($"{line.Quantity:0.##} {line.UnitName}").AlignCenter();
                                    // Three empty cells fill the weight, price and total columns,
                                    // which brings the row to the six cells the column definition
                                    // needs. Without them the next line would start in the weight
                                    // column.
                                    for (int k = 0; k < 3; k++)
                                        table.Cell().Element(GridCellStyle).Text("");
                                }

                            }); col.Item().Element(SectionTitleStyle).Text("الاجماليات")
         .FontSize(12).Bold().AlignCenter();

                            // Three columns in a 3:6:3 ratio. The helper below puts the value in
                            // the wide middle column and leaves the right column empty.
                            col.Item().Table(tableOrder =>
                            {
                                tableOrder.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(3); // الأب
                                    c.RelativeColumn(6); // الابن
                                    c.RelativeColumn(3); // القيمة
                                });

                                // This AddRow belongs to the totals table and always adds three
                                // cells: a bold label, the value or an empty string, and an empty
                                // third cell.
                                void AddRow(string label, string value)
                                {
                                    tableOrder.Cell().Element(LabelCellStyle)
                                      .Text(label)
                                      .FontSize(12)
                                      .Bold();

                                    tableOrder.Cell().Element(GridCellStyle)
                                      .Text(value??"");

                                    tableOrder.Cell().Element(GridCellStyle)
                                      .Text("");
                                }



                                // When TOTAL_WEIGHT is null, ?. gives null, and concatenating null
                                // with a string gives just the unit suffix, so the cell shows the
                                // unit with no number. N2 formats with two decimals and the
                                // current culture's group separators; in an invariant-style
                                // culture 1234.5 gives "1,234.50".
                                AddRow("اجمالي الوزن ", order.TOTAL_WEIGHT?.ToString("N2")+" كجم ");
                                // A null PRICE reaches AddRow as null, and AddRow's ?? "" turns it
                                // into an empty cell.
                                AddRow("اجمالي السعر   ",order.PRICE?.ToString("N2") );
                                // A row with an empty label and an empty value, used only as a
                                // visual gap before the closing statement row.
                                AddRow("", "");

                                // The closing statement goes in the label cell, so it wraps inside
                                // the narrow left column while the other two cells of the row stay
                                // empty.
                                AddRow("   يلتزم صاحب هذا الاختصاص بتقديم البيانات كاملة والمطلوبة لتحديد قيمة الضريبة", "");

                            });

                            col.Item().Height(15);



                            // قسم التوقيعات
                            col.Item().Column(col =>
                            {
                                // Sets 30 points between items in this nested column. The local
                                // col here hides the outer col for the rest of the lambda.
                                col.Spacing(30);

                                // PaddingTop(80) leaves room above the lines for handwritten
                                // signatures. Each RelativeItem's top border is the line, and the
                                // caption is printed 10 points below it.
                                col.Item().PaddingTop(80).Row(r =>
                                {
                                    r.RelativeItem().BorderTop(1).PaddingTop(10).Text("توقيع السائق").AlignCenter();
                                    // A fixed 30-point gap between the two signature lines, while
                                    // the two RelativeItem halves share the remaining width
                                    // equally.
                                    r.ConstantItem(30);
                                    r.RelativeItem().BorderTop(1).PaddingTop(10).Text("توقيع المستلم").AlignCenter();
                                });
                            });


                            // An empty text item used only as a spacer before the notes block.
                            col.Item().Text("");
                            // تنبيه هام
                            col.Item().Column(noteCol =>
                            {
                                // Notes are spaced 5 points apart. The boxed heading is
                                // right-aligned with a dark grey one-point border and padded 12
                                // points on each side.
                                noteCol.Spacing(5);
                                noteCol.Item()
                                       .AlignRight()
                                       .Border(1)
                                       .BorderColor(Colors.Grey.Darken1)
                                       .PaddingHorizontal(12)
                                       .PaddingVertical(4)
                                       .Text("تنبيه هام")
                                       .FontSize(11)
                                       .Bold()
                                       .AlignCenter();

                                // The note texts are fixed and are printed in array order.
                                var notes = new[]
                                {
                                "يمنع منعاً باتاً استخدام هذا الإذن في حالة البيع",
                                "إذن النقل يستخدم مرة واحدة فقط ولا يجوز استخدامه مرة أخرى",
                                "يحفظ أصل إذن النقل في محل انزال البضاعة",
                                "يجب حفظ هذه المستندات لمدة لا تقل عن خمس سنوات"
                            };

                                foreach (var note in notes)
                                {
                                    // Each note is right-aligned in 9-point semibold, with " * "
                                    // appended to the end of its string.
                                    noteCol.Item()
                                        .AlignRight()
                                        .Text(note + " * ")
                                        .FontSize(9)
                                        .SemiBold();
                                }
                            });

                            // QR Code
                            if (qrCodeImage != null)
                            {
                                // The QR image is fitted into a 130 by 130 point box with 10
                                // points of padding around it. When qrCodeImage is null nothing is
                                // drawn in its place on this page.
                                col.Item().AlignCenter().Padding(10).Width(130).Height(130).Image(qrCodeImage).FitArea();
                            }
                        });
                    });
                }
            });
            // Composition happens here. QuestPDF runs the Document.Create lambda during
            // GeneratePdf, so an exception from a model property or an image is thrown at this
            // call and not at Document.Create.
            return document.GeneratePdf();
        }

        /// <summary>
        /// Returns a one-page-definition invoice PDF for a list of invoice lines. Header fields,
        /// party data, vehicle data, totals, the serial and the QR link all come from the first
        /// element. The goods table lists every element, and the fee rows in the description table
        /// use the first element whose value for that fee is positive.
        /// </summary>
        public static byte[] Generate(List<InvoicePrintDto> items)
        {
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true; // installed fonts: Calibri, then Arial for the Arabic letters Calibri lacks
            // First throws InvalidOperationException on an empty list, so callers must pass at
            // least one line. Nearly every single-value field below comes from this element.
            var first = items.First();

            // 1. حساب الإجماليات
            decimal amountTotal = items.Sum(x => x.Amount);
            decimal taxTotal = items.Sum(x => x.TaxAmount);
            decimal subTotal = amountTotal + taxTotal;
            decimal totalAfterDiscount = amountTotal - first.Discount;
            decimal totalWithFees = first.Total_Discount + first.Total_Tax;

            // 2. تحويل الصورة
            byte[]? logoData = null;
            // Same logo load as in the other builders: any failure leaves logoData null and the
            // header uses the text fallback.
            try
            {
                StreamResourceInfo sri = Application.GetResourceStream(
                    new Uri("pack://application:,,,/taxpayer_terminal;component/Resources/logo_dorrira2.png"));

                if (sri != null)
                {
                    using var ms = new MemoryStream();
                    sri.Stream.CopyTo(ms);
                    logoData = ms.ToArray();
                }
            }
            catch { /* تجاهل الخطأ */ }

            // 3. إعداد QR Code
            string qrUrl = $"https://portal.example/ords/r/app/b2b/invoice_search?p414_invoice_no={first.Invoice_No}";
            // The QR code encodes a verification URL built from the first line's Invoice_No. When
            // encoding fails, the bottom section prints a failure message instead.
            byte[]? qrCodeImage = GenerateQrCodeImage(qrUrl);

            // 4. التصميم
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    // The default text size is 11 points here. The movement order page uses 12.
                    page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Calibri", "Arial"));

                    // الترويسة
                    page.Header().Column(col =>
                    {
                        col.Spacing(5);

                        // السطر 1
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("ولاية الخرطوم").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft()
                               .Text(t => t.Span("FORM No")
                                   .FontSize(12)
                                   .Bold());
                        });
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("الرقم الضريبي (54404987)").FontSize(12).Bold();
                            });
                            row.RelativeItem()
                                                                           .AlignLeft()
                                                                                                  .Text(t => t.Span("()")
                            .FontSize(12)
                            .Bold());
                        });
                        // السطر 2
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("التاريخ الضريبي").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {
                                // TaxCredentialsDate is printed as stored, with no date
                                // formatting, and "N/A" is shown when it is null.
                                t.Span(first.TaxCredentialsDate ?? "N/A").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten2);
                            });
                        });

                        // These two headings are regular header items. The movement order page
                        // draws similar text in its background watermark instead.
                        col.Item().AlignCenter()
                                     .Text(t => t.Span("النسخة الأصلية")
                                         .FontSize(20)
                                         .Bold());
                        col.Item().AlignCenter()
                                      .Text(t => t.Span("ديوان الضرائب")
                                          .FontSize(20)
                                          .Bold());

                        // شعار الضرائب في الوسط
                        if (logoData != null)
                        {
                            col.Item().AlignCenter()
                              .Width(200)
                              .Height(200)
                              .Image(logoData)
                              .FitArea();
                        }
                        else
                        {
                            col.Item().AlignCenter()

                               .Text("دائرة الضرائب الولائية والمحلية")
                               .FontSize(16)
                               .Bold();
                        }

                        // السطر 3
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("الرقم الداخلي").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {
                                // Invoice_No is interpolated, so a null value prints as an empty
                                // grey box.
                                t.Span($"{first.Invoice_No}").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                            });
                        });
                    
                        // السطر 4
                        col.Item().Row(row =>
                        {
                            row.RelativeItem()
                                  .Text(t =>
                                  {
                                      t.Span("أمر التشحين")
                                       .FontSize(12)
                                       .Bold();
                                  });
                            row.RelativeItem()
                               .AlignLeft()
                               .Text(t =>
                               {
                                   // An empty span still creates the grey-backed value cell, which
                                   // keeps this row the same height and layout as its neighbours.
                                   t.Span($"")
                                    .FontSize(12)
                                    .Bold().BackgroundColor(Colors.Grey.Lighten5);
                               });
                        });

                        // السطر 5
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("العربة المشحونة").FontSize(12).Bold();
                            });
                            // TruckNo is interpolated here. In the vehicle table it is passed with
                            // ?? "", so both places print nothing when it is null.
                            row.RelativeItem().AlignLeft().Text(t => t.Span($"{first.TruckNo}").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5));
                        });
                        // السطر 6
                        col.Item().Row(row =>
                        {  
                            row.RelativeItem().AlignRight().Text(t =>
                            {

                                t.Span("حالة المستند").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {
                              
                                // The status value is a fixed text. No date is appended to it.
                                t.Span($"تم التوريد بتاريخ ").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                            });
                        });
                        // السطر 7
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("النفطلون").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {
                                // A fixed text, not a field from the line.
                                t.Span($"العربة المنطلقة").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                            });
                        });
                    });

                    // المحتوى الرئيسي
                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        string brr = CleanAddress(first.BRANCH_ADDRESS);
                        // بيانات الناقل
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3);  // التسمية
                                c.RelativeColumn(7);  // القيمة
                            });

                            void AddRow(string label, string value)
                            {
                                table.Cell().Element(LabelCellStyle)
                                  .Text(t => t.Span(label).SemiBold());

                                table.Cell().Element(ValueCellStyle)
                                  .Text(t => t.Span(value ?? ""));
                            }

                            // Only DriverName and some other fields get ?? "" here. AddRow itself
                            // turns any remaining null value into an empty cell, so a null S_Name,
                            // D_Name or RoadName still renders as blank.
                            AddRow("اسم القائد", first.DriverName ?? "");
                            AddRow("من",first.S_Name);
                            AddRow("الى", first.D_Name);
                            AddRow("المسار", first.RoadName);
                            AddRow("اسم الناقل", first.CompanyName ?? "");
                            AddRow("الرقم الضريبي ", first.CompanyTin ?? "");
                            // Branch_Name is used when it is non-null; otherwise BRANCH_Name,
                            // which is a different property of the same model.
                            AddRow("عنوان الناقل ", first.Branch_Name??first.BRANCH_Name);
                            AddRow("مقدم الخدمة ", first.Taxpayer_Name ?? "");
                            AddRow("الرقم الضريبي (للمستلم)", first.ReceiverTinPrint ?? "");
                            // The purpose row is a fixed text for this builder.
                            AddRow("الغرض", "نقل عبر المحطة");
                            AddRow("مسلسل  النفطلون ",first.MotionNo??"" );
                        });

                        col.Item().Height(15);

                        // بيانات المركبة
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(2); // التسمية
                                c.RelativeColumn(3); // القيمة
                                c.RelativeColumn(1); // الرقم التسلسلي
                            });

                            void AddVehicleRow(string label, string value, int index)
                            {
                                table.Cell().Element(VehicleLabelStyle).Text(t => t.Span(label).SemiBold());
                                table.Cell().Element(VehicleValueStyle).Text(t => t.Span(value ?? ""));
                                table.Cell().Element(VehicleValueStyle).Text(t => t.Span(index.ToString()));
                            }

                            // The index literals number the rows 1 to 10, with the same three-cell
                            // rule as in the movement order's vehicle table.
                            AddVehicleRow("رقم العربة", first.TruckNo ?? "", 1);
                            AddVehicleRow("رقم العربة المجرورة", first.TrailorTruckNo ?? "", 2);
                            AddVehicleRow("نفر", first.DriverMobile ?? "", 3);
                            AddVehicleRow("جهة التوجه", first.DestinationName ?? "", 4);
                            AddVehicleRow("اسم المسئول", first.ResponsibleName ?? "", 5);
                            AddVehicleRow("رقم الهاتف", first.TaxpayerMobile ?? "", 6);
                            // The route row has its label and number but always an empty value.
                            AddVehicleRow("الخط والمسار", "", 7);
                            AddVehicleRow("رقم الجواز", first.DriverPassport ?? "", 8);
                            AddVehicleRow("الجنسية", first.Nationality ?? "", 9);
                            // A blank row that still shows the number 10 in the third column.
                            AddVehicleRow("", "", 10);
                        });

                        col.Item().Height(15);

                        // الأصناف
                        col.Item().Element(SectionTitleStyle).Text(" السلع: ")
      .FontSize(12).Bold().AlignCenter();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(1);  // م
                                cols.RelativeColumn(3);  // البيان
                                cols.RelativeColumn(2);  // العدد
                                cols.RelativeColumn(2);  // الوزن
                                cols.RelativeColumn(2);  // السعر
                                cols.RelativeColumn(2);  // الإجمالي
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(GridCellStyle).Text("م").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("البيان").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("العدد").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("الوزن كجم").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("سعر التحميل").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("الإجمالي").SemiBold().AlignCenter();
                            });

                            // The running number for the goods rows. It is captured by the local
                            // AddRow below and increased there once per row.
                            int i = 1;

                            foreach (var a in items)
                            {
                                // Declared inside the loop but capturing the same i for every
                                // item. The number printed in the first cell comes from i++, not
                                // from the index parameter, so rows read 1, 2, 3 and so on in list
                                // order.
                                void AddRow(int index, string name, string qty, string weight, string price, string total)
                                {
                                    table.Cell().Element(GridCellStyle).Text(i++.ToString()).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(name);
                                    table.Cell().Element(GridCellStyle).Text(qty).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(weight).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(price).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(total).AlignCenter();
                                }
                                // Each item gives one six-cell row. LDU is nullable and a null
                                // prints as an empty cell. Weight, price per kilogram and amount
                                // use N2, so 12.5 prints as "12.50" in a culture with a dot
                                // decimal separator.
                                AddRow(i, a.Commodity ?? "", a.LDU?.ToString() ?? "", a.Weight.ToString("N2"), a.PricePerKG.ToString("N2"), a.Amount.ToString("N2"));
                            }
                        }); col.Item().Element(SectionTitleStyle).Text(" الوصف ")
     .FontSize(12).Bold().AlignCenter();

                        col.Item().Table(tableOrder =>
                        {
                            // Same 3:6:3 layout and three-cell AddRow as the movement order's
                            // totals table.
                            tableOrder.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3); // الأب
                                c.RelativeColumn(6); // الابن
                                c.RelativeColumn(3); // القيمة
                            });

                            void AddRow(string label, string value)
                            {
                                tableOrder.Cell().Element(LabelCellStyle)
                                  .Text(label)
                                  .FontSize(12)
                                  .Bold();

                                tableOrder.Cell().Element(GridCellStyle)
                                  .Text(value??"");

                                tableOrder.Cell().Element(GridCellStyle)
                                  .Text("");
                            }

                            // The sub-heading and the five fee rows appear only when at least one
                            // line has a positive value in one of these five fields. Each fee row
                            // then needs its own field to be positive.
                            if (items.Any(x =>
                                                x.BptAmount > 0 ||
                                                x.FeesAmount > 0 ||
                                                x.FinalAmount > 0 ||
                                                x.PreTaxAmount > 0 ||
                                                x.StampAmount > 0
                                            ))
                            {
                                AddRow(" :  ضرائب اضافية على السلع ", "");

                                // The value shown is the first positive BptAmount in list order,
                                // not a sum. For lines with 0, 40 and 60 the row shows 40.00. The
                                // four rows after it follow the same rule for their fields.
                                if (items.Any(x => x.BptAmount > 0))
                                    AddRow("ضريبة تأمين الاستقرار",
                                           items.First(x => x.BptAmount > 0).BptAmount.ToString("N2"));

                                if (items.Any(x => x.FeesAmount > 0))
                                    AddRow("رسوم النقل الاضافية   ",
                                           items.First(x => x.FeesAmount > 0).FeesAmount.ToString("N2"));

                                if (items.Any(x => x.FinalAmount > 0))
                                    AddRow("الضريبة النهائية   ",
                                           items.First(x => x.FinalAmount > 0).FinalAmount.ToString("N2"));

                                if (items.Any(x => x.PreTaxAmount > 0))
                                    AddRow("دمغة الولاية   ",
                                           items.First(x => x.PreTaxAmount > 0).PreTaxAmount.ToString("N2"));

                                if (items.Any(x => x.StampAmount > 0))
                                    AddRow("الرسم الخاص  ",
                                           items.First(x => x.StampAmount > 0).StampAmount.ToString("N2"));
                            }

                            // This block is gated only on StaticTariff. If no line has a positive
                            // StaticTariff, the tours and visit rows inside it do not appear even
                            // when those fees are positive, although they still appear in the
                            // totals rows below.
                            if (items.Any(x =>
                                x.StaticTariff>0))
                            {
                                AddRow(" :  الاستعانة بالجهات الرسمية ", "");
                                if (items.Any(x => x.ToursFees > 0))
                                    AddRow("رسوم جولة الشرطة والجمارك  ",
                                           items.First(x => x.ToursFees > 0).ToursFees.ToString("N2"));
                                if (items.Any(x => x.VisitNationalFees > 0))
                                    AddRow("جهاز الامن و المخابرات",
                                           items.First(x => x.VisitNationalFees > 0).VisitNationalFees.ToString("N2"));
                                if (items.Any(x => x.StaticTariff > 0))
                                    AddRow("الرسوم الثابتة   ",
                                           items.First(x => x.StaticTariff > 0).StaticTariff.ToString("N2"));
                            }

                            // The totals rows are always printed. Each one shows the first
                            // positive value of its field, or 0.00 when no line has one. For
                            // Amount values 0, 150 and 200 the service row shows 150.00.
                            AddRow("     الاجماليات ", "");
                            AddRow("الضريبة على الخدمة",
                                   (items.FirstOrDefault(x => x.Amount > 0)?.Amount ?? 0).ToString("N2"));
                            AddRow("رسوم جولة الشرطة والجمارك(جديدة)",
                                   (items.FirstOrDefault(x => x.ToursFees > 0)?.ToursFees ?? 0).ToString("N2"));
                            AddRow("جهاز الامن و المخابرات",
                                   (items.FirstOrDefault(x => x.VisitNationalFees > 0)?.VisitNationalFees ?? 0).ToString("N2"));
                            AddRow("الرسوم الثابتة ",
                                  (items.FirstOrDefault(x => x.StaticTariff > 0)?.StaticTariff ?? 0).ToString("N2"));
                            AddRow("", "");
                            // The total and the discount are taken directly from the first line
                            // and are not computed from the goods rows.
                            AddRow("الاجمالي", first.Total_Discount.ToString("N2"));
                            AddRow("الخصم", first.Discount.ToString("N2"));
                            // The first positive TotalAmountAfterDiscount in list order, or 0.00.
                            // It is not recomputed from the total and discount printed above it.
                            AddRow("الاجمالي شاملة الخصم", (items.FirstOrDefault(x => x.TotalAmountAfterDiscount > 0)?.TotalAmountAfterDiscount ?? 0).ToString("N2"));
                           
                            AddRow("   يلتزم صاحب هذا الاختصاص بتقديم البيانات كاملة والمطلوبة لتحديد قيمة الضريبة", "");

                        });

                        col.Item().Height(15);

                        // قسم التوقيعات
                        col.Item().Column(col =>
                        {
                            // 30 points between the signature row, the account line, the
                            // notification line, the note and the QR code.
                            col.Spacing(30);

                            col.Item().Row(r =>
                            {
                                r.RelativeItem().BorderTop(1).PaddingTop(10).Text("توقيع السائق").AlignCenter();
                                r.ConstantItem(30);
                                r.RelativeItem().BorderTop(1).PaddingTop(10).Text("توقيع المستلم").AlignCenter();
                            });

                            // The account number is a fixed literal in the text.
                            col.Item().PaddingTop(5).AlignCenter().Text("رقم الحساب البنكي 1079910000");

                            // The hyperlink's target and visible text are the same fixed URL. The
                            // serial span that follows is plain text after the link, so it is
                            // shown on the page but is not part of the clickable target.
                            col.Item().PaddingTop(20).AlignCenter().Text(t =>
                            {
                                t.Span("Notification: ").Bold();
                                t.Hyperlink("https://portal.example/verify-legacy-payment", "https://portal.example/verify-legacy-payment");
                                // A null POS_SERIAL_NO concatenated with "/" leaves just the
                                // slash.
                                t.Span("/" + first.POS_SERIAL_NO);
                                
                            });

                            col.Item().Text("ملحوظة مقدم الخدمة ملزم بتقديم بيانات العربة  كاملة والمطلوبة لتحديد الرسوم").AlignCenter();

                            // QR Code
                            if (qrCodeImage != null)
                            {
                                // The QR image is fitted into a 130-point square with 10 points of
                                // padding, the same as on the movement order pages.
                                col.Item().AlignCenter().Padding(10).Width(130).Height(130).Image(qrCodeImage).FitArea();
                            }
                            else
                            {
                                // Printed instead of the image when GenerateQrCodeImage returned
                                // null, so a failed encoding stays visible on the page.
                                col.Item().AlignCenter().Text("QR Code Generation Failed");
                            }
                        });
                    });
                });
            });

            // Runs the composition above and returns the finished PDF bytes. Exceptions from the
            // data surface here.
            return document.GeneratePdf();
        }

        /// <summary>
        /// Encodes text as a QR symbol and returns it as PNG bytes, or null when the library
        /// throws, for example when the text is too long for any QR version. Callers test the
        /// result for null.
        /// </summary>
        private static byte[] GenerateQrCodeImage(string text)
        {
            try
            {
                // EncodeText picks the smallest QR version that holds the text at medium error
                // correction, which lets roughly 15% of the symbol be damaged and still be read.
                var qr = QrCode.EncodeText(text, QrCode.Ecc.Medium);
                // 14 pixels per module and a 4-module quiet border on each side. A symbol 33
                // modules wide gives (33 + 2 × 4) × 14 = 574 pixels square, which the callers then
                // scale down into their 130-point boxes.
                return qr.ToPngBitmap(14, 4);
            }
            catch
            {
                // default for byte[] is null. That null is the failure signal the callers check
                // for.
                return default;
            }
        }
        /// <summary>
        /// Flattens an address to one line, removes two fixed tokens, and reorders the words so
        /// that those without Arabic letters come first and those with them come last. The order
        /// within each group is kept. Returns null for null, empty or whitespace-only input.
        /// </summary>
        public static string CleanAddress(string address)
        {
            // Callers must handle null, since whitespace-only input returns null and not an empty
            // string.
            if (string.IsNullOrWhiteSpace(address))
                return null;

            // CRLF is replaced before the single characters so that it becomes one space. Any
            // doubled spaces are collapsed two steps later anyway.
            address = address.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // string.Replace matches case-sensitively and on substrings, so these tokens are also
            // removed from inside longer words, and lowercase forms are left as they are.
            address = address.Replace("سوداني", "").Replace("SUDAN", "");

            // Every whitespace run becomes one space, and leading or trailing spaces are trimmed.
            // After the removals above, for example, "A  B " becomes "A B".
            address = Regex.Replace(address, @"\s+", " ").Trim();

            // RemoveEmptyEntries guards against empty words, although after the collapse and trim
            // there are no double spaces left.
            var words = address.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // A word counts as Arabic when it contains at least one character in the Arabic
            // Unicode block U+0600 to U+06FF. A mixed word such as "Block7" written with an Arabic
            // letter goes to the Arabic group, and digits alone stay in the other group.
            var arabicWords = words.Where(w => Regex.IsMatch(w, @"[\u0600-\u06FF]")).ToList();
            // The same test negated, so every word lands in exactly one of the two lists.
            var nonArabicWords = words.Where(w => !Regex.IsMatch(w, @"[\u0600-\u06FF]")).ToList();

            // الحفاظ على الترتيب النسبي: الكلمات غير العربية أولاً ثم العربية
            return string.Join(" ", nonArabicWords) + " " + string.Join(" ", arabicWords);
        }
        /// <summary>
        /// Builds the same invoice layout as Generate from the first line and the full list, but
        /// with a diagonal preview watermark. It leaves out the QR code, the serial after the
        /// hyperlink and the tenth vehicle row, and prints a different fixed purpose text. Like
        /// Generate, it throws on an empty list.
        /// </summary>
        public static byte[] GeneratePreview(List<InvoicePrintDto> items)
        {
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = true; // installed fonts: Calibri, then Arial for the Arabic letters Calibri lacks
            var first = items.First();

            // 1. حساب الإجماليات
            decimal amountTotal = items.Sum(x => x.Amount);
            decimal taxTotal = items.Sum(x => x.TaxAmount);
            decimal subTotal = amountTotal + taxTotal;
            decimal totalAfterDiscount = amountTotal - first.Discount;
            decimal totalWithFees = first.Total_Discount + first.Total_Tax;

            // 2. تحويل الصورة
            byte[]? logoData = null;
            // Logo loading works as in the other builders: failures are swallowed and the text
            // fallback is used.
            try
            {
                StreamResourceInfo sri = Application.GetResourceStream(
                    new Uri("pack://application:,,,/taxpayer_terminal;component/Resources/logo_dorrira2.png"));

                if (sri != null)
                {
                    using var ms = new MemoryStream();
                    sri.Stream.CopyTo(ms);
                    logoData = ms.ToArray();
                }
            }
            catch { /* تجاهل الخطأ */ }

            // 4. التصميم
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Calibri", "Arial"));
                    // A rotated watermark in faint grey, drawn behind the content on every sheet
                    // of this page, as on the movement order pages but with different first-line
                    // text.
                    page.Background()
                        .AlignMiddle()
                        .AlignCenter()
                        .PaddingTop(20)
                        .Rotate(-45)
                        .Column(col =>
                        {
                            col.Item()
                                .Text(" معاينة ")
                                .FontSize(50)
                                .Bold()
                                .FontColor(Colors.Grey.Lighten3)
                                .AlignCenter();

                            col.Item()
                                .Text(" ديوان الضرائب ")
                                .FontSize(30)
                                .Bold()
                                .FontColor(Colors.Grey.Lighten3)
                                .AlignCenter();
                        });
                    // الترويسة
                    page.Header().Column(col =>
                    {
                        col.Spacing(5);

                        // السطر 1
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("ولاية الخرطوم").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft()
                               .Text(t => t.Span("FORM No")
                                   .FontSize(12)
                                   .Bold());
                        });
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("الرقم الضريبي (54404987)").FontSize(12).Bold();
                            });
                            row.RelativeItem()
                                                                           .AlignLeft()
                                                                                                  .Text(t => t.Span("()")
                            .FontSize(12)
                            .Bold());
                        });
                        // السطر 2
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("التاريخ الضريبي").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {
                                t.Span(first.TaxCredentialsDate ?? "N/A").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten2);
                            });
                        });

                        // The header still prints the same two centred headings as Generate, in
                        // addition to the watermark.
                        col.Item().AlignCenter()
                                     .Text(t => t.Span("النسخة الأصلية")
                                         .FontSize(20)
                                         .Bold());
                        col.Item().AlignCenter()
                                      .Text(t => t.Span("ديوان الضرائب")
                                          .FontSize(20)
                                          .Bold());

                        // شعار الضرائب في الوسط
                        if (logoData != null)
                        {
                            col.Item().AlignCenter()
                              .Width(200)
                              .Height(200)
                              .Image(logoData)
                              .FitArea();
                        }
                        else
                        {
                            col.Item().AlignCenter()

                               .Text("دائرة الضرائب الولائية والمحلية")
                               .FontSize(16)
                               .Bold();
                        }

                        // السطر 3
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("الرقم الداخلي").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {
                                t.Span($"{first.Invoice_No}").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                            });
                        });

                        // السطر 4
                        col.Item().Row(row =>
                        {
                            row.RelativeItem()
                                  .Text(t =>
                                  {
                                      t.Span("أمر التشحين")
                                       .FontSize(12)
                                       .Bold();
                                  });
                            row.RelativeItem()
                               .AlignLeft()
                               .Text(t =>
                               {
                                   t.Span($"")
                                    .FontSize(12)
                                    .Bold().BackgroundColor(Colors.Grey.Lighten5);
                               });
                        });

                        // السطر 5
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("العربة المشحونة").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t => t.Span($"{first.TruckNo}").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5));
                        });
                        // السطر 6
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {

                                t.Span("حالة المستند").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {

                                t.Span($"تم التوريد بتاريخ ").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                            });
                        });
                        // السطر 7
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("النفطلون").FontSize(12).Bold();
                            });
                            row.RelativeItem().AlignLeft().Text(t =>
                            {
                                t.Span($"العربة المنطلقة").FontSize(12).Bold().BackgroundColor(Colors.Grey.Lighten5);
                            });
                        });
                    });

                    // المحتوى الرئيسي
                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        // بيانات الناقل
                        string brr = CleanAddress(first.BRANCH_ADDRESS);
                        // Two-column party table with the same AddRow two-cell rule. The brr value
                        // computed just above is not passed to any row.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3);  // التسمية
                                c.RelativeColumn(7);  // القيمة
                            });

                            void AddRow(string label, string value)
                            {
                                table.Cell().Element(LabelCellStyle)
                                  .Text(t => t.Span(label).SemiBold());

                                table.Cell().Element(ValueCellStyle)
                                  .Text(t => t.Span(value ?? ""));
                            }

                            AddRow("اسم القائد", first.DriverName ?? "");
                            AddRow("من", first.S_Name);
                            AddRow("الى", first.D_Name);
                            AddRow("المسار", first.RoadName);
                            AddRow("اسم الناقل", first.CompanyName ?? "");
                            AddRow("الرقم الضريبي ", first.CompanyTin ?? "");
                            AddRow("عنوان الناقل ", first.Branch_Name ?? first.BRANCH_Name);
                            AddRow("مقدم الخدمة ", first.Taxpayer_Name ?? "");
                            AddRow("الرقم الضريبي (للمستلم)", first.ReceiverTinPrint ?? "");
                            // The purpose row has a different fixed text from the one in Generate.
                            AddRow("الغرض", "خدمات اخرى ");
                            AddRow("مسلسل  النفطلون ", first.MotionNo ?? "");
                        });

                        col.Item().Height(15);

                        // بيانات المركبة
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(2); // التسمية
                                c.RelativeColumn(3); // القيمة
                                c.RelativeColumn(1); // الرقم التسلسلي
                            });

                            void AddVehicleRow(string label, string value, int index)
                            {
                                table.Cell().Element(VehicleLabelStyle).Text(t => t.Span(label).SemiBold());
                                table.Cell().Element(VehicleValueStyle).Text(t => t.Span(value ?? ""));
                                table.Cell().Element(VehicleValueStyle).Text(t => t.Span(index.ToString()));
                            }

                            // Nine numbered rows. The blank tenth row that Generate adds is not
                            // added here, so this table is one row shorter.
                            AddVehicleRow("رقم العربة", first.TruckNo ?? "", 1);
                            AddVehicleRow("رقم العربة المجرورة", first.TrailorTruckNo ?? "", 2);
                            AddVehicleRow("نفر", first.DriverMobile ?? "", 3);
                            AddVehicleRow("جهة التوجه", first.DestinationName ?? "", 4);
                            AddVehicleRow("اسم المسئول", first.ResponsibleName ?? "", 5);
                            AddVehicleRow("رقم الهاتف", first.TaxpayerMobile ?? "", 6);
                            AddVehicleRow("الخط والمسار", "", 7);
                            AddVehicleRow("رقم الجواز", first.DriverPassport ?? "", 8);
                            AddVehicleRow("الجنسية", first.Nationality ?? "", 9);

                        });

                        col.Item().Height(15);

                        // الأصناف
                        col.Item().Element(SectionTitleStyle).Text(" السلع: ")
      .FontSize(12).Bold().AlignCenter();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(1);  // م
                                cols.RelativeColumn(3);  // البيان
                                cols.RelativeColumn(2);  // العدد
                                cols.RelativeColumn(2);  // الوزن
                                cols.RelativeColumn(2);  // السعر
                                cols.RelativeColumn(2);  // الإجمالي
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(GridCellStyle).Text("م").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("البيان").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("العدد").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("الوزن كجم").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("سعر التحميل").SemiBold().AlignCenter();
                                header.Cell().Element(GridCellStyle).Text("الإجمالي").SemiBold().AlignCenter();
                            });

                            // The row counter starts at 1 and is increased by the local AddRow on
                            // each item, as in Generate.
                            int i = 1;

                            foreach (var a in items)
                            {
                                void AddRow(int index, string name, string qty, string weight, string price, string total)
                                {
                                    table.Cell().Element(GridCellStyle).Text(i++.ToString()).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(name);
                                    table.Cell().Element(GridCellStyle).Text(qty).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(weight).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(price).AlignCenter();
                                    table.Cell().Element(GridCellStyle).Text(total).AlignCenter();
                                }
                                AddRow(i, a.Commodity ?? "", a.LDU?.ToString() ?? "", a.Weight.ToString("N2"), a.PricePerKG.ToString("N2"), a.Amount.ToString("N2"));
                            }
                        }); col.Item().Element(SectionTitleStyle).Text(" الوصف ")
     .FontSize(12).Bold().AlignCenter();

                        col.Item().Table(tableOrder =>
                        {
                            tableOrder.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3); // الأب
                                c.RelativeColumn(6); // الابن
                                c.RelativeColumn(3); // القيمة
                            });

                            void AddRow(string label, string value)
                            {
                                tableOrder.Cell().Element(LabelCellStyle)
                                  .Text(label)
                                  .FontSize(12)
                                  .Bold();

                                tableOrder.Cell().Element(GridCellStyle)
                                  .Text(value??"");

                                tableOrder.Cell().Element(GridCellStyle)
                                  .Text("");
                            }

                            // The fee and totals sections below use the same selection rules as in
                            // Generate: the first positive value per field, 0.00 in the totals
                            // when none is positive, and the official-bodies block gated only on
                            // StaticTariff.
                            if (items.Any(x =>
                                                x.BptAmount > 0 ||
                                                x.FeesAmount > 0 ||
                                                x.FinalAmount > 0 ||
                                                x.PreTaxAmount > 0 ||
                                                x.StampAmount > 0
                                            ))
                            {
                                AddRow(" :  ضرائب اضافية على السلع ", "");

                                if (items.Any(x => x.BptAmount > 0))
                                    AddRow("ضريبة تأمين الاستقرار",
                                           items.First(x => x.BptAmount > 0).BptAmount.ToString("N2"));

                                if (items.Any(x => x.FeesAmount > 0))
                                    AddRow("رسوم النقل الاضافية   ",
                                           items.First(x => x.FeesAmount > 0).FeesAmount.ToString("N2"));

                                if (items.Any(x => x.FinalAmount > 0))
                                    AddRow("الضريبة النهائية   ",
                                           items.First(x => x.FinalAmount > 0).FinalAmount.ToString("N2"));

                                if (items.Any(x => x.PreTaxAmount > 0))
                                    AddRow("دمغة الولاية   ",
                                           items.First(x => x.PreTaxAmount > 0).PreTaxAmount.ToString("N2"));

                                if (items.Any(x => x.StampAmount > 0))
                                    AddRow("الرسم الخاص  ",
                                           items.First(x => x.StampAmount > 0).StampAmount.ToString("N2"));
                            }

                            if (items.Any(x =>
                                x.StaticTariff > 0))
                            {
                                AddRow(" :  الاستعانة بالجهات الرسمية ", "");
                                if (items.Any(x => x.ToursFees > 0))
                                    AddRow("رسوم جولة الشرطة والجمارك  ",
                                           items.First(x => x.ToursFees > 0).ToursFees.ToString("N2"));
                                if (items.Any(x => x.VisitNationalFees > 0))
                                    AddRow("جهاز الامن و المخابرات",
                                           items.First(x => x.VisitNationalFees > 0).VisitNationalFees.ToString("N2"));
                                if (items.Any(x => x.StaticTariff > 0))
                                    AddRow("الرسوم الثابتة   ",
                                           items.First(x => x.StaticTariff > 0).StaticTariff.ToString("N2"));
                            }

                            AddRow("     الاجماليات ", "");
                            AddRow("الضريبة على الخدمة",
                                   (items.FirstOrDefault(x => x.Amount > 0)?.Amount ?? 0).ToString("N2"));
                            AddRow("رسوم جولة الشرطة والجمارك(جديدة)",
                                   (items.FirstOrDefault(x => x.ToursFees > 0)?.ToursFees ?? 0).ToString("N2"));
                            AddRow("جهاز الامن و المخابرات",
                                   (items.FirstOrDefault(x => x.VisitNationalFees > 0)?.VisitNationalFees ?? 0).ToString("N2"));
                            AddRow("الرسوم الثابتة ",
                                  (items.FirstOrDefault(x => x.StaticTariff > 0)?.StaticTariff ?? 0).ToString("N2"));
                            AddRow("", "");
                            // The total and discount again come directly from the first line.
                            AddRow("الاجمالي", first.Total_Discount.ToString("N2"));
                            AddRow("الخصم", first.Discount.ToString("N2"));
                            AddRow("الاجمالي شاملة الخصم", (items.FirstOrDefault(x => x.TotalAmountAfterDiscount > 0)?.TotalAmountAfterDiscount ?? 0).ToString("N2"));
                            AddRow("   يلتزم صاحب هذا الاختصاص بتقديم البيانات كاملة والمطلوبة لتحديد قيمة الضريبة", "");

                        });

                        col.Item().Height(15);

                        // قسم التوقيعات
                        col.Item().Column(col =>
                        {
                            col.Spacing(30);

                            col.Item().Row(r =>
                            {
                                r.RelativeItem().BorderTop(1).PaddingTop(10).Text("توقيع السائق").AlignCenter();
                                r.ConstantItem(30);
                                r.RelativeItem().BorderTop(1).PaddingTop(10).Text("توقيع المستلم").AlignCenter();
                            });

                            // The same fixed account line as in Generate.
                            col.Item().PaddingTop(5).AlignCenter().Text("رقم الحساب البنكي 1079910000");

                            col.Item().PaddingTop(20).AlignCenter().Text(t =>
                            {
                                t.Span("Notification: ").Bold();
                                // Only the fixed link is printed here. No serial span follows it.
                                t.Hyperlink("https://portal.example/verify-legacy-payment", "https://portal.example/verify-legacy-payment");
                                
                            });

                            col.Item().Text("ملحوظة مقدم الخدمة ملزم بتقديم بيانات العربة  كاملة والمطلوبة لتحديد الرسوم").AlignCenter();
                        });
                    });
                });
            });



            // There is no QR code section in the preview, so GenerateQrCodeImage is never called
            // and no QR failure message can appear.
            return document.GeneratePdf();
        }
        /// <summary>
        /// Used through Element(LabelCellStyle), which passes the cell's container in and continues
        /// the chain on the container this returns. It gives a grey fill, 5 points of padding and a
        /// half-point white border, so neighbouring label cells look separated by thin gaps.
        /// </summary>
        internal static IContainer LabelCellStyle(IContainer container)
        {
            return container
                .Background(Colors.Grey.Lighten2)
                .Padding(5)
                .Border(0.5f)
                .BorderColor(Colors.White);
        }

        /// <summary>
        /// No fill, 5 points of padding, and only a half-point light grey rule under the cell,
        /// which gives value cells a lined look next to the filled label cells.
        /// </summary>
        internal static IContainer ValueCellStyle(IContainer container)
        {
            return container
                .Padding(5)
                .BorderBottom(0.5f)
                .BorderColor(Colors.Grey.Lighten2);
        }

        /// <summary>
        /// Builds the same chain as LabelCellStyle. Section title bars therefore look like label
        /// cells, and changing one does not change the other.
        /// </summary>
        internal static IContainer SectionTitleStyle(IContainer container)
        {
            return container
     .Background(Colors.Grey.Lighten2)
     .Padding(5)
     .Border(0.5f)
     .BorderColor(Colors.White);

        }

        /// <summary>
        /// Builds the same chain as ValueCellStyle. It is used for the goods grid, the header row
        /// and the totals cells.
        /// </summary>
        internal static IContainer GridCellStyle(IContainer container)
        {
            return container
                .Padding(5)
                .BorderBottom(0.5f)
                .BorderColor(Colors.Grey.Lighten2);
        }

        /// <summary>
        /// Builds the same chain as LabelCellStyle, for the label column of the vehicle tables.
        /// </summary>
        internal static IContainer VehicleLabelStyle(IContainer container)
        {
            return container
                 .Background(Colors.Grey.Lighten2)
                .Padding(5)
                .Border(0.5f)
                .BorderColor(Colors.White);

        }

        /// <summary>
        /// Builds the same chain as ValueCellStyle, for both the value column and the number column
        /// of the vehicle tables.
        /// </summary>
        internal static IContainer VehicleValueStyle(IContainer container)
        {
            return container
     .Padding(5)
     .BorderBottom(0.5f)
     .BorderColor(Colors.Grey.Lighten2);
        }
    }
}
