/*
 * Builds a one-page A4 invoice PDF with QuestPDF and writes it to a file path. Header, watermark
 * and buyer/seller details come only from the first item, while the whole list goes to
 * ComposeItemsRow for the items area. The layers are a rotated background watermark, a header with
 * date, title, invoice number and optional logo, and content holding the parties block above the
 * items row. CleanAddress tidies the buyer address before it is printed and returns an empty
 * string when there is nothing to show.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.Generic; // Added for List<T>

using System.IO;
using System.Text.RegularExpressions;

using taxpayer_terminal.Models;

namespace taxpayer_terminal.Services
{
    public static partial class InvoicePdfGenerator
    {
        /// <summary>
        /// Builds the whole document description inside nested lambdas, then renders it in a single
        /// call, so any exception inside a lambda stops the file from being produced.
        /// </summary>
        public static void Generate(List<InvoicePrintDto> items, string filePath, byte[] qrCodeImage, byte[] logoData)
        {
            // The list must hold at least one item, because indexing an empty list throws before
            // any document is built.
            var first = items[0];
            // GeneratePdf at the end of this chain renders the description and writes it to
            // filePath.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    // Every text without its own FontSize uses 10, including the date, invoice
                    // number and party lines.
                    page.DefaultTextStyle(x => x.FontSize(10));

                    // 1. WATERMARKS

                    if (first.PrintCount == 0)
                    {
                        // Background draws behind the header and content, rotated -45 degrees
                        // around the page centre; a PrintCount of 0 gets a small grey line of text
                        // here.
                        page.Background().AlignMiddle().AlignCenter().Rotate(-45)
                            .Column(col =>
                            {
                                col.Item()
                                    .AlignLeft()
                                    .Grid(grid =>
                                    {
                                        grid.Columns(1);

                                        grid.Item(2)
                                            .AlignLeft()
                                            .Element(c =>
                                            {
                                                c.Text($"Designed By Jordan Fielding")
                                                    .FontSize(11)
                                                    .FontColor("#9CA3AF")
                                                    .SemiBold();
                                            });
                                    });
                            });
                    }
                    else
                    {
                        // Any non-zero PrintCount gets a large size-50 watermark whose wording and
                        // colour depend on the status.
                        page.Background().AlignMiddle().AlignCenter().Rotate(-45)
                            .Column(col =>
                            {
                                col.Item()
                                    .AlignCenter()
                                    .Grid(grid =>
                                    {
                                        grid.Columns(1);

                                        grid.Item(2)
                                            .AlignRight()
                                            .Element(c =>
                                            {
                                                // Only the exact string "SUCCESS" selects the green
                                                // text; every other status, null included, gets the
                                                // red text.
                                                c.Text(first.status == "SUCCESS" ?
                                                       "فاتورة أصلية" : "غير معتمدة")
                                                    .FontSize(50)
                                                    .FontColor(first.status == "SUCCESS" ?
                                                        Colors.Green.Lighten5 :
                                                        Colors.Red.Lighten5)
                                                    .Bold()
                                                    .LetterSpacing(0.18f);
                                            });
                                    });
                            });
                    }
                    // 2. Header
                    page.Header().Column(headerCol =>
                    {
                        // The two RelativeItems split the header width equally, with the date in
                        // the left half and the title and logo in the right half.
                        headerCol.Item().Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Column(c =>
                            {
                                // PaddingTop(15) lowers the date so it sits closer to the
                                // vertically centred title on the right.
                                c.Item().PaddingTop(15).Text($"التاريخ  : {first.CreateDate:yyyy-MM-dd}");
                            });

                            // Title + Logo
                            row.RelativeItem().AlignRight().Row(headerRow =>
                            {
                                // Title
                                headerRow.RelativeItem().AlignRight()
                                         .AlignMiddle()
                                         .PaddingRight(6)
                                         .Column(c =>
                                {
                                    c.Item().Text("فاتورة ضريبية").FontSize(16).Bold().AlignRight();
                                    // OFFLINE invoices show Invoice_Ref; every other status shows
                                    // Invoice_No.
                                    if (first.status == "OFFLINE")
                                    {
                                        c.Item().Text(first.Invoice_Ref + " : رقم الفاتورة");
                                    }
                                    else
                                    {
                                        c.Item().Text(first.Invoice_No + " : رقم الفاتورة");
                                    }
                                });

                                // Logo
                                if (logoData != null)
                                {
                                    // The logo takes a fixed 55-point column after the title; with
                                    // no logo, the title column fills the whole right half.
                                    headerRow.ConstantItem(55).AlignRight().Image(logoData);
                                }
                            });
                        });

                        // Divider under header
                        headerCol.Item().PaddingTop(10)
                            .LineHorizontal(1)
                            .LineColor(Colors.Grey.Lighten2);
                    });

                    // 3. Content
                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        // Spacing(15) separates the parties block from the items row beneath it.
                        col.Spacing(15);

                        // B. Buyer & Seller
                        col.Item().PaddingBottom(20).Column(c =>
                        {
                            // The parties row below is wrapped in ShowEntire, so it moves to the
                            // next page as one piece instead of splitting.
                            c.Spacing(15);

                            // Row with buyer and seller
                            c.Item()
                             .ShowEntire()
                             .AlignBottom()
                             .PaddingTop(15)
                             .Row(row =>
                             {
                                 // Buyer info
                                 row.RelativeItem(1).Column(c =>
                                 {
                                     c.Item().AlignRight().Text("معلومات المشتري").FontColor("#003399").Bold();
                                     // B2B buyers are identified by BuyerTin; every other invoice
                                     // type falls back to NatId.
                                     if (first.InvoiceTypeName == "B2B")
                                     {
                                         c.Item().AlignRight().Text(first.BuyerTin + " : الرقم التعريفي");
                                     }
                                     else
                                     {
                                         c.Item().AlignRight().Text(first.NatId + " : الرقم الوطني");
                                     }
                                     c.Item().AlignRight().Text($" اسم المشتري : {first.BuyerName} ");
                                     // A null or blank address comes back as an empty string, so
                                     // the address row is skipped entirely.
                                     var cleanAddress = CleanAddress(first.Address);
                                     if (!string.IsNullOrWhiteSpace(cleanAddress))
                                     {
                                         c.Item().AlignRight()
                                             .Row(row =>
                                             {
                                                 // The address takes the width left after the
                                                 // auto-sized label, so long addresses wrap inside
                                                 // that space.
                                                 row.RelativeItem(1).AlignRight()
                                                    .Text(cleanAddress)
                                                    .FontSize(10);

                                                 row.AutoItem()
                                                    .AlignRight()
                                                    .Text(" : العنوان")
                                                    .FontSize(10)
                                                    .Bold();
                                             });
                                     }


                                 });

                                 // An empty fixed 50-point item acts as a gap between the
                                 // equal-width buyer and seller columns.
                                 row.ConstantItem(50);

                                 // Seller info
                                 row.RelativeItem(1).Column(c =>
                                 {
                                     // Seller details come from the first item only, like the rest
                                     // of the header data.
                                     c.Item().AlignRight().Text("معلومات البائع").FontColor("#003399").Bold();
                                     c.Item().AlignRight().Text($"{first.SellerTin} : الرقم التعريفي");
                                     c.Item().AlignRight().Text($" اسم البائع : {first.SellerName}");

                                 });

                             });
                        });

                        // PreventPageBreak moves the items row to the next page rather than split
                        // it there (a row taller than a page flows on), and ExtendVertical with
                        // AlignBottom pushes it to the bottom of the remaining content space.
                        col.Item()
                           .ExtendVertical()
                           .PreventPageBreak()
                           .AlignBottom()
                           .PaddingTop(15)
                           .Row(row => ComposeItemsRow(row, items, first));


                    });

                    // 5. Footer
                    page.Footer().Column(col =>
                    {
                    });


                });
            }).GeneratePdf(filePath);
        }
        /// <summary>
        /// Flattens an address to one line and rewrites each comma, together with the whitespace
        /// around it, as an Arabic comma plus space. It then splits on that separator and rejoins
        /// the parts, which drops empty segments. For example, "Main St ,\nBlock 5,, Amman" becomes
        /// "Main St، Block 5، ، Amman" after the regex and "Main St، Block 5، Amman" after the
        /// join.
        /// </summary>
        public static string CleanAddress(string arabicText)
        {
            // Null, empty and whitespace-only input all return "", which the caller treats as no
            // address.
            if (string.IsNullOrWhiteSpace(arabicText))
                return "";

            // Remove any line breaks or tabs
            arabicText = arabicText.Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");

            // Normalize commas
            arabicText = Regex.Replace(arabicText, @"\s*,\s*", "، "); // space after comma for Arabic

            // Ensure empty parts are not included
            var parts = arabicText.Split(new string[] { "، " }, StringSplitOptions.RemoveEmptyEntries);
            // Only the separator sequence is split on, so a "\r\n" becomes two spaces that stay
            // unless they sit next to a comma.
            return string.Join("، ", parts);
        }



    }

}
