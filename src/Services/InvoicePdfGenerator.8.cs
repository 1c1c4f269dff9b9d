/*
 * Writes the header row of a QuestPDF preview table, adding one bold, centred cell for each
 * enabled tax column and then one closing label cell.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace taxpayer_terminal.Services;

public static partial class InvoicePdfGenerator
{
    private static void ComposePreviewHeader(TableCellDescriptor header, bool showBptTax, bool showFeesTax, bool showFinalTax, bool showPreTax, bool showStampTax)
    {
        // Cells fill the header in call order, so this order of flag checks fixes the column
        // order; with every flag false, only the final label cell is added.
        if (showBptTax) header.Cell().Element(HeaderStyle).AlignCenter().Text("BPT").Bold();
        if (showFeesTax) header.Cell().Element(HeaderStyle).AlignCenter().Text("رسوم").Bold();
        if (showFinalTax) header.Cell().Element(HeaderStyle).AlignCenter().Text(" الضريبة النهائية").Bold();
        if (showPreTax) header.Cell().Element(HeaderStyle).AlignCenter().Text("ضريبة مقدم %1  ").Bold();
        if (showStampTax) header.Cell().Element(HeaderStyle).AlignCenter().Text("دمفة").Bold();

        header.Cell().Element(HeaderStyle).AlignCenter().Text("السلعة / الخدمة").Bold();
    }
}
