using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalleRel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TALLEREL gegen den ZVT-Stand-in, der für jeden Test auf einem freien Port startet.
    /// </summary>
    public class TalleRelTests : IDisposable
    {
        readonly ZvtTerminal.Terminal terminal = new ZvtTerminal.Terminal(0);
        readonly TALLEREL kasse = new TALLEREL();

        public TalleRelTests()
        {
            terminal.Start();
        }

        public void Dispose()
        {
            kasse.Trennen();
            terminal.Stop();
        }

        string Verbinden(TALLEREL k, string passwort = "123456") => k.Verbinden("127.0.0.1", terminal.Port, false, passwort);

        // Der Beleg kommt als Hex-Text der Nachricht 06-D3; ab dem vierten Byte steht der Text.
        static string Belegtext(string hex)
        {
            Assert.StartsWith("06-D3", hex);
            byte[] bytes = hex.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();
            return Encoding.ASCII.GetString(bytes, 3, bytes.Length - 3);
        }

        static string BelegNr(string hex) => Regex.Match(Belegtext(hex), @"Beleg-Nr\. (\d{4})").Groups[1].Value;

        [Fact]
        public void Zahlung_ohne_Verbinden_meldet_nicht_verbunden()
        {
            Assert.Equal("FEHLER Terminal nicht verbunden!", new TALLEREL().Zahlung(12.34m));
        }

        [Fact]
        public void Verbinden_prueft_das_Passwort()
        {
            Assert.Equal("Anmeldung erfolgreich", Verbinden(kasse));
            Assert.Equal("FEHLER Anmeldung fehlerhaft!", Verbinden(new TALLEREL(), "654321"));
            terminal.Stop();
            Assert.StartsWith("FEHLER Verbindungsfehler: ", Verbinden(new TALLEREL()));
        }

        [Fact]
        public void Zahlung_liefert_Beleg_mit_Betrag_und_meldet_Limit()
        {
            Verbinden(kasse);
            Assert.Contains("Betrag 12,34 EUR", Belegtext(kasse.Zahlung(12.34m)));
            Assert.Equal("FEHLER Limit überschritten!", kasse.Zahlung(1000.01m));
        }

        [Fact]
        public void Storno_des_Belegs_und_einer_unbekannten_Nummer()
        {
            Verbinden(kasse);
            string belegNr = BelegNr(kasse.Zahlung(12.34m));
            string storno = Belegtext(kasse.Storno(belegNr));
            Assert.Contains("STORNO", storno);
            Assert.Contains("Beleg-Nr. " + belegNr, storno);
            Assert.Contains("Betrag 12,34 EUR", storno);
            Assert.Equal("FEHLER Fehlercode: 64", kasse.Storno("9999"));
        }

        [Fact]
        public void Tagesabschluss_zaehlt_den_Tag_ohne_Storno_und_trennt()
        {
            Verbinden(kasse);
            string ersteNr = BelegNr(kasse.Zahlung(12.34m));
            kasse.Zahlung(5m);
            kasse.Zahlung(2.5m);
            kasse.Storno(ersteNr);
            string abschluss = Belegtext(kasse.Tagesabschluss());
            Assert.Contains("Anzahl 2", abschluss);
            Assert.Contains("Summe 7,50 EUR", abschluss);
            Assert.Equal("FEHLER Terminal nicht verbunden!", kasse.Zahlung(1m));
        }

        [Fact]
        public void Belegwiederholung_liefert_den_letzten_Beleg()
        {
            Verbinden(kasse);
            string beleg = kasse.Zahlung(3.21m);
            Assert.Equal(beleg, kasse.Belegwiederholung());
        }

        [Fact]
        public void Trennen_beendet_die_Verbindung_und_erlaubt_neues_Verbinden()
        {
            Verbinden(kasse);
            Assert.Equal("Terminal getrennt", kasse.Trennen());
            Assert.Equal("FEHLER Terminal nicht verbunden!", kasse.Zahlung(1m));
            Assert.Equal("Anmeldung erfolgreich", Verbinden(kasse));
        }
    }
}
