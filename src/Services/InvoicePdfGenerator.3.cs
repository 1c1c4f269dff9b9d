/*
 * Builds invoice PDFs with QuestPDF. One path takes a list of invoice lines whose first item
 * carries the header data for the whole invoice. It prepares a QR image and an optional logo, then
 * lays out a single A4 page definition with a watermark, the two parties and a line-item table. It
 * writes the PDF to a file and passes that file to Printer.OfflineInvoice when Printer.hasEnternet
 * reports false. The other path turns movement orders into one page definition per order and
 * returns the PDF as bytes. ParsePromotionApplied decides one optional column in that second
 * table, and CleanAddress tidies the buyer address for the first.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Drawing;
using System.IO;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.Services
{
    public static class InvoicePdfGenerator
    {
        /// <summary>
        /// Every item becomes one table row. Header fields such as date, invoice numbers, parties,
        /// QR inputs, print count and the discount flag are read only from the first item. The PDF
        /// is written to filePath, and the same path is later handed to Printer.OfflineInvoice.
        /// </summary>
        public static void GenerateInvoicePdf(List<InvoicePrintDto> items, string filePath , string fileName)
        {
            // A null or empty list throws before any network or file work, so no file is written
            // for it.
            if (items == null || items.Count == 0)
                throw new Exception("No invoice data");

            // ✅ أول صف هو المشترك
            var first = items.First();

            // 🔥 تحميل صورة الباركود إن وجد
            if (first.QrCodeUrl != null && Printer.hasEnternet())
            {
                // The download runs only when QrCodeUrl is non-null and Printer.hasEnternet
                // returns true. The .Result call blocks until the bytes arrive, and an HTTP
                // failure propagates out of this method as an exception.
                using (var http = new HttpClient())
                {
                    var bytes = http.GetByteArrayAsync(first.QrCodeUrl).Result;
                    // The fetched bytes are stored on the first item and replace any QrCodeImage
                    // it already held.
                    first.QrCodeImage = bytes;
                }
            }
            else
            {
                // With no URL or no connectivity, the QR image is generated locally. Its inputs
                // are a fixed first argument, the seller name, CreateDate converted to DateTime,
                // and the net total and VAT as strings. Convert.ToDateTime throws if CreateDate
                // cannot be converted.
                first.QrCodeImage = Services.TaxInvoiceQrGenerator.generateImageQrString(
    "أ.م.أ", first.SellerName, Convert.ToDateTime(first.CreateDate), first.TotalValueNet.ToString(), first.Vatvalue.ToString());
            }

            // The logo is optional. The path returned by Printer.GenerateLogo is read only when it
            // is non-empty and the file exists; otherwise logoData stays null and the header omits
            // the image.
            var logoPath = Printer.GenerateLogo("https://logo.example/files/logo.png");
            byte[]? logoData = null;

            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
                logoData = File.ReadAllBytes(logoPath);

            // ================= PDF =================

             Settings.License = LicenseType.Community;
            // Document.Create only records these layout callbacks. They run when GeneratePdf at
            // the end of the chain renders and writes the file, which needs the QuestPDF license
            // setting assigned just above.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The 20-point margin applies on all sides. Default text size 12 applies to
                    // every text element unless overridden, as with the 100-point watermark and
                    // the 16-point title.
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontSize(12));

                    // A PrintCount of exactly 0 selects the first watermark label. Any other
                    // value, including a negative one, selects the second. Both are drawn at -45
                    // degrees in light grey behind the page content.
                    if (first.PrintCount == 0)
                    {
                        page.Background().AlignMiddle().AlignCenter()
                            .Rotate(-45)
                            .Column(col =>
                            {
                                col.Item().Text("طباعة اصلية")
                                    .Bold().FontSize(100).FontColor(Colors.Grey.Lighten1);
                            });
                    }
                    else
                    {
                        page.Background().AlignMiddle().AlignCenter()
                   .Rotate(-45)
                   .Column(col =>
                   {
                       col.Item().Text("طباعة مكررة")
                           .Bold().FontSize(100).FontColor(Colors.Grey.Lighten1);
                   });
                    }

                    // ================= HEADER =================
                    page.Header().Column(headerCol =>
                    {
                        headerCol.Item().Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Column(c =>
                            {
                                c.Item().PaddingTop(15).Text($"التاريخ  : {first.CreateDate:yyyy-MM-dd}");

                            });

                            row.RelativeItem().AlignRight().Row(headerRow =>
                            {
                                headerRow.RelativeItem().AlignRight().AlignMiddle().PaddingRight(6).Column(c =>
                                {
                                    c.Item().Text("فاتورة ضريبية")
                                    .FontSize(16).Bold().AlignRight();
                                    // The invoice number depends on an exact, case-sensitive
                                    // match. A status of "OFFLINE" shows Invoice_Ref; any other
                                    // value, including null, shows Invoice_No.
                                    if (first.status == "OFFLINE")
                                    {

                                        c.Item().Text(first.Invoice_Ref + " : رقم الفاتورة");


                                    }
                                    else
                                    {

                                        c.Item().Text(first.Invoice_No + " : رقم الفاتورة");


                                    }

                                });

                                // When bytes were loaded, the logo occupies a fixed 55-point item
                                // at the right end of the header row. Otherwise the title column
                                // takes the whole right half.
                                if (logoData != null)
                                {
                                    headerRow.ConstantItem(55).AlignRight().Image(logoData);
                                }
                            });

                           
                        });

                        // A light horizontal rule closes the header block, which QuestPDF repeats
                        // on each page.
                        headerCol.Item().PaddingTop(10)
                            .LineHorizontal(1)
                            .LineColor(Colors.Grey.Lighten2);
                    });

                    // ================= CONTENT =================
                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        col.Spacing(15);

                        // ================= Parties Grid =================
                        col.Item().PaddingBottom(20).Column(partiesCol =>
                        {
                            // The row has two equal relative columns separated by the fixed
                            // 50-point gap added below. Buyer details fill the first column and
                            // seller details the second.
                            partiesCol.Item().Row(row =>
                            {
                                // ================= المشتري =================
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().AlignRight().Text("معلومات المشتري").Bold().FontColor("#003399");

                                    // Only an InvoiceTypeName of exactly "B2B" shows the buyer's
                                    // tax number. Every other type, including null, shows NatId
                                    // instead.
                                    if (first.InvoiceTypeName == "B2B")
                                    {
                                        c.Item().AlignRight().Text($"{first.BuyerTin} : الرقم التعريفي");
                                    }
                                    else
                                    {
                                        c.Item().AlignRight().Text($"{first.NatId} : الرقم الوطني");
                                    }

                                    c.Item().AlignRight().Text($" اسم المشتري : {first.BuyerName} ");
                                    // Surrounding punctuation is stripped first. An address made
                                    // only of dashes, commas or dots therefore becomes empty, and
                                    // the check below skips the address row.
                                    var cleanAddress = CleanAddress(first.Address);

                                    if (!string.IsNullOrWhiteSpace(cleanAddress))
                                    {
                                        c.Item().AlignRight().Row(row =>
                                        {
                                            row.RelativeItem()
                                                .AlignRight().Text($"{cleanAddress}").FontSize(10);

                                            row.AutoItem()
                                                .AlignRight().Text(" : العنوان").FontSize(10).Bold();
                                        });
                                    }
                                });

                                row.ConstantItem(50);

                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().AlignRight().Text("معلومات البائع").Bold().FontColor("#003399");

                                    c.Item().AlignRight().Text($"{first.SellerTin} : الرقم التعريفي");
                                    c.Item().AlignRight().Text($" اسم البائع : {first.SellerName}");
                                });
                            });
                        });

                        // ================= Products Table =================
                        col.Item().ExtendVertical().PreventPageBreak()
                            .AlignBottom().PaddingTop(15)
                            .Row(tableRow =>
                            {
                                // The table block uses PreventPageBreak, so it moves to the next
                                // page instead of splitting there. A table taller than a whole
                                // page still flows on over the following pages.
                                tableRow.RelativeItem().Column(col =>
                                {
                                    col.Spacing(15);
                                    col.Item().PaddingBottom(20).Table(table =>
                                    {
                                        // Columns, header cells and row cells must match one for
                                        // one. The optional discount column is gated by the same
                                        // first.Discount != 0 test in all three places, so each
                                        // row has six or seven cells. With Discount 0 the columns
                                        // are a 40-point index plus relative widths 4, 2, 2, 2, 2.
                                        table.ColumnsDefinition(c =>
                                        {
                                            c.ConstantColumn(40);   // #
                                            c.RelativeColumn(4);    // Name

                                            // The whole table uses the first item's Discount for
                                            // this decision. A later item with its own discount
                                            // gets no discount cell when the first item's Discount
                                            // is 0.
                                            if (first.Discount != 0)
                                            {
                                                c.RelativeColumn(2);    // Discount
                                            }

                                            c.RelativeColumn(2);    // Qty
                                            c.RelativeColumn(2);    // Price
                                            c.RelativeColumn(2);    // Total
                                            c.RelativeColumn(2);    // VAT
                                        });

                                        table.Header(header =>
                                        {
                                            header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("#").Bold();
                                            header.Cell().Background(Colors.Grey.Lighten4).AlignRight().Text("📝 الصنف").Bold();

                                            if (first.Discount != 0)
                                            {
                                                header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الحسم").Bold();
                                            }

                                            header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الكمية").Bold();
                                            header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الصافي").Bold();
                                            header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("المجموع").Bold();

                                            header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الضريبة").Bold();
                                        });

                                        // Each item yields one row. The index cell is the item's
                                        // one-based position as found by IndexOf.
                                        foreach (var it in items)
                                        {
                                            table.Cell().AlignCenter().AlignMiddle().Text(items.IndexOf(it) + 1);
                                            table.Cell().AlignRight().AlignMiddle().Text(it.Product_Name + "  ");

                                            if (first.Discount != 0)
                                            {
                                                table.Cell().AlignCenter().AlignMiddle().Text($"{it.odi_discount}");
                                            }

                                            table.Cell().AlignCenter().AlignMiddle().Text($"{it.odi_quantity}");
                                            // Unit price is the line's net total divided by its
                                            // quantity, formatted to two decimals; for example, 30
                                            // / 4 shows 7.50. Total and VAT use the same 0.00
                                            // format, and the VAT cell appends the item's
                                            // currency.
                                            table.Cell().AlignCenter().AlignMiddle().Text($"{it.TotalValueNet / it.odi_quantity:0.00}");
                                            table.Cell().AlignCenter().AlignMiddle().Text($"{it.TotalValueNet:0.00}");

                                            table.Cell().AlignCenter().AlignMiddle().Text($"{it.Vatvalue:0.00} {it.Currency}");
                                        }
                                    });
                                });
                            });

                       
                    });

                    page.Footer().Column(footerCol =>
                    {
                    });

                });
            })
            .GeneratePdf($@"{filePath}");
            // Connectivity is checked again after the file exists, separately from the QR
            // decision. The two checks can disagree if the connection changes in between. When
            // offline, the saved file's path goes to Printer.OfflineInvoice.
            if (Printer.hasEnternet() == false)
            {
                Printer.OfflineInvoice(filePath);
            }
        }
        /// <summary>
        /// Builds one page definition per order, and each can flow over further pages. The method
        /// renders the whole document into memory and returns the PDF bytes.
        /// </summary>
        public static byte[] GenerateInvoicePdfFromMovementImage(
              List<MovementOrderPrintModel> orders,
              string filePath,
              string fileName,
              string ZalderexImage)
        {
            // The license is set before any document is built, as in the file-writing generator.
            Settings.License = LicenseType.Community;

            // 🔥 1. تحميل الصور من base64
            var processedOrders = new List<(MovementOrderPrintModel order, List<byte[]> images, string currency)>();

            // A first pass decodes each order's images and chooses its currency, so the layout
            // pass below reads prepared values.
            foreach (var order in orders)
            {
                var images = new List<byte[]>();
                if (order.OrderDetails != null)
                {
                    foreach (var item in order.OrderDetails)
                    {
                        if (!string.IsNullOrEmpty(item.ItemImage))
                        {
                            try
                            {
                                // Only the exact JPEG data-URL prefix is removed. Any other
                                // prefix, or invalid base64, makes FromBase64String throw, and the
                                // empty catch skips that image without stopping the order.
                                var base64 = item.ItemImage.Replace("data:image/jpeg;base64,", "");
                                var bytes = Convert.FromBase64String(base64);
                                // Zero-length results are skipped, so the list holds only
                                // non-empty byte arrays.
                                if (bytes != null && bytes.Length > 0)
                                    images.Add(bytes);
                            }
                            catch { }
                        }
                    }
                }

                // حساب العملة
                string currency = "LYD";
                // Currency falls back from the first detail's CurrencyCode, to the order's
                // CurrencyCode, to "LYD". When OrderDetails is null or empty, the order's own
                // CurrencyCode is not consulted and "LYD" is used.
                if (order.OrderDetails != null && order.OrderDetails.Count > 0)
                    currency = order.OrderDetails[0].CurrencyCode ?? order.CurrencyCode ?? "LYD";

                // Tuples keep the input order, which sets the order of pages in the document.
                processedOrders.Add((order, images, currency));
            }

            // 🔥 2. بناء المستند
            var document = Document.Create(container =>
            {
                // Each processed order adds its own page definition to the same container, so two
                // orders never share a page.
                foreach (var (order, images, currency) in processedOrders)
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(20);

                        // Header
                        page.Header().Column(rootCol =>
                        {
                            // The print timestamp uses DateTime.Now when the layout runs. It is
                            // formatted on a 12-hour clock with the current culture's AM/PM
                            // designator.
                            rootCol.Item().Column(col =>
                            {
                                // العنوان الأساسي
                                col.Item().AlignCenter().Text("فاتورة مبيعات")
                                    .FontSize(16).Bold().FontColor("#000");

                                // رقم الفاتورة
                                col.Item().AlignRight().Text($"رقم الفاتورة:   {order.InvoiceNumber}")
                                    .FontSize(10).FontColor("#000");

                                // تاريخ الطباعة
                                col.Item().AlignRight().Text($"تاريخ الطباعة:   {DateTime.Now.ToString("yyyy-MM-dd  h:mm tt")}")
                               .FontSize(10).FontColor("#000");
                            });

                            // خط فاصل جميل
                            rootCol.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                        });

                        // Content
                        page.Content().PaddingVertical(15).Column(col =>
                        {
                            col.Spacing(15);

                            // 🟢 معلومات البائع والمشتري
                            col.Item().Row(row =>
                            {
                                // A fixed 50-point spacer comes before the buyer and seller
                                // columns, and those two relative columns split the remaining
                                // width equally.
                                row.ConstantItem(50); // مسافة تفصل عن الهوامش

                                // المشتري
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().AlignRight().Text("معلومات المشتري").Bold().FontColor("#000");
                                    c.Item().AlignRight().Text($"رقم الهاتف: {order.CustomerPhone}").FontSize(10).FontColor("#000");
                                    c.Item().AlignRight().Text($"الاسم: {order.CustomerName}").FontSize(10).FontColor("#000");
                                    c.Item().AlignRight().Text($"العنوان: {order.CustomerAddress}").FontSize(10).FontColor("#000");
                                 
                                });

                                // البائع
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().AlignRight().Text("معلومات البائع").Bold().FontColor("#000");
                                    c.Item().AlignRight().Text("Demo Store | Demo Goods").FontSize(10).FontColor("#000");
                                    c.Item().AlignRight().Text($"العنوان: {order.SellerAddress}").FontSize(10).FontColor("#000");
                                   
                                    c.Item().AlignRight().Text($"رقم الهاتف: {order.SellerPhone}").FontSize(10).FontColor("#000");
                                    c.Item().AlignRight().Text($"الموقع الإلكتروني: {order.webSiteURL}").FontSize(10).FontColor("#000");

                                });
                             
                            });



                            // 🟢 الجدول
                            bool art1 = false;
                            bool art = false;
                            // art2 is true when at least one detail has an ItemZalderex that is
                            // neither empty nor "#". A null OrderDetails gives false.
                            bool art2 = order.OrderDetails != null && order.OrderDetails.Any(d =>
                                  !string.IsNullOrEmpty(d.ItemZalderex) && d.ItemZalderex != "#");

                            if (art2 == true)
                            {
                                // The marketing column appears only when some line has a
                                // ItemZalderex value other than empty or "#", and PaymentStatusID
                                // is not 3.
                                if (order.PaymentStatusID != 3)
                                {
                                    art = true;
                                }
                            }
                            // art1 depends only on PromotionApplied and is set independently of
                            // the marketing flag.
                            if (!string.IsNullOrEmpty(order.PromotionApplied) )
                            {
                                var res = ParsePromotionApplied(order.PromotionApplied);
                                // This takes the first entry with a nonzero value in the
                                // dictionary's enumeration order. If every value is 0,
                                // FirstOrDefault returns a default pair whose null Key never
                                // equals "DMAll". For example, "DMAll=5" makes DMAll the only
                                // nonzero entry, so art1 becomes true.
                                var res1 = res.FirstOrDefault(i => i.Value != 0);

                                if (res1.Key  == "DMAll")
                                {
                                    art1 = true;
                                }
                            }

                            // When the table does not fit in the space left on the current page,
                            // the whole table moves to the next page instead of splitting.
                            col.Item().PreventPageBreak().Table(table =>
                            {
                                // Columns are declared in the same sequence as header and row
                                // cells: a 165-point first column, then the optional 45 and
                                // 60-point columns, then a relative column when PaymentStatusID is
                                // not 3, five narrow fixed columns, and the 190-point product
                                // column. The fixed widths alone take 545 points of the roughly
                                // 555 points between A4 margins.
                                table.ColumnsDefinition(c =>
                                {
                                    c.ConstantColumn(165);
                                    if (art == true)
                                    {
                                        c.ConstantColumn(45);
                                    }

                                    if (art1 == true)
                                    {
                                        c.ConstantColumn(60);
                                    }

                                    if (order.PaymentStatusID != 3)
                                    {
                                        c.RelativeColumn();
                                    }

                                    c.ConstantColumn(50);  // Unit Price
                                    c.ConstantColumn(30);  // Qty
                                    c.ConstantColumn(50);  // Promotion
                                    c.ConstantColumn(30);  // Image
                                    c.ConstantColumn(30);  // Zalderex
                          
                                 

                                    c.ConstantColumn(190); // Product
                                });

                                // Header cells follow the column order and use the same three
                                // conditions as the column definitions, so they stay aligned for
                                // every combination of flags.
                                table.Header(header =>
                                {
                                    header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("العنوان").Bold();
                                    if (art == true)
                                    {
                                        header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("تسويقي").Bold();
                                    }

                                    if (art1 == true)
                                    {
                                        header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("العرض").Bold();
                                    }

                                    if (order.PaymentStatusID != 3)
                                    {
                                        header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الإجمالي").Bold();
                                    }


                                    header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الوحدة").Bold();
                                    header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الكمية").Bold();
                                    header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("الخصم").Bold();
                                    header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("🖼").Bold();
                                    header.Cell().Background(Colors.Grey.Lighten4).AlignCenter().Text("Inv").Bold();


                                    header.Cell().Background(Colors.Grey.Lighten4).AlignRight().Text("📝 المنتج");
                                });

                                // A single Invoice instance supplies the amount text for every row
                                // of this order, through F1 and AmountDisplayFormatted.
                                Invoice instance = new Invoice();

                                // Rows are emitted in the sequence that others.finalSort returns
                                // for the order's details.
                                foreach (var item in others.finalSort(order.OrderDetails))
                                {
                                    // A nonzero TotalPrice is shown as it is. A zero TotalPrice is
                                    // replaced by quantity times unit price; for example, 3 × 2.5
                                    // gives 7.5. Both values pass through F1 with the order's
                                    // currency.
                                    if (item.TotalPrice != 0)
                                    {
                                        table.Cell().AlignCenter().AlignMiddle().Text(instance.F1(item.TotalPrice , currency));

                                    }
                                    else
                                    {
                                        table.Cell().AlignCenter().AlignMiddle().Text(instance.F1(item.Quantity * item.UnitPrice, currency));
                                    }
                                    // Marketing and promotion cells appear under the same art and
                                    // art1 flags as their columns, so a row never has more or
                                    // fewer cells than the header.
                                    if (art == true)
                                    {
                                        table.Cell().AlignRight().AlignMiddle().Text(instance.F1(item.MarketingExpensesInInvoice , currency));

                                    }

                                    if (art1 == true)
                                    {
                                        table.Cell().AlignRight().AlignMiddle().Text(instance.AmountDisplayFormatted(item.PromotionsValue.ToString(), true));

                                    }
                                    // This extra amount cell is filled only when TotalPrice is
                                    // non-zero; an empty cell keeps the column whenever
                                    // PaymentStatusID is not 3, matching the header condition at 427.
                                    if (item.TotalPrice != 0)
                                    {
                                        if (order.PaymentStatusID != 3)
                                        {
                                            table.Cell().AlignRight().AlignMiddle().Text(instance.AmountDisplayFormatted(item.TotalPrice.ToString(), true));
                                        }
                                    }
                                    else if (order.PaymentStatusID != 3)
                                    {
                                        table.Cell();
                                    }

                                    // The unit name is shown through others.UnitMapping. Quantity
                                    // is printed with no formatting.
                                    table.Cell().AlignCenter().AlignMiddle().Text(others.UnitMapping(item.UnitName));
                                    table.Cell().AlignCenter().AlignMiddle().Text($"{item.Quantity}");

                                    // Only a positive DiscountPercent prints as a percentage; for
                                    // example, 10 prints "10%". Zero or a negative value prints
                                    // "-".
                                    if (item.DiscountPercent > 0)
                                        table.Cell().AlignCenter().AlignMiddle().Text($"{item.DiscountPercent}%");
                                    else
                                        table.Cell().AlignCenter().AlignMiddle().Text("-");

               


                                    // عرض الصورة بشكل واضح
                                    if (!string.IsNullOrEmpty(item.ItemImage))
                                    {
                                        // ItemImage is decoded again for this cell. A
                                        // FormatException leaves bytes null, so the row falls
                                        // through to the text cell.
                                        byte[]? bytes = null;
                                        try
                                        {
                                            bytes = Convert.FromBase64String(item.ItemImage.Replace("data:image/jpeg;base64,", ""));
                                        }
                                        catch (FormatException) { }
                                        if (bytes != null && bytes.Length > 0)
                                        {
                                            try
                                            {
                                                 
                                            // The cell is fixed at 30 by 30 points to match its
                                            // 30-point column, and FitArea scales the picture
                                            // inside that box. An exception raised while placing
                                            // the image is caught and leads to the text cell
                                            // instead.
                                            table.Cell()
                                                .Width(30)
                                                .Height(30)
                                                .MinWidth(30)
                                                .MinHeight(30)
                                                        .MaxWidth(60)
                                                        .MaxHeight(60)
                                                        .Image(bytes)
                                                .FitArea();
                                            }
                                            catch (Exception ex)
                                            {
                                                table.Cell().AlignCenter().Text("لا توجد صورة");

                                            }
                                        }
                                        else
                                        {
                                            table.Cell().AlignCenter().Text("لا توجد صورة");

                                        }

                                    }
                                    else
                                    {
                                        // Every branch adds one cell for the image column, so the
                                        // cells after it stay in their columns.
                                        table.Cell().AlignCenter().Text("لا توجد صورة");

                                    }

                                    // ItemZalderex is printed as it stands, so "#" or an empty
                                    // value still fills its cell.
                                    table.Cell().AlignCenter().AlignMiddle().Text($"{item.ItemZalderex}");
                                    table.Cell().AlignRight().AlignMiddle().Text(item.ProductName);

                                }


                            });
                            
                        });
                    });
                }
            });

            // The whole document renders into the memory stream. ToArray returns its bytes, and
            // the stream is disposed when the method returns.
            using var ms = new MemoryStream();
            document.GeneratePdf(ms);
            return ms.ToArray();
        }


        /// <summary>
        /// Always returns the ten preset keys. Each value stays 0 unless the input sets it.
        /// </summary>
        public static Dictionary<string, int> ParsePromotionApplied(string promoString)
        {
            var result = new Dictionary<string, int>
    {
        { "PO01", 0 },
        { "PO02", 0 },
        { "PO03", 0 },
        { "PO04", 0 },
        { "PO05", 0 },
        { "PO06", 0 },
        { "PO07", 0 },
        { "PO08", 0 },
        { "PO09", 0 },
        { "DMAll", 0 },
    };

            // Null, empty or whitespace input returns the dictionary with every value at 0.
            if (string.IsNullOrWhiteSpace(promoString))
                return result;

            // تقسيم بناءً على مسافات أكثر من مرة أو Tab
            var parts = promoString.Split(new[] { "  ", "\t", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            // Pairs are separated by two spaces, a tab or a line break, not by a single space.
            // "PO01=1 PO02=2" stays one piece that splits into three parts at '=' and is skipped.
            foreach (var part in parts)
            {
                // تقسيم على '='
                var keyValue = part.Split('=');
                // A piece must contain exactly one '='. Pieces without one, or with more, are
                // ignored.
                if (keyValue.Length != 2) continue;

                var key = keyValue[0].Trim();
                // Keys are matched case-sensitively after trimming, and unknown keys are ignored.
                // A repeated key keeps the last value that parses, and a non-integer value leaves
                // the earlier value. For example, "PO03=4\tDMAll=x" sets PO03 to 4 and leaves
                // DMAll at 0.
                if (result.ContainsKey(key))
                {
                    if (int.TryParse(keyValue[1].Trim(), out int val))
                        result[key] = val;
                }
            }

            return result;
        }



        /// <summary>
        /// Returns null, empty or whitespace input unchanged. Otherwise it strips surrounding
        /// whitespace, then any dashes, bars, Arabic or Latin commas, dots and spaces from both
        /// ends, keeping inner characters. For example, "- Main St ," becomes "Main St".
        /// </summary>
        private static string? CleanAddress(string? address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return address;

            return address
                .Trim()
                .Trim('-', '–', '—', '|', '،', ',', '.', ' ');
        }


    }
}
