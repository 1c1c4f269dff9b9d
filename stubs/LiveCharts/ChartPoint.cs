// Stand-in for LiveCharts (not served here), written from the app's calls: one plotted point, as
// handed to a LabelPoint formatter.
namespace LiveCharts
{
    public class ChartPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        // The value from the series' Values that this point was made from.
        public object Instance { get; set; }
    }
}
