using System.Collections.ObjectModel;

namespace Solnetec.LocationManager.Sicherheit.Base
{
    /// <summary>
    /// Basisliste der Datenobjekte, mit Add und CollectionChanged der ObservableCollection.
    /// </summary>
    public class SichereDatenObjektList<T> : ObservableCollection<T>
    {
    }
}
