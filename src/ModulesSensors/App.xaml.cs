using System.Windows;

namespace ModulesSensors
{
    /// <summary>
    /// App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
