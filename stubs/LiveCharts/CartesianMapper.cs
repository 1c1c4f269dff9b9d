// Stand-in for LiveCharts (not served here), written from the app's calls: a mapper tells a
// cartesian series where each value of a ChartValues<T> stands (X from the value and its index, Y
// from the value); the app makes one with Mappers.Xy<T>() and a series takes it as its Configuration.
namespace LiveCharts.Configurations
{
    public class CartesianMapper<T>
    {
        internal Func<T, int, double> XFunc { get; private set; }

        internal Func<T, double> YFunc { get; private set; }

        public CartesianMapper<T> X(Func<T, int, double> predicate)
        {
            XFunc = predicate;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> predicate)
        {
            YFunc = predicate;
            return this;
        }
    }

    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>() => new CartesianMapper<T>();
    }
}
