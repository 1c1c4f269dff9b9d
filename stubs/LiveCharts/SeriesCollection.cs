// Stand-in for LiveCharts (not served here), written from the app's calls: the series of a chart.
using System.Collections.ObjectModel;
using LiveCharts.Wpf.Charts.Base;

namespace LiveCharts
{
    public class SeriesCollection : ObservableCollection<Series>
    {
    }
}
