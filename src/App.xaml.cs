using System.Windows;

namespace taxpayer_terminal
{
    public partial class App : Application
    {
    }
}
