/*
 * Tests TALLEREL's results for connecting, payment, reversal, day close, receipt repeat and
 * disconnecting. Most tests run against a ZvtTerminal.Terminal that xUnit creates and starts per
 * test and stops in Dispose, after first disconnecting the shared kasse. Gegenstelle covers
 * sequences that terminal does not produce: it is a one-shot loopback listener that runs a
 * scripted Action<Socket> on a background thread, using Empfangen, Senden and Anmelden for exact
 * reads, paced sends and the login exchange. Results are strings: plain texts, "FEHLER ..."
 * messages, or hex dumps starting "06-D3" that Belegtext and BelegNr parse.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TalleRel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TALLEREL gegen den ZVT-Stand-in, der für jeden Test auf einem freien Port startet.
    /// </summary>
    public class TalleRelTests : IDisposable
    {
        /// <summary>
        /// Constructed with port 0, so tests connect to terminal.Port instead of a fixed number.
        /// </summary>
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

        /// <summary>
        /// The default password "123456" is the one Verbinden_prueft_das_Passwort expects to
        /// succeed; "654321" must fail.
        /// </summary>
        string Verbinden(TALLEREL k, string passwort = "123456") => k.Verbinden("127.0.0.1", terminal.Port, false, passwort);

        // Der Beleg kommt als Hex-Text der Nachricht 06-D3; ab dem vierten Byte steht der Text.
        static string Belegtext(string hex)
        {
            Assert.StartsWith("06-D3", hex);
            // Each dash-separated pair becomes one byte, so "06-D3-01-41" gives four bytes, and
            // the text from index 3 is one character long.
            byte[] bytes = hex.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();
            return Encoding.ASCII.GetString(bytes, 3, bytes.Length - 3);
        }

        /// <summary>
        /// Takes the four digits after "Beleg-Nr. " so Storno can be called with the number of a
        /// receipt just printed.
        /// </summary>
        static string BelegNr(string hex) => Regex.Match(Belegtext(hex), @"Beleg-Nr\. (\d{4})").Groups[1].Value;

        // Ein Terminal nach Drehbuch für Abläufe, die der Stand-in nicht spielt: nimmt eine
        // Verbindung an, spielt das Drehbuch und schließt sie und den Port.
        sealed class Gegenstelle
        {
            /// <summary>
            /// Port 0 on loopback; after Start, LocalEndpoint holds the real port that Verbinden
            /// uses.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly Thread thread;

            public Gegenstelle(Action<Socket> drehbuch)
            {
                listener.Start();
                thread = new Thread(() =>
                {
                    try
                    {
                        // Exactly one connection is accepted, and disposing the socket after the
                        // script closes it, which the client sees as the terminal hanging up.
                        using (Socket s = listener.AcceptSocket())
                        {
                            // With a 3000 ms timeout, a script waiting for bytes that never come
                            // throws a SocketException instead of hanging; that exception is
                            // swallowed, so the test's own assertions report the failure.
                            s.ReceiveTimeout = 3000;
                            drehbuch(s);
                        }
                    }
                    catch (SocketException) { }
                    // Runs after the script whether it ended normally or by a socket error.
                    listener.Stop();
                }) { IsBackground = true };
                thread.Start();
            }

            public string Verbinden(TALLEREL k) => k.Verbinden("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, "123456");

            /// <summary>
            /// Joining the thread makes values the script wrote, such as quittung, visible before
            /// they are asserted.
            /// </summary>
            public void Warten() => thread.Join();
        }

        static string Empfangen(Socket s, int anzahl)
        {
            byte[] puffer = new byte[anzahl];
            // Receive can return fewer bytes than asked for, so the loop adds r to n until anzahl
            // bytes are in; three bytes come back as text like "80-00-00".
            for (int n = 0, r; n < anzahl; n += r)
            {
                if ((r = s.Receive(puffer, n, anzahl - n, SocketFlags.None)) == 0)
                {
                    // The peer closed before anzahl bytes arrived.
                    return null;
                }
            }
            return BitConverter.ToString(puffer);
        }

        // Wie der Stand-in: eine Pause hält jede Nachricht in einem eigenen Read.
        static void Senden(Socket s, params byte[] n)
        {
            s.Send(n);
            Thread.Sleep(200);
        }

        // Anmeldung mit Quittung und Abschluss; gibt TALLERELs Quittung des Abschlusses zurück.
        static string Anmelden(Socket s, int warten = 0)
        {
            // TALLEREL's 19-byte login request is read and discarded without checking its content.
            Empfangen(s, 19);
            // Delays the acknowledgement by warten milliseconds; the second case in the connect
            // test uses 2500.
            Thread.Sleep(warten);
            Senden(s, 0x80, 0x00, 0x00);
            Senden(s, 0x06, 0x0F, 0x00);
            return Empfangen(s, 3);
        }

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
            // With the terminal stopped, a new connection attempt fails and is reported with this
            // prefix.
            terminal.Stop();
            Assert.StartsWith("FEHLER Verbindungsfehler: ", Verbinden(new TALLEREL()));
        }

        [Fact]
        public void Verbinden_quittiert_den_Abschluss_im_selben_Read_und_nach_spaeter_Quittung()
        {
            string quittung = null;
            var gegenstelle = new Gegenstelle(s =>
            {
                Empfangen(s, 19);
                // Acknowledgement and completion go out in one Send without a pause, so they can
                // arrive in a single read.
                s.Send(new byte[] { 0x80, 0x00, 0x00, 0x06, 0x0F, 0x00 });
                quittung = Empfangen(s, 3);
            });
            Assert.Equal("Anmeldung erfolgreich", gegenstelle.Verbinden(new TALLEREL()));
            gegenstelle.Warten();
            Assert.Equal("80-00-00", quittung);

            // Die Quittung erst nach 2,5 Sekunden: der Abschluss danach hat sein eigenes Fenster.
            gegenstelle = new Gegenstelle(s => quittung = Anmelden(s, 2500));
            Assert.Equal("Anmeldung erfolgreich", gegenstelle.Verbinden(new TALLEREL()));
            gegenstelle.Warten();
            Assert.Equal("80-00-00", quittung);
        }

        [Fact]
        public void Zahlung_liefert_Beleg_mit_Betrag_und_meldet_Limit()
        {
            Verbinden(kasse);
            Assert.Contains("Betrag 12,34 EUR", Belegtext(kasse.Zahlung(12.34m)));
            // 12.34 is accepted and 1000.01 rejected.
            Assert.Equal("FEHLER Limit überschritten!", kasse.Zahlung(1000.01m));
        }

        [Fact]
        public void Zahlung_meldet_eine_abgebrochene_Verbindung_als_FEHLER()
        {
            // Quittung und Zwischenstatus liegen bereit, dann trennt das Terminal: die Quittung des
            // Zwischenstatus geht ins Leere.
            var gegenstelle = new Gegenstelle(s =>
            {
                Anmelden(s);
                // Six bytes are sent, then the script ends and the socket closes.
                s.Send(new byte[] { 0x80, 0x00, 0x00, 0x04, 0xFF, 0x00 });
            });
            var k = new TALLEREL();
            gegenstelle.Verbinden(k);
            gegenstelle.Warten();
            Assert.StartsWith("FEHLER: ", k.Zahlung(12.34m));
            // Auch die nächste Zahlung auf der toten Verbindung meldet FEHLER, und Trennen meldet
            // auch ohne Terminal, dass getrennt ist.
            Assert.StartsWith("FEHLER: ", k.Zahlung(1m));
            Assert.Equal("Terminal getrennt", k.Trennen());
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
            // The unknown number 9999 is answered with error code 64.
            Assert.Equal("FEHLER Fehlercode: 64", kasse.Storno("9999"));
            // Der Fehler ist quittiert, also nimmt das Terminal die nächste Zahlung an.
            Belegtext(kasse.Zahlung(1m));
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
            // Payments of 12.34, 5 and 2.5 with the first reversed leave 2 payments summing to 5 +
            // 2.5 = 7,50.
            Assert.Contains("Anzahl 2", abschluss);
            Assert.Contains("Summe 7,50 EUR", abschluss);
            // Tagesabschluss also disconnects, so a later payment reports not connected.
            Assert.Equal("FEHLER Terminal nicht verbunden!", kasse.Zahlung(1m));
        }

        [Fact]
        public void Tagesabschluss_quittiert_den_kurzen_Abschluss()
        {
            string quittung = null;
            var gegenstelle = new Gegenstelle(s =>
            {
                Anmelden(s);
                // Reads the 6-byte day-close request, acknowledges it, then sends a receipt with a
                // single text byte and finally the completion, capturing TALLEREL's
                // acknowledgement of it.
                Empfangen(s, 6);
                Senden(s, 0x80, 0x00, 0x00);
                Empfangen(s, 3);
                Senden(s, 0x06, 0xD3, 0x01, 0x41);
                Empfangen(s, 3);
                Senden(s, 0x06, 0x0F, 0x00);
                quittung = Empfangen(s, 3);
            });
            var k = new TALLEREL();
            gegenstelle.Verbinden(k);
            // The short receipt comes back as its raw hex text.
            Assert.Equal("06-D3-01-41", k.Tagesabschluss());
            gegenstelle.Warten();
            Assert.Equal("80-00-00", quittung);
        }

        [Fact]
        public void Belegwiederholung_liefert_den_letzten_Beleg()
        {
            Verbinden(kasse);
            string beleg = kasse.Zahlung(3.21m);
            // The repeat must match the payment's receipt string exactly.
            Assert.Equal(beleg, kasse.Belegwiederholung());
        }

        [Fact]
        public void Trennen_beendet_die_Verbindung_und_erlaubt_neues_Verbinden()
        {
            Verbinden(kasse);
            Assert.Equal("Terminal getrennt", kasse.Trennen());
            Assert.Equal("FEHLER Terminal nicht verbunden!", kasse.Zahlung(1m));
            // After Trennen the same instance can connect again.
            Assert.Equal("Anmeldung erfolgreich", Verbinden(kasse));
        }
    }
}
