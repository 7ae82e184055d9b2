/*
 * Runs the main window of a WPF place manager: it reads Orte.csv from the Dateien folder under
 * Anwendungskontext.Pfad into the shared Orte list, fills the DataGrid and the driver ComboBox,
 * geocodes places whose coordinates are still zero, puts numbered Pushpins on the Bing Maps
 * control and draws driving routes fetched from the Bing Maps REST Routes service. The display,
 * route, colour and export actions read Orte, so Dateineinlesen has to fill it first;
 * Window_Loaded does this when the file exists, otherwise the load button does. Each OrtsInfo
 * keeps its own Pushpin and StecknadelId, so showing places or a driver again reuses the existing
 * pins instead of adding duplicates. The grid is tied back to places through the Nr and Name
 * cells, and edits to Reihung and Fahrer are written into Orte. Routelöschen removes every
 * non-Pushpin child of the map, such as route lines, and each display method calls it before
 * drawing.
 */
using Solnetec.LocationManager.Anwendung;
using Solnetec.LocationManager.Anwendung.Daten;
using Microsoft.Maps.MapControl.WPF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Solnetec.LocationManager
{
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : Anwendungsfenster
    {
        #region -- Deklarationen --

        /// <summary>
        /// Number of entries in Orte after the last Dateineinlesen, which resets it to 0 first;
        /// Window_Loaded draws a route at once when it is exactly 2.
        /// </summary>
        public int anzahlorte;
        /// <summary>
        /// Start flag: Window_Loaded sets it to 1 before RouteAnzeigen, and the route callback in
        /// GetRoute resets it to 0 and calls KarteZentrieren2, so only that first route recentres
        /// on a pin after fitting the line.
        /// </summary>
        public int ersterstart = 0;


        /// <summary>
        /// Default pin colours, copied from a pin in OrteAnzeigen or Fahreranzeigen each time a new
        /// pin is created. KarteZentrieren, DataGridOrte_CellEditEnding and
        /// StecknadelDesignHerstellen use them to undo highlighting; they stay null until the first
        /// pin has been made.
        /// </summary>
        private System.Windows.Media.SolidColorBrush _StecknadelTextFarbe;
        private System.Windows.Media.SolidColorBrush _StecknadelHintergrundFarbe;
        /// <summary>
        /// Places loaded by Dateineinlesen; null until then. Each OrtsInfo also carries its map
        /// pin, pin number, driver and position in the route (Reihung), so this list is the state
        /// shared by all handlers.
        /// </summary>
        public OrteListe Orte { set; get; }

        #endregion





        #region --- Konstructor & Create ---

        /// <summary>
        /// Hauptformular konstructor
        /// </summary>
        public MainWindow()
        {
            // Builds the XAML controls; myMap and the buttons used below exist only after this
            // call.
            this.InitializeComponent();
            this.myMap.Focus();
            this.Title = "Solnetec Orte-Verwaltung";
            // The context supplies Pfad, the base folder that holds the Dateien subfolder. It is
            // disposed at the end of the constructor because it is only needed for the file check.
            Anwendungskontext NeuKontext = new Anwendungskontext();

            // ********* Karte mit BingMaps Schlüssel initialisieren*********
            this.myMap.CredentialsProvider = new ApplicationIdCredentialsProvider(Solnetec.LocationManager.Properties.Settings.Default.CredentialsProvider);

            // Without Orte.csv there is nothing to show, so the three display buttons are hidden;
            // the load button stays, and Dateineinlesen makes them visible again once the file can
            // be read.
            if (!File.Exists(Path.Combine(NeuKontext.Pfad, "Dateien", "Orte.csv")))
            {
                this.ButtonOrteAnzeigen.Visibility = Visibility.Hidden;
                this.ButtonFahreranzeigen.Visibility = Visibility.Hidden;
                this.ButtonRoute.Visibility = Visibility.Hidden;
                MessageBox.Show("Es ist keine Csv-Datei zum Einlesen der Orte vorhanden!", "OrteVerwaltung", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            // Export is offered only after OrteAnzeigen or Fahreranzeigen has run, since they make
            // it visible again.
            this.ButtonCSVexport.Visibility = Visibility.Hidden;
            NeuKontext.Dispose();
        }

        #endregion



        #region --- Formularevents ---

        /// <summary>
        /// Beim Start, wenn Datei exisitert wird die Datei eingelesen
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Anwendungskontext NeuKontext = new Anwendungskontext();
            // Loads the file automatically when it exists and then hides the load button, so
            // reading only happens again through this event.
            if (File.Exists(Path.Combine(NeuKontext.Pfad, "Dateien", "Orte.csv")))
            {
 
                   
                    this.Dateineinlesen();
                    this.ButtonDateieinlesen.Visibility = Visibility.Hidden;
                    
                    // With exactly two places a route can be drawn right away; ersterstart = 1
                    // tells the route callback to recentre on the last pin afterwards.
                    if (this.anzahlorte == 2)
                    {
                        this.ersterstart = 1;
                        this.RouteAnzeigen();
                    }

             
              
            }
            NeuKontext.Dispose();
        }


        #region --- DataGrid ---


        /// <summary>
        /// Wird ausgelöst wenn zeile in Datagrid gewählt wird
        /// </summary>
        private void KarteZentrieren(object sender, SelectionChangedEventArgs e)
        {
            // Runs when the grid selection changes: it highlights the pin of the chosen row in
            // dark red, moves it to the top of the map's drawing order and centres the map on it
            // at the current zoom.
            DataGrid dataGrid = sender as DataGrid;
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                // ContainerFromItem gives null when no row container exists for the item, and then
                // nothing happens.
                var row = dataGrid.ItemContainerGenerator.ContainerFromItem(e.AddedItems[0]) as DataGridRow;
                if (row != null)
                {
                    // Reads the text of cell index 1, the Nr column, by finding the row's
                    // DataGridCellsPresenter in the visual tree; the value is compared with each
                    // pin's Content, which holds StecknadelId.
                    string nr = ((TextBlock)(GetVisualChild<DataGridCellsPresenter>(row).ItemContainerGenerator.ContainerFromIndex(1) as DataGridCell).Content).Text;
                    // Pin numbers handed out in OrteAnzeigen and Fahreranzeigen start at 1, so "0"
                    // marks a row with no matching pin.
                    if (nr != "0")  //wenn 0 dann wurde nicht auf die Zeile geklickt
                    {
                        // Every pin with content first gets the default colours back, so only one
                        // pin stays highlighted; the pin whose number matches is then painted dark
                        // red with white text and its position is kept.
                        var stecknadeln = Orte.Select(O => O.Stecknadel).ToArray<Pushpin>();
                        double lat = 0;
                        double lon = 0;
                        Pushpin anzuzeigendeStecknadel = null;
                        foreach (Pushpin s in stecknadeln)
                        {
                            if (s.Content != null)
                            {
                                s.Background = _StecknadelHintergrundFarbe;
                                s.Foreground = _StecknadelTextFarbe;
                                // Content is the StecknadelId set when the pin was created, so its
                                // string form matches the Nr cell text, e.g. 3 and "3".
                                if (s.Content.ToString() == nr) // Nummer entspricht ausgewählte Nr von Datagrid
                                {
                                    s.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkRed);
                                    s.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                                    lat = s.Location.Latitude;
                                    lon = s.Location.Longitude;
                                    anzuzeigendeStecknadel = s;
                                }
                            }
                        }

                        //Stecknadel des ausgewählteten 
                        if (anzuzeigendeStecknadel != null)
                        {
                            // Removing and adding again puts the pin last in Children, so it is
                            // drawn above pins that overlap it.
                            myMap.Children.Remove(anzuzeigendeStecknadel);
                            myMap.Children.Add(anzuzeigendeStecknadel);
                        }

                        //Gewählte Stecknadle soll in die mitte des Fensters
                        Microsoft.Maps.MapControl.WPF.Location neuelocation = new Microsoft.Maps.MapControl.WPF.Location(lat, lon);
                        // Keeps the current zoom level and only moves the centre.
                        myMap.SetView(neuelocation, myMap.ZoomLevel);

                    }
                }
            }



        }


        /// <summary>
        /// Karte auf die letzte Stecknadel mit Inhalt zentrieren
        /// </summary>
        private void KarteZentrieren2()
        {
            // Centres the map on the last pin in Orte order that has content, keeping the zoom;
            // GetRoute calls it after the first route at start-up.
            var stecknadeln = Orte.Select(O => O.Stecknadel).ToArray<Pushpin>();
            double lat = 0;
            double lon = 0;
            foreach (Pushpin s in stecknadeln)
            {
                if (s.Content != null)
                {
                    lat = s.Location.Latitude;
                    lon = s.Location.Longitude;
                }
            }

            Microsoft.Maps.MapControl.WPF.Location neuelocation = new Microsoft.Maps.MapControl.WPF.Location(lat, lon);
            myMap.SetView(neuelocation, myMap.ZoomLevel);
        }

        /// <summary>
        /// Das VisualChild des Datagrid suchen
        /// </summary>
        /// <typeparam name="T">Visual</typeparam>
        /// <param name="parent">im Visual</param>
        /// <returns>das gesuchte Child</returns>
        private static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            // Depth-first search: for each child in index order it checks the child itself, then
            // its whole subtree, and stops at the first match; null (default of T) if nothing
            // matches.
            T child = default(T);

            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    // Recursing before moving to the next sibling means a match deep in an earlier
                    // child wins over a direct match in a later child.
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }




        #endregion

        #endregion





        #region --- Methoden ---

        /// <summary>
        /// Stecknadel Design gestalten
        /// </summary>
        /// <param name="stecknadel"></param>
        public Pushpin StecknadelDesignHerstellen(Pushpin stecknadel)
        {
            // Applies the saved default colours only when both have been captured and a pin was
            // given; otherwise the pin is returned unchanged. The same instance is returned in
            // both cases.
            if ((_StecknadelTextFarbe != null) & (_StecknadelHintergrundFarbe != null) & (stecknadel != null))
            {
                stecknadel.Foreground = _StecknadelTextFarbe;
                stecknadel.Background = _StecknadelHintergrundFarbe;
            }
            return stecknadel;
        }



        #endregion


        #region --- Dateieinlesen, Auswertungen und Darstellung ---

        #region -- Orte anzeigen --
        /// <summary>
        /// Orte auf Karte und Datagrid anzeigen
        /// </summary>
        private void OrteAnzeigen(object sender, RoutedEventArgs e)
        {

            // Shows the wait label and then runs an empty action at ContextIdle priority, which
            // makes the dispatcher process pending layout and rendering first, so the label is
            // visible before the long geocoding loop blocks the UI thread.
            this.labelwarten.Visibility = Visibility.Visible;
            this.Dispatcher.Invoke((Action)(() => { }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);

            Anwendungskontext NeuKontext = new Anwendungskontext();
            // The created manager is not used here; only the context's lifetime matters for this
            // method.
            NeuKontext.Erzeuge<OrtsInfoManager>();

            // Clears route lines from an earlier route display; pins stay on the map.
            this.Routelöschen();

            this.DataGridOrte.Visibility = Visibility.Visible;

            // Running pin number: it is incremented for each new pin, and taken over from a reused
            // pin so new pins continue after it.
            int neustecknadel = 0;
            Microsoft.Maps.MapControl.WPF.Location locationneu = new Microsoft.Maps.MapControl.WPF.Location();
            Pushpin stecknadelneu = new Pushpin();

            if (this.Orte != null)
            {
                foreach (OrtsInfo Ort in this.Orte)
                {
                    //Koordinaten wenn notwendig ermitteln       
                    for (int i = 1; i <= 3; i++)  //Anzahl der Strassen und Ortversuche
                    {
                        #region für BingMaps oder Google (nur für Österreich)

                        //einbinden einer Wartezeit, da vom BingMaps nur 15Anfragen erlaubt sind pro Sekunde
                        if (i == 2)
                        {
                            // Reached only when the first attempt left the place without both
                            // coordinates above zero, so places found at once don't wait.
                            System.Threading.Thread.Sleep(500);
                        }

                        // Both coordinates zero means the place has not been geocoded; places with
                        // other coordinates are not sent to the geocoder again.
                        if ((Ort.Latitude == 0) & (Ort.Longitude == 0))
                        {
                            #region nicht gefunden
                            // Attempts 1 and 2 ask with the country set to "AT", attempt 3 with an
                            // empty country.
                            if (i == 3)  //wenn Strasse und Ort nicht gefunden code 0 daher leer
                            {
                                Ort.Land = "";
                            }
                            else
                            {
                                Ort.Land = "AT";
                            }
                            // Geocodes with the Bing Maps key from the settings; on success the
                            // place's Latitude and Longitude are filled and the check below ends
                            // the loop.
                            Ort.ErmittleLatLong(Solnetec.LocationManager.Properties.Settings.Default.CredentialsProvider);
                            #endregion
                        }

                        //abbruch wenn gefunden
                        if ((Ort.Latitude > 0) & (Ort.Longitude > 0))
                        {
                            // Setting i to 4 exits the for loop once both coordinates are above
                            // zero.
                            i = 4;
                        }
                        #endregion
                    }



                    //Stecknadel und DataGrid hinzufügen, wenn latitude und oder longitude >0 sind
                    if ((Ort.Latitude > 0) & (Ort.Longitude > 0))
                    {
                        #region Stecknadle anzeigen

                        // Only places with both coordinates above zero get a pin; others stay in
                        // the grid without one.
                        Microsoft.Maps.MapControl.WPF.Location location = new Microsoft.Maps.MapControl.WPF.Location();
                        location.Latitude = Ort.Latitude;
                        location.Longitude = Ort.Longitude;
                        Pushpin neuestecknadel = new Pushpin();
                        // A pin that already has a Location was created in an earlier call, so it
                        // is reused rather than added to the map a second time. Ort.Stecknadel
                        // must not be null here, as its Location is read directly.
                        if ((Ort.Stecknadel.Location) != null)
                        {
                            neuestecknadel = Ort.Stecknadel;
                            neustecknadel = Ort.StecknadelId;
                        }
                        else
                        {
                            // The tooltip shows the place name and the pin content shows the
                            // number, which the grid's Nr column and KarteZentrieren use to find
                            // the pin again.
                            TextBlock Inhalt = new TextBlock();
                            Inhalt.Text = Ort.Name;
                            neustecknadel++;
                            Ort.StecknadelId = neustecknadel;
                            neuestecknadel.Content = Ort.StecknadelId;

                            neuestecknadel.ToolTip = Inhalt;
                            neuestecknadel.FontSize = 11;
                            neuestecknadel.Location = location;



                            // The pin is added to the map and stored in the place, so later calls
                            // and the colour methods find it through Orte.
                            this.myMap.Children.Add(neuestecknadel);
                            Ort.Stecknadel = neuestecknadel;
                            // Records the default brushes from stecknadelneu, which is the blank
                            // pin from the start of the method or the pin handled just before; the
                            // casts assume they are SolidColorBrush.
                            _StecknadelTextFarbe = (System.Windows.Media.SolidColorBrush)stecknadelneu.Foreground;
                            _StecknadelHintergrundFarbe = (System.Windows.Media.SolidColorBrush)stecknadelneu.Background;
                        }

                        //Werte für Endausgabe
                        locationneu = location;
                        // The last pinned place becomes the map centre at the end.
                        stecknadelneu = neuestecknadel;
                        neuestecknadel.Visibility = Visibility.Visible;
                        #endregion
                    }


                }


                #region Datagrid anzeigen

                //Datagrid
                this.DataGridOrte.ItemsSource = Orte.Select(O => new MyDatagridarray
                {
                    Nr = O.StecknadelId,
                    Name = O.Name,
                    Strasse = O.Strasse,
                    Plz = O.Plz,
                    Ort = O.Ort,
                    Latitude = O.Latitude,
                    Longitude = O.Longitude,
                    Fahrer = O.Fahrer,
                    Reihung = O.Reihung
                }).ToArray();


                // Column 0 (Reihung) and column 8 (Fahrer) are editable, the rest read-only;
                // DataGridOrte_CellEditEnding reads those edits back. The indices assume at least
                // nine columns in the order of MyDatagridarray.
                this.DataGridOrte.Columns[0].Width = 60;
                DataGridOrte.IsReadOnly = false;                   // für angemessene Platz dass diese Spalten editirert werden können
                this.DataGridOrte.Columns[0].IsReadOnly = false;
                this.DataGridOrte.Columns[1].IsReadOnly = true;
                this.DataGridOrte.Columns[2].IsReadOnly = true;
                this.DataGridOrte.Columns[3].IsReadOnly = true;
                this.DataGridOrte.Columns[4].IsReadOnly = true;
                this.DataGridOrte.Columns[5].IsReadOnly = true;
                this.DataGridOrte.Columns[6].IsReadOnly = true;
                this.DataGridOrte.Columns[7].IsReadOnly = true;

                this.DataGridOrte.Columns[8].IsReadOnly = false;
                #endregion

                //Karte zentrieren
                myMap.SetView(locationneu, 11);            // eine der hinzugefügte Stecknadle ins Zentrum legen (es wird die letzte genommen!)

                // Colouring is queued at ApplicationIdle so it runs after the grid has built its
                // rows for the new ItemsSource; run at once, the rows would not exist yet.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)Zeileneinfäreben);
                NeuKontext.Dispose();

                // Export becomes available only after a display pass.
                this.ButtonCSVexport.Visibility = Visibility.Visible;
                this.labelwarten.Visibility = Visibility.Hidden;
            }
        }
        #endregion


        #region -- Zuordnung Datei einlesen --

        /// <summary>
        /// Reads Orte.csv again, replacing Orte and the grid contents.
        /// </summary>
        private void ButtonDateieinlesen_Click(object sender, RoutedEventArgs e)
        {
            Dateineinlesen();
        }
        #endregion


        #region -- Fahrer anzeigen --
        /// <summary>
        /// Einen Fahrer anzeigen (via Button oder Combobox)
        /// </summary>
        private void ButtonFahreranzeigen_Click(object sender, RoutedEventArgs e)
        {
            // Shows the driver selected in CBFahrer.
            Fahreranzeigen();
        }

        #endregion



        #region -- Route anzeigen --

        /// <summary>
        /// Draws the route of the driver selected in CBFahrer.
        /// </summary>
        private void ButtonRoute_Click(object sender, RoutedEventArgs e)
        {
            RouteAnzeigen();
        }

        /// <summary>
        /// Builds a Bing Maps Routes request from an optional home point and the waypoint list,
        /// then fetches and hands the parsed response to callback.
        /// </summary>
        private void Route(List<Microsoft.Maps.MapControl.WPF.Location> waypointlist, string key, Action<BingMapsRESTService.Common.JSON.Response> callback)
        {
            string heimcontent = Solnetec.LocationManager.Properties.Settings.Default.HeimContent;
            double heimlat = Solnetec.LocationManager.Properties.Settings.Default.HeimLatitude;
            double heimlon = Solnetec.LocationManager.Properties.Settings.Default.HeimLongitute;

            //zahlenformat festlegen -> ohne wäre falsch
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US", false);

            // anzahl counts only the list, not the home point, and decides below whether
            // via-points are used.
            int anzahl = waypointlist.Count;
            string querystring = "";
            int wpindex = 0;

            // The home point is added as wp.0 only if both coordinates are set. It then shifts all
            // further indices by one, while anzahl still counts only the list, so the vwp rule
            // below works on the shifted index.
            if ((heimlat != 0) & (heimlon != 0))
            {
                // Example: home 48.2, 16.37 gives "wp.0=48.2,16.37&"; the en-US format keeps "."
                // as decimal separator, whereas a German culture would give "48,2" and clash with
                // the comma between the coordinates.
                querystring = querystring + "wp." + wpindex.ToString() + "=" + heimlat.ToString(culture.NumberFormat) + "," + heimlon.ToString(culture.NumberFormat) + "&";
                wpindex = wpindex + 1;
            }

            foreach (Microsoft.Maps.MapControl.WPF.Location loc in waypointlist)
            {
                // With more than five list points, odd indices become vwp (via-waypoints that the
                // route passes through) while index+3 stays below anzahl; the others stay wp.
                // Example: 7 points, no home point, indices 0–6: 1 and 3 become vwp, 5 does not (8
                // ≥ 7). With a home point the list uses 1–7 and again only 1 and 3 become vwp.
                if (anzahl > 5)
                {
                    if ((wpindex % 2 != 0) & ((wpindex + 3) < anzahl))
                    {
                        querystring = querystring + "vwp." + wpindex.ToString() + "=" + loc.Latitude.ToString(culture.NumberFormat) + "," + loc.Longitude.ToString(culture.NumberFormat) + "&";
                    }
                    else
                    {
                        querystring = querystring + "wp." + wpindex.ToString() + "=" + loc.Latitude.ToString(culture.NumberFormat) + "," + loc.Longitude.ToString(culture.NumberFormat) + "&";
                    }
                }
                else
                {
                    // Five or fewer points are all sent as plain waypoints.
                    querystring = querystring + "wp." + wpindex.ToString() + "=" + loc.Latitude.ToString(culture.NumberFormat) + "," + loc.Longitude.ToString(culture.NumberFormat) + "&";
                }
                wpindex = wpindex + 1;
            }

            // Each part ends with "&", so the query joins straight onto rpo=Points, which asks the
            // service to include the route path points that GetRoute turns into the polyline.
            Uri whURI = new Uri(string.Format("http://dev.virtualearth.net/REST/V1/Routes/Driving?{0}rpo=Points&key={1}", querystring, key));

            GetResponse(whURI, callback);
        }
        /// <summary>
        /// Sends the request synchronously on the calling thread, deserializes the JSON body into
        /// Response and passes it to callback inside the using blocks. Any exception, from the
        /// network, the HTTP status, parsing or the callback itself, ends in a message box with its
        /// text.
        /// </summary>
        private void GetResponse(Uri uri, Action<BingMapsRESTService.Common.JSON.Response> callback)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    //Verarbeitung der Antwort
                    using (System.IO.Stream stream = response.GetResponseStream())
                    {
                        // ReadObject returns the deserialized object; "as" turns a non-Response
                        // result into null, which GetRoute's checks handle.
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BingMapsRESTService.Common.JSON.Response));
                        if (callback != null)
                        {
                            callback(ser.ReadObject(stream) as BingMapsRESTService.Common.JSON.Response);
                        }
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        /// <summary>
        /// Gets the key from the map's credentials provider, so the REST call uses the same key the
        /// map was set up with; with a null callback nothing is requested.
        /// </summary>
        private void GetKey(Action<string> callback)
        {
            if (callback != null)
            {
                this.myMap.CredentialsProvider.GetCredentials((c) => { callback(c.ApplicationId); });
            }
        }
        /// <summary>
        /// Die Route darstellen.
        /// </summary>
        /// <param name="waypoints">The waypoints.</param>
        private void GetRoute(List<Microsoft.Maps.MapControl.WPF.Location> waypoints)
        {
            // A route needs at least two points; the key lookup and REST call only start then.
            if (waypoints != null & waypoints.Count > 1)
            {
                GetKey((key) =>
                {
                    Route(waypoints, key, (r) =>
                     {
                         // Every level of the response is checked before use, so an empty or
                         // partial answer ends in the "Kein Ergebniss erhalten." message.
                         if (r != null &&
                             r.ResourceSets != null &&
                             r.ResourceSets.Length > 0 &&
                             r.ResourceSets[0].Resources != null &&
                             r.ResourceSets[0].Resources.Length > 0)
                         {
                             // Only the first resource of the first set is used; "as" gives null
                             // if it is not a Route.
                             BingMapsRESTService.Common.JSON.Route route = r.ResourceSets[0].Resources[0] as BingMapsRESTService.Common.JSON.Route;

                             TBRouteninfo.TextWrapping = System.Windows.TextWrapping.Wrap;

                             TBRouteninfo.Text = "Routeninfo:" + System.Environment.NewLine;
                             // The distance is rounded to a whole number for display.
                             TBRouteninfo.Text = TBRouteninfo.Text + "Entfernung KM: " + Convert.ToString(Math.Round(route.TravelDistance)) + System.Environment.NewLine;

                             string fahrtdauer = "";
                             // TravelDuration is in seconds and is turned into whole minutes and
                             // shown as h:mm. Example: 3725 s → 62 min → std = 1, reststd = 2 →
                             // "1:02"; 540 s → 9 min → "0:09".
                             double minuten = Math.Round(route.TravelDuration / 60, 0);

                             if (minuten < 60)
                             {
                                 if (minuten < 10)
                                 {
                                     fahrtdauer = "0:0" + Convert.ToString(minuten);
                                 }
                                 else
                                 {
                                     fahrtdauer = "0:" + Convert.ToString(minuten);
                                 }
                             }
                             else
                             {
                                 double std = Math.Floor(minuten / 60);
                                 double reststd = minuten - (std * 60);

                                 if (reststd < 10)
                                 {
                                     fahrtdauer = Convert.ToString(std) + ":0" + Convert.ToString(reststd);
                                 }
                                 else
                                 {
                                     fahrtdauer = Convert.ToString(std) + ":" + Convert.ToString(reststd);
                                 }
                             }

                             TBRouteninfo.Text = TBRouteninfo.Text + "Fahrtdauer (hh:mm): " + fahrtdauer;

                             // Each coordinate entry is taken as [latitude, longitude]; entries
                             // with fewer than two values are skipped.
                             double[][] coords = route.RoutePath.Line.Coordinates;
                             Microsoft.Maps.MapControl.WPF.LocationCollection locations = new Microsoft.Maps.MapControl.WPF.LocationCollection();

                             for (int i = 0; i < coords.Length; i++)
                             {
                                 if (coords[i].Length >= 2)
                                 {
                                     locations.Add(new Microsoft.Maps.MapControl.WPF.Location(coords[i][0], coords[i][1]));
                                 }
                             }

                             // A blue line five pixels wide; as a non-Pushpin child it is removed
                             // by the next Routelöschen.
                             MapPolyline line = new MapPolyline()
                             {
                                 Locations = locations,
                                 Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue),
                                 StrokeThickness = 5
                             };
                             // Adding the line on top of the pins and then fitting the view to all
                             // route points with a 30-pixel margin and heading 0.
                             this.myMap.Children.Add(line);
                             this.myMap.SetView(locations, new Thickness(30), 0);
                             // On the first start the fitted view is replaced by centring on the
                             // last pin at the current zoom.
                             if (ersterstart == 1)
                             {
                                 ersterstart = 0;
                                 KarteZentrieren2();
                             }
                         }
                         else
                         {
                             // The response was missing or held no route resource.
                             MessageBox.Show("Kein Ergebniss erhalten.");
                         }
                     });
                });
            }
            else
            {
                // Fewer than two points, e.g. a driver with only one geocoded place, gives "Keine
                // Route definiert."
                if (waypoints.Count < 2)
                {
                    MessageBox.Show("Keine Route definiert.");
                }
                else
                {
                    MessageBox.Show("Ungültige Route.");
                }
            }
        }



        /// <summary>
        /// Die Route anzeigen
        /// </summary>
        private void RouteAnzeigen()
        {
            // Clears old routes and runs Fahreranzeigen first, so the selected driver's pins and
            // grid rows are shown and missing coordinates are fetched before the route points are
            // collected.
            Anwendungskontext NeuKontext = new Anwendungskontext();
            NeuKontext.Erzeuge<OrtsInfoManager>();

            this.Routelöschen();
            Fahreranzeigen();

            string AusgewählterFahrer = "";
            List<Microsoft.Maps.MapControl.WPF.Location> Route = new List<Microsoft.Maps.MapControl.WPF.Location>();

            // With nothing selected the driver stays "", so only places with an empty driver are
            // used.
            if (this.CBFahrer.SelectedIndex != -1)
            {
                AusgewählterFahrer = this.CBFahrer.SelectedItem.ToString();
            }

            if (this.Orte != null)
            {
                //Routenlocations erstellen
                foreach (OrtsInfo Ort in this.Orte) //alle orte
                {

                    //Latitude und Longitude gefüllt -> auslesen
                    if (Ort.Fahrer == AusgewählterFahrer && Ort.Latitude != 0 & Ort.Longitude != 0)
                    {
                        Microsoft.Maps.MapControl.WPF.Location kontaktloc = new Microsoft.Maps.MapControl.WPF.Location();
                        kontaktloc.Longitude = Ort.Longitude;
                        kontaktloc.Latitude = Ort.Latitude;
                        //weil im Location kein Reihung vorgesehen ist, wird dieser in die Altitude geschrieben!
                        kontaktloc.Altitude = Ort.Reihung;
                        // Altitude carries Reihung only for the sort below and is not sent to the
                        // service. List.Sort is not stable, so places with equal Reihung may come
                        // in any order.
                        Route.Add(kontaktloc);
                    }
                }



                //Route der Reihung entsprechend sortieren
                Route.Sort((p1, p2) => p1.Altitude.CompareTo(p2.Altitude));
                // Points are passed in Reihung order, which becomes the order of waypoints in the
                // request.
                this.GetRoute(Route);            //Route auf Karte darstellen

            }
        }

        /// <summary>
        /// Removes every map child whose type name does not contain "Pushpin", which includes route
        /// polylines.
        /// </summary>
        private void Routelöschen()
        {
            List<int> line_remove_indices = new List<int>();

            int index = 0;
            foreach (var child in this.myMap.Children)
            {
                string child_type = child.GetType().ToString();
                if ((child_type != null) && (!child_type.Contains("Pushpin")))
                {
                    line_remove_indices.Add(index);
                }

                index++;
            }
            // The indices are collected in ascending order and removed from the last one back, so no
            // removal shifts a child that is still to be removed.
            line_remove_indices.Reverse();
            foreach (int ix in line_remove_indices)
            {
                try
                {
                    // Removal errors are ignored, so a child that cannot be removed stays on the
                    // map.
                    this.myMap.Children.RemoveAt(ix);
                }
                catch { }
            }
        }


        #endregion



        #region -- Methoden von Buttonevents --


        /// <summary>
        /// Datei in Anwendung einlesen
        /// </summary>
        private void Dateineinlesen()
        {
            // Reads Orte.csv, builds Orte through OrtsInfoManager, sorts it by driver and order,
            // shows it in the grid and refills the driver ComboBox; the map is not touched here.
            Anwendungskontext NeuKontext = new Anwendungskontext();

            OrtsInfoManager OrtsCsvListe = NeuKontext.Erzeuge<OrtsInfoManager>();

            this.DataGridOrte.Visibility = Visibility.Visible;

            // Reset before the file check, so a missing file leaves the count at 0.
            this.anzahlorte = 0;

            // prüfung ob csv Datei vorhanden
            if (!File.Exists(Path.Combine(NeuKontext.Pfad, "Dateien", "Orte.csv")))
            {
                // Shows the full path that was searched, so the user can see where the file is
                // expected.
                MessageBox.Show("Die Datei Orte.csv befindet sich nicht im Dateien Ordner!" + "\r\n" + Path.Combine(NeuKontext.Pfad, "Dateien", "Orte.csv"));
                return;
            }
            // The display buttons become visible again once the file exists.
            this.ButtonOrteAnzeigen.Visibility = Visibility.Visible;
            this.ButtonFahreranzeigen.Visibility = Visibility.Visible;
            this.ButtonRoute.Visibility = Visibility.Visible;



            //Datei ein lesen
            using (StreamReader sr = new StreamReader(Path.Combine(NeuKontext.Pfad, "Dateien", "Orte.csv")))
            {



                //Liste von Orten zusammenstellen
                OrtsCsvListe.CsvDatei = sr.ReadToEnd();

                // OrtsInfoList is read only after the CSV text has been assigned to CsvDatei, and
                // that list becomes the shared Orte.
                this.Orte = OrtsCsvListe.OrtsInfoList;
                // The sort that follows orders by Fahrer and then Reihung, so each driver's places
                // are consecutive, which FahrerFarbe and MarkierungFarbe rely on.
                anzahlorte = Orte.Count();

                //sortieren nach Fahrer und Reihung
                Orte.Sort((p1, p2) => p1.Fahrer.CompareTo(p2.Fahrer) == 0 ? (p1.Reihung.CompareTo(p2.Reihung)) : p1.Fahrer.CompareTo(p2.Fahrer));

                //Datagrid
                this.DataGridOrte.ItemsSource = Orte.Select(O => new MyDatagridarray
                {
                    Nr = O.StecknadelId,
                    Name = O.Name,
                    Strasse = O.Strasse,
                    Plz = O.Plz,
                    Ort = O.Ort,
                    Latitude = O.Latitude,
                    Longitude = O.Longitude,
                    Fahrer = O.Fahrer,
                    Reihung = O.Reihung

                }).ToArray();


                // Same column setup as in OrteAnzeigen: only Reihung (0) and Fahrer (8) can be
                // edited.
                this.DataGridOrte.Columns[0].Width = 60;
                DataGridOrte.IsReadOnly = false;                   // für angemessene Platz dass diese Spalten editirert werden können
                this.DataGridOrte.Columns[0].IsReadOnly = false;
                this.DataGridOrte.Columns[1].IsReadOnly = true;
                this.DataGridOrte.Columns[2].IsReadOnly = true;
                this.DataGridOrte.Columns[3].IsReadOnly = true;
                this.DataGridOrte.Columns[4].IsReadOnly = true;
                this.DataGridOrte.Columns[5].IsReadOnly = true;
                this.DataGridOrte.Columns[6].IsReadOnly = true;
                this.DataGridOrte.Columns[7].IsReadOnly = true;

                this.DataGridOrte.Columns[8].IsReadOnly = false;

                // Combobox mit Fahrerdaten füllen
                AlleFahrer();

            }
            // AlleFahrer has run inside the using block, so the ComboBox already lists the drivers
            // of the new file.
            NeuKontext.Dispose();

        }




        /// <summary>
        /// Zeilen im Orte Datagrid färben wenn Latitude ==0
        /// </summary>
        private void Zeileneinfäreben()
        {

            // ItemsSource must hold MyDatagridarray items. Row virtualisation is off in
            // MainWindow.xaml, so every row has its container here.
            foreach (MyDatagridarray item in this.DataGridOrte.ItemsSource)
            {
                // Rows are matched to items through the item container generator; the try below
                // skips rows without a container.
                DataGridRow row = this.DataGridOrte.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                // Latitude 0 marks a place that has not been geocoded, and its row is tinted pink.
                if (item.Latitude == 0)
                {
                    try
                    {
                        row.Background = System.Windows.Media.Brushes.Pink;
                    }
                    catch { }
                }
            }


        }

        /// <summary>
        /// Left empty; the grid's LayoutUpdated event does nothing here.
        /// </summary>
        private void DataGridOrte_LayoutUpdated(object sender, EventArgs e)
        {
        }




        /// <summary>
        /// Einen Fahrer anzeigen (via Button über Combobox auswählen)
        /// </summary>
        private void Fahreranzeigen()
        {
            // Like OrteAnzeigen, but pins of other drivers are hidden and the grid lists only the
            // selected driver's places; geocoding still runs over all places.
            Anwendungskontext NeuKontext = new Anwendungskontext();
            NeuKontext.Erzeuge<OrtsInfoManager>();

            this.Routelöschen();
            this.DataGridOrte.Visibility = Visibility.Visible;

            int neustecknadel = 0;
            Microsoft.Maps.MapControl.WPF.Location locationneu = new Microsoft.Maps.MapControl.WPF.Location();
            Pushpin stecknadelneu = new Pushpin();

            //ausgewählter fahrer
            string AusgewählterFahrer = "";
            // With nothing selected the driver is "", which matches places without a driver.
            if (this.CBFahrer.SelectedIndex != -1)
            {
                AusgewählterFahrer = this.CBFahrer.SelectedItem.ToString();
            }

            if (this.Orte != null)
            {
                foreach (OrtsInfo Ort in this.Orte)
                {
                    //Koordinaten ermitteln wenn notwendig     
                    #region Koordinaten ermitteln       
                    for (int i = 1; i <= 3; i++)  //Anzahl der Strassen und Ortversuche
                    {
                        #region für BingMaps oder Google (nur für Österreich)

                        //einbinden einer Wartezeit, da vom BingMaps nur 15Anfragen erlaubt sind pro Sekunde
                        if (i == 2)
                        {
                            // Reached only when the first attempt did not give both coordinates
                            // above zero.
                            System.Threading.Thread.Sleep(500);
                        }

                        // Only places not yet geocoded (both zero) are sent to the geocoder.
                        if ((Ort.Latitude == 0) && (Ort.Longitude == 0))
                        {
                            #region nicht gefunden
                            if (i == 3)  //wenn Strasse und Ort nicht gefunden code 0 daher leer
                            {
                                Ort.Land = "";
                            }
                            else
                            {
                                Ort.Land = "AT";
                            }
                            // Uses the same key from the settings as the map.
                            Ort.ErmittleLatLong(Solnetec.LocationManager.Properties.Settings.Default.CredentialsProvider);
                            #endregion
                        }

                        //abbruch wenn gefunden
                        if ((Ort.Latitude > 0) & (Ort.Longitude > 0))
                        {
                            // Leaves the three-attempt loop after a successful lookup.
                            i = 4;
                        }
                        #endregion
                    }
                    #endregion


                    //Stecknadel hinzufügen, wenn latitude und oder longitude >0 sind
                    if ((Ort.Latitude > 0) & (Ort.Longitude > 0))
                    {
                        #region Stecknadle anzeigen

                        Microsoft.Maps.MapControl.WPF.Location location = new Microsoft.Maps.MapControl.WPF.Location();
                        location.Latitude = Ort.Latitude;
                        location.Longitude = Ort.Longitude;
                        Pushpin neuestecknadel = new Pushpin();
                        // An existing pin is reused and the number counter continues from its id,
                        // so no second pin is added for the same place.
                        if ((Ort.Stecknadel.Location) != null)
                        {
                            neuestecknadel = Ort.Stecknadel;
                            neustecknadel = Ort.StecknadelId;
                        }
                        else
                        {
                            TextBlock Inhalt = new TextBlock();
                            Inhalt.Text = Ort.Name;
                            neustecknadel++;
                            Ort.StecknadelId = neustecknadel;
                            // The pin number is shown on the pin and later shown as Nr in the
                            // grid.
                            neuestecknadel.Content = Ort.StecknadelId;

                            neuestecknadel.ToolTip = Inhalt;
                            neuestecknadel.FontSize = 11;
                            neuestecknadel.Location = location;

                            // New pins are added for every driver and hidden below when they
                            // belong to another driver.
                            this.myMap.Children.Add(neuestecknadel);
                            Ort.Stecknadel = neuestecknadel;
                            _StecknadelTextFarbe = (System.Windows.Media.SolidColorBrush)stecknadelneu.Foreground;
                            _StecknadelHintergrundFarbe = (System.Windows.Media.SolidColorBrush)stecknadelneu.Background;
                        }

                        // Only the selected driver's pins are visible, and the last of them is
                        // used as the centre.
                        if (Ort.Fahrer == AusgewählterFahrer)
                        {
                            //Werte für Endausgabe
                            locationneu = location;
                            stecknadelneu = neuestecknadel;
                            neuestecknadel.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // Hidden pins stay on the map, so switching drivers shows them again
                            // without creating new ones.
                            neuestecknadel.Visibility = Visibility.Hidden;
                        }
                        #endregion
                    }

                }

                // Sortieren nach Fahrer, Reihung
                Orte.Sort((p1, p2) => p1.Fahrer.CompareTo(p2.Fahrer) == 0 ? (p1.Reihung.CompareTo(p2.Reihung)) : p1.Fahrer.CompareTo(p2.Fahrer));

                #region Datagrid anzeigen

                //Datagrid
                this.DataGridOrte.ItemsSource = Orte.Where(O => O.Fahrer == AusgewählterFahrer).Select(O => new MyDatagridarray
                {
                    Nr = O.StecknadelId,
                    Name = O.Name,
                    Strasse = O.Strasse,
                    Plz = O.Plz,
                    Ort = O.Ort,
                    Latitude = O.Latitude,
                    Longitude = O.Longitude,
                    Fahrer = O.Fahrer,
                    Reihung = O.Reihung


                }).ToArray();

                // Same column setup as in OrteAnzeigen: only Reihung (0) and Fahrer (8) can be
                // edited.
                this.DataGridOrte.Columns[0].Width = 60;
                DataGridOrte.IsReadOnly = false;                   // für angemessene Platz dass diese Spalten editirert werden können
                this.DataGridOrte.Columns[0].IsReadOnly = false;
                this.DataGridOrte.Columns[1].IsReadOnly = true;
                this.DataGridOrte.Columns[2].IsReadOnly = true;
                this.DataGridOrte.Columns[3].IsReadOnly = true;
                this.DataGridOrte.Columns[4].IsReadOnly = true;
                this.DataGridOrte.Columns[5].IsReadOnly = true;
                this.DataGridOrte.Columns[6].IsReadOnly = true;
                this.DataGridOrte.Columns[7].IsReadOnly = true;
                this.DataGridOrte.Columns[8].IsReadOnly = false;
                #endregion

                //Karte zentrieren
                try
                {
                    // Centres at zoom 11 on the selected driver's last pin; if the driver has no
                    // pin, locationneu keeps the Location created at the start. Errors from
                    // SetView are ignored.
                    myMap.SetView(locationneu, 11);            // eine der hinzugefügte Stecknadle ins Zentrum legen (es wird die letzte genomme!)
                }
                catch { }

                // Row colouring runs after the grid has built rows for the filtered list.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)Zeileneinfäreben);
                NeuKontext.Dispose();

                // Unlike OrteAnzeigen, this method does not show or hide the wait label.
                this.ButtonCSVexport.Visibility = Visibility.Visible;

            }
        }





        #endregion



        #endregion



        #region Combobox von der Edit Methode übergeben

        /// <summary>
        /// Writes edits of Fahrer and Reihung back to the matching place in Orte. It runs while the
        /// edited cell still holds its editor, which is why the edited cell's content can be a
        /// TextBox and the others TextBlocks.
        /// </summary>
        private void DataGridOrte_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            /*auf Editieren geschaltet im Datagrid reihung und fahrer, beim editiren wird das event getriggert und
             die geänderten Werte werden in die Orte übernommen*/

            var row = e.Row;
            if (row != null)
            {

                // The row's cells are reached through its DataGridCellsPresenter in the visual
                // tree.
                var cellsPresenter = GetVisualChild<DataGridCellsPresenter>(row);
                #region stecknadel im Bild färben

                //bestehende Stecknadle urspründliche Farbe geben

                Pushpin[] stecknadeln = Orte.Select(O => O.Stecknadel).ToArray<Pushpin>();
                // All pins get the default colours back, which also drops colours set by
                // FahrerFarbe or MarkierungFarbe. Every place must have a pin, as each Stecknadel
                // is used directly.
                foreach (Pushpin Stecknadel in stecknadeln)
                {

                    // The pin that is reset is the first place's pin whose ToString text equals
                    // this pin's, compared case-insensitively.
                    var alleStecknadelnclr = Orte.Where(O => string.Compare(O.Stecknadel.ToString(), Stecknadel.ToString(), true) == 0 && O.Stecknadel != null).Select(O => O.Stecknadel).FirstOrDefault();

                    alleStecknadelnclr.Foreground = _StecknadelTextFarbe;
                    alleStecknadelnclr.Background = _StecknadelHintergrundFarbe;
                }
                #endregion

                //Zellwerte auslesen
                System.Windows.Controls.DataGridCell nrcell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(1) as System.Windows.Controls.DataGridCell;

                // Cell indices follow the column order: 1 Nr, 2 Name, 8 Fahrer, 0 Reihung.
                System.Windows.Controls.DataGridCell pName = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(2) as System.Windows.Controls.DataGridCell;
                System.Windows.Controls.DataGridCell pFahrer = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(8) as System.Windows.Controls.DataGridCell;
                System.Windows.Controls.DataGridCell pReihung = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.DataGridCell;

                // Nr and Name are read-only columns, so they are shown as TextBlocks here.
                string selectednummer = ((TextBlock)nrcell.Content).Text;
                string selectedname = ((TextBlock)pName.Content).Text;

                foreach (OrtsInfo selectedrow in Orte)
                {
                    int nr = selectedrow.StecknadelId;

                    // Nr alone need not be unique, so the place must also match by name; more than
                    // one place matching both is updated the same way.
                    if ((nr.ToString() == selectednummer) && (selectedrow.Name == selectedname))
                    {
                        //Fahrer und Reihung ändern
                        #region Fahrer und Reihung auslesen

                        try
                        {
                            try
                            {
                                // TextBlock is tried first; for the cell being edited the cast
                                // fails and the TextBox holds the new value. Any other failure
                                // leaves Fahrer unchanged.
                                selectedrow.Fahrer = ((TextBlock)pFahrer.Content).Text;
                            }
                            catch
                            {
                                selectedrow.Fahrer = ((TextBox)pFahrer.Content).Text;
                            }
                        }
                        catch { }


                        try
                        {
                            try
                            {
                                // TextBox is tried first since Reihung is the usual edited cell;
                                // text that is not a whole number makes both attempts fail and
                                // Reihung keeps its old value.
                                selectedrow.Reihung = Convert.ToInt32(((TextBox)pReihung.Content).Text);
                            }
                            catch
                            {
                                selectedrow.Reihung = Convert.ToInt32(((TextBlock)pReihung.Content).Text);
                            }
                        }
                        catch { }
                        #endregion
                    }
                }

                //combobox neu alle Fahrer auslesen
                AlleFahrer();
            }
        }

        /// <summary>
        /// Alle Fahrer in Liste und Combobox anzeigen
        /// </summary>
        private void AlleFahrer()
        {


            //Fahrerauswahlindex merken
            int currindex = this.CBFahrer.SelectedIndex;
            // With nothing selected the first driver is chosen after refilling.
            if (currindex == -1)
            {
                currindex = 0;
            }

            //Combobox der Fahrer befüllen
            this.CBFahrer.Items.Clear();

            // Distinct on the anonymous type compares by Fahrer value, giving each driver once in
            // order of first appearance. Reflection reads its single property; a null driver makes
            // ToString throw and is skipped by the catch.
            foreach (var F in (Orte.Select(O => new { Fahrer = O.Fahrer }).Distinct()).ToArray())
            {
                foreach (PropertyInfo p in F.GetType().GetProperties())
                {
                    try
                    {
                        this.CBFahrer.Items.Add(p.GetValue(F).ToString());
                    }
                    catch { }
                }
            }
            try
            {
                // The old position is restored, not the old name, so a changed driver list can
                // select a different driver; if setting it throws, the first entry is selected.
                this.CBFahrer.SelectedIndex = currindex;
            }
            catch
            {
                this.CBFahrer.SelectedIndex = 0;
            }
        }
        #endregion




        #region --- Spalten in Datagrid färben ---

        /// <summary>
        /// Fahrerfarbe anzeigen aufgrund der Reihung festlegen
        /// </summary>
        private void FahrerFarbe(object sender, RoutedEventArgs e)
        {
            // Sorting by Fahrer then Reihung makes each driver's places consecutive, so a change
            // of driver in the loop below marks the start of the next colour.
            Orte.Sort((p1, p2) => p1.Fahrer.CompareTo(p2.Fahrer) == 0 ? (p1.Reihung.CompareTo(p2.Reihung)) : p1.Fahrer.CompareTo(p2.Fahrer));

            // Starts at "" with grey 125,125,125 and a driver count of 0, so places with an empty
            // driver, which sort first, stay grey without using a colour. Example with drivers "",
            // "A", "B": "" grey, A red, B green.
            string neuerfahrer = "";
            byte r = 125;
            byte g = 125;
            byte b = 125;

            int anzahlfahrer = 0;

            foreach (var O in Orte)
            {

                // Same driver as the previous place: its current colour is reused.
                if (O.Fahrer == neuerfahrer)
                {
                    O.Farbe = System.Windows.Media.Color.FromRgb(r, g, b);
                    SolidColorBrush cl = new SolidColorBrush();
                    cl.Color = O.Farbe;
                    O.Stecknadel.Background = cl;


                    // Only the 10th driver (yellow) gets black text; the others get white text.
                    if (anzahlfahrer == 10)
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                    }
                    else
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    }

                    // Replaces the pin's tooltip with "Name (Fahrer)".
                    O.Stecknadel.ToolTip = O.Name + " (" + O.Fahrer + ")";

                }
                else
                {

                    // A new driver: the count goes up and picks the next colour of the palette
                    // below.
                    anzahlfahrer = anzahlfahrer + 1;
                    neuerfahrer = O.Fahrer;

                    switch (anzahlfahrer)
                    {

                        // rot
                        case 1:
                            {
                                r = 255;
                                g = 0;
                                b = 0;
                                break;
                            }
                        //grün
                        case 2:
                            {
                                r = 0;
                                g = 255;
                                b = 0;
                                break;
                            }
                        //blau
                        case 3:
                            {
                                r = 0;
                                g = 0;
                                b = 255;
                                break;
                            }
                        //pink
                        case 4:
                            {
                                r = 255;
                                g = 0;
                                b = 150;
                                break;
                            }
                        //hell grün
                        case 5:
                            {
                                r = 0;
                                g = 255;
                                b = 150;
                                break;
                            }
                        //türkis
                        case 6:
                            {
                                r = 0;
                                g = 150;
                                b = 255;
                                break;
                            }
                        //orange
                        case 7:
                            {
                                r = 255;
                                g = 150;
                                b = 0;
                                break;
                            }
                        //gelbgrün
                        case 8:
                            {
                                r = 150;
                                g = 255;
                                b = 0;
                                break;
                            }
                        //lila
                        case 9:
                            {
                                r = 150;
                                g = 0;
                                b = 255;
                                break;
                            }
                        //gelb
                        case 10:
                            {
                                r = 255;
                                g = 255;
                                b = 0;
                                break;
                            }


                        // From the 11th driver on, every further driver is grey.
                        default:
                            r = 125;
                            g = 125;
                            b = 125;
                            break;
                    }

                    O.Farbe = System.Windows.Media.Color.FromRgb(r, g, b);
                    SolidColorBrush cl = new SolidColorBrush();
                    cl.Color = O.Farbe;
                    O.Stecknadel.Background = cl;

                    // Same text colour rule as for later places: black only on the 10th driver's
                    // yellow.
                    if (anzahlfahrer == 10)
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                    }
                    else
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    }
                    O.Stecknadel.ToolTip = O.Name + " (" + O.Fahrer + ")";



                }
            }
        }

        /// <summary>
        /// Spezialfarbe anzeigen aufgrund der Reihung festlegen 
        /// X- wird schwarz, ansonsten der Fahrerfarbe
        /// </summary>
        private void MarkierungFarbe(object sender, RoutedEventArgs e)
        {
            // Same driver colouring as FahrerFarbe, but a place with Markierung "X" gets a black
            // background instead of its driver's colour.
            Orte.Sort((p1, p2) => p1.Fahrer.CompareTo(p2.Fahrer) == 0 ? (p1.Reihung.CompareTo(p2.Reihung)) : p1.Fahrer.CompareTo(p2.Fahrer));

            string neuerfahrer = "";
            byte r = 125;
            byte g = 125;
            byte b = 125;

            int anzahlfahrer = 0;

            foreach (var O in Orte)
            {

                if (O.Fahrer == neuerfahrer)
                {
                    // Only the exact text "X" counts; any other Markierung keeps the driver
                    // colour.
                    if (O.Markierung == "X")
                    {
                        //schwarz
                        O.Farbe = System.Windows.Media.Color.FromRgb(0, 0, 0);
                    }
                    else
                    {
                        O.Farbe = System.Windows.Media.Color.FromRgb(r, g, b);
                    }



                    SolidColorBrush cl = new SolidColorBrush();
                    cl.Color = O.Farbe;
                    O.Stecknadel.Background = cl;

                    // Text is white on black "X" pins as well, except for the 10th driver, where
                    // it is black.
                    if (anzahlfahrer == 10)
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                    }
                    else
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    }

                    // On a driver's later places the Markierung text is appended right after the
                    // bracket, e.g. "Name (Fahrer)X".
                    O.Stecknadel.ToolTip = O.Name + " (" + O.Fahrer + ")" + O.Markierung;

                }
                else
                {
                    // A new driver moves to the next palette colour; unlike FahrerFarbe, "X"
                    // places get black regardless.
                    anzahlfahrer = anzahlfahrer + 1;
                    neuerfahrer = O.Fahrer;
                    switch (anzahlfahrer)
                    {

                        // rot
                        case 1:
                            {
                                r = 255;
                                g = 0;
                                b = 0;
                                break;
                            }
                        //grün
                        case 2:
                            {
                                r = 0;
                                g = 255;
                                b = 0;
                                break;
                            }
                        //blau
                        case 3:
                            {
                                r = 0;
                                g = 0;
                                b = 255;
                                break;
                            }
                        //pink
                        case 4:
                            {
                                r = 255;
                                g = 0;
                                b = 150;
                                break;
                            }
                        //hell grün
                        case 5:
                            {
                                r = 0;
                                g = 255;
                                b = 150;
                                break;
                            }
                        //türkis
                        case 6:
                            {
                                r = 0;
                                g = 150;
                                b = 255;
                                break;
                            }
                        //orange
                        case 7:
                            {
                                r = 255;
                                g = 150;
                                b = 0;
                                break;
                            }
                        //gelbgrün
                        case 8:
                            {
                                r = 150;
                                g = 255;
                                b = 0;
                                break;
                            }
                        //lila
                        case 9:
                            {
                                r = 150;
                                g = 0;
                                b = 255;
                                break;
                            }
                        //gelb
                        case 10:
                            {
                                r = 255;
                                g = 255;
                                b = 0;
                                break;
                            }


                        // From the 11th driver on the colour is grey, unless the place is marked
                        // "X".
                        default:
                            r = 125;
                            g = 125;
                            b = 125;
                            break;
                    }
                    // The driver colour is worked out first so that later places of this driver
                    // use it, even when this first place is black.
                    if (O.Markierung == "X")
                    {
                        //schwarz
                        O.Farbe = System.Windows.Media.Color.FromRgb(0, 0, 0);
                    }
                    else
                    {
                        O.Farbe = System.Windows.Media.Color.FromRgb(r, g, b);
                    }



                    SolidColorBrush cl = new SolidColorBrush();
                    cl.Color = O.Farbe;
                    O.Stecknadel.Background = cl;

                    if (anzahlfahrer == 10)
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                    }
                    else
                    {
                        O.Stecknadel.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    }

                    // The first place of each driver gets its tooltip without the Markierung.
                    O.Stecknadel.ToolTip = O.Name + " (" + O.Fahrer + ")";

                }
            }
        }
        #endregion




        #region CSV export
        /// <summary>
        /// Writes the sorted list to Orte_Export.csv and then one Orte_Export_&lt;driver&gt;.csv
        /// per non-empty driver into the Dateien folder; existing files are overwritten.
        /// </summary>
        private void CSVExportiern()
        {
            Anwendungskontext NeuKontext = new Anwendungskontext();
            NeuKontext.Erzeuge<OrtsInfoManager>();

            // Sorted by Fahrer then Reihung, so the exported rows come in route order per driver.
            Orte.Sort((p1, p2) => p1.Fahrer.CompareTo(p2.Fahrer) == 0 ? (p1.Reihung.CompareTo(p2.Reihung)) : p1.Fahrer.CompareTo(p2.Fahrer));
            // The third argument is empty for the complete file and carries the driver name for
            // each driver file below.
            string exportstring = Orte.ErzeugeCsv(true, ";", "");
            // Encoding.UTF8 writes a byte order mark at the start of the file.
            StreamWriter sw1 = new StreamWriter(Path.Combine(NeuKontext.Pfad, "Dateien", "Orte_Export.csv"), false, System.Text.Encoding.UTF8);
            sw1.Write(exportstring);
            sw1.Close();


            // Same driver listing as in AlleFahrer: each distinct Fahrer once, read through the
            // anonymous type's property.
            foreach (var F in (Orte.Select(O => new { Fahrer = O.Fahrer }).Distinct()).ToArray())
            {
                foreach (PropertyInfo p in F.GetType().GetProperties())
                {
                    try
                    {
                        string fahrer = p.GetValue(F).ToString();
                        // Places without a driver get no file of their own, as an empty name would
                        // give "Orte_Export_.csv".
                        if (fahrer.Length > 0)
                        {
                            string exportstring2 = Orte.ErzeugeCsv(true, ";", fahrer);
                            // The driver name becomes part of the file name; if it makes the path
                            // invalid, the catch skips that driver's file.
                            StreamWriter sw = new StreamWriter(Path.Combine(NeuKontext.Pfad, "Dateien", "Orte_Export_" + fahrer + ".csv"), false, System.Text.Encoding.UTF8);
                            sw.Write(exportstring2);
                            sw.Close();
                        }
                    }
                    catch { }
                }
            }
            NeuKontext.Dispose();
            MessageBox.Show("Datei wurde exportiert nach: " + Path.Combine(NeuKontext.Pfad, "Dateien", "Orte_Export.csv"));
        }
        #endregion

        /// <summary>
        /// Exports the current state of Orte, including edits made in the grid.
        /// </summary>
        private void ButtonCSVexport_Click(object sender, RoutedEventArgs e)
        {
            CSVExportiern();
        }


        #region Datagrid Zeile

        /// <summary>
        /// Zeile für die Anzeige im Orte Datagrid
        /// </summary>
        private class MyDatagridarray
        {
            /// <summary>
            /// Column indices used in this file follow this property order: 0 Reihung, 1 Nr, 2
            /// Name, 3 Strasse, 4 Plz, 5 Ort, 6 Latitude, 7 Longitude, 8 Fahrer.
            /// </summary>
            public int Reihung { get; set; }
            /// <summary>
            /// The pin number of the place, which KarteZentrieren and the edit handler match
            /// against the pins.
            /// </summary>
            public int Nr { get; set; }
            public string Name { get; set; }
            public string Strasse { get; set; }
            public string Plz { get; set; }
            public string Ort { get; set; }
            /// <summary>
            /// Latitude 0 is what Zeileneinfäreben uses to tint a row pink.
            /// </summary>
            public float Latitude { get; set; }
            public float Longitude { get; set; }
            /// <summary>
            /// Editable in the grid; DataGridOrte_CellEditEnding writes its value back to
            /// OrtsInfo.Fahrer.
            /// </summary>
            public string Fahrer { get; set; }
        }

        #endregion


    }

}
