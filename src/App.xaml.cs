using System.Windows;

namespace WSTClient
{
    public partial class App : Application
    {
    }
}
