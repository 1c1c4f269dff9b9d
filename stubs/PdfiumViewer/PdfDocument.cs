// Stand-in for PdfiumViewer (not served here), written from the app's calls: a loaded PDF that
// makes a PrintDocument printing each of its pages.
using System.Drawing.Printing;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        // Pages are rendered at this many pixels per inch before they are scaled to the sheet.
        private const double RenderDpi = 300;

        private readonly IDocReader _reader;

        private PdfDocument(IDocReader reader)
        {
            _reader = reader;
        }

        // Reads the whole file, so the file is not kept open; a file that is no PDF throws here.
        public static PdfDocument Load(string path)
        {
            return new PdfDocument(DocLib.Instance.GetDocReader(File.ReadAllBytes(path), new PageDimensions(RenderDpi / 72)));
        }

        public PrintDocument CreatePrintDocument()
        {
            return new PdfPrintDocument(_reader);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
