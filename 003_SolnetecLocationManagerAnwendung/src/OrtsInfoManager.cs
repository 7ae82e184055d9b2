/*
 * Turns the text of a semicolon-separated file into a new OrteListe each time CsvDatei is set. The
 * first line is dropped as the header and blank lines are skipped. Every other line becomes one
 * OrtsInfo, with its fields taken by position.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Solnetec.LocationManager.Anwendung.Daten
{
    /// <summary>
    /// Liest den Text von Orte.csv: eine Kopfzeile, dann ein Ort je Zeile mit den Spalten von
    /// OrteListe.Spalten, getrennt durch ";", Zahlen mit Dezimalpunkt. Leere Zahlen sind 0.
    /// </summary>
    public class OrtsInfoManager
    {
        private string _CsvDatei;

        public OrteListe OrtsInfoList { get; private set; } = new OrteListe();

        public string CsvDatei
        {
            get { return _CsvDatei; }
            set
            {
                _CsvDatei = value;
                // A new list on every set, so places from an earlier text never remain; code still
                // holding the previous OrteListe keeps that object as it was.
                OrtsInfoList = new OrteListe();
                // Splitting on \n and trimming \r reads both CRLF and LF text, including the \r\n
                // lines that OrteListe.ErzeugeCsv writes. A null value throws here, before any
                // line is read.
                foreach (string zeile in value.Split('\n').Skip(1).Select(z => z.TrimEnd('\r')).Where(z => z.Trim().Length > 0))
                {
                    string[] f = zeile.Split(';');
                    // Missing trailing columns read as empty, so a line "A;B" gives empty Plz and
                    // Ort, zero coordinates and Reihung 0. A number field that is not empty and
                    // not a number still throws from Parse, leaving the list filled up to the line
                    // before.
                    Func<int, string> feld = i => i < f.Length ? f[i].Trim() : "";
                    OrtsInfoList.Add(new OrtsInfo
                    {
                        Name = feld(0),
                        Strasse = feld(1),
                        Plz = feld(2),
                        Ort = feld(3),
                        Latitude = feld(4) == "" ? 0 : float.Parse(feld(4), CultureInfo.InvariantCulture),
                        Longitude = feld(5) == "" ? 0 : float.Parse(feld(5), CultureInfo.InvariantCulture),
                        Fahrer = feld(6),
                        Reihung = feld(7) == "" ? 0 : int.Parse(feld(7), CultureInfo.InvariantCulture),
                        Markierung = feld(8)
                    });
                }
            }
        }
    }
}
