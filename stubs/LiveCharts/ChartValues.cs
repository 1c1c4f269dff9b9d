// Stand-in for LiveCharts (not served here), written from the app's calls: the values of a series.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace LiveCharts
{
    public interface IChartValues : IList, INotifyCollectionChanged
    {
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }
}
