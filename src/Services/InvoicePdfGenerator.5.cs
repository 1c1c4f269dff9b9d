/*
 * Builds an A4 invoice PDF with QuestPDF from a list of invoice lines and returns the rendered
 * bytes. Generate takes the date, seller, buyer and note from the first item only. It uses the
 * whole list only for the line table, whose optional tax columns are chosen by scanning every line
 * for positive amounts. CellStyle and HeaderStyle style the table cells, BorderedBox wraps a
 * titled column in a border, and CleanAddress tidies the seller address before it goes into the
 * footer. Each call builds and renders its own document, with no state shared between calls.
 */
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services;

public static class InvoicePdfGenerator
{
    /// <summary>
    /// The list must hold at least one item, because First throws InvalidOperationException on an
    /// empty list. A null logoData only leaves out the logo slot. The one page description below
    /// repeats its header and footer on every page the content needs.
    /// </summary>
    public static byte[] Generate(List<InvoicePrintDto> items, byte[]? logoData = null)
    {
        // Only this item feeds the header, the two info boxes, the note and the footer, so any
        // seller or buyer fields on later items are never printed.
        var first = items.First();

        // The lambda only describes the layout, and GeneratePdf at the end of the method turns it
        // into bytes.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // QuestPDF measures in points by default, so every padding, width and margin
                // number in this method is in points.
                page.Margin(20);
                // Every Text below inherits this style unless it sets its own, as the FontSize(9)
                // labels in the info boxes do.
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                // ----------------- Header -----------------
                page.Header().Column(headerCol =>
                {
                    // The two RelativeItem calls split the row into equal halves, with the date in
                    // the left half and the logo group in the right half.
                    headerCol.Item().Row(row =>
                    {
                        row.RelativeItem()
                           .AlignLeft()
                           .Column(c =>
                           {
                               // The custom format gives year, month and day with a zero-padded
                               // month and day.
                               c.Item().PaddingTop(15).Text($"التاريخ  : {first.CreateDate:yyyy-MM-dd}");
                           });

                        // Logo
                        row.RelativeItem()
                           .AlignRight()
                           .Row(headerRow =>
                           {
                               headerRow.RelativeItem().AlignRight().AlignMiddle().PaddingRight(6).Column(c =>
                               {
                               });
                               // The logo gets a fixed 55-point slot at the right edge of the
                               // header. When logoData is null, the slot is never added.
                               if (logoData is not null)
                                   headerRow.ConstantItem(55).AlignRight().Image(logoData);
                           });
                    });

                    // This thin rule is part of the header, so it appears under the header on
                    // every page.
                    headerCol.Item().PaddingTop(10)
                              .LineHorizontal(1)
                              .LineColor(Colors.Grey.Lighten2);
                });


                // ----------------- Content -----------------
                page.Content()
                    .PaddingVertical(15)
                    .Column(col =>
                    {
                        col.Item().Column(main =>
                        {
                            // ---- Info Boxes (Seller & Buyer) ----
                            main.Item().Row(row =>
                            {
                                // Each label at position N in the left column pairs with the value
                                // at position N in the right column only by order. A field added
                                // or removed must change both columns at the same position, or
                                // every value below it sits next to the wrong label.
                                BorderedBox(row.RelativeItem(), "معلومات الجهة المورّدة", box =>
                                {
                                    box.Item().Row(r =>
                                    {
                                        r.AutoItem().PaddingBottom(2).PaddingRight(12)
                                           .Column(c =>
                                           {
                                               c.Item().Text("الاســـــــــــــم").FontSize(9).Bold();
                                               c.Item().Text("الهاتف").FontSize(9).Bold();
                                               c.Item().Text("الموقع").FontSize(9).Bold();
                                               c.Item().Text("الرقم الضريبي").FontSize(9).Bold();
                                               c.Item().Text("اسم المحل").FontSize(9).Bold();
                                               c.Item().Text("عنوان المحل").FontSize(9).Bold();
                                               c.Item().Text("رقم العقد").FontSize(9).Bold();
                                               c.Item().Text("تاريخه").FontSize(9).Bold();
                                           });

                                        r.RelativeItem().Column(c =>
                                        {
                                            c.Item().Text(first.SellerName).FontSize(9);
                                            c.Item().Text(first.SellerPhone).FontSize(9);
                                            c.Item().Text(first.SellerWebsite).FontSize(9);
                                            c.Item().Text(first.TaxNumber).FontSize(9);
                                            c.Item().Text(first.SellerBusinessName).FontSize(9);
                                            c.Item().Text(first.SellerBusinessAddress).FontSize(9);
                                            c.Item().Text(first.ContractNumber).FontSize(9);
                                            c.Item().Text(first.ContractDate).FontSize(9);
                                        });
                                    });
                                });

                                // The buyer box follows the same label and value pairing as the
                                // seller box, with three pairs.
                                BorderedBox(row.RelativeItem(), "معلومات الجهة المشتريّة", box =>
                                {
                                    box.Item().Row(r =>
                                    {
                                        r.AutoItem().PaddingRight(12).Padding(2)
                                           .Column(c =>
                                           {
                                               c.Item().Text("الاســـــــــــــم").FontSize(9).Bold();
                                               c.Item().Text("العنوان").FontSize(9).Bold();
                                               c.Item().Text("الرقم الضريبي").FontSize(9).Bold();
                                           });

                                        r.RelativeItem().Column(c =>
                                        {
                                            c.Item().Text(first.BuyerName).FontSize(9);
                                            c.Item().Text(first.BuyerAddress).FontSize(9);
                                            c.Item().Text(first.BuyerTaxNumber).FontSize(9);
                                        });
                                    });
                                });
                            });

                            // This sets an 8-point gap between the items of the outer column,
                            // which are the info block, the note panel and the table, not between
                            // the items of main.
                            col.Spacing(8);

                            // =============================================================
                            // ملاحظة
                            // =============================================================
                            if (!string.IsNullOrEmpty(first.Note))
                            {
                                // The panel appears only when Note is non-empty. A note of only
                                // spaces still passes IsNullOrEmpty and prints a blank shaded box.
                                // In the eight-digit colour, the first hex pair is the alpha
                                // value.
                                col.Item().PaddingTop(2)
                                .Background("#33EEEEEE") // خلفية رمادي شفاف
                                .Padding(8)              // مسافة داخلية
                                    .Column(c => c.Item()
                                        .Text(t =>
                                        {
                                            t.Span(first.Note); // مثل: "العفو الخارجي عفو عام - أنواع الاعفاء : ضريبة المبيعات"
                                        })
                                       );
                            }

                            // ======================================================
                            // تحديد الأعمدة التي فيها بيانات فعلياً (أي قيمة > 0)
                            // ======================================================

                            var itemsWithExtraTaxes = items.Where(i =>
                                (i.BptAmount > 0) ||
                                (i.FeesAmount > 0) ||
                                (i.FinalAmount > 0) ||
                                (i.PreTaxAmount > 0) ||
                                (i.StampAmount > 0)
                            ).ToList();

                            // Only lines with at least one amount above zero go on to the table. A
                            // line whose five amounts are all zero or negative is dropped
                            // completely, including its product name.
                            bool hasExtraTaxes = itemsWithExtraTaxes.Any();

                            // تحديد أي أعمدة إضافية لها قيم > 0
                            bool showBptTax = itemsWithExtraTaxes.Any(i => i.BptAmount > 0);
                            // Each flag is set on its own. For example, if line A has only
                            // BptAmount 5 and line B has only StampAmount 2, both columns appear,
                            // with "-" in A's stamp cell and in B's BPT cell.
                            bool showFeesTax = itemsWithExtraTaxes.Any(i => i.FeesAmount > 0);
                            bool showFinalTax = itemsWithExtraTaxes.Any(i => i.FinalAmount > 0);
                            bool showPreTax = itemsWithExtraTaxes.Any(i => i.PreTaxAmount > 0);
                            bool showStampTax = itemsWithExtraTaxes.Any(i => i.StampAmount > 0);

                            // When no line qualifies, the whole table, header included, is left
                            // out.
                            if (hasExtraTaxes)
                            {
                                // ---- Lines Table ----
                                col.Item().PaddingTop(2).Table(table =>
                                {
                                    // Columns Differenation WHEN "hsa Extra Taxes"
                                    table.ColumnsDefinition(columns =>
                                        {
                                            // QuestPDF fills cells left to right, row by row, in
                                            // column order. These five tests must keep the same
                                            // order as the header cells and the body cells further
                                            // down, or values land under the wrong heading. The
                                            // column count is the number of true flags plus the
                                            // product column, which always comes last.
                                            if (showBptTax)
                                                columns.RelativeColumn();

                                            if (showFeesTax)
                                                columns.RelativeColumn();

                                            if (showFinalTax)
                                                columns.RelativeColumn();

                                            if (showPreTax)
                                                columns.RelativeColumn();

                                            if (showStampTax)
                                                columns.RelativeColumn();

                                            columns.RelativeColumn();
                                        });
                                    // QuestPDF repeats a table header on each page the table
                                    // spans.
                                    table.Header(header =>
                                        {
                                            if (showBptTax)
                                                header.Cell().Element(HeaderStyle).AlignCenter().Text("BPT").Bold();

                                            if (showFeesTax)
                                                header.Cell().Element(HeaderStyle).AlignCenter().Text("رسوم").Bold();

                                            if (showFinalTax)
                                                header.Cell().Element(HeaderStyle).AlignCenter().Text(" الضريبة النهائية").Bold();

                                            if (showPreTax)
                                                header.Cell().Element(HeaderStyle).AlignCenter().Text("ضريبة مقدم %1  ").Bold();

                                            if (showStampTax)
                                                header.Cell().Element(HeaderStyle).AlignCenter().Text("دمفة").Bold();

                                            header.Cell().Element(HeaderStyle).AlignCenter().Text("السلعة / الخدمة").Bold();
                                        });

                                    // الرسوم الحالية في حساب الضرائب => FeesAmount

                                    // drow items
                                    foreach (var line in itemsWithExtraTaxes)
                                    {
                                        // A zero amount prints as "-". A whole amount uses N0, so
                                        // 1500 prints as "1,500" with the current culture's group
                                        // separator. Any other amount uses N2, so 12.5 prints as
                                        // "12.50". A negative whole amount such as -3 has
                                        // remainder 0 and prints with N0.
                                        if (showBptTax) table.Cell().Element(CellStyle).AlignCenter().Text(line.BptAmount == 0 ? "-" : (line.BptAmount % 1 == 0 ? line.BptAmount.ToString("N0") : line.BptAmount.ToString("N2")));

                                        if (showFeesTax) table.Cell().Element(CellStyle).AlignCenter().Text(line.FeesAmount == 0 ? "-" : (line.FeesAmount % 1 == 0 ? line.FeesAmount.ToString("N0") : line.FeesAmount.ToString("N2")));

                                        if (showFinalTax) table.Cell().Element(CellStyle).AlignCenter().Text(line.FinalAmount == 0 ? "-" : (line.FinalAmount % 1 == 0 ? line.FinalAmount.ToString("N0") : line.FinalAmount.ToString("N2")));

                                        if (showPreTax) table.Cell().Element(CellStyle).AlignCenter().Text(line.PreTaxAmount == 0 ? "-" : (line.PreTaxAmount % 1 == 0 ? line.PreTaxAmount.ToString("N0") : line.PreTaxAmount.ToString("N2")));

                                        if (showStampTax) table.Cell().Element(CellStyle).AlignCenter().Text(line.StampAmount == 0 ? "-" : (line.StampAmount % 1 == 0 ? line.StampAmount.ToString("N0") : line.StampAmount.ToString("N2")));

                                        // The product name is always the final cell, and it
                                        // completes the row that the optional cells before it
                                        // started.
                                        table.Cell().Element(CellStyle).AlignCenter().Text(line.ProductName);
                                    }
                                });
                            }
                        });
                    });


                // ----------------- Footer -----------------
                page.Footer().Column(fCol =>
                {
                    // CleanAddress returns an empty string for a missing address or one that
                    // cleans down to nothing, and this test then skips the address row.
                    var cleanSellerAddress = CleanAddress(first.SellerAddress);

                    if (!string.IsNullOrWhiteSpace(cleanSellerAddress))
                    {
                        fCol.Item().PaddingTop(5).Row(row =>
                        {
                            row.RelativeItem()
                               .AlignCenter()
                               .Text(cleanSellerAddress)
                               .FontSize(9);
                        });
                    }

                    // This bordered red notice is printed on every page, whatever the invoice
                    // data.
                    fCol.Item().PaddingTop(5)
                        .Border(1)
                        .BorderColor(Colors.Red.Lighten3)
                        .Padding(5)
                        .AlignCenter()
                        .Text("أي تغيير في الفاتورة يعرضك للمساءلة القانونية")
                        .FontSize(8)
                        .FontColor(Colors.Red.Medium);

                    fCol.Item().PaddingVertical(5)
                        .LineHorizontal(0.5f)
                        .LineColor(Colors.Grey.Medium);

                    // The page number and the total are filled in by QuestPDF while it renders, so
                    // they stay correct however many pages the table needs.
                    fCol.Item().Row(row =>
                    {
                        row.RelativeItem()
                            .AlignLeft()
                            .Text(t =>
                            {
                                t.Span("صفحة ").FontSize(8);
                                t.CurrentPageNumber().FontSize(8);
                                t.Span(" من ").FontSize(8);
                                t.TotalPages().FontSize(8);
                            });

                        row.RelativeItem()
                            .AlignRight()
                            .Text("نظام الفوترة الإلكترونية - ديوان الضرائب")
                            .FontSize(8);
                    });
                });
            });
        });

        // Layout is computed here, so content that cannot be placed surfaces as an exception from
        // this call rather than from Document.Create.
        var pdfBytes = document.GeneratePdf();

        return pdfBytes;
    }

    // ------------------ Styling Helpers ------------------

    private static IContainer CellStyle(IContainer c) =>
        c.Border(0.5f)
         .BorderColor(Colors.Grey.Medium)
         .Padding(5)
         .Background(Colors.White);

    /// <summary>
    /// Element passes the cell's container to this method and continues the chain on the container
    /// it returns. The AlignCenter and Text that follow therefore sit inside the grey background,
    /// border and padding.
    /// </summary>
    private static IContainer HeaderStyle(IContainer c) =>
        c.Background(Colors.Grey.Lighten2)
         .Border(0.5f)
         .BorderColor(Colors.Grey.Medium)
         .Padding(5);

    // ------------------ Boxes ------------------

    private static void BorderedBox(IContainer container, string title, System.Action<ColumnDescriptor> inner)
    {
        // The title is always the first item of the column, and inner then adds its items after it
        // into the same column.
        container.PaddingTop(2)
                 .Border(1)
                 .BorderColor(Colors.Grey.Lighten1)
                 .Padding(2)
                 .Column(c =>
                 {
                     c.Item().Text(title).FontSize(9).Bold();
                     inner(c);
                 });
    }

    // ------------------ Address cleaning ------------------
    private static string CleanAddress(string? address)
    {
        // A null, empty or whitespace-only address returns an empty string at once, so the
        // replacements below never see null.
        if (string.IsNullOrWhiteSpace(address)) return "";

        // Every backslash is removed before the other patterns are matched.
        address = address.Replace(@"\", "");
        // The "N/A/" form is removed first so that its trailing slash goes with it. For example,
        // "Main St/N/A/City" becomes "Main St/City", whereas removing "N/A" first would leave
        // "Main St//City".
        address = address.Replace("N/A/", "").Replace("N/A", "");
        // A slash set off by spaces becomes one space, so "Block 4 / Street 9" becomes "Block 4
        // Street 9". The trim then drops any edge spaces left by the earlier removals.
        address = address.Replace(" / ", " ").Trim();
        // A slash directly before a comma becomes a comma and a space, so "City/,Zone" becomes
        // "City, Zone".
        address = address.Replace("/,", ", ");
        address = address.Replace(",,", ",");

        // An address that is now only spaces, for example one that held nothing but "N/A", is
        // reduced to an empty string here.
        if (string.IsNullOrWhiteSpace(address)) address = "";
        // The literal "undefined" must match the whole string, case included, to be dropped. Any
        // other value gets a last trim for the space that the "/," replacement can leave at the
        // end.
        return address == "undefined" ? "" : address.Trim();
    }
}
