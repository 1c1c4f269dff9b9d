/*
 * Builds printable PDFs with QuestPDF and returns them as byte arrays. PrintMoveOrder makes one A4
 * page per movement order. Generate and GeneratePreview each define one invoice page whose content
 * flows onto further pages as the rows need. Every builder sets the QuestPDF license and takes
 * invoice-level fields from the first list element and row values from every element. It then
 * composes background, header and content through nested fluent lambdas, and rendering happens
 * only in the final GeneratePdf call. GenerateQrCodeImage supplies an optional PNG, CleanAddress
 * flattens free text to one line before printing, and the static cell-style helpers give the
 * invoice header tables their shared look.
 */
using Net.Codecrete.QrCodeGenerator;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Linq;
using System.Collections.Generic;

using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public static partial class InvoicePdfGenerator
    {
       
        /// <summary>
        /// Renders each movement order in the list as its own page, in list order, and returns the
        /// finished PDF bytes. Each page shows a boxed summary of the order, an optional QR image
        /// and a table of the order's Details rows, which has no price column.
        /// </summary>
        public static byte[] PrintMoveOrder(List<MovementOrderPrintModel> orders)
        {
            // QuestPDF will not generate a document until a license type is chosen. This is a
            // process-wide static setting, so setting it again on every call keeps each builder
            // usable on its own.
            QuestPDF.Settings.License = LicenseType.Community;
            // First() throws InvalidOperationException when the list is empty, so callers must
            // pass at least one order.
            var first = orders.First();

            byte[] logoData = null;
            // The empty catch swallows any failure from the pack URI lookup or the stream copy, so
            // a missing or unreadable logo never stops the PDF from being produced. logoData then
            // simply stays null.
            try
            {
                // A pack URI addresses a resource compiled into the application assembly, so this
                // lookup goes through the WPF Application type.
                var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/taxpayer_terminal;component/Resources/logo_dorrira2.png"));
                if (resource != null)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        // The resource stream is copied into a MemoryStream so the image ends up
                        // as a plain byte array. The stream is read only once, from its current
                        // position to the end.
                        resource.Stream.CopyTo(ms);
                        logoData = ms.ToArray();
                    }
                }
            }
            catch { }

            // Document.Create only records this composition lambda. The page lambdas run when
            // GeneratePdf is called at the end, so exceptions caused by bad field values surface
            // from that call, not here.
            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                // Each order gets its own A4 page. The page content reads from the current order.
                foreach (var order in orders)
                {
                    // The verification link carries this page's order id.
                    string qrUrl = $"https://e-invoicing.tax.gov.sd/ords/r/taxcert/b2b/verify_move?P416_ORDER_ID={order.OrderId}";
                    // This is null when encoding fails. The page then leaves out the QR cell
                    // instead of failing the whole document.
                    byte[] qrImage = GenerateQrCodeImage(qrUrl);

                    // The page lambda may run later, during generation. It still sees this
                    // iteration's order and qrImage, because a C# foreach declares a fresh loop
                    // variable for every iteration.
                    container.Page(page =>
                    {
                        // A4 is about 595 by 842 points. With a 20-point margin on every side,
                        // about 555 by 802 points remain for header and content.
                        page.Size(PageSizes.A4);
                        page.Margin(20);
                        // Any text that sets no size or font of its own falls back to 12-point
                        // Calibri.
                        page.DefaultTextStyle(x => x.FontSize(12).FontFamily("Calibri"));

                        // الخطوط المائية
                        page.Background().AlignCenter().AlignMiddle().PaddingTop(20).Rotate(-45).Column(c =>
                        {
                            c.Spacing(30);
                            // The background layer is drawn beneath header and content on every
                            // page. This column is centred and tilted by 45 degrees, so the two
                            // signature lines run diagonally across the page, 80 points down from
                            // the column's top.
                            c.Item().PaddingTop(80).Row(r =>
                            {
                                // Both halves get an equal share of the row, with a fixed 30-point
                                // gap between them. The top border is the line to sign on, and the
                                // label sits 20 points below it.
                                r.RelativeItem(1).BorderTop(1).PaddingTop(20).AlignBottom().Text("توقيع السائق").AlignCenter();
                                r.ConstantItem(30);
                                r.RelativeItem(1).BorderTop(1).PaddingTop(20).AlignBottom().Text("توقيع المستلم").AlignCenter();
                            });
                        });

                        // الهيدر الرسمي
                        page.Header().Column(c =>
                        {
                            // These very light grey titles form the page header, which QuestPDF
                            // repeats at the top of each page. Their height is taken from the
                            // content area, so larger font sizes leave room for fewer table rows
                            // per page.
                            c.Item().Text(" النسخة الأصلية").SemiBold().FontSize(50).FontColor(Colors.Grey.Lighten3);
                            c.Item().AlignCenter().Text(" ديوان الضرائب ").SemiBold().FontSize(30).FontColor(Colors.Grey.Lighten3);
                            c.Item().AlignCenter().Text(" نسخة ").SemiBold().FontSize(45).FontColor(Colors.Grey.Lighten3);
                            c.Item().AlignCenter().Text(" ديوان الضرائب ").SemiBold().FontSize(30).FontColor(Colors.Grey.Lighten3);
                        });
                        // Content fills the space between the header and the bottom margin, with
                        // 15 points of extra space above and below. A Details table too long for
                        // one page continues onto further pages.
                        page.Content().PaddingVertical(15).Column(col =>
                        {
                            // ====== إضافة الهيدر المصغر في المنتصف ======
                            col.Item().PaddingBottom(15).Row(r =>
                            {
                                // The left box stacks a fixed label, then Destination, then
                                // ImportExportAllowNo, each in the same boxed cell style.
                                r.RelativeItem().Column(c =>
                                {
                                    // Decorators apply from the outside in: a grey bottom rule, 5
                                    // points of unfilled space, a grey box with a white outline,
                                    // then 5 more points before the text. The other summary cells
                                    // repeat this chain, and the QR cell uses 20 points of inner
                                    // padding instead of 5.
                                    c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Background(Colors.Grey.Lighten2).Border(0.5f).BorderColor(Colors.White).Padding(5).Text("لاداري").AlignCenter().FontSize(12);
                                    // Interpolation turns a null Destination into an empty string,
                                    // so the cell is still built with text rather than being
                                    // handed null.
                                    c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Background(Colors.Grey.Lighten2).Border(0.5f).BorderColor(Colors.White).Padding(5).Text($"{order.Destination}").AlignCenter().FontSize(12);
                                    c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Background(Colors.Grey.Lighten2).Border(0.5f).BorderColor(Colors.White).Padding(5).Text(order.ImportExportAllowNo).AlignCenter().FontSize(12);
                                });

                                // A fixed 20-point gutter sits between the boxes. The two
                                // RelativeItem boxes split the remaining width equally, about 267
                                // points each.
                                r.ConstantItem(20);

                                r.RelativeItem().Column(c =>
                                {
                                    // The right box stacks CreatedByName, the creation timestamp,
                                    // the QR image when one exists, and the issuing authority.
                                    c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Background(Colors.Grey.Lighten2).Border(0.5f).BorderColor(Colors.White).Padding(5).Text(order.CreatedByName).AlignCenter().FontSize(12);

                                    // شاشة الأوردر وتاريخ الإنشاء
                                    c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Background(Colors.Grey.Lighten2).Border(0.5f).BorderColor(Colors.White).Padding(5).Text($"{order.CreatedDate:yyyy/MM/dd  HH:mm}").AlignCenter().FontSize(12);

                                    // صورة الـ QR إذا تم إنشاؤها
                                    if (qrImage != null)
                                        c.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Background(Colors.Grey.Lighten2).Border(0.5f).BorderColor(Colors.White).Padding(20).Image(qrImage).FitArea();

                                    // Printed in 30-point bold as the last item of the right box.
                                    // A long value wraps, which makes the whole summary row taller
                                    // because a row is as tall as its tallest side.
                                    c.Item().Text(order.IssuingAuthority).AlignCenter().FontSize(30).Bold();
                                });
                            });
                            // ====== نهاية الهيدر المصغر والبيانات ======

                            // جدول الأصناف (المنقولة بدون أسعار)
                            col.Item().PaddingTop(10).Table(table =>
                            {
                                // ConstantColumn reserves a fixed width and RelativeColumn shares
                                // what is left by weight. The weights add up to 14, so (555 - 30)
                                // / 14 gives about 37.5 points per unit: the item and serial
                                // columns get about 112 points, and the one-unit columns about 37.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.ConstantColumn(30);  // م
                                    columns.RelativeColumn(3);   // الصنف
                                    columns.RelativeColumn(1);   // الوحدة
                                    columns.RelativeColumn(1);   // الكمية
                                    columns.RelativeColumn(1);   // النسبة
                                    columns.RelativeColumn(1);   // القيمة
                                    columns.RelativeColumn(2);   // الرقم الجمركي
                                    columns.RelativeColumn(2);   // الرقم الداخلي
                                    columns.RelativeColumn(3);   // الرقم التسلسلي
                                });

                                // Cells added through table.Header form one header row, which
                                // QuestPDF repeats at the top of each page the table runs onto.
                                table.Header(h =>
                                {
                                    // A static local function captures nothing. It gives each
                                    // header cell a dark blue fill, 5 points of padding and text
                                    // centred both ways.
                                    static IContainer HeaderCell(IContainer c) => c.Background(Colors.Blue.Darken2).Padding(5).AlignCenter().AlignMiddle();

                                    h.Cell().Element(HeaderCell).Text("م").FontColor(Colors.White).Bold().FontSize(9);
                                    h.Cell().Element(HeaderCell).Text("الصنف").FontColor(Colors.White).Bold().FontSize(9);
                                    h.Cell().Element(HeaderCell).Text("الوحدة").FontColor(Colors.White).Bold().FontSize(9);
                                    h.Cell().Element(HeaderCell).Text("الكمية").FontColor(Colors.White).Bold().FontSize(9);
                                    h.Cell().Element(HeaderCell).Text("النسبة").FontColor(Colors.White).Bold().FontSize(8);
                                    h.Cell().Element(HeaderCell).Text("قيمة الرسم").FontColor(Colors.White).Bold().FontSize(8);
                                    h.Cell().Element(HeaderCell).Text("الرقم الجمركي").FontColor(Colors.White).Bold().FontSize(8);
                                    h.Cell().Element(HeaderCell).Text("الرقم الداخلي").FontColor(Colors.White).Bold().FontSize(8);
                                    h.Cell().Element(HeaderCell).Text("الرقم التسلسلي").FontColor(Colors.White).Bold().FontSize(8);
                                });

                                // One counter does two jobs: it is the printed sequence number and
                                // it picks the stripe colour. It starts at 1, so the first row is
                                // white.
                                int index = 1;
                                foreach (var item in order.Details)
                                {
                                    // Element calls this local function immediately, and the
                                    // function reads index at that moment. All nine cells of a row
                                    // therefore share one colour: odd rows are white and even rows
                                    // Lighten4.
                                    IContainer Cell(IContainer c) => c.BorderBottom(1).BorderColor(Colors.Grey.Lighten3).Background(index % 2 == 0 ? Colors.Grey.Lighten4 : Colors.White).Padding(5).AlignCenter().AlignMiddle();

                                    // A table places its cells left to right and wraps after the
                                    // last column. Exactly nine cells per item keep every value
                                    // under its own header, so adding a cell here also needs a new
                                    // column and a new header cell.
                                    table.Cell().Element(Cell).Text(index.ToString()).FontSize(9);
                                    table.Cell().Element(Cell).Text(item.ItemName).FontSize(9);
                                    // ?? only replaces null with a dash; an empty string still
                                    // prints as an empty cell.
                                    table.Cell().Element(Cell).Text(item.SellingUnitName ?? "—").FontSize(8);
                                    // ToString() without arguments uses the current culture, so
                                    // decimal separators follow the machine's regional settings.
                                    table.Cell().Element(Cell).Text(item.Quantity.ToString()).FontSize(9);
                                    table.Cell().Element(Cell).Text(item.SubsidyPer.ToString()).FontSize(9);
                                    table.Cell().Element(Cell).Text(item.CustomFeesValue.ToString()).FontSize(9);
                                    table.Cell().Element(Cell).Text(item.CustomsNum ?? "—").FontSize(8);
                                    table.Cell().Element(Cell).Text(item.InternalNum ?? "—").FontSize(8);
                                    table.Cell().Element(Cell).Text(item.SerialNos ?? "—").FontSize(8);
                                    // The counter is incremented after all nine cells, so the
                                    // number and stripe colour change only between rows.
                                    index++;
                                }
                            });
                        });
                    });
                }
            });
            // توليد الـ PDF وإرجاعه
            return document.GeneratePdf();
        }
        /// <summary>
        /// Builds the full invoice from one page definition. The content flows across as many pages
        /// as the rows need, and QuestPDF repeats the header and background on each page.
        /// Invoice-level fields come from the first element, while the rows table and the summary
        /// sums use every element.
        /// </summary>
        public static byte[] Generate(List<InvoicePrintDto> items)
        {
            QuestPDF.Settings.License = LicenseType.Community;
            // As in PrintMoveOrder, First() requires at least one row. Every header field below is
            // read from this element, so they are printed as if all rows share them.
            var first = items.First();

            var totalQty = items.Sum(x => x.Amount);
            var totalTax = items.Sum(x => x.TaxAmount);
            var totalBeforeTax = totalQty + totalTax;
            var discountInvoice = totalQty - first.Discount;
            var totSum = first.Total_Discount + first.Total_Tax;
            

            byte[] logoData = null;

            // The logo is loaded the same way as in PrintMoveOrder, and any failure leaves
            // logoData null without affecting the output.
            try
            {
                var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/taxpayer_terminal;component/Resources/logo_dorrira2.png"));
                if (resource != null)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        resource.Stream.CopyTo(ms);
                        logoData = ms.ToArray();
                    }
                }
            }
            catch { }

            // QR
            string qrUrl = $"https://e-invoicing.tax.gov.sd/ords/r/taxcert/b2b/invoice_search?p414_invoice_no={first.Invoice_No}";
            // Encoded once for the whole invoice from the first row's Invoice_No. Null means
            // encoding failed, and the QR row near the end then stays empty.
            byte[] qrImage = GenerateQrCodeImage(qrUrl);

            
            // Generate PDF
            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    // The default text here is 11-point Calibri, one point smaller than on the
                    // movement order.
                    page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Calibri"));

                    // Watermark
                    page.Background().AlignCenter().AlignMiddle().PaddingTop(20).Rotate(-45).Column(c =>
                    {
                        c.Spacing(30);
                        // The same diagonal pair of signature lines as on the movement order sits
                        // in the background, without the extra 80-point offset from the top.
                        c.Item().Row(r =>
                        {
                            r.RelativeItem(1).AlignBottom().PaddingTop(20).BorderTop(1).Text("توقيع السائق").AlignCenter();
                            r.ConstantItem(30);
                            r.RelativeItem(1).AlignBottom().PaddingTop(20).BorderTop(1).Text("توقيع المستلم").AlignCenter();
                        });
                    });

                    // Header
                    page.Header().Column(c =>
                    {
                        // Cells fill a table left to right and wrap into new rows. Each block is
                        // a table of its own with as many labels as columns, then the same
                        // number of values, so labels sit directly above their values.
                        c.Item().Column(header =>
                        {
                        header.Item().Table(table =>
                        {
                            // The first column is a fixed 70 points, and the other four share the
                            // rest by weight 5.5. That gives (555 - 70) / 5.5, about 88 points per
                            // unit, so the columns get about 88, 132, 132 and 132 points.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(70);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);
                                


                            });

                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Text($"معدل الصرف").Bold().FontSize(11);
                            table.Cell().Element(CurrencyHeaderCell).Text($"العملة الملغاة").Bold().FontSize(11);
                            table.Cell().Element(CurrencyHeaderCell).Text($"التاريخ المعادل").Bold().FontSize(11);
                            table.Cell().Element(CurrencyHeaderCell).Text($"العملة الاجنبية").Bold().FontSize(11);
                            table.Cell().Element(CurrencyHeaderCell).Text($"الرقم التسلسلي للجهاز").Bold().FontSize(11);



                            // Each value sits in a single-item Row so it can be left-aligned
                            // inside a cell that is right-aligned as a whole. Interpolation prints
                            // a null field as empty text.
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.File_Number}").FontSize(9); });
                            // Expir_Date is formatted without ?., which the format overload only
                            // allows on a non-nullable value, so it always prints. Return_Date on
                            // the next line uses ?. and prints nothing when it is null.
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Expir_Date.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Return_Date?.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Currency_Idntfr}").FontSize(9); });
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Device_SN}").FontSize(9); });




                        });
                        header.Item().Table(table =>
                        {
                            // The second block has five columns, a 1-unit first column and four at
                            // 1.5. So the five labels fill one row and the five values from the
                            // first element fill the next.
                            table.ColumnsDefinition(columns =>
                            {


                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);



                            });

                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Text($"النوع").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"الرقم التسلسلي").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"تاريخ الصدور").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"تاريخ الصلاحية").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"ملف الضريبة").Bold().FontSize(11);




                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.invoicetypedesc}").FontSize(9); });
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Invoice_No}").FontSize(9); });
                            // Date and In_Date are nullable. ?. yields null for a missing date,
                            // and the interpolation turns that into empty text.
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Date?.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.In_Date?.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.SalesTax_File}").FontSize(9); });


                        });
                        header.Item().Table(table =>
                        {
                            // The third block uses weights 1:3:1 over a total of 5 units, about
                            // 111 points per unit. The middle column, holding Taxpayer_Tin, gets
                            // about 333 points.
                            table.ColumnsDefinition(columns =>
                            {



                                columns.RelativeColumn();
                                columns.RelativeColumn(3);
                                columns.RelativeColumn();

                            });

                            // These labels use TaxpayerValueCell like the values below them, so
                            // this block shows bottom rules instead of the grey fill of the other
                            // blocks.
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Text($"اسم المصلحة").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerValueCell).Text($"رقم تسجيل الدافع").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerValueCell).Text($"اسم الدافع").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r => { r.RelativeItem().Text($"{first.Taxpayer_Tax_Certificate}").FontSize(9); });
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r => { r.RelativeItem().Text($"{first.Taxpayer_Tin}").FontSize(9); });
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r => { r.RelativeItem().Text($"{first.Taxpayer_Name}").FontSize(9); });

                        });
                        header.Item().Table(table =>
                        {
                            // In the fourth block the address column gets three fifths of the
                            // width, about 333 points, and the other two columns about 111 points
                            // each.
                            table.ColumnsDefinition(columns =>
                            {



                                columns.RelativeColumn(3);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn();

                            });

                            table.Cell().Element(TaxpayerHeaderCell).AlignRight().Text($"العنوان").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerHeaderCell).Text($"نظام الضريبة").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerHeaderCell).Text($"تاريخ التسجيل").Bold().FontSize(11);

                            // The address cell is itself a row. The currency label is measured to
                            // its own width plus 10 points on each side, and the cleaned address
                            // takes whatever width remains, wrapping inside it.
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r =>
                            {
                                // CleanAddress returns null for an empty or whitespace-only
                                // address. Otherwise it returns one line with all non-Arabic words
                                // placed before the Arabic ones.
                                r.RelativeItem().Text(CleanAddress(first.Taxpayer_Address)).FontSize(8);

                                r.AutoItem().PaddingHorizontal(10).Text("ريال سوداني")
                                    .FontSize(9);
                            });


                           
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Text(first.Tax_Syst_Sht.ToString()).FontSize(9);
                            // Taxpayer_Registr_Date is formatted without ?., so it is a
                            // non-nullable date and always prints, with '/' following the current
                            // culture's date separator.
                            table.Cell().Element(TaxpayerValueCell).Text(first.Taxpayer_Registr_Date.ToString("dd/MM/yyyy HH:mm:ss")).FontSize(9);

                        });
                        });


                        // Column spacing applies between every item of this column, including the
                        // header tables added above. The gap of -20 pulls each large grey title 20
                        // points up into the item before it, so the titles overlap.
                        c.Spacing(-20);
                            c.Item().Text(" النسخة الاصلية").SemiBold().FontSize(50).FontColor(Colors.Grey.Lighten3);        
                        c.Item().AlignCenter().Text(" ديوان الضرائب ").SemiBold().FontSize(30).FontColor(Colors.Grey.Lighten3);
                    
                    });

                    // CONTENT

                    page.Content().PaddingVertical(15).Column(c =>
                    {
                        // ========== بيانات الجهة (مربّعة إحترافياً) ==========
                        c.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(10).Row(r =>
                        {
                            // العمود الأول (يمين)
                            r.RelativeItem().Column(col =>
                            {
                                // Party box: the left half holds both GLN codes and the status,
                                // and the right half holds CustomsNum and the taxpayer name, all
                                // taken from the first element. Each line is one paragraph made of
                                // a semibold label span and a value span.
                                col.Item().PaddingBottom(5).Text(txt =>
                                {
                                    txt.Span("GLN الدافع: ").SemiBold();
                                    txt.Span(first.DLCode_Taxpayer_Gln);
                                });
                                col.Item().PaddingBottom(5).Text(txt =>
                                {
                                    txt.Span("GLN العميل: ").SemiBold();
                                    txt.Span(first.DLCode_Customer_Gln);
                                });
                                col.Item().PaddingBottom(5).Text(txt =>
                                {
                                    txt.Span("حالة الفاتورة : ").SemiBold();
                                    txt.Span(first.Status);
                                });
                            });

                            // العمود الثاني (شمال)
                            r.RelativeItem().Column(col =>
                            {
                                // AlignRight pushes each line to the right edge of the box's
                                // second half, while the left half's lines keep the default
                                // alignment.
                                col.Item().AlignRight().PaddingBottom(5).Text(txt =>
                                {
                                    txt.Span("فئــــــات الضريبة: ").SemiBold();
                                    txt.Span(first.CustomsNum);
                                });
                                col.Item().AlignRight().PaddingBottom(5).Text(txt =>
                                {
                                    // The label and the value are separate spans with a
                                    // single-space span between them, so only the label is
                                    // semibold.
                                    txt.Span("الــــــدافع").SemiBold(); txt.Span(" ");
                                    txt.Span(first.Taxpayer_Name);
                                });
                            });
                        });


                        // ========== جدول الأصناف (مطابق للفاتورة الورقية) ==========
                        c.Item().PaddingTop(5).Table(table =>
{
    // The weights add up to 23.1, so 555 / 23.1 gives about 24 points per unit. That makes the
    // item column about 84 points, the one-unit columns about 24, and the last column about 29.
    table.ColumnsDefinition(columns =>
    {
        columns.RelativeColumn(3.5f); // الصنف
        columns.RelativeColumn(1.2f); // الواحدة
        columns.RelativeColumn(1.2f); // الكمية
        columns.RelativeColumn(2.0f); // السعر
        
        columns.RelativeColumn(1.0f); // S
        columns.RelativeColumn(1.0f); // E1
        columns.RelativeColumn(1.0f); // E2
        columns.RelativeColumn(1.0f); // E3
        columns.RelativeColumn(1.5f); // ضريبة باب اول
        columns.RelativeColumn(1.8f); // ك. قبل الضريبة
        columns.RelativeColumn(2.2f); // ك. بعد الضريبة
        columns.RelativeColumn(1.5f); // خصم
        columns.RelativeColumn(1.5f); // رقم داخلي
        columns.RelativeColumn(1.5f); // رقم جمركى

        columns.RelativeColumn(1.2f); // م
    });

    // There are fifteen header cells, one per column, in the same order as ColumnsDefinition. This
    // row repeats whenever the table continues on another page.
    table.Header(h =>
    {
        h.Cell().Element(RowHeaderStyle).AlignMiddle()
            .Text("الصنف").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("الواحدة").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("الكمية").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("السعر").Bold().FontSize(8);
        
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("S").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("E1").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("E2").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("E3").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("ضريبة باب اول").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("ك. قبل الضريبة").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("ك. بعد الضريبة").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("خصم").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("رقم داخلي").Bold().FontSize(8);
        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("رقم جمركي").Bold().FontSize(8);

        h.Cell().Element(RowHeaderStyle).AlignCenter()
            .Text("م").Bold().FontSize(8);
    });

    // The sequence number for the last column counts rows from 1.
    int i = 1;
    // Each element of items becomes its own row, so two rows for the same product print separately
    // and are counted twice in the summary.
    foreach (var item in items)
    {
        // String concatenation treats a null part as empty, so a missing description or code
        // leaves just the other part and a space.
        table.Cell().Element(RowCellStyle).AlignRight()
            .Text(item.Item_Desc + " " + item.Item_Code);
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.Unit_Name);
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.Quantity.ToString());
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.Price.ToString());
        
        // The S, E1 and E2 columns are filled from Selling_Price, Custom_Fees_Value and
        // Subsidy_Per in that order, and E3 from VatAmount.
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.Selling_Price.ToString());
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.Custom_Fees_Value.ToString());
        // Passing a plain number through CleanAddress returns it with a trailing space. For
        // example, "15" contains no Arabic word, so the join gives "15" + " " + "".
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(CleanAddress(item.Subsidy_Per.ToString()));
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.VatAmount.ToString());
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.FeesAmount.ToString()); // ضريبة باب اول
        // The before-tax column prints item.Amount, the after-tax column adds the line's tax.
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.Amount.ToString());
        // For example, Amount 100 and TaxAmount 17 print 100 in the previous column and 117 here.
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text((item.Amount + item.TaxAmount).ToString());
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(item.Discount.ToString());
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(CleanAddress(item.InternalNum.ToString())); // رقم داخلي
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(CleanAddress(item.CustomsNum.ToString())); // رقم جمركي

        // The last cell of the row holds its 1-based position, which fills the final column and
        // completes the fifteen-cell row.
        table.Cell().Element(RowCellStyle).AlignCenter()
            .Text(i.ToString());

        // Incremented after all fifteen cells, so each row gets exactly one number.
        i++;
    }
});


                        // ========== الملخص ==========
                        c.Item().PaddingTop(5).Column(summ =>
{
    // This bordered line always appears. It pairs a bold label with the first element's
    // Return_Date, formatted through ?., and comes before the conditional tax block.
    summ.Item().AlignRight()
        .Element(e => ItemLikeBorder(e, false)) // بدون خط سفلي
        .Padding(2)
        .Text(txt =>
        {
            txt.ParagraphSpacing(1);

            txt.Span("ضرائب اضافيه على السلع : ")
                .FontSize(11)
                .Bold();

            txt.Span(first.Return_Date?.ToString("dd/MM/yyyy HH:mm:ss"))
                .SemiBold();
        });

    // ===== الإجماليات والملخص =====
    if (items.Any(x => x.BptAmount > 0 || x.FeesAmount > 0 || x.FinalAmount > 0 || x.PreTaxAmount > 0 || x.StampAmount > 0))
    {
        // ===== الضرائب على السلع والطوابع =====
        if (items.Any(x => x.BptAmount > 0 || x.FeesAmount > 0 || x.FinalAmount > 0 || x.PreTaxAmount > 0 || x.StampAmount > 0))
        {
            // This block exists only when at least one row has a positive value in one of the five
            // amounts. Inside it, each amount line is added only when that amount is positive in
            // some row.
            summ.Item().AlignRight()
                .Element(e => ItemLikeBorder(e, false))
                .Padding(2)
                .Text(txt =>
                {
                    txt.ParagraphSpacing(1);

                    // Only positive values are summed: rows of 100, -20 and 50 give 150. The en-US
                    // N2 format then prints two decimals with comma grouping, so 1234.5 becomes
                    // 1,234.50.
                    if (items.Any(x => x.BptAmount > 0))
                    {
                        // Every amount line starts with \n so it sits on its own line. As a
                        // result, the first line shown leaves an empty line at the top of the box.
                        txt.Span("\n ضريبة الباب الأول : ");
                        txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                            "{0:N2} ريال سوداني", items.Where(x => x.BptAmount > 0).Sum(x => x.BptAmount)))
                            .SemiBold();
                    }

                    if (items.Any(x => x.FeesAmount > 0))
                    {
                        txt.Span("\n ضريبة الباب الثاني : ");
                        txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                            "{0:N2} ريال سوداني", items.Where(x => x.FeesAmount > 0).Sum(x => x.FeesAmount)))
                            .SemiBold();
                    }

                    if (items.Any(x => x.FinalAmount > 0))
                    {
                        txt.Span("\n ضريبة اضافية على السلع : ");
                        txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                            "{0:N2} ريال سوداني", items.Where(x => x.FinalAmount > 0).Sum(x => x.FinalAmount)))
                            .SemiBold();
                    }

                    if (items.Any(x => x.PreTaxAmount > 0))
                    {
                        txt.Span("\n ضريبة الباب قبل الأول : ");
                        txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                            "{0:N2} ريال سوداني", items.Where(x => x.PreTaxAmount > 0).Sum(x => x.PreTaxAmount)))
                            .SemiBold();
                    }

                    // StampAmount follows the same rule: it is summed over positive rows only and
                    // formatted with en-US N2, whatever the machine's culture.
                    if (items.Any(x => x.StampAmount > 0))
                    {
                        txt.Span("\n رسم الأعمال على الفاتورة : ");
                        txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                            "{0:N2} ريال سوداني", items.Where(x => x.StampAmount > 0).Sum(x => x.StampAmount)))
                            .SemiBold();
                    }
                });
        }

        // ===== سطر الخلاصه والموقع =====
        summ.Item().PaddingTop(5).Row(r =>
        {
            // جهة الموقع اليمين
            r.RelativeItem().AlignLeft()
             .Text(CleanAddress(first.Warehouse_Desc))
             .FontSize(11)
             .Bold();

            // جهة الخلاصه الشمال
            r.RelativeItem().AlignRight()
             .Element(e => ItemLikeBorder(e, false))
             .Padding(2)
             .Text(txt =>
             {
                 txt.ParagraphSpacing(1);

                 // The bold title opens the totals box. The box shares its row with the cleaned
                 // Warehouse_Desc, and each takes half the width.
                 txt.Span("الإجماليات :").FontSize(11).Bold();

                 // The alignment applies to the whole text block, including the title span added
                 // before this call.
                 txt.AlignCenter();

                 // --- عدد الأصناف ---
                 txt.Span($"\nعدد الأصناف في الوصل:  ").Bold().FontSize(12);
                 // items.Count counts rows, not distinct products.
                 txt.Span($"{items.Count}").FontSize(14);

                 // This is a decimal sum, so tenths and hundredths stay exact: quantities 0.1 and
                 // 0.2 add to exactly 0.3.
                 decimal totalQuantity = items.Sum(x => x.Quantity);
                 // isDecimal is true when the sum has no fractional part. A sum of 12.00 equals
                 // its truncation and prints as 12, while 12.5 does not and prints as 12.50;
                 // grouping follows the current culture.
                 bool isDecimal = totalQuantity == decimal.Truncate(totalQuantity);
                 // The value shown as the total quantity is the sum of every row's Quantity.
                 string totalQuantityString = isDecimal ? $"{totalQuantity:N0}" : $"{totalQuantity:N2}";

                 txt.Span($"\nالكمية الإجمالية بالوص:  ").Bold().FontSize(12);
                 txt.Span($"{totalQuantityString}").FontSize(14);
             });
        });
    }

});

                       


                        // ========== QR ومعلومات الحفظ ==========
                        c.Item().Row(row =>
                        {

                            // Without a QR image the row stays empty. Otherwise the image gets a
                            // fixed 80-point-wide slot and scales down to fit it, keeping its
                            // proportions.
                            if (qrImage != null)
                            {
                                row.ConstantItem(80).Image(qrImage).FitArea();
                            }
                        });

                        // ========== توقيع السائق / المستلم ==========
                        c.Item().PaddingTop(25)
                        .Row(r =>
                        {
                            // The printed signature lines close the content, 25 points below the
                            // QR row. There are two equal halves with a 30-point gap, each a top
                            // border with its label 20 points under it.
                            r.RelativeItem()
                                .AlignBottom()
                                .PaddingTop(20)
                                .BorderTop(1)
                                .Text("توقيع السائق" )
                                .AlignCenter();
                            r.ConstantItem(30);
                            r.RelativeItem()
                                .AlignBottom()
                                .PaddingTop(20)
                                .BorderTop(1)
                                .Text("توقيع المستلم" )
                                .AlignCenter();
                        });


                    });
                });
            });


            // QuestPDF runs the composition lambdas and renders here. Layout failures, such as an
            // element too large to fit on any page, are thrown from this call.
            return document.GeneratePdf();
        }
        /// <summary>
        /// يولد ملف QR Code مشفر كصورة بتنسيق PNG (للأوردرات والفواتير مشتركة)
        /// </summary>
        private static byte[] GenerateQrCodeImage(string text)
        {
            // Catching every exception makes the QR code optional. If the text is longer than a QR
            // code can hold at this error-correction level, EncodeText throws, and callers get
            // null and leave the image out.
            try
            {
                // Medium error correction lets a reader recover the data with roughly 15 percent
                // of the code damaged.
                return QrCode.EncodeText(text, QrCode.Ecc.Medium).ToPngBitmap(14, 4);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns free text into a single line and reorders its words. Each word containing a
        /// character from the Arabic block moves after all other words, and each group keeps its
        /// original order.
        /// </summary>
        public static string CleanAddress(string address)
        {
            // Null, empty or whitespace-only input returns null, not an empty string.
            if (string.IsNullOrWhiteSpace(address))
                return null;

            // إزالة الأسطر الفارغة و \r \n
            address = address.Replace("\r\n", " ")
                             .Replace("\n", " ")
                             .Replace("\r", " ")
                             .Replace("سوداني", "")       // إزالة كلمة سوداني
                             .Replace("SUDAN", "");       // إزالة كلمة SUDAN

            // تنظيف المسافات الزائدة
            address = Regex.Replace(address, @"\s+", " ").Trim();

            // فصل الكلمات بالانجليزي والعربي
            var parts = address.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Line breaks become spaces. "سوداني" is removed wherever it appears, even inside a
            // longer word, and "SUDAN" only in that exact case, so "Sudan" stays. A word counts as
            // Arabic if any of its characters falls in U+0600 to U+06FF. For example, "A1\nطريق 7"
            // becomes "A1 طريق 7", splits into A1, طريق and 7, and returns "A1 7 طريق".
            var arabicParts = parts.Where(w => Regex.IsMatch(w, @"[\u0600-\u06FF]")).ToList();
            // The separating space is kept even when one group is empty. All-Arabic input comes
            // back with a leading space and input without Arabic with a trailing one. Input that
            // was only "SUDAN" comes back as a single space rather than null, because the null
            // check runs before the removals.
            var nonArabicParts = parts.Where(w => !Regex.IsMatch(w, @"[\u0600-\u06FF]")).ToList();

            // إعادة تجميع العنوان
            return string.Join(" ", nonArabicParts) + " " + string.Join(" ", arabicParts);
        }

        /// <summary>
        /// Uses the same invoice layout as Generate but without the QR code, the party box, the
        /// device serial field and the row-number column. The tax lines, totals and signature lines
        /// appear only when some row has a positive amount among the five checked. The totals row
        /// additionally needs a positive FinalAmount.
        /// </summary>
        public static byte[] GeneratePreview(List<InvoicePrintDto> items)
        {
            QuestPDF.Settings.License = LicenseType.Community;
            // Header fields come from this first element, and First() throws when items is empty.
            var first = items.First();

            var totalQty = items.Sum(x => x.Amount);
            var totalTax = items.Sum(x => x.TaxAmount);
            var totalBeforeTax = totalQty + totalTax;
            var discountInvoice = totalQty - first.Discount;
            var totSum = first.Total_Discount + first.Total_Tax;

            byte[] logoData = null;

            try
            {
                var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/taxpayer_terminal;component/Resources/logo_dorrira2.png"));
                if (resource != null)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        resource.Stream.CopyTo(ms);
                        logoData = ms.ToArray();
                    }
                }
            }
            catch { }


            // No QR code is encoded for the preview, so nothing in this layout reads Invoice_No
            // except its own header cell.
            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Calibri"));

                    // Watermark
                    page.Background().AlignCenter().AlignMiddle().PaddingTop(20).Rotate(-45).Column(c =>
                    {
                        c.Spacing(30);
                        c.Item().Row(r =>
                        {
                            r.RelativeItem(1).AlignBottom().PaddingTop(20).BorderTop(1).Text("توقيع السائق").AlignCenter();
                            r.ConstantItem(30);
                            r.RelativeItem(1).AlignBottom().PaddingTop(20).BorderTop(1).Text("توقيع المستلم").AlignCenter();
                        });
                    });

                    // Header
                    page.Header().Column(c =>
                    {
                        c.Item().Column(header =>
                        {
                        header.Item().Table(table =>
                        {
                            // With four columns, the four labels and four values form exactly two
                            // rows. The 70-point first column leaves (555 - 70) / 4.5, about 108
                            // points per unit.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(70);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);



                            });

                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Text($"معدل الصرف").Bold().FontSize(11);
                            table.Cell().Element(CurrencyHeaderCell).Text($"العملة الملغاة").Bold().FontSize(11);
                            table.Cell().Element(CurrencyHeaderCell).Text($"التاريخ المعادل").Bold().FontSize(11);
                            table.Cell().Element(CurrencyHeaderCell).Text($"العملة الاجنبية").Bold().FontSize(11);




                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.File_Number}").FontSize(9); });
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Expir_Date.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Return_Date?.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(CurrencyHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Currency_Idntfr}").FontSize(9); });




                        });
                        header.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {


                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(1.5f);



                            });

                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Text($"النوع").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"الرقم التسلسلي").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"تاريخ الصدور").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"تاريخ الصلاحية").Bold().FontSize(11);
                            table.Cell().Element(InvoiceHeaderCell).Text($"ملف الضريبة").Bold().FontSize(11);




                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.invoicetypedesc}").FontSize(9); });
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Invoice_No}").FontSize(9); });
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.Date?.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.In_Date?.ToString("dd/MM/yyyy HH:mm:ss")}").FontSize(9); });
                            table.Cell().Element(InvoiceHeaderCell).AlignRight().Row(r => { r.RelativeItem().AlignLeft().Text($"{first.SalesTax_File}").FontSize(9); });


                        });
                        header.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {



                                columns.RelativeColumn();
                                columns.RelativeColumn(3);
                                columns.RelativeColumn();

                            });

                            table.Cell().Element(TaxpayerValueCell).AlignRight().Text($"اسم المصلحة").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerValueCell).Text($"رقم تسجيل الدافع").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerValueCell).Text($"اسم الدافع").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r => { r.RelativeItem().Text($"{first.Taxpayer_Tax_Certificate}").FontSize(9); });
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r => { r.RelativeItem().Text($"{first.Taxpayer_Tin}").FontSize(9); });
                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r => { r.RelativeItem().Text($"{first.Taxpayer_Name}").FontSize(9); });

                        });
                        header.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {



                                columns.RelativeColumn(3);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn();

                            });

                            table.Cell().Element(TaxpayerHeaderCell).AlignRight().Text($"العنوان").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerHeaderCell).Text($"نظام الضريبة").Bold().FontSize(11);
                            table.Cell().Element(TaxpayerHeaderCell).Text($"تاريخ التسجيل").Bold().FontSize(11);

                            table.Cell().Element(TaxpayerValueCell).AlignRight().Row(r =>
                            {
                                r.RelativeItem().Text(CleanAddress(first.Taxpayer_Address)).FontSize(8);

                                r.AutoItem().PaddingHorizontal(10).Text("ريال سوداني")
                                    .FontSize(9);
                            });



                            table.Cell().Element(TaxpayerValueCell).AlignRight().Text(first.Tax_Syst_Sht.ToString()).FontSize(9);
                            table.Cell().Element(TaxpayerValueCell).Text(first.Taxpayer_Registr_Date.ToString("dd/MM/yyyy HH:mm:ss")).FontSize(9);

                        });
                        });


                        c.Spacing(-20);
                        c.Item().Text(" النسخة الاصلية").SemiBold().FontSize(50).FontColor(Colors.Grey.Lighten3);
                        c.Item().AlignCenter().Text(" ديوان الضرائب ").SemiBold().FontSize(30).FontColor(Colors.Grey.Lighten3);


                    });

                    // CONTENT

                    page.Content().PaddingVertical(15).Column(c =>
                    {
                        // ========== جدول الأصناف (مطابق للفاتورة الورقية) ==========
                        c.Item().PaddingTop(5).Table(table =>
                        {
                            // The weights add up to 22.3, about 24.9 points per unit, so the item
                            // column gets about 87 points. The row-number column of Generate is
                            // absent here.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(3.5f); // الصنف
                                columns.RelativeColumn(1.2f); // الواحدة
                                columns.RelativeColumn(1.2f); // الكمية
                                columns.RelativeColumn(2.0f); // السعر

                                columns.RelativeColumn(1.0f); // S
                                columns.RelativeColumn(1.0f); // E1
                                columns.RelativeColumn(1.0f); // E2
                                columns.RelativeColumn(1.0f); // E3
                                columns.RelativeColumn(1.5f); // ضريبة باب اول
                                columns.RelativeColumn(2.2f); // ك. قبل الضريبة
                                columns.RelativeColumn(2.2f); // ك. بعد الضريبة
                                columns.RelativeColumn(1.5f); // خصم
                                columns.RelativeColumn(1.5f); // رقم داخلي
                                columns.RelativeColumn(1.5f); // رقم جمركى

                                

                            });

                            // Fourteen header cells for fourteen columns, in the same order as the
                            // column list.
                            table.Header(h =>
                            {
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("الصنف").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("الواحدة").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("الكمية").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("السعر").Bold().FontSize(8);

                                h.Cell().Element(RowHeaderStyle)
                                    .Text("S").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("E1").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("E2").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("E3").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("ضريبة باب اول").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("ك. قبل الضريبة").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("ك. بعد الضريبة").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("خصم").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("رقم داخلي").Bold().FontSize(8);
                                h.Cell().Element(RowHeaderStyle)
                                    .Text("رقم جمركي").Bold().FontSize(8);
                                
                            });

                            // Each element gets fourteen cells. Adding or dropping one without
                            // changing the column list and header shifts every later value into
                            // the wrong column.
                            foreach (var item in items)
                            {
                                // The description sits in a single-item Row so it can be
                                // left-aligned at 8 points inside the shared cell style.
                                table.Cell().Element(RowCellStyle)
                                    .Row(r =>
                                        r.RelativeItem().AlignLeft()
                                         .Text($"{item.Item_Desc} {item.Item_Code}")
                                         .FontSize(8)); // تصغير نص الصنف

                                table.Cell().Element(RowCellStyle).Text(item.Unit_Name);
                                table.Cell().Element(RowCellStyle).Text(item.Quantity.ToString());
                                table.Cell().Element(RowCellStyle).Text(item.Price.ToString());
                                table.Cell().Element(RowCellStyle).Text(item.Selling_Price.ToString());
                                table.Cell().Element(RowCellStyle).Text(item.Custom_Fees_Value.ToString());
                                table.Cell().Element(RowCellStyle).Text(CleanAddress(item.Subsidy_Per.ToString()));
                                table.Cell().Element(RowCellStyle).Text(item.VatAmount.ToString());
                                table.Cell().Element(RowCellStyle).Text(item.FeesAmount.ToString());
                                table.Cell().Element(RowCellStyle).Text(item.Amount.ToString());
                                table.Cell().Element(RowCellStyle).Text((item.Amount + item.TaxAmount).ToString());
                                table.Cell().Element(RowCellStyle).Text(item.Discount.ToString());
                                table.Cell().Element(RowCellStyle).Text(CleanAddress(item.InternalNum.ToString()));
                                table.Cell().Element(RowCellStyle).Text(CleanAddress(item.CustomsNum.ToString()));
                            }
                        });


                        // The summary column starts with the always-present Return_Date line. What
                        // follows depends on the amount checks below.
                        c.Item().PaddingTop(5).Column(summ =>
                        {
                            summ.Item().AlignRight()
                            .Element(e => ItemLikeBorder(e, false))
                                .Padding(2)
                            .Text(txt =>
                            {
                                txt.ParagraphSpacing(1);

                                txt.Span("ضرائب اضافيه على السلع : ")
                                    .FontSize(11)
                                    .Bold();

                                txt.Span(first.Return_Date?.ToString("dd/MM/yyyy HH:mm:ss"))
                                    .SemiBold();
                            });

                            // Everything below, including the tax lines, the totals row, the empty
                            // QR row and the signature lines, is added only when some row has a
                            // positive amount in one of these five fields. Otherwise the preview
                            // ends after the Return_Date line.
                            if (items.Any(x => x.BptAmount > 0 || x.FeesAmount > 0 || x.FinalAmount > 0 || x.PreTaxAmount > 0 || x.StampAmount > 0))
                            {
                                // ===== الضرائب على السلع والطوابع =====
                                if (items.Any(x => x.BptAmount > 0 || x.FeesAmount > 0 || x.FinalAmount > 0 || x.PreTaxAmount > 0 || x.StampAmount > 0))
                                {
                                    summ.Item().AlignRight()
                                        .Element(e => ItemLikeBorder(e, false)) // بدون خط سفلي
                                        .Padding(2)
                                        .Text(txt =>
                                        {
                                            txt.ParagraphSpacing(1);

                                            if (items.Any(x => x.BptAmount > 0))
                                            {
                                                txt.Span("\n ضريبة الباب الأول : ");
                                                txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                                                    "{0:N2} ريال سوداني", items.Where(x => x.BptAmount > 0).Sum(x => x.BptAmount)))
                                                    .SemiBold();
                                            }

                                            if (items.Any(x => x.FeesAmount > 0))
                                            {
                                                txt.Span("\n ضريبة الباب الثاني : ");
                                                txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                                                    "{0:N2} ريال سوداني", items.Where(x => x.FeesAmount > 0).Sum(x => x.FeesAmount)))
                                                    .SemiBold();
                                            }
                                            if (items.Any(x => x.FinalAmount > 0))
                                            {
                                                txt.Span("\n ضريبة اضافية على السلع : ");
                                                txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                                                    "{0:N2} ريال سوداني", items.Where(x => x.FinalAmount > 0).Sum(x => x.FinalAmount)))
                                                    .SemiBold();
                                            }

                                            if (items.Any(x => x.PreTaxAmount > 0))
                                            {
                                                txt.Span("\n ضريبة الباب قبل الأول : ");
                                                txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                                                    "{0:N2} ريال سوداني", items.Where(x => x.PreTaxAmount > 0).Sum(x => x.PreTaxAmount)))
                                                    .SemiBold();
                                            }

                                            if (items.Any(x => x.StampAmount > 0))
                                            {
                                                txt.Span("\n رسم الأعمال على الفاتورة : ");
                                                txt.Span(string.Format(CultureInfo.GetCultureInfo("EN-US"),
                                                    "{0:N2} ريال سوداني", items.Where(x => x.StampAmount > 0).Sum(x => x.StampAmount)))
                                                    .SemiBold();
                                            }


                                        });

                                }
                                // Unlike Generate, the totals row here also needs a positive
                                // FinalAmount in at least one row.
                                if (items.Any(x => x.FinalAmount > 0))
                                {
                                    // ===== سطر الخلاصه والموقع =====
                                    summ.Item().PaddingTop(5).Row(r =>
                                    {
                                        // جهة الموقع اليمين
                                        r.RelativeItem().AlignLeft()
                                         .Text($"{CleanAddress(first.Warehouse_Desc)}")
                                         .FontSize(11)
                                         .Bold();

                                        // جهة الخلاصه الشمال
                                        r.RelativeItem().AlignRight()
                                         .Element(e => ItemLikeBorder(e, false)) // بدون خط سفلي
                                         .Padding(2)
                                         .Text(txt =>
                                         {
                                             txt.ParagraphSpacing(1);

                                             txt.Span("الإجماليات :").FontSize(11).Bold();

                                             txt.AlignCenter();

                                             // --- عدد الأصناف ---
                                             txt.Span($"\nعدد الأصناف في الوصل:  ").Bold().FontSize(12);
                                             txt.Span($"{items.Count}").FontSize(14);

                                             // Whole quantities print without decimals, others
                                             // with two. This is the sum of every row's quantity.
                                             decimal totalQuantity = items.Sum(x => x.Quantity);
                                             bool isDecimal = totalQuantity == decimal.Truncate(totalQuantity);
                                             string totalQuantityString = isDecimal ? $"{totalQuantity:N0}" : $"{totalQuantity:N2}";

                                             txt.Span($"\nالكمية الإجمالية بالوص:  ").Bold().FontSize(12);
                                             txt.Span($"{totalQuantityString}").FontSize(14);

                                         });
                                    });
                                }


                                // ========== QR ومعلومات الحفظ ==========
                                c.Item().Row(row =>
                                {
                                });

                                // ========== توقيع السائق / المستلم ==========
                                c.Item().PaddingTop(25)
                                .Row(r =>
                                {
                                    // The same pair of signature lines as in Generate, placed 25
                                    // points below the previous item.
                                    r.RelativeItem()
                                        .AlignBottom()
                                        .PaddingTop(20)
                                        .BorderTop(1)
                                        .Text("توقيع السائق")
                                        .AlignCenter();
                                    r.ConstantItem(30);
                                    r.RelativeItem()
                                        .AlignBottom()
                                        .PaddingTop(20)
                                        .BorderTop(1)
                                        .Text("توقيع المستلم")
                                        .AlignCenter();
                                });


                            }
                        });

                        
                    });
                });
            });


            // Composition and rendering run here, after the conditions above have decided which
            // items the preview contains.
            return document.GeneratePdf();
        }

        /// <summary>
        /// Grey fill and 5 points of padding come first. Border is applied after Padding, so the
        /// white outline is drawn around the content area, 5 points inside the grey edge.
        /// </summary>
        internal static IContainer CurrencyHeaderCell(IContainer container) =>
            container.Background(Colors.Grey.Lighten2).Padding(5).Border(0.5f).BorderColor(Colors.White);

        /// <summary>
        /// Padding comes first, then a thin grey rule under the content. There is no fill, so value
        /// cells read as plain text over a line.
        /// </summary>
        internal static IContainer CurrencyValueCell(IContainer container) =>
            container.Padding(5).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);

        /// <summary>
        /// The same chain as CurrencyHeaderCell. Changing this method restyles only the cells that
        /// use it.
        /// </summary>
        internal static IContainer InvoiceHeaderCell(IContainer container) =>
            container.Background(Colors.Grey.Lighten2).Padding(5).Border(0.5f).BorderColor(Colors.White);

        /// <summary>
        /// The same chain as CurrencyValueCell, as a separate method.
        /// </summary>
        internal static IContainer InvoiceValueCell(IContainer container) =>
            container.Padding(5).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);

        /// <summary>
        /// Used for the labels of the address block. The chain matches the other header styles:
        /// grey fill, padding, then a white outline.
        /// </summary>
        internal static IContainer TaxpayerHeaderCell(IContainer container) =>
            container.Background(Colors.Grey.Lighten2).Padding(5).Border(0.5f).BorderColor(Colors.White);

        /// <summary>
        /// Used for both labels and values of the taxpayer name block and for the address block's
        /// values: padding, then a thin grey bottom rule.
        /// </summary>
        internal static IContainer TaxpayerValueCell(IContainer container) =>
            container.Padding(5).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);
    }
}
