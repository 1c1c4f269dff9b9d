/*
 * Renders a list of invoice line items into an A4 PDF and returns it as a rewound in-memory
 * stream. Header fields, the invoice details block and the footer address all come from the first
 * item, so every item is expected to belong to the same invoice. The middle table lists only items
 * that carry at least one positive extra amount, and its columns are chosen from those same items.
 * The header and footer are repeated on each page, with page numbering filled in at render time.
 */
using taxpayer_terminal.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace taxpayer_terminal.Services
{
    public static partial class InvoicePdfGenerator
    {
        /// <summary>
        /// The caller owns the returned stream and must dispose it; logoData is optional and only
        /// adds an image to the header when it is not null.
        /// </summary>
        public static MemoryStream Generate(
            List<InvoicePrintDto> items,
            byte[] logoData = null)
        {
            // An empty or null list is rejected before any layout work, because the first item is
            // read for header and footer data.
            if (items == null || items.Count == 0)
                throw new InvalidDataException("قائمة عناصر الفاتورة فارغة");

            // نستخدم أول عنصر لاستخراج البيانات العامة للفاتورة
            InvoicePrintDto first = items[0];

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Basic page setup
                    page.Size(PageSizes.A4);
                    // QuestPDF measures this margin in points, so the content area is inset by 20
                    // points on every side.
                    page.Margin(20);
                    // Every text element inherits this family and size unless it overrides them,
                    // as the footer's FontSize(8) calls do.
                    page.DefaultTextStyle(x => x.FontFamily("DejaVu Sans").FontSize(9));

                    // --- Header Section ---
                    page.Header().Column(headerCol =>
                    {
                        headerCol.Item().Row(row =>
                        {
                            // Left: Date
                            row.RelativeItem().AlignLeft().Column(c =>
                            {
                                // The date is printed as year-month-day, for example 2024-03-07,
                                // whatever the current culture is.
                                c.Item().PaddingTop(15).Text($"التاريخ  : {first.CreateDate:yyyy-MM-dd}");
                            });

                            // Right: Seller Logo
                            row.RelativeItem().AlignRight().Row(row =>
                            {
                                // This column has no content; it fills the remaining width of the
                                // right half so that the fixed 55-point logo slot sits at the far
                                // right edge.
                                row.RelativeItem().AlignRight().AlignMiddle().PaddingRight(6).Column(col =>
                                {
                                });
                                // Without a logo the right half holds only the empty column,
                                // leaving that side of the header blank.
                                if (logoData != null)
                                {
                                    row.ConstantItem(55).AlignRight().Image(logoData);
                                }
                            });
                        });

                        // Divider line under header
                        headerCol.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                    });

                    // --- Content ---
                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        col.Item().PaddingTop(5).Column(main =>
                        {
                            // Invoice Information
                            main.Item().Row(row =>
                            {
                                row.RelativeItem().AlignLeft().PaddingRight(5).Column(col =>
                                {
                                    col.Item().Row(row =>
                                    {
                                        // Each detail row pairs an 80-point fixed label cell with
                                        // a value cell that takes the rest of the width.
                                        row.ConstantItem(80).Text("رقم الفاتورة");
                                        row.RelativeItem().Text(first.InvoiceNumber.ToString());
                                    });
                                    col.Item().Row(row =>
                                    {
                                        row.ConstantItem(80).Text("رمز المكلف");
                                        row.RelativeItem().Text(first.UserId.ToString());
                                    }); col.Item().Row(row =>
                                    {
                                        row.ConstantItem(80).Text("اسم المكلف");
                                        // UserName must not be null here, because ToString is
                                        // called on it directly.
                                        row.RelativeItem().Text(first.UserName.ToString());
                                    });
                                    col.Item().Row(row =>
                                    {
                                        row.ConstantItem(80).Text("رقم التسجيل");
                                        row.RelativeItem().Text(first.SaleNumber.ToString());
                                    });

                                });
                            });
                            // This acts on the outer content column, not on the details column,
                            // setting the gap between its items.
                            col.Spacing(8);

                            // Items whose five extra amounts are all zero or negative are left out
                            // of the table entirely. For example, with A (Fees 5, others 0), B
                            // (Stamp 2.5) and C (all 0), only A and B become rows.
                            var itemsWithExtraTaxes = items.Where(i =>
                                i.BptAmount > 0 ||
                                i.FeesAmount > 0 ||
                                i.FinalAmount > 0 ||
                                i.PreTaxAmount > 0 ||
                                i.StampAmount > 0
                            ).ToList();
                            bool hasExtraTaxes = itemsWithExtraTaxes.Any();
                            // A column is shown if any kept item has a positive amount or a
                            // non-empty description for it; a description alone cannot add a row,
                            // since the filter above checks amounts only. In the A/B example only
                            // the fees and stamp columns appear.
                            bool showBptTax = itemsWithExtraTaxes.Any(i => i.BptAmount > 0 || !string.IsNullOrEmpty(i.BptDescription));
                            bool showFeesTax = itemsWithExtraTaxes.Any(i => i.FeesAmount > 0 || !string.IsNullOrEmpty(i.FeesDescription));
                            bool showFinalTax = itemsWithExtraTaxes.Any(i => i.FinalAmount > 0 || !string.IsNullOrEmpty(i.FinalDescription));
                            bool showPreTax = itemsWithExtraTaxes.Any(i => i.PreTaxAmount > 0 || !string.IsNullOrEmpty(i.PreTaxDescription));
                            bool showStampTax = itemsWithExtraTaxes.Any(i => i.StampAmount > 0 || !string.IsNullOrEmpty(i.StampDescription));

                            // When no item qualifies, the whole table is skipped and the content
                            // shows only the details block.
                            if (hasExtraTaxes)
                            {
                                col.Item().PaddingTop(2).Table(table =>
                                {
                                    table.ColumnsDefinition(columns =>
                                    {
                                        // The column definitions, the header cells and each row's
                                        // cells must follow the same flags in the same order; a
                                        // mismatch would make cells wrap into the wrong columns.
                                        if (showBptTax) { columns.RelativeColumn(1);  }
                                        if (showFeesTax) { columns.RelativeColumn(1);  }
                                        if (showFinalTax) { columns.RelativeColumn(1.0f);  }
                                        if (showPreTax) { columns.RelativeColumn(1.0f);  }
                                        if (showStampTax) { columns.RelativeColumn(1);  }
                                        // The product column is always defined last, so a table
                                        // always has at least one column.
                                        columns.RelativeColumn(1);
                                    });

                                    // --- 1. Table Headers ---
                                    table.Header(header =>
                                    {
                                        if (showBptTax) { header.Cell().Element(HeaderStyle).AlignCenter().Text("BPT").Bold(); }
                                        if (showFeesTax) { header.Cell().Element(HeaderStyle).AlignCenter().Text("رسوم").Bold(); }
                                        if (showFinalTax) { header.Cell().Element(HeaderStyle).AlignCenter().Text(" الضريبة النهائية").Bold(); }
                                        if (showPreTax) { header.Cell().Element(HeaderStyle).AlignCenter().Text("ضريبة مقدم %1  ").Bold(); }
                                        if (showStampTax) { header.Cell().Element(HeaderStyle).AlignCenter().Text("دمفة").Bold(); }
                                        // This header cell matches the always-present product
                                        // column defined last.
                                        header.Cell().Element(HeaderStyle).AlignCenter().Text("السلعة / الخدمة").Bold();
                                    });

                                    // --- 2. Table Rows ---
                                    foreach (var t in itemsWithExtraTaxes)
                                    {
                                        // A zero amount prints as a dash, a whole amount without
                                        // decimals, and anything else with two decimals, all using
                                        // the current culture's separators. So 1500 prints as
                                        // 1,500, 12.5 as 12.50, and 0 as a dash.
                                        if (showBptTax)
                                            table.Cell().Element(CellStyle).AlignCenter().Text(t.BptAmount == 0 ? "-" : t.BptAmount % 1 == 0 ? t.BptAmount.ToString("N0") : t.BptAmount.ToString("N2"));
                                        if (showFeesTax)
                                            table.Cell().Element(CellStyle).AlignCenter().Text(t.FeesAmount == 0 ? "-" : t.FeesAmount % 1 == 0 ? t.FeesAmount.ToString("N0") : t.FeesAmount.ToString("N2"));
                                        if (showFinalTax)
                                            table.Cell().Element(CellStyle).AlignCenter().Text(t.FinalAmount == 0 ? "-" : t.FinalAmount % 1 == 0 ? t.FinalAmount.ToString("N0") : t.FinalAmount.ToString("N2"));
                                        if (showPreTax)
                                            table.Cell().Element(CellStyle).AlignCenter().Text(t.PreTaxAmount == 0 ? "-" : t.PreTaxAmount % 1 == 0 ? t.PreTaxAmount.ToString("N0") : t.PreTaxAmount.ToString("N2"));
                                        if (showStampTax)
                                            table.Cell().Element(CellStyle).AlignCenter().Text(t.StampAmount == 0 ? "-" : t.StampAmount % 1 == 0 ? t.StampAmount.ToString("N0") : t.StampAmount.ToString("N2"));
                                        // The product name closes each row, matching the
                                        // unconditional last column.
                                        table.Cell().Element(CellStyle).AlignCenter().Text(t.ProductName);
                                    }
                                });
                            }
                        });
                    });

                    // --- Legal Warning & Address ---
                    page.Footer().Column(footerCol =>
                    {
                        // The address comes from the first item and is passed through CleanAddress
                        // before use.
                        string cleanSellerAddress = CleanAddress(first.SellerAddress);

                        // When the cleaned address is empty or whitespace, the address row is
                        // omitted and the footer starts with the warning box.
                        if (!string.IsNullOrWhiteSpace(cleanSellerAddress))
                        {
                            footerCol.Item().PaddingTop(5).Row(row =>
                            {
                                row.RelativeItem().AlignCenter().Text(cleanSellerAddress).FontSize(9);
                            });
                        }

                        // The red-bordered warning is added unconditionally, so it appears in the
                        // footer of every page.
                        footerCol.Item().PaddingTop(5)
                            .Border(1)
                            .BorderColor(Colors.Red.Lighten3)
                            .Padding(5)
                            .AlignCenter()
                            .Text("أي تغيير في الفاتورة يعرضك للمساءلة القانونية")
                            .FontSize(8).FontColor(Colors.Red.Medium);
                        footerCol.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);
                        // ---------- FOOTER ROW ----------
                        footerCol.Item().Row(row =>
                        {
                            // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                            // resolves during rendering, giving text such as page 2 of 3 in the
                            // footer.
                            row.RelativeItem().AlignLeft().Text(text =>
                            {
                                text.Span("صفحة ").FontSize(8);
                                text.CurrentPageNumber().FontSize(8);
                                text.Span(" من ").FontSize(8);
                                text.TotalPages().FontSize(8);
                            });

                            row.RelativeItem().AlignRight().Text($"نظام الفوترة الإلكترونية - ديوان الضرائب").FontSize(8);
                        });

                    });
                });
            });
            // The PDF is written to memory rather than to disk, so the whole document is held in
            // memory until the caller releases the stream.
            MemoryStream ms_doc = new MemoryStream();
            doc.GeneratePdf(ms_doc);
            // Rewinding is required because GeneratePdf leaves the position at the end; without it
            // a caller reading the stream would get no bytes.
            ms_doc.Position = 0;
            return ms_doc;
        }
    }
}
