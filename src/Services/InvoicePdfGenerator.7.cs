/*
 * Builds an A4 invoice PDF in memory from a list of row dictionaries and returns its bytes. Each
 * row is turned into a DTO by MapToDto. The first DTO supplies the header, the totals table, the
 * amount in words, the note and the seller block. Every DTO can also add a row to an optional
 * table of extra taxes. Layout is delegated to QuestPDF's fluent API, with helper methods for the
 * header block and the cell styles.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    /// <summary>
    /// QuestPDF ile modern & profesyonel PDF fatura üretici.
    /// </summary>
    public static partial class InvoicePdfGenerator
    {
        // ══════════════════════════════════════════════════════════
        // PUBLIC API
        // ══════════════════════════════════════════════════════════

        public static byte[] GeneratePreview(List<Dictionary<string, object>> data, byte[] qrCode = null)
        {
            // A null or empty list returns null instead of a PDF, so callers must check for null
            // before saving or showing the result.
            if (data == null || data.Count == 0)
                return null;

            // Each dictionary is mapped once. All document-level fields are read from the first
            // item, and the other items matter only for the extra-taxes table.
            var items = data.Select(MapToDto).ToList();
            var first = items.First();

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The default text style of 9pt Arial applies to every Text call below that
                    // does not set its own size or font.
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Content().Column(col =>
                    {
                        col.Spacing(8);

                        col.Item().Row(main =>
                        {
                            main.RelativeItem(3).Element(c => ComposeHeaderBlock(c, first));
                            // The header block is the only relative item, so it fills the width
                            // left after this fixed 100pt column, which shows NumberOnly in large
                            // type.
                            main.ConstantItem(100).AlignMiddle().Row(r => r.RelativeItem().AlignRight().AlignMiddle().Text(first.NumberOnly).FontSize(28));
                        });

                        col.Item().PaddingTop(5).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Five equal-width columns, one for each of the five header titles
                                // written below.
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                            });

                            // QuestPDF fills cells in order, so the n-th title in this array sits
                            // above the n-th value cell that follows.
                            table.Header(h =>
                            {
                                foreach (var title in new[] { "إجمالي ( الضريبة و المبيعات بعد الخصم )", "إجمالي الضريبة على المبيعات بعد الخصم", "إجمالي المبيعات بعد الخصم", "قيمة الخصم ", "إجمالي المبيعات قبل الخصم" })
                                    h.Cell().Element(HeaderStyle).AlignCenter().AlignMiddle().Text(title).AlignCenter().FontColor(Colors.Black).Bold();
                            });

                            // Whole amounts drop their decimals and fractional ones keep two. For
                            // example, 1500m gives "1,500" and 1500.5m gives "1,500.50", with
                            // separators taken from the current culture.
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.TotalInvoice % 1m == 0 ? first.TotalInvoice.ToString("N0") : first.TotalInvoice.ToString("N2")).Bold();
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.TotalInvoiceTax % 1m == 0 ? first.TotalInvoiceTax.ToString("N0") : first.TotalInvoiceTax.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Total_Discount % 1m == 0 ? first.Total_Discount.ToString("N0") : first.Total_Discount.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Discount % 1m == 0 ? first.Discount.ToString("N0") : first.Discount.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Total_Amount % 1m == 0 ? first.Total_Amount.ToString("N0") : first.Total_Amount.ToString("N2"));                        });

                        col.Item().Row(r =>
                        {
                            // The total is spelled out by ArabicNumberConverter with the currency
                            // and sub-unit names, each falling back to an empty string when null.
                            // A null result also becomes an empty string, so Text never receives
                            // null.
                            r.RelativeItem().Padding(5).Background("#33EEEEEE").AlignRight().AlignMiddle().Text(ArabicNumberConverter.ToWords(first.TotalInvoice, first.CurrencyName?.ToString() ?? "", first.SubUnitAr?.ToString() ?? "") ?? "").Bold().FontSize(11);
                            r.ConstantItem(150).Padding(5).Background("#D1D9E6").AlignRight().Text("إجمالي ( الضريبة و المبيعات بعد الخصم ) كتابة ").Bold();
                        });

                        // The note box is added only when the first item has a non-empty note.
                        if (!string.IsNullOrEmpty(first.Note))
                        {
                            col.Item().PaddingTop(2).Background("#33EEEEEE").Padding(8).Column(c =>
                            {
                                c.Item().AlignRight().Text(": ملاحظة").Bold();
                                c.Item().AlignRight().Text(first.Note).FontSize(11);
                            });
                        }

                        // Extra taxes table (RTL column order)
                        var itemsWithExtraTaxes = items.Where(d => d.BptAmount > 0 || d.FeesAmount > 0 || d.FinalAmount > 0 || d.PreTaxAmount > 0 || d.StampAmount > 0).ToList();
                        // Each flag turns on one column only if at least one item has a positive
                        // amount of that kind. Column definitions, header cells and row cells are
                        // all gated by the same flags, so their counts stay equal. Changing one
                        // without the others would shift values under the wrong headings.
                        var showBptTax = itemsWithExtraTaxes.Any(i => i.BptAmount > 0);
                        var showFeesTax = itemsWithExtraTaxes.Any(i => i.FeesAmount > 0);
                        var showFinalTax = itemsWithExtraTaxes.Any(i => i.FinalAmount > 0);
                        var showPreTax = itemsWithExtraTaxes.Any(i => i.PreTaxAmount > 0);
                        var showStampTax = itemsWithExtraTaxes.Any(i => i.StampAmount > 0);

                        // The extra-taxes table is left out when no item has a positive amount in
                        // any of the five fields.
                        if (itemsWithExtraTaxes.Any())
                        {
                            col.Item().PaddingTop(2).Padding(8).Column(c => { });
                            col.Item().PaddingTop(2).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    if (showBptTax) columns.RelativeColumn();
                                    if (showFeesTax) columns.RelativeColumn();
                                    if (showFinalTax) columns.RelativeColumn();
                                    if (showPreTax) columns.RelativeColumn();
                                    if (showStampTax) columns.RelativeColumn();
                                    // The product-name column is always added and comes last,
                                    // which places it on the right edge to match right-to-left
                                    // reading. For example, if only fees and stamp amounts are
                                    // positive, the table has three columns: fees, stamp and
                                    // product name.
                                    columns.RelativeColumn();
                                });

                                table.Header(header =>
                                {
                                    if (showBptTax) header.Cell().Element(HeaderStyle).Text("القيمة الخاصة").AlignCenter().Bold();
                                    if (showFeesTax) header.Cell().Element(HeaderStyle).Text("الرسوم").AlignCenter().Bold();
                                    if (showFinalTax) header.Cell().Element(HeaderStyle).Text("الضريبة النهائية").AlignCenter().Bold();
                                    if (showPreTax) header.Cell().Element(HeaderStyle).Text("الضريبة المسبقة").AlignCenter().Bold();
                                    if (showStampTax) header.Cell().Element(HeaderStyle).Text("الدمغة").AlignCenter().Bold();
                                    header.Cell().Element(HeaderStyle).Text("اسم المنتج").AlignCenter().Bold();
                                });

                                // Only items with at least one positive extra amount get a row. An
                                // item with several such amounts gets one row covering all of its
                                // shown columns.
                                foreach (var item in itemsWithExtraTaxes)
                                {
                                    // Within a shown column, an item whose amount is exactly zero
                                    // prints "-" instead of a number. Other amounts use the same
                                    // N0/N2 rule as the totals table.
                                    if (showBptTax) table.Cell().Element(CellStyle).AlignCenter().Text(item.BptAmount == 0 ? "-" : (item.BptAmount % 1m == 0 ? item.BptAmount.ToString("N0") : item.BptAmount.ToString("N2")));
                                    if (showFeesTax) table.Cell().Element(CellStyle).AlignCenter().Text(item.FeesAmount == 0 ? "-" : (item.FeesAmount % 1m == 0 ? item.FeesAmount.ToString("N0") : item.FeesAmount.ToString("N2")));
                                    if (showFinalTax) table.Cell().Element(CellStyle).AlignCenter().Text(item.FinalAmount == 0 ? "-" : (item.FinalAmount % 1m == 0 ? item.FinalAmount.ToString("N0") : item.FinalAmount.ToString("N2")));
                                    if (showPreTax) table.Cell().Element(CellStyle).AlignCenter().Text(item.PreTaxAmount == 0 ? "-" : (item.PreTaxAmount % 1m == 0 ? item.PreTaxAmount.ToString("N0") : item.PreTaxAmount.ToString("N2")));
                                    if (showStampTax) table.Cell().Element(CellStyle).AlignCenter().Text(item.StampAmount == 0 ? "-" : (item.StampAmount % 1m == 0 ? item.StampAmount.ToString("N0") : item.StampAmount.ToString("N2")));
                                    table.Cell().Element(CellStyle).AlignCenter().Text(item.ProductName);
                                }
                            });
                        }

                        col.Item().PaddingTop(5).Row(row =>
                        {
                            // The seller name is pushed down and in by extra padding, under its
                            // bold label on the right.
                            row.RelativeItem().AlignRight().Column(c => {
                                c.Item().PaddingTop(5).AlignRight().Text(": اسم البائع").Bold();
                                c.Item().PaddingTop(20).PaddingRight(20).AlignRight().Text(first.FullName).Bold().FontSize(11);
                            });
                        });


                        // ShowEntire keeps the whole footer (address, warning, rule and page line)
                        // together on one page instead of letting it split across a page break.
                        col.Item().PaddingTop(5).ShowEntire().Column(fCol =>
                        {
                            // The seller address is passed through CleanAddress, and its row is
                            // added only if the result is not blank.
                            var cleanSellerAddress = CleanAddress(first.SellerAddress);
                            if (!string.IsNullOrWhiteSpace(cleanSellerAddress))
                            {
                                fCol.Item().PaddingTop(5).Row(row =>
                                {
                                    row.RelativeItem().AlignCenter().Text(cleanSellerAddress).FontSize(9);
                                });
                            }

                            // The warning text is framed by a light red border and printed in
                            // smaller red type, so it stands apart from the grey data cells.
                            fCol.Item().PaddingTop(5).Border(1).BorderColor(Colors.Red.Lighten3).Padding(5).AlignCenter()
                                .Text("أي تغيير في الفاتورة يعرضك للمساءلة القانونية")
                                .FontSize(8).FontColor(Colors.Red.Medium);

                            fCol.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

                            fCol.Item().Row(row =>
                            {

                                // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                                // fills in at render time, so the page counter is correct even
                                // when the content spans several pages.
                                row.RelativeItem().AlignLeft().Text(text =>
                                {
                                    text.Span("صفحة ").FontSize(8);
                                    text.CurrentPageNumber().FontSize(8);
                                    text.Span(" من ").FontSize(8);
                                    text.TotalPages().FontSize(8);
                                });


                                // The footer row splits its width between the page counter on the
                                // left and the system label on the right.
                                row.RelativeItem().AlignRight().Text("نظام الفوترة الإلكترونية - ديوان الضرائب").FontSize(8);
                            });
                        });
                    });
                });
            });

            // GeneratePdf lays out and renders the whole document in memory and returns the PDF
            // bytes. Nothing is written to disk here.
            return document.GeneratePdf();
        }
    }
}
