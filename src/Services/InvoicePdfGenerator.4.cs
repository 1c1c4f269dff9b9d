/*
 * Builds an A4 invoice PDF with QuestPDF and writes it to the given path. The list holds one entry
 * per invoice line, while the header fields, notes, totals, amount in words, seller and issuer
 * details all come from the first entry, so every entry is expected to carry the same
 * invoice-level values. The page has a three-part header, a line-item table whose discount column
 * appears only when some line has a discount, a totals table with the grand total written in
 * words, a footer row with the optional QR image and seller name, and an issuer line. Local
 * styling helpers give header and body cells their borders and padding.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services;
public static partial class InvoicePdfGenerator
{

    /// <summary>
    /// Items are rendered in list order as table rows; qrCodeImage may be null, in which case the
    /// footer simply has no image.
    /// </summary>
    public static void Generate(string outputPath, List<InvoicePrintDto> items, byte[] qrCodeImage)
    {
        // Null or empty input returns before any document is built, so nothing is written to
        // outputPath and a caller cannot assume the file exists afterwards.
        if (items == null || items.Count == 0) return;

        // Invoice-level values are read from this entry only; differing values on later entries
        // are ignored.
        var first = items[0];

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(20);
                page.PageColor(Colors.White);
                // Arial at 11 points is the default for all text on the page; later FontSize calls
                // override it only for their own text.
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(11));

                // Three equal-width parts: buyer details on the left, the company block in the
                // middle, and the invoice number with the manufacturing code on the right.
                page.Header().Row(header =>
                {
                    header.RelativeItem().Column(col =>
                    {
                        col.Item().Text(t =>
                        {
                            t.Span("اسم العميل : ").Bold();
                            // Null text fields fall back to an empty string, so a missing value
                            // prints as blank.
                            t.Span(first.BuyerName ?? "" );
                        });
                        col.Item().PaddingTop(5).Text(t =>
                        {
                            t.Span("العنوان : ").Bold();
                            t.Span(first.BuyerAddress ?? "");
                        });
                    });

                    header.RelativeItem().AlignCenter().Column(col =>
                    {
                        col.Item().AlignCenter().Text((first.CompanyName ?? "") + First(Services.InvoicePrintService.IsAppLtr, " Co.", " شركة")).Bold().FontSize(12);
                        // The suffix language follows InvoicePrintService.IsAppLtr: English text
                        // when true, Arabic otherwise.
                        col.Item().AlignCenter().Text((first.SubName ?? "") + (Services.InvoicePrintService.IsAppLtr ? " - Authentic Product" : " - منتج أصلي")).FontSize(11);

                        col.Item().AlignCenter().Text(First(Services.InvoicePrintService.IsAppLtr, "Tax Balance", "الرصيد الضريبي")).FontSize(11);
                        // TaxBalance is nullable; when it is null, only the currency name is
                        // shown. N0 rounds to whole units with group separators, so 12345.6
                        // becomes 12,346 under a culture that groups with commas.
                        col.Item().AlignCenter().Text((first.TaxBalance?.ToString("N0") ?? "") + " " + (first.CurrencyName ?? "")).Bold().FontSize(10);
                    });

                    header.RelativeItem().PaddingTop(0).AlignRight().Column(col =>
                    {
                        col.Item().Text(t =>
                        {
                            t.Span("رقم الفاتورة : ").Bold();
                            t.Span(first.InvoiceNumber.ToString());
                        });
                        col.Item().PaddingTop(5).Text(t =>
                        {
                            t.Span("كود المصنع : ").Bold();
                            t.Span(first.ManufacturingCode ?? "");
                        });
                    });
                });

                page.Content().PaddingVertical(20).Column((ColumnDescriptor col) =>
                {
                    // Computed once so that the column definition, the header and every row agree
                    // on whether the discount column exists. If no line has a discount above zero,
                    // the column is hidden everywhere.
                    bool showDiscountColumn = items.Any(i => i.ProductDiscount > 0);
                    col.Item().Table(table =>
                    {
                        // Six columns, or seven with the discount column, all of equal width.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            if (showDiscountColumn) c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                            c.RelativeColumn(1);
                        });
                        table.Header(h =>
                        {
                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الضريبة").AlignCenter().Bold().FontColor(Colors.Black);
                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السعر الكلي").AlignCenter().Bold().FontColor(Colors.Black);
                            if (showDiscountColumn)
                                h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الخصم").AlignCenter().Bold().FontColor(Colors.Black);
                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("وحدة القياس - السعر").AlignCenter().Bold().FontColor(Colors.Black);
                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("العدد").AlignCenter().Bold().FontColor(Colors.Black);
                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("السلعة/الخدمة").AlignCenter().Bold().FontColor(Colors.Black);
                            h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text("الكود").AlignCenter().Bold().FontColor(Colors.Black);
                        });

                        // QuestPDF places cells one after another and starts a new row after the
                        // last column. Each item must therefore add exactly as many cells as there
                        // are columns, or every following row would shift.
                        foreach (var item in items)
                        {
                            // Whole numbers print with N0 and fractional ones with N2, so 250
                            // shows as 250 and 12.5 as 12.50. The same rule is repeated for every
                            // numeric cell.
                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.TaxAmount % 1 == 0 ? item.TaxAmount.ToString("N0") : item.TaxAmount.ToString("N2"));
                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.AmountAfterDiscount % 1 == 0 ? item.AmountAfterDiscount.ToString("N0") : item.AmountAfterDiscount.ToString("N2"));
                            
                            if (showDiscountColumn)
                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductDiscount % 1 == 0 ? item.ProductDiscount.ToString("N0") : item.ProductDiscount.ToString("N2"));
                            
                            // The price is concatenated using its default ToString, without the
                            // N0/N2 formatting used in the other cells.
                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.UnitName + " - " + item.ProductPrice);
                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.QuantityNo % 1 == 0 ? item.QuantityNo.ToString("N0") : item.QuantityNo.ToString("N2"));
                            table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductName ?? "");
                            
                            // A blank or whitespace code shows a dash, so each row still adds the
                            // same number of cells.
                            if (!string.IsNullOrWhiteSpace(item.ProductCode))
                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text(item.ProductCode ?? "");
                            else
                                table.Cell().Element(CellStyle).AlignCenter().AlignMiddle().Text("--");
                        }
                    });

                    void bottomCol(ColumnDescriptor c)
                    {
                        c.Item().Text(": ملاحظات").AlignRight().Bold().FontSize(11);
                        c.Item().Padding(5).Text(first.Note ?? "").FontSize(10).AlignRight();
                    }

                    // Builds the totals block: a five-column summary table and, below it, the
                    // grand total written in words.
                    void bottomCol2(ColumnDescriptor bottomCol)
                    {
                        bottomCol.Spacing(5);
                        bottomCol.Item().AlignRight().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                            });
                            
                            table.Header(h =>
                            {
                                // The five labels are in column order, and the value cells below
                                // are added in the same order, so reordering one list means
                                // reordering the other.
                                foreach(var s in new[] {"إجمالي ( الضريبة و المبيعات بعد الخصم )", "إجمالي الضريبة على المبيعات بعد الخصم", "إجمالي المبيعات بعد الخصم", "قيمة الخصم ", "إجمالي المبيعات قبل الخصم"})
                                {
                                    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text(s).AlignCenter().Bold().FontColor(Colors.Black);
                                }
                            });
                            
                            // The totals are taken from the first entry as given; they are not
                            // summed from the line items here.
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.TotalInvoice % 1 == 0 ? first.TotalInvoice.ToString("N0") : first.TotalInvoice.ToString("N2")).Bold();
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.TotalInvoiceTax % 1 == 0 ? first.TotalInvoiceTax.ToString("N0") : first.TotalInvoiceTax.ToString("N2"));
                            
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Total_Discount % 1 == 0 ? first.Total_Discount.ToString("N0") : first.Total_Discount.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Discount % 1 == 0 ? first.Discount.ToString("N0") : first.Discount.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Total_Amount % 1 == 0 ? first.Total_Amount.ToString("N0") : first.Total_Amount.ToString("N2"));
                        });

                        bottomCol.Item().Row(r =>
                        {
                            // TotalInvoice is turned into words with the currency name and
                            // SubUnitAr as unit names, and a null result prints blank.
                            r.RelativeItem().Padding(5).Background("#33EEEEEE").AlignRight().AlignMiddle().Text(ArabicNumberConverter.ToWords(first.TotalInvoice, first.CurrencyName?.ToString() ?? "", first.SubUnitAr?.ToString() ?? "") ?? "").Bold().FontSize(11);
                            // A fixed 150-point label sits beside the words, which take the
                            // remaining width.
                            r.ConstantItem(150).Padding(5).Background("#D1D9E6").AlignRight().Text("إجمالي ( الضريبة و المبيعات بعد الخصم ) كتابة ").Bold();
                        });
                    }

                    // The content column stacks, in order: the item table, the totals, the footer
                    // with QR image and seller, and then the issuer line.
                    col.Item().Column(bottomCol2);
                    col.Item().PaddingTop(0).Element(Footer);
                    col.Item().Element(Footer3);

                    // Declared after its use above; C# local functions are in scope throughout
                    // their enclosing block.
                    void Footer(IContainer container)
                    {
                        container.Row(row =>
                        {
                            // Without a QR image, the seller column takes the whole row width.
                            if (qrCodeImage != null)
                                row.ConstantItem(120).AlignLeft().Image(qrCodeImage);
                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                c.Item().AlignRight().PaddingTop(25).Text(t => t.Span(": اسم البائع").Bold());
                                c.Item().AlignRight().PaddingTop(20).PaddingRight(20).Text(t => t.Span(first.FullName).Bold().FontSize(11));

                            });

                        });
                    }

                    void Footer3(IContainer container)
                    {
                        container.Column(c =>
                        {
                            // The issuer name is FTNAM and LTNAM joined by a space. The creation
                            // date uses its default ToString, so its format follows the current
                            // culture.
                            c.Item().AlignCenter().Text(t => { t.Span("صدرت بواسطة "); t.Span(first.FTNAM + " " + first.LTNAM).Bold(); t.Span(": ترميز, وقت الاصدار ").Bold(); t.Span(first.InvoiceCreationDate.ToString()); });

                        });
                    }

                    // HeaderStyle draws only black top and bottom borders, while CellStyle draws a
                    // full light grey border with 10-point text. Both are static, so they cannot
                    // capture the surrounding invoice data.
                    static IContainer HeaderStyle(IContainer container) => container
                        .DefaultTextStyle(x => x.SemiBold().Bold())
                        .BorderHorizontal(1)
                        .BorderColor(Colors.Black)
                        .Background(Colors.White)
                        .Padding(1);

                    static IContainer CellStyle(IContainer container) => container
                        .Border(1)
                        .BorderColor(Colors.Grey.Lighten2)
                        .PaddingVertical(3)
                        .PaddingHorizontal(5)
                        .DefaultTextStyle(x => x.FontSize(10));
                });
            });
        }).GeneratePdf(outputPath);
    }
}
