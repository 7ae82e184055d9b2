using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Windows.Media;
using Microsoft.Maps.MapControl.WPF;

namespace Solnetec.LocationManager.Anwendung.Daten
{
    /// <summary>
    /// Ein Ort aus Orte.csv mit seiner Stecknadel auf der Karte.
    /// </summary>
    public class OrtsInfo
    {
        public string Name { get; set; } = "";
        public string Strasse { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Land { get; set; } = "";
        public float Latitude { get; set; }
        public float Longitude { get; set; }
        public string Fahrer { get; set; } = "";
        public int Reihung { get; set; }
        public string Markierung { get; set; } = "";
        public int StecknadelId { get; set; }
        public Color Farbe { get; set; }

        /// <summary>
        /// Location bleibt null, bis MainWindow die Stecknadel auf die Karte setzt.
        /// </summary>
        public Pushpin Stecknadel { get; set; } = new Pushpin();

        /// <summary>
        /// Fragt den Bing Maps Locations-Dienst nach der Adresse und setzt Latitude und Longitude aus
        /// dem ersten Ergebnis. Ohne Ergebnis oder bei einem Fehler bleiben beide unverändert.
        /// </summary>
        public void ErmittleLatLong(string key)
        {
            string abfrage = "http://dev.virtualearth.net/REST/v1/Locations?"
                + (string.IsNullOrEmpty(Land) ? "" : "countryRegion=" + Uri.EscapeDataString(Land) + "&")
                + "postalCode=" + Uri.EscapeDataString(Plz)
                + "&locality=" + Uri.EscapeDataString(Ort)
                + "&addressLine=" + Uri.EscapeDataString(Strasse)
                + "&key=" + Uri.EscapeDataString(key ?? "");
            try
            {
                using (WebResponse antwort = WebRequest.Create(abfrage).GetResponse())
                {
                    var ser = new DataContractJsonSerializer(typeof(BingMapsRESTService.Common.JSON.Response));
                    var r = (BingMapsRESTService.Common.JSON.Response)ser.ReadObject(antwort.GetResponseStream());
                    var ort = r?.ResourceSets?.FirstOrDefault()?.Resources?.FirstOrDefault() as BingMapsRESTService.Common.JSON.Location;
                    if (ort?.Point?.Coordinates?.Length >= 2)
                    {
                        Latitude = (float)ort.Point.Coordinates[0];
                        Longitude = (float)ort.Point.Coordinates[1];
                    }
                }
            }
            catch (Exception)
            {
                // Die Aufrufer versuchen es erneut und fangen nichts.
            }
        }
    }
}
