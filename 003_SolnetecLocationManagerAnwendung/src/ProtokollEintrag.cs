namespace Solnetec.LocationManager.Anwendung.Daten
{
    /// <summary>
    /// Ein Eintrag der ProtokollEintragListe.
    /// </summary>
    public class ProtokollEintrag
    {
    }
}
