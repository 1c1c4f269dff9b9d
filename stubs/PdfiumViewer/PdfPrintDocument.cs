// Stand-in for PdfiumViewer (not served here), written from the app's calls: prints the pages of a
// PdfDocument one to a sheet, each scaled to fit the sheet and centred on it.
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    internal class PdfPrintDocument : PrintDocument
    {
        private readonly IDocReader _reader;
        private int _pageIndex;

        public PdfPrintDocument(IDocReader reader)
        {
            _reader = reader;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            _pageIndex = 0;
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            using (Bitmap image = RenderPage(_pageIndex))
            {
                // PageBounds is the whole sheet in hundredths of an inch, while the Graphics origin
                // is at the printer's hard margin, so the sheet's corner lies at minus that margin.
                Rectangle sheet = e.PageBounds;
                float scale = Math.Min((float)sheet.Width / image.Width, (float)sheet.Height / image.Height);
                float width = image.Width * scale;
                float height = image.Height * scale;
                float x = sheet.X + (sheet.Width - width) / 2 - e.PageSettings.HardMarginX;
                float y = sheet.Y + (sheet.Height - height) / 2 - e.PageSettings.HardMarginY;
                e.Graphics.DrawImage(image, x, y, width, height);
            }
            _pageIndex++;
            e.HasMorePages = _pageIndex < _reader.GetPageCount();
        }

        // PDFium leaves the page background transparent, so the page is laid on white.
        private Bitmap RenderPage(int index)
        {
            using (IPageReader page = _reader.GetPageReader(index))
            {
                int width = page.GetPageWidth();
                int height = page.GetPageHeight();
                byte[] bgra = page.GetImage(RenderFlags.RenderAnnotations | RenderFlags.RenderForPrinting);
                using (Bitmap rendered = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    BitmapData data = rendered.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
                    rendered.UnlockBits(data);

                    Bitmap image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                    using (Graphics graphics = Graphics.FromImage(image))
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawImage(rendered, 0, 0, width, height);
                    }
                    return image;
                }
            }
        }
    }
}
