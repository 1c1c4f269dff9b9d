/*
 * Builds an A4-landscape invoice PDF with QuestPDF and writes it to a file path. Invoice-level
 * fields (title, supplier, project, notes, totals, seller) are read only from the first item, and
 * each item in the list becomes one row of the line-item table. A column for discounts appears
 * only when some item has a discount. An optional QR image is placed beside the seller's name at
 * the bottom. The whole layout is described inside one Document.Create call and rendered at the
 * end by GeneratePdf(outputPath).
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services;

/// <summary>
/// Stateless helper; the only state it touches is the global QuestPDF license setting.
/// </summary>
public static class InvoicePdfGenerator
{
    /// <summary>
    /// Needs a non-empty items list, because items.First() throws InvalidOperationException on an
    /// empty one. A null qrCodeImage leaves the QR slot out and lets the seller column take the
    /// full footer width.
    /// </summary>
    public static void Generate(
        List<InvoicePrintDto> items,
        string outputPath,
        byte[]? qrCodeImage = null)
    {
        // The license must be set before any document is generated. It is a process-wide setting,
        // so assigning it on every call just repeats the same value.
        QuestPDF.Settings.License = LicenseType.Community;
        // The header, project, notes, totals and seller sections use only this element, so those
        // fields on later items never appear in the PDF.
        var first = items.First();

        Document.Create(container =>
        {
            // Page size is given in points: 11.69 × 72 ≈ 841.7 wide and 8.27 × 72 ≈ 595.4 high,
            // which is A4 in landscape.
            container.Page(page =>
            {
                // ✅ PageSize تخصيص مثل الـ Word
                page.Size(11.69f * 72, 8.27f * 72);
                page.Margin(10);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Times New Roman"));
                page.PageColor("#FDFBD4");

                // ================= HEADER =================
                page.Header().Column(col =>
                {
                    col.Spacing(3);

                    // The relative asset path is resolved against the process's current working
                    // directory. The logo is scaled by FitArea to fit inside the 200×30 box
                    // without distortion.
                    col.Item()
                        .AlignCenter()
                        .Width(200)
                        .Height(30)
                        .Image("Assets/header_logo.png")
                        .FitArea();

                    col.Item().AlignCenter()
                        .Text($"فاتورة رقم : ({first.InvoiceNo}) {first.FullName}")
                        .Bold()
                        .FontSize(20);
                });

                // ================= CONTENT =================
                page.Content().Column(mainCol =>
                {
                    mainCol.Spacing(10);

                    // ================= Header Info =================
                    mainCol.Item().Border(1).BorderColor("#CCC").Padding(5).Column(info =>
                    {
                        // Both RelativeItem cells have the same weight, so each label takes half
                        // the row width.
                        info.Item().Row(row =>
                        {
                            row.RelativeItem().Text($"العنوان: {first.SupplierAddress}");
                            row.RelativeItem().Text($"رقم التسجيل الضريبي: {first.VatNo}");
                        });

                        info.Item().Row(row =>
                        {
                            row.RelativeItem().Text($"فاتورة: {first.InvoiceNo}");
                            row.RelativeItem().Text($"تاريخ الفاتورة: {first.InvoiceDate}");
                        });

                        info.Item().Text($"شركة: {first.CompanyName}")
                            .Bold()
                            .FontSize(15);
                    });

                    // ================= Project Info =================
                    mainCol.Item().Border(1).BorderColor("#CCC").Padding(8).Column(info =>
                    {
                        info.Item().AlignCenter().Text(first.ProjectName).FontSize(14).Bold();
                        info.Item().AlignCenter().Text(first.ProjectLocation).FontSize(13);
                        info.Item().AlignCenter().Text($"الموقع : {first.ProjectSalesOffice}").FontSize(13);
                        info.Item().AlignCenter().Text($"البائع : {first.FullName}").FontSize(12);
                        info.Item().AlignCenter().Text(first.Address).FontSize(11);
                        info.Item().AlignCenter().Text($"الصيغة القانونية : {first.LegalForm}").FontSize(12);
                        info.Item().AlignCenter().Text($"الرقم الضريبي : {first.TaxNumber}").FontSize(12);
                    });

                    // ================= Table =================
                    mainCol.Item().Table(table =>
                    {
                        // ✅ عرض الأعمدة بشكل نسبي
bool showDiscountColumn = items.Any(i => i.ProductDiscount > 0);

// The table has seven columns when at least one item has ProductDiscount > 0, otherwise six. For
// example, discounts of 0 and 5 give seven columns. QuestPDF fills cells left to right and wraps
// by the column count, so the same flag must also gate the header cell and each row's discount
// cell, or later cells shift into the wrong columns.
table.ColumnsDefinition(c =>
{
    // Columns are declared from left to right, so tax is leftmost and the code column ends up
    // rightmost for right-to-left reading.
    c.RelativeColumn(1f); // ضريبة
    c.RelativeColumn(1f); // سعر
    if (showDiscountColumn)
        c.RelativeColumn(1f); // خصم
    c.RelativeColumn(1f); // وحدة
    c.RelativeColumn(1f); // عدد
    c.RelativeColumn(1f); // وصف
    c.RelativeColumn(1f); // كود
});

                       // 2. الهيدر (ترتيب عكسي مباشر متوافق مع الصفوف)
table.Header(h =>
{
    // الناتج
    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الضريبة").AlignCenter()
        .Bold().FontColor(Colors.Black);

    // Header cells follow the same left-to-right order as the column definitions and the row cells
    // below.
    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السعر الكلي").AlignCenter()
        .Bold().FontColor(Colors.Black);

    if (showDiscountColumn)
    {
        h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الخصم").AlignCenter()
            .Bold().FontColor(Colors.Black);
    }

    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("وحدة القياس - السعر").AlignCenter()
        .Bold().FontColor(Colors.Black);

    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("العدد").AlignCenter()
        .Bold().FontColor(Colors.Black);

    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السلعة/الخدمة").AlignCenter()
        .Bold().FontColor(Colors.Black);

    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الكود").AlignCenter()
        .Bold().FontColor(Colors.Black);
});

// 3. الـ Body Rows
foreach (var item in items)
{
    // A whole value is printed with N0 and any fraction with N2, using the current culture's
    // separators. For example, 150 gives "150" and 1234.567 gives "1,234.57". The same rule is
    // applied to the other numeric cells.
    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(
        item.TaxAmount % 1 == 0 ? item.TaxAmount.ToString("N0") : item.TaxAmount.ToString("N2"));

    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(
        item.AmountAfterDiscount % 1 == 0 ? item.AmountAfterDiscount.ToString("N0") : item.AmountAfterDiscount.ToString("N2"));

    if (showDiscountColumn)
    {
        table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(
            item.ProductDiscount % 1 == 0 ? item.ProductDiscount.ToString("N0") : item.ProductDiscount.ToString("N2"));
    }

    // ProductPrice is concatenated with its default ToString, so it does not get the N0/N2
    // formatting; a unit "Box" and price 12.5 print "Box - 12.5".
    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.UnitName +" - "+ item.ProductPrice);
    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(
        item.QuantityNo % 1 == 0 ? item.QuantityNo.ToString("N0") : item.QuantityNo.ToString("N2"));
    // A null product name prints as an empty cell, so the row still emits exactly one cell for
    // this column.
    table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductName ?? "");

    // Blank, whitespace-only or null codes show "--". Each branch adds exactly one cell, keeping
    // the row aligned with the column count.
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

                

                    // Notes
                    mainCol.Item().Column(col =>
                    {
                        // The notes block is right-aligned to match the Arabic text direction.
                        col.Item().Text(": ملاحظات").FontSize(11).Bold().AlignRight();
                        col.Item().Padding(5).Text(first.Note).FontSize(10).AlignRight();
                    });

                   // Totals
            mainCol.Item().Column(bottomCol =>
            {
                bottomCol.Spacing(5);

                // جدول الأرقام (الجديد بالترتيب الصحيح)
                bottomCol.Item().AlignRight().Table(table =>
                {
                // There are five equal columns, one per header string below and one per value cell
                // that follows.
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1f);
                });                   table.Header(h =>
                    {
                        // الهيدرز بالترتيب الجديد
                        string[] headers = {
                        "إجمالي ( الضريبة و المبيعات بعد الخصم )",
                        "إجمالي الضريبة على المبيعات بعد الخصم",
                        "إجمالي المبيعات بعد الخصم",
                        "قيمة الخصم ",
                        "إجمالي المبيعات قبل الخصم"
                        };

                        // One header cell is created per string, in array order from left to
                        // right.
                        foreach (var hText in headers)
                        {
                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text(hText).AlignCenter().Bold().FontColor(Colors.Black);
                        }
                    });

                                    // الأرقام بالمطابقة التامة مع الهيدر
                    table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(
                        first.TotalInvoice % 1 == 0 ? first.TotalInvoice.ToString("N0") : first.TotalInvoice.ToString("N2")
                    ).Bold();

                    // Value cells are matched to header strings by position only. Reordering the
                    // headers array without reordering these five cells, or the reverse, would put
                    // numbers under the wrong labels.
                    table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(
                        first.TotalInvoiceTax % 1 == 0 ? first.TotalInvoiceTax.ToString("N0") : first.TotalInvoiceTax.ToString("N2")
                    );

                    table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(
                        first.Total_Discount % 1 == 0 ? first.Total_Discount.ToString("N0") : first.Total_Discount.ToString("N2")
                    );

                    table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(
                        first.Discount % 1 == 0 ? first.Discount.ToString("N0") : first.Discount.ToString("N2")
                    );

                    table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(
                        first.Total_Amount % 1 == 0 ? first.Total_Amount.ToString("N0") : first.Total_Amount.ToString("N2")
                    );
                });

                // تحويل لكتابة الأرقام
                bottomCol.Item().Row(r =>
                {
                    // The invoice total is converted to words with the currency and sub-unit
                    // names. Null names become empty strings, and a null result prints as empty
                    // text.
                    r.RelativeItem().Padding(5).Background("#33EEEEEE").AlignRight().AlignMiddle()
                     .Text(ArabicNumberConverter.ToWords(
                         first.TotalInvoice,
                         first.CurrencyName?.ToString() ?? "",
                         first.SubUnitAr?.ToString() ?? "") ?? "")
                     .FontSize(11).Bold();

                    // The fixed 150-point label sits to the right of the words; the words cell
                    // takes the remaining width.
                    r.ConstantItem(150).Padding(5).Background("#D1D9E6").AlignRight()
                     .Text("إجمالي ( الضريبة و المبيعات بعد الخصم ) كتابة ")
                     .Bold();
                });
            });

                    // Footer (QR + Seller)
                    mainCol.Item().Row(row =>
                    {
                        // With no QR bytes the ConstantItem is skipped, and the RelativeItem below
                        // expands across the whole row.
                        if (qrCodeImage != null)
                        {
                            row.ConstantItem(120)
                               .AlignLeft()
                               .Image(qrCodeImage);
                        }

                        row.RelativeItem()
                           .AlignRight()
                           .Column(c =>
                           {
                               // Top padding pushes the seller label down, roughly alongside the
                               // QR image when one is present.
                               c.Item().PaddingTop(25)
                                .AlignRight()
                                .Text(": اسم البائع")
                                .Bold();

                               c.Item().PaddingTop(20).PaddingRight(20)
                                .AlignRight()
                                .Text(first.FullName)
                                .FontSize(11)
                                .Bold();
                           });
                    });
                });
            });

            // ================= Styles =================
            static IContainer HeaderStyle(IContainer container)
            {
                // Shared border, padding and alignment for header cells, applied through
                // Element(). CellStyle below applies the same settings to body cells.
                return container
                    .Border(1)
                    .BorderColor(Colors.Black)
                    .Padding(3)
                    .AlignCenter()
                    .AlignMiddle();
            }

            static IContainer CellStyle(IContainer container)
            {
                return container
                    .Border(1)
                    .BorderColor(Colors.Black)
                    .Padding(3)
                    .AlignCenter()
                    .AlignMiddle();
            } 
        }).GeneratePdf(outputPath);
    }




}
