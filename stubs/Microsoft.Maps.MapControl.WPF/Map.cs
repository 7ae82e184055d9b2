// STAND-IN für das Bing Maps WPF Control: keine Kartenkacheln, kein Zeichnen. Map behält nur, was
// ihr gegeben wird (Schlüssel, Kinder, Ausschnitt), mit den Mitgliedern, die MainWindow aufruft.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Maps.MapControl.WPF
{
    public class Map : Control
    {
        public CredentialsProvider CredentialsProvider { get; set; }
        /// <summary>
        /// A plain list here, so adding to it draws nothing and raises no event; the control's
        /// Children is a UIElementCollection.
        /// </summary>
        public List<UIElement> Children { get; } = new List<UIElement>();
        /// <summary>
        /// A string here, where the control's Mode takes a MapMode object such as AerialMode.
        /// </summary>
        public string Mode { get; set; }
        public double ZoomLevel { get; set; } = 1;
        public Location Center { get; private set; }
        public LocationCollection Ausschnitt { get; private set; }

        public void SetView(Location center, double zoomLevel)
        {
            Center = center;
            ZoomLevel = zoomLevel;
        }

        // Behält nur die Orte, die zu zeigen sind; ohne gezeichnete Karte gibt es keinen Zoom dazu.
        public void SetView(LocationCollection locations, Thickness margin, double heading)
        {
            Ausschnitt = locations;
        }
    }

    public class Credentials
    {
        public string ApplicationId { get; set; }
    }

    public abstract class CredentialsProvider
    {
        public abstract void GetCredentials(Action<Credentials> callback);
    }

    public class ApplicationIdCredentialsProvider : CredentialsProvider
    {
        public ApplicationIdCredentialsProvider(string applicationId)
        {
            ApplicationId = applicationId;
        }

        public string ApplicationId { get; }

        public override void GetCredentials(Action<Credentials> callback) => callback(new Credentials { ApplicationId = ApplicationId });
    }

    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
    }

    public class LocationCollection : List<Location>
    {
    }

    public class Pushpin : ContentControl
    {
        public Location Location { get; set; }
    }

    public class MapPolyline : Control
    {
        public LocationCollection Locations { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }
}
