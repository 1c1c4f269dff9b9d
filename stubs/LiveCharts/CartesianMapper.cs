// Stand-in for LiveCharts (not served here), written from the app's calls: the app uses the mapper
// only as a property type, and a series takes it as its Configuration.
namespace LiveCharts.Configurations
{
    public class CartesianMapper<T>
    {
    }
}
