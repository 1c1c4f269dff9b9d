/*
 * Pairs a double PlotValue with a decimal RealAmount for each point.
 */
namespace taxpayer_terminal.ViewModels
{
    public class SalesPoint
    {
        public double PlotValue { get; set; }
        public decimal RealAmount { get; set; }
    }
}
