using System.Windows;

namespace Solnetec.LocationManager
{
    /// <summary>
    /// Start der Anwendung; öffnet MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
