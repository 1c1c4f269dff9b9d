/*
 * Builds a right-to-left invoice page with QuestPDF from a list of invoice rows and opens it in
 * the QuestPDF Companion previewer. Fields that belong to the whole invoice (seller, numbers,
 * totals, adjustments, collection info) are read from the first row only. The per-item tables loop
 * over every row. The page stacks, top to bottom: a logo and authority header, a seller info
 * block, a five-value totals table with the total in words, an adjustments column beside a table
 * of IsShopFree items, an optional tax breakdown table, the main products table ending in the
 * payment total, and a summary strip. CellStyle and HeaderStyle are shared cell formatters passed
 * to Element(), and CleanAddress tidies the seller address before it is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Companion;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services;

/// <summary>
/// Stateless static helper: each call to GeneratePreview builds a new document, and nothing is kept
/// between calls.
/// </summary>
public static class InvoicePdfGenerator
{
    /// <summary>
    /// Every member of the first element is read without a null check, so the list must hold at
    /// least one row; a null list makes FirstOrDefault throw ArgumentNullException. The document is
    /// only sent to the Companion previewer and is never saved as a file or byte array here.
    /// </summary>
    public static void GeneratePreview(List<InvoicePrintDto> items)
    {
        // QuestPDF requires a license type before any document is built, so this is set on every
        // call before Document.Create runs.
        QuestPDF.Settings.License = LicenseType.Community;

        // Invoice-level values are taken from this row only, so values on later rows for the same
        // fields are ignored.
        var first = items.FirstOrDefault();
        
        // A separate list copy of the rows, used only for the IsShopFree filter further down.
        var shops = items.ToList();

        Document.Create(document =>
        {
            document.Page(page =>
            {
                // Sizes are in QuestPDF points, so the page is 794 by 1220 points with a 10-point
                // margin on every side.
                page.Size(794, 1220);
                page.Margin(10);
                // Reverses horizontal flow for the page, so the first item of each Row is placed
                // on the right, which suits the Arabic labels.
                page.ContentFromRightToLeft();
                page.PageColor("#FFFFFF");
                page.DefaultTextStyle(TextStyle.Default.FontSize(10).FontColor(Colors.Black));

                // Default style applied to all text span
                page.DefaultTextStyle(x => x.DirectionFromRightToLeft());

                // The header is repeated at the top of every page the content spills onto.
                page.Header().Column(header =>
                {
                    header.Item().Row(row =>
                    {
                        
                        // The logo is looked up next to the running executable under Assets; when
                        // the file is missing, the row simply has no logo cell and the page still
                        // renders.
                        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.png");

                        // FitArea scales the image to fit inside the fixed 60 by 60 box while
                        // keeping its aspect ratio.
                        if (File.Exists(logoPath))
                        {
                            row.ConstantItem(60).AlignCenter()
                                             .Height(60)
                                             .Image(logoPath)
                                             .FitArea();
                        }

                        // This column has spacing set but no items, so it only takes up the row
                        // width left over beside the logo.
                        row.RelativeItem().Column(column =>
                        {
                            column.Spacing(2);

                        });

                    });


                    header.Item().Column(column =>
                    {
                        column.Spacing(5);
                        column.Item().AlignCenter().Text("مصلحة الضرائب\n");
                    });
                    
                    // Two equal-weight halves: with right-to-left flow, the first item sits on the
                    // right side but its text is aligned left.
                    header.Item().Row(row =>
                    {
                        row.RelativeItem(1).Column(left =>
                        {
                            left.Item().AlignLeft().Text("Tax Authority");
                        });

                        row.RelativeItem(1).Column(right =>
                        {
                            right.Item().AlignRight().Text("مكتب المحويت\n");
                        });
                    });
                });


                // The main body is one column, and each section below is a separate item in it, in
                // top-to-bottom order.
                page.Content().AlignCenter().Column(col =>
                {
                    col.Item().Column(main =>
                    {
                        main.Item().Row(row =>
                        {
                            // #33EEEEEE is an ARGB color: a light grey with a low alpha byte, so
                            // the seller block gets a faint translucent background.
                            row.RelativeItem().PaddingTop(5).Background("#33EEEEEE").Column(infoCol =>
                            {
                                 // Data Table Section: العميل والبيانات الرئيسية
                                infoCol.Item().PaddingVertical(2).Background("#33EEEEEE").Padding(8);
                                infoCol.Item().Row(infoRow =>
                                {
                                    infoRow.ConstantItem(150).Column(fCol =>
                                    {
                                        // الصف الأول: رقم الدليل
                                        fCol.Item().Row(r =>
                                        {
                                            // The D8 format zero-pads the number to eight digits,
                                            // for example 123 becomes "00000123"; D formats accept
                                            // only integer values.
                                            r.RelativeItem().Text($"{first.IdPrintToInvoice:D8}")
                                                .FontSize(10).FontColor(Colors.Black);
                                        });

                                        // الصف الثاني: رقم التعريف
                                        fCol.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text($": رقم التعريف {first.InvoiceNo}") 
                                                .FontSize(10).FontColor(Colors.Black);
                                        });

                                        // الصف الثالث: تاريخ الفاتورة
                                        fCol.Item().Row(r =>
                                        {
                                            // hh with tt gives a 12-hour clock with an AM/PM
                                            // designator, so 14:05:09 on 3 March 2024 prints as
                                            // "03/03/2024 02:05:09 PM" under an English culture.
                                            r.RelativeItem().Text($"{first.InvoiceDate:dd/MM/yyyy hh:mm:ss tt}")
                                                .FontSize(9).Bold().FontColor(Colors.Black);
                                        });
                                    });

                                    // This cell takes the width left over after the fixed
                                    // 150-point column that holds the number, identifier and date.
                                    infoRow.RelativeItem(1).AlignRight().Column(fCol =>
                                    {
                                        fCol.Item().PaddingTop(5).AlignRight().Text(": اسم البائع").Bold();
                                        fCol.Item().PaddingTop(20).PaddingRight(20).AlignRight().Text(first.FullName).Bold().FontSize(11);
                                    });
                                });

                                // The address row is added only when something is left after
                                // cleaning, so a null, blank or tilde-only address leaves no empty
                                // row.
                                string cleanSellerAddress = CleanAddress(first.SellerAddress);
                                if (!string.IsNullOrWhiteSpace(cleanSellerAddress))
                                {
                                    infoCol.Item().PaddingTop(5).Row(addressRow =>
                                    {
                                        addressRow.RelativeItem().AlignCenter().Text(cleanSellerAddress).FontSize(9);
                                    });
                                }
                                // A bordered red warning line that is always printed below the
                                // seller details.
                                infoCol.Item().PaddingTop(5).Border(1).BorderColor(Colors.Red.Lighten3).Padding(5).AlignCenter().Text("أي تغيير في الفاتورة يعرضك للمساءلة القانونية").FontSize(8).FontColor(Colors.Red.Medium);

                                // خط فصل وشريط سفلي يحتوي أرقام الصفحات
                                infoCol.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);
                                // The page counters sit inside the content flow rather than in a
                                // page footer, so they appear once at this spot; QuestPDF fills in
                                // the current and total page numbers at render time.
                                infoCol.Item().Row(footerRow =>
                                {
                                    footerRow.RelativeItem().AlignLeft().Text(text =>
                                    {
                                        text.Span("صفحة ").FontSize(8);
                                        text.CurrentPageNumber().FontSize(8);
                                        text.Span(" من ").FontSize(8);
                                        text.TotalPages().FontSize(8);
                                    });
                                    footerRow.RelativeItem().AlignRight().Text("نظام الفوترة الإلكترونية - ديوان الضرائب").FontSize(8);
                                });
                            });
                        });

                        // Sets an 8-point gap between all items of the outer content column,
                        // including the tax and products sections added later.
                        col.Spacing(8);

                         // Table Items Section: ملخص الأصناف والخصومات
                        main.Item().PaddingTop(5).Table(table =>
                        {
                            // Define columns
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                            });

                            // Define table header properties
                            table.Header(h =>
                            {
                                // The five headers are matched to the five value cells below by
                                // position, in this order: TotalInvoice, TotalInvoiceTax,
                                // Total_Discount, Discount, Total_Amount. Reordering one list
                                // without the other mislabels the figures.
                                string[] h_arr = ["إجمالي ( الضريبة و المبيعات بعد الخصم )", "إجمالي الضريبة على المبيعات بعد الخصم", "إجمالي المبيعات بعد الخصم", "قيمة الخصم ", "إجمالي المبيعات قبل الخصم"
                               ];

                                // One styled header cell per label, so the header row has exactly
                                // as many cells as the five defined columns.
                                foreach (string el in h_arr)
                                {
                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text(el).AlignCenter().Bold().FontColor(Colors.Black);
                                }
                            });

                            // Data Row Values: القيم المجمعة للمبيعات والخصومات
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.TotalInvoice % 1 == 0 ? first.TotalInvoice.ToString("N0") : first.TotalInvoice.ToString("N2")).Bold();
                            // Each value uses the same rule: whole numbers print with N0 and
                            // fractional ones with N2. In an English culture, 1500 prints as
                            // "1,500" and 1500.5 as "1,500.50"; separators follow the current
                            // culture.
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.TotalInvoiceTax % 1 == 0 ? first.TotalInvoiceTax.ToString("N0") : first.TotalInvoiceTax.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Total_Discount % 1 == 0 ? first.Total_Discount.ToString("N0") : first.Total_Discount.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Discount % 1 == 0 ? first.Discount.ToString("N0") : first.Discount.ToString("N2"));
                            table.Cell().Background("#33EEEEEE").Padding(5).AlignCenter().Text(first.Total_Amount % 1 == 0 ? first.Total_Amount.ToString("N0") : first.Total_Amount.ToString("N2"));
                        });

                        // Total Amount Text Summary
                        main.Item().Row(r =>
                        {
                            // النص المكتوب (بخلفيته الشفافة)
                            r.RelativeItem(1).Padding(5).Background("#33EEEEEE")
                             .AlignRight()
                             .AlignMiddle()
                                  .Text(ArabicNumberConverter.ToWords(first.TotalInvoice, first.CurrencyName?.ToString() ?? "", first.SubUnitAr?.ToString() ?? "") ?? "")
                                  .Bold()
                                  .FontSize(11);

                            // الخلية الصغيرة بعرض ثابت 150، نضع فيها العنوان
                            r.ConstantItem(150)
                             .Padding(5)
                             .Background("#D1D9E6")
                             .AlignRight()
                             .Text("إجمالي ( الضريبة و المبيعات بعد الخصم ) كتابة ")
                             .Bold();
                        });

                        // The left block shows three adjustment amounts, a flexible spacer fills
                        // the middle, and the right block shows the IsShopFree items table.
                        main.Item().Row(row =>
                        {
                            // This fixed 190-point column pairs each bold label with its amount on
                            // the next line.
                            row.ConstantItem(190).AlignRight().Column(adjCol =>
                            {
                            
                                adjCol.Item().PaddingTop(5).AlignRight().PaddingRight(2).Text("قيمة التسوية :  ").Bold().FontSize(9);
                                // Adjustments, ChairCharges and CleanlinessCharges use plain
                                // ToString(), so unlike the other amounts they get no thousands
                                // separators and no N0/N2 rounding.
                                adjCol.Item().AlignRight().PaddingBottom(2).PaddingRight(1).PaddingTop(2).Text(first.Adjustments.ToString()).Bold().FontSize(10);

                                adjCol.Item().PaddingTop(5).AlignRight().PaddingRight(2).Text("سلفة الايجار :  ").Bold().FontSize(9);
                                adjCol.Item().AlignRight().PaddingBottom(2).PaddingRight(1).PaddingTop(2).Text(first.ChairCharges.ToString()).Bold().FontSize(10);

                                adjCol.Item().PaddingTop(5).AlignRight().PaddingRight(2).Text("سلفة النظافة :  ").Bold().FontSize(9);
                                adjCol.Item().AlignRight().PaddingBottom(2).PaddingRight(1).PaddingTop(2).Text(first.CleanlinessCharges.ToString()).Bold().FontSize(10);
                            });
                            // Spacer

                            row.RelativeItem();
                            // Right column
                            row.ConstantItem(193).AlignRight().Column(shopCol =>
                            {
                               // Shop items header
                                shopCol.Item().PaddingTop(5).AlignRight().Text("جدول منتجات الماكولات").Bold().FontSize(9);
                                // Only rows flagged IsShopFree are listed, sorted by ascending
                                // Quantity; the section title above is printed even when none
                                // qualify.
                                var mallInvoices = shops.Where(x => x.IsShopFree).OrderBy(x => x.Quantity).ToList();

                                // When no rows qualify, the table is skipped entirely, because a
                                // table with a header and no rows would add nothing.
                                if (mallInvoices.Any())
                                {
                                    shopCol.Item().Table(tableShop =>
                                    {
                                        tableShop.ColumnsDefinition(cd =>
                                        {
                                            cd.RelativeColumn();
                                            cd.RelativeColumn();
                                            cd.RelativeColumn();
                                        });

                                        // Table headers for Shop (الأصناف, السعر, الكمية)
                                        tableShop.Header(hs =>
                                        {
                                            // Each header label is rotated 90 degrees
                                            // counter-clockwise, so the narrow columns can hold
                                            // their titles upright along the cell height.
                                            hs.Cell().Padding(2).RotateLeft().AlignRight().AlignMiddle()
                                                .Text("الأصناف").Bold().FontSize(9);

                                            hs.Cell().Padding(2).RotateLeft().AlignRight().AlignMiddle()
                                                .Text("السعر").Bold().FontSize(9);

                                            hs.Cell().Padding(2).RotateLeft().AlignRight().AlignMiddle()
                                                .Text("الكمية").Bold().FontSize(9);
                                        });

                                        // Three cells per item fill one row of the three-column
                                        // table, in the same order as the headers: name, unit
                                        // price, quantity.
                                        foreach (var shopItem in mallInvoices)
                                        {
                                            // Product name
                                            tableShop.Cell().AlignRight().AlignMiddle().Text(shopItem.ProductName).FontSize(8);

                                            // Unit Price
                                            tableShop.Cell()
                                                .Text($"{(shopItem.UnitPrice % 1 == 0 ? shopItem.UnitPrice.ToString("N0") : shopItem.UnitPrice.ToString("N2"))}")
                                                .FontSize(8);

                                            // Quantity
                                            tableShop.Cell()
                                                .AlignCenter().AlignMiddle()
                                                .Text($"{(shopItem.Quantity % 1 == 0 ? shopItem.Quantity.ToString("N0") : shopItem.Quantity.ToString("N2"))}")
                                                .FontSize(8);
                                        }
                                    });
                                }
                                
                            });
                            
                        });

                        // Total Taxes Table Section (عرض الأعمدة والضرائب)
                        // Show the tax breakdown only if any item carries extra taxes
                        var itemsWithExtraTaxes = items.Where(s => s.BptAmount != 0 || s.FeesAmount != 0 || s.FinalAmount != 0 || s.PreTaxAmount != 0 || s.StampAmount != 0).ToList();

                        // Each flag is true when at least one listed row has a non-zero amount of
                        // that kind. If only FeesAmount and StampAmount are ever non-zero, two
                        // amount columns plus the name column are built.
                        bool showFinalTax = itemsWithExtraTaxes.Any(s => s.FinalAmount != 0);
                        bool showPreTax = itemsWithExtraTaxes.Any(s => s.PreTaxAmount != 0);
                        bool showStampTax = itemsWithExtraTaxes.Any(s => s.StampAmount != 0);
                        bool showFeesTax = itemsWithExtraTaxes.Any(s => s.FeesAmount != 0);
                        bool showBptTax = itemsWithExtraTaxes.Any(s => s.BptAmount != 0);

                        // The breakdown title and table are added only when some row carries one
                        // of the five amounts; otherwise the section is skipped.
                        if (itemsWithExtraTaxes.Any())
                        {
                            col.Item().PaddingTop(2).Padding(8).Column(detailCol =>
                            {
                                detailCol.Item().PaddingBottom(8).Text("توزيع المعاملات والضرائب")
                                    .Bold().Underline().FontSize(10).AlignRight();
                            });

                            col.Item().PaddingTop(2).Table(table =>
                            {
                                // Column definitions, header cells and row cells all test the same
                                // flags in the same order (Bpt, Fees, Final, PreTax, Stamp, then
                                // name). That keeps each row's cell count equal to the column
                                // count; changing one block without the others shifts values into
                                // the wrong columns.
                                table.ColumnsDefinition(columns =>
                                {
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

                                    columns.RelativeColumn();      // اسم المنتج أو الخدمة
                                });

                                // Headers Row

                                // العنوان
                                table.Header(h =>
                                {
                                    // Headers are emitted under the same flags as the columns, so
                                    // a hidden tax kind has neither a header nor cells.
                                    if (showBptTax)
                                        h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("مقتطع من المصدر").AlignCenter().Bold().FontColor(Colors.Black);

                                    if (showFeesTax)
                                        h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("إجمالي الرسوم").AlignCenter().Bold().FontColor(Colors.Black);

                                    if (showFinalTax)
                                        h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("إجمالي الضريبة النهائي").Bold().FontColor(Colors.Black);

                                    if (showPreTax)
                                        h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("إجمالي الضريبة المسبقة").Bold().FontColor(Colors.Black);

                                    if (showStampTax)
                                        h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("ضريبة الدمغة").Bold().FontColor(Colors.Black);


                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("الصنف").AlignCenter().Bold().FontColor(Colors.Black);
                                });

                                // A row is listed if it has any of the five amounts, so a row can
                                // show "-" for a kind that is zero on it while other rows keep
                                // that column visible.
                                foreach (var itemTax in itemsWithExtraTaxes)
                                {
                                    // A zero amount in a shown column prints "-"; other amounts
                                    // use the N0/N2 rule, so 250 prints as "250" and 12.5 as
                                    // "12.50".
                                    if (showBptTax)
                                        table.Cell().Element(CellStyle).AlignCenter().Text(itemTax.BptAmount == 0 ? "-" : (itemTax.BptAmount % 1 == 0 ? itemTax.BptAmount.ToString("N0") : itemTax.BptAmount.ToString("N2")));

                                    if (showFeesTax)
                                        table.Cell().Element(CellStyle).AlignCenter().Text(itemTax.FeesAmount == 0 ? "-" : (itemTax.FeesAmount % 1 == 0 ? itemTax.FeesAmount.ToString("N0") : itemTax.FeesAmount.ToString("N2")));

                                    if (showFinalTax)
                                        table.Cell().Element(CellStyle).AlignCenter().Text(itemTax.FinalAmount == 0 ? "-" : (itemTax.FinalAmount % 1 == 0 ? itemTax.FinalAmount.ToString("N0") : itemTax.FinalAmount.ToString("N2")));

                                    if (showPreTax)
                                        table.Cell().Element(CellStyle).AlignCenter().Text(itemTax.PreTaxAmount == 0 ? "-" : (itemTax.PreTaxAmount % 1 == 0 ? itemTax.PreTaxAmount.ToString("N0") : itemTax.PreTaxAmount.ToString("N2")));

                                    if (showStampTax)
                                        table.Cell().Element(CellStyle).AlignCenter().Text(itemTax.StampAmount == 0 ? "-" : (itemTax.StampAmount % 1 == 0 ? itemTax.StampAmount.ToString("N0") : itemTax.StampAmount.ToString("N2")));



                                    table.Cell().Element(CellStyle).AlignCenter().Text(itemTax.ProductName);
                                }
                            });
                        }

                        // Products/Items Purchasing Table
                        col.Item().PaddingTop(2).Padding(8).Element(mainPurchaseCol =>
                        {
                            // Six columns: five of weight 0.8 and a name column of 1.5, so the
                            // name gets 1.5 of 5.5 parts, about 27% of the width.
                            mainPurchaseCol.Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // The cell order in each product row below must follow these
                                    // definitions and the header order: total tax, unit price,
                                    // unit cost, Flabs, quantity, name.
                                    columns.RelativeColumn(0.8f); // الإجمالي
                                    columns.RelativeColumn(0.8f);    // الضريبة
                                    columns.RelativeColumn(0.8f);     // السعر
                                    columns.RelativeColumn(0.8f);    // flabs الفلابات
                                    columns.RelativeColumn(0.8f);    // الكمية
                                    columns.RelativeColumn(1.5f); // اسم المنتج أو الخدمة

                                });

                                

                                // Table headers for products (من اليمين لليسار: الضريبة، سعر البيع، سعر الشراء، الفلابات، الكمية، الأصناف)

                                table.Header(h =>
                                {
                                    // These six header cells map by position to the six cells each
                                    // item adds in the loop below.
                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("ج . الضريبة" + " مصـروف الإيجار").AlignCenter().Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("سعر البيع" + " مصـروف الإيجار").AlignCenter().Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("سعر الشراء" + " مصـروف الإيجار").AlignCenter().Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("الفلابات").AlignCenter().Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("الكمية").AlignCenter().Bold().FontColor(Colors.Black);
                                    h.Cell().Element(HeaderStyle).AlignMiddle().AlignCenter().Text("الأصناف").AlignCenter().Bold().FontColor(Colors.Black);
                                });


                                // Products rows
                                foreach (var item in items)
                                {
                                    // A zero TotalTax shows "-" instead of "0", in the same way as
                                    // the tax breakdown table.
                                    table.Cell().Element(CellStyle).AlignMiddle().AlignCenter().Text(text =>
                                    {
                                        if (item.TotalTax == 0)
                                        {
                                            text.Span("-").FontSize(11.5f);
    
                                        }
                                        else
                                        {
                                            // The value is converted to decimal before the
                                            // whole-number test; lowercase n0 and n2 behave the
                                            // same as N0 and N2.
                                            decimal igad1 = Convert.ToDecimal(item.TotalTax);
                                            string taxStr = igad1 % 1 == 0 ? igad1.ToString("n0") : igad1.ToString("n2");

                                            text.Span(taxStr).FontSize(11.5f);
                                        }
                                    });

                                    // عمود سعر البيع
                                    table.Cell().Element(CellStyle).Text(item.UnitPrice % 1 == 0 ? item.UnitPrice.ToString("N0") : item.UnitPrice.ToString("N2")).FontSize(11.5f).AlignCenter();

                                    // عمود سعر الشراء
                                    table.Cell().Element(CellStyle).Text(item.UnitCost % 1 == 0 ? item.UnitCost.ToString("N0") : item.UnitCost.ToString("N2")).FontSize(11.5f).AlignCenter();

                                    // عمود الفلابات
                                    table.Cell().Element(CellStyle).AlignCenter().Text(text =>
                                    {
                                        // A zero Flabs prints "-"; otherwise the same
                                        // whole-or-two-decimals rule applies.
                                        if (item.Flabs == 0)
                                        {
                                            text.Span("-").FontSize(11.5f);
                                        }
                                        else
                                        {
                                            decimal flabs_dec = Convert.ToDecimal(item.Flabs);
                                            string flabsStr = flabs_dec % 1 == 0 ? flabs_dec.ToString("n0") : flabs_dec.ToString("n2");
                                            text.Span(flabsStr).FontSize(11.5f);
                                        }
                                    });

                                    // ⬇️ عمود الكمية: عرضه فقط
                                    table.Cell().Element(CellStyle).AlignCenter().Text(text =>
                                    {
                                        // Quantity is always printed, even when zero, for example
                                        // 3 prints as "3" and 2.75 as "2.75".
                                        decimal qty = Convert.ToDecimal(item.Quantity);
                                        string qtyStr = qty % 1 == 0 ? qty.ToString("n0") : qty.ToString("n2");

                                        text.Span(qtyStr).FontSize(11.5f);

                                    });

                                    // عمود اسم المنتج مع الوحدة
                                    
                                        table.Cell().Element(CellStyle).AlignRight().Text(text =>
                                        {
                                            string productNameAppend =string.Empty;
                                             

                                            // ⬇️ دمج اسم المنتج مع الوحدة إذا كانت موجودة
                                            string productName = item.ProductName;
                                            // The unit is appended only when UnitName is non-empty
                                            // and not already in the name, for example "Rice" with
                                            // "kg" becomes "Rice kg", while "Rice kg" stays as is.
                                            // The Contains check is case-sensitive.
                                            if (!string.IsNullOrEmpty(item.UnitName) && !productName.Contains(item.UnitName))
                                            {
                                                productName = $"{productName} {item.UnitName}";
                                            }

                                            text.Span($"{productNameAppend}"); 

                                            // طباعة اسم المنتج والوحدة في سطر واحد
                                            text.Span(productName).FontSize(11.5f);

                                        });


                                    

                                }

                                // After the item rows, these two cells start a new row and fill
                                // its first two columns in cell order, leaving the other four
                                // empty. MinHeight keeps that row at least 40 points tall.
                                table.Cell().Background("#33EEEEEE").Padding(5)
                                                .Element(e => e.MinHeight(40)) // تحديد ارتفاع أدنى للخلية
                                                .AlignLeft()
                                                .AlignMiddle()
                                                .Text(first.Total_Payment % 1 == 0 ? first.Total_Payment.ToString("N0") : first.Total_Payment.ToString("N2"))
                                                .FontSize(12)
                                                .Bold()
                                                .LineHeight(1.5f)               // زيادة المسافة بين الأسطر لإتاحة مساحة للتوسع رأسياً
                                                .FontColor(Colors.Black);

                                    // The label cell comes second in cell order, so it sits next
                                    // to the Total_Payment figure in the closing row.
                                    table.Cell().Background("#33EEEEEE").Padding(5)
                                                .Element(e => e.MinHeight(40)) // تحديد ارتفاع أدنى للخلية
                                                .AlignRight()
                                                .AlignTop()
                                                .Text("جملة الفاتورة")
                                                .FontSize(12)
                                                .Bold()
                                                .LineHeight(1.5f)               // زيادة المسافة بين الأسطر لإتاحة مساحة للتوسع رأسياً
                                                .FontColor(Colors.Black);
                            });
                        });

                         
                        // ShowEntire keeps the summary block in one piece, so it moves to the next
                        // page as a whole instead of splitting when space runs out.
                        col.Item().PaddingTop(5).ShowEntire().Column(summaryCol =>
                        {
                            summaryCol.Item().Row(r =>
                            {
                                // Left: Tax Summary

                                r.RelativeItem(1).Element(e =>
                            e.Column(taxCol =>
                            {
                                   
                                    // A fixed note printed in the first of three equal summary
                                    // cells; it is not calculated from any invoice value.
                                    taxCol.Item().PaddingTop(9).Text("ضريبة مكاسب + موارد خاصة: 5%").Bold().FontSize(9);
                            }));

                            // The middle cell lists the information source, report number and
                            // collection date; a null SiteInformation prints as an empty span.
                            r.RelativeItem(1).AlignCenter().Padding(10).Column(commCol =>
                            {
                                commCol.Spacing(2);

                               
                            commCol.Item().AlignLeft().Text(text =>
                                {
                                    text.Span("مصدر المعلومات :  ");
                                    text.Span(first.SiteInformation ?? "");
                                });


                               
                            commCol.Item().PaddingTop(8).AlignLeft().PaddingLeft(2).Text(text =>
                                {
                                    text.Span("رقم البلاغ المجوز   :  ");
                                    // NoPifBill and PifBillDate are passed to Span as they are,
                                    // with no formatting applied.
                                    text.Span(first.NoPifBill).FontSize(12);
                                });

                                commCol.Item().AlignLeft().PaddingLeft(2).Text(text =>
                                {
                                    text.Span("تاريخ التحصيل  :  ");
                                    text.Span(first.PifBillDate).FontSize(8);
                                });
                            });

                                


                                // Right: Sales Summary
                                r.RelativeItem(1).AlignLeft().Column(sumCol =>
                                {
                                    // The third summary cell holds only a fixed centred title.
                                    sumCol.Spacing(2);
                                    sumCol.Item().PaddingTop(8).AlignCenter().Text("--- شؤون الضرائب ---").Bold().FontSize(10);
                                });
                            });
                        });
                    });
                });

                
            });
        }).ShowInCompanion();
    }

    /// <summary>
    /// Shared data-cell format: vertical borders with 7 points of padding above and below, and a
    /// minimum height of 25 points, so rows line up even when a cell is short. It is applied
    /// through Element(CellStyle) in the tax and products tables.
    /// </summary>
    static IContainer CellStyle(IContainer container)
        => container.PaddingVertical(7).BorderVertical(1.0f).AlignMiddle().PaddingHorizontal(2).MinHeight(25);

    // نمط ترويسة الجداول
    static IContainer HeaderStyle(IContainer container)
        => container.BorderBottom(1.5f).Background("#E5E7EB").Height(30).AlignCenter().AlignMiddle().PaddingHorizontal(1);

    /// <summary>
    /// Returns an empty string for null or whitespace-only input, which makes the caller skip the
    /// address row.
    /// </summary>
    static string CleanAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return string.Empty;
        // Alternates trimming whitespace and tildes so that one layer of each is removed from both
        // ends: "  ~ Main St ~ " becomes "~ Main St ~", then " Main St ", then "Main St". Deeper
        // nesting such as "~ ~ x ~ ~" keeps its inner tildes.
        return address.Trim().Trim('~').Trim().Trim('~');
    }
}
