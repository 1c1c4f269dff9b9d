/*
 * Builds the header row of a QuestPDF table by adding one bold, centred cell for each tax flag
 * that is set, and then a final goods/service cell. The cells go in the order the code adds them,
 * so the number of header columns changes with the flags.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace taxpayer_terminal.Services
{
    public static partial class InvoicePdfGenerator
    {
        private sealed partial class TaxHeaderColumns
        {
            /// <summary>
            /// Adds cells in a fixed order: BPT, fees, final tax, prepaid tax, stamp. For example,
            /// with only showPreTax and showStampTax set, it adds three cells.
            /// </summary>
            internal void ComposeHeader(TableCellDescriptor header)
            {
                if (showBptTax)
                {
                    header.Cell().Element(HeaderStyle).AlignCenter().Text("BPT").Bold();
                }
                if (showFeesTax)
                {
                    header.Cell().Element(HeaderStyle).AlignCenter().Text("رسوم").Bold();
                }
                if (showFinalTax)
                {
                    header.Cell().Element(HeaderStyle).AlignCenter().Text(" الضريبة النهائية").Bold();
                }
                if (showPreTax)
                {
                    header.Cell().Element(HeaderStyle).AlignCenter().Text("ضريبة مقدم %1  ").Bold();
                }
                if (showStampTax)
                {
                    header.Cell().Element(HeaderStyle).AlignCenter().Text("دمفة").Bold();
                }
                // This cell is added whatever the flags are, so the header always has at least one
                // cell.
                header.Cell().Element(HeaderStyle).AlignCenter().Text("السلعة / الخدمة").Bold();
            }
        }
    }
}
