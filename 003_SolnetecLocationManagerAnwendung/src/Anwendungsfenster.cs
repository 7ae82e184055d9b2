using System.Windows;

namespace Solnetec.LocationManager.Anwendung
{
    /// <summary>
    /// Basisfenster der Anwendung; MainWindow leitet davon ab.
    /// </summary>
    public class Anwendungsfenster : Window
    {
    }
}
