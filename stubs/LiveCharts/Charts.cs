// Stand-in for LiveCharts (not served here), written from the app's calls. A chart plots nothing:
// it is an ItemsControl over its series, so it lists their titles.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace LiveCharts.Wpf.Charts.Base
{
    public abstract class Chart : ItemsControl
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(Chart),
            new PropertyMetadata(null, (d, e) => ((Chart)d).ItemsSource = (SeriesCollection)e.NewValue));
        public static readonly DependencyProperty LegendLocationProperty = DependencyProperty.Register(
            nameof(LegendLocation), typeof(LegendLocation), typeof(Chart));

        protected Chart()
        {
            // Series written out in XAML are added to this collection.
            SetCurrentValue(SeriesProperty, new SeriesCollection());
        }

        public SeriesCollection Series { get => (SeriesCollection)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
        public LegendLocation LegendLocation { get => (LegendLocation)GetValue(LegendLocationProperty); set => SetValue(LegendLocationProperty, value); }
    }
}

namespace LiveCharts
{
    public enum LegendLocation
    {
        None,
        Top,
        Bottom,
        Left,
        Right
    }
}

namespace LiveCharts.Wpf
{
    public class PieChart : Charts.Base.Chart
    {
    }

    public class CartesianChart : Charts.Base.Chart
    {
        public CartesianChart()
        {
            // The axes are logical children, so bindings on them see the chart's DataContext.
            AxisX.CollectionChanged += OnAxesChanged;
            AxisY.CollectionChanged += OnAxesChanged;
        }

        public AxesCollection AxisX { get; } = new AxesCollection();
        public AxesCollection AxisY { get; } = new AxesCollection();

        private void OnAxesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Axis axis in e.OldItems ?? Array.Empty<Axis>())
                RemoveLogicalChild(axis);
            foreach (Axis axis in e.NewItems ?? Array.Empty<Axis>())
                AddLogicalChild(axis);
        }
    }
}
