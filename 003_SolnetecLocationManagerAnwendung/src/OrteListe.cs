using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Solnetec.LocationManager.Anwendung.Daten
{
    /// <summary>
    /// Liste der Orte, als CSV im Format von Orte.csv ausgebbar.
    /// </summary>
    public class OrteListe : List<OrtsInfo>
    {
        public static readonly string[] Spalten = { "Name", "Strasse", "Plz", "Ort", "Latitude", "Longitude", "Fahrer", "Reihung", "Markierung" };

        /// <summary>
        /// Die Orte von fahrer als CSV; mit leerem fahrer alle Orte.
        /// </summary>
        public string ErzeugeCsv(bool kopfzeile, string trennzeichen, string fahrer)
        {
            var csv = new StringBuilder();
            if (kopfzeile)
            {
                csv.Append(string.Join(trennzeichen, Spalten)).Append("\r\n");
            }
            foreach (OrtsInfo o in this.Where(o => string.IsNullOrEmpty(fahrer) || o.Fahrer == fahrer))
            {
                csv.Append(string.Join(trennzeichen, o.Name, o.Strasse, o.Plz, o.Ort,
                    o.Latitude.ToString("R", CultureInfo.InvariantCulture), o.Longitude.ToString("R", CultureInfo.InvariantCulture),
                    o.Fahrer, o.Reihung.ToString(CultureInfo.InvariantCulture), o.Markierung)).Append("\r\n");
            }
            return csv.ToString();
        }
    }
}
