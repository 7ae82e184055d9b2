// STAND-IN: kein echtes Kartenterminal. Ein kleiner TCP-Server, der die ZVT-Nachrichten beantwortet,
// die TALLEREL sendet (Anmeldung, Zahlung, Storno, Tagesabschluss, Belegwiederholung, Abmeldung),
// mit Belegen, die aus den empfangenen Beträgen berechnet werden. Es werden keine Karten gelesen und
// kein Geld bewegt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZvtTerminal
{
    public class Terminal
    {
        // TALLEREL liest jede Nachricht mit einem eigenen Read; eine kurze Pause nach 80-00-00, auf das
        // TALLEREL nicht antwortet, hält sie getrennt.
        const int Pause = 200;

        class Buchung
        {
            public string BelegNr;
            public long Cent;
            public bool Storniert;
        }

        readonly TcpListener listener;
        readonly byte[] passwort;
        readonly decimal limit;
        readonly object sperre = new object();
        readonly List<Buchung> tag = new List<Buchung>();
        int naechsteBelegNr = 1;
        byte[] letzterBeleg;

        public Terminal(int port, string passwort = "123456", decimal limit = 1000m)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.passwort = Enumerable.Range(0, 3).Select(i => Convert.ToByte(passwort.Substring(2 * i, 2), 16)).ToArray();
            this.limit = limit;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(Annehmen) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        // Aufruf: ZvtTerminal <port> [passwort] [limit]
        static void Main(string[] args)
        {
            var terminal = new Terminal(int.Parse(args[0]),
                args.Length > 1 ? args[1] : "123456",
                args.Length > 2 ? decimal.Parse(args[2], CultureInfo.InvariantCulture) : 1000m);
            terminal.Start();
            Console.WriteLine("ZVT-Terminal (Stand-in) wartet auf 127.0.0.1:" + terminal.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        void Annehmen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    new Thread(() => Bedienen(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Bedienen(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream s = client.GetStream();
                    byte[] n;
                    while ((n = Lesen(s)) != null)
                    {
                        if (n[0] != 0x06)
                        {
                            continue; // eine verspätete Quittung 80-00-00 gilt als nichts
                        }
                        switch (n[1])
                        {
                            case 0x00: Anmelden(s, n); break;
                            case 0x01: Zahlen(s, n); break;
                            case 0x30: Stornieren(s, n); break;
                            case 0x50: Abschliessen(s); break;
                            case 0x20: Wiederholen(s); break;
                            // 06-02 (Abmeldung) und Unbekanntes bleiben ohne Antwort.
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        void Anmelden(NetworkStream s, byte[] n)
        {
            if (n.Skip(3).Take(3).SequenceEqual(passwort))
            {
                Senden(s, 0x80, 0x00, 0x00);
                Thread.Sleep(Pause);
                SendenMitQuittung(s, 0x06, 0x0F, 0x00);
            }
            else
            {
                Senden(s, 0x84, 0x00, 0x00);
                Thread.Sleep(Pause);
                SendenMitQuittung(s, 0x06, 0x1E, 0x01, 0x83);
            }
        }

        /// <summary>
        /// The amount is read at the fixed bytes 4 to 9 and no other field is looked at, so it is
        /// right only when tag 04 comes first; a ZVT terminal takes the fields by their tags.
        /// </summary>
        void Zahlen(NetworkStream s, byte[] n)
        {
            // Betrag: 6 BCD-Bytes in Cent nach dem Tag 04.
            long cent = long.Parse(BitConverter.ToString(n, 4, 6).Replace("-", ""));
            Senden(s, 0x80, 0x00, 0x00);
            Thread.Sleep(Pause);
            if (cent > limit * 100)
            {
                SendenMitQuittung(s, 0x06, 0x1E, 0x01, 0xC3);
                return;
            }
            Buchung b;
            lock (sperre)
            {
                b = new Buchung { BelegNr = naechsteBelegNr++.ToString("D4"), Cent = cent };
                tag.Add(b);
            }
            SendenMitQuittung(s, 0x04, 0xFF, 0x00);
            SendenMitQuittung(s, 0x04, 0x0F, 0x02, 0x27, 0x00);
            SendenMitQuittung(s, Beleg("ZAHLUNG", "Beleg-Nr. " + b.BelegNr, "Betrag " + Euro(cent)));
            SendenMitQuittung(s, 0x06, 0x0F, 0x00);
        }

        /// <summary>
        /// The password in front of 87 is not compared in this stub, so a reversal goes through
        /// with any password, while a ZVT terminal checks it.
        /// </summary>
        void Stornieren(NetworkStream s, byte[] n)
        {
            // Nach dem Passwort folgt 87 und die Belegnummer als 2 BCD-Bytes.
            string belegNr = BitConverter.ToString(n, 7, 2).Replace("-", "");
            Senden(s, 0x80, 0x00, 0x00);
            Thread.Sleep(Pause);
            Buchung b;
            lock (sperre)
            {
                b = tag.FirstOrDefault(t => t.BelegNr == belegNr && !t.Storniert);
                if (b != null)
                {
                    b.Storniert = true;
                }
            }
            if (b == null)
            {
                SendenMitQuittung(s, 0x06, 0x1E, 0x01, 0x64);
                return;
            }
            SendenMitQuittung(s, Beleg("STORNO", "Beleg-Nr. " + b.BelegNr, "Betrag " + Euro(b.Cent)));
            SendenMitQuittung(s, 0x06, 0x0F, 0x00);
        }

        void Abschliessen(NetworkStream s)
        {
            SendenMitQuittung(s, 0x80, 0x00, 0x00);
            List<Buchung> gebucht;
            lock (sperre)
            {
                gebucht = tag.Where(t => !t.Storniert).ToList();
                tag.Clear();
            }
            SendenMitQuittung(s, Beleg("TAGESABSCHLUSS", "Anzahl " + gebucht.Count, "Summe " + Euro(gebucht.Sum(t => t.Cent))));
            SendenMitQuittung(s, 0x06, 0x0F, 0x00);
        }

        void Wiederholen(NetworkStream s)
        {
            SendenMitQuittung(s, 0x80, 0x00, 0x00);
            byte[] beleg = letzterBeleg;
            if (beleg != null)
            {
                SendenMitQuittung(s, beleg);
            }
            SendenMitQuittung(s, 0x06, 0x0F, 0x00);
        }

        byte[] Beleg(params string[] zeilen)
        {
            byte[] text = Encoding.ASCII.GetBytes(string.Join("\r\n", zeilen) + "\r\n");
            byte[] beleg = new byte[] { 0x06, 0xD3, (byte)text.Length }.Concat(text).ToArray();
            letzterBeleg = beleg;
            return beleg;
        }

        static string Euro(long cent) => (cent / 100) + "," + (cent % 100).ToString("00") + " EUR";

        static void Senden(NetworkStream s, params byte[] n) => s.Write(n, 0, n.Length);

        // Wie ein echtes Terminal wartet es auf die Quittung 80-00-00 jeder Nachricht 06-.. und auf jene,
        // die TALLEREL mit 80-00-00 quittiert: erst danach geht es weiter.
        static void SendenMitQuittung(NetworkStream s, params byte[] n)
        {
            Senden(s, n);
            Lesen(s);
        }

        // Eine ZVT-Nachricht: Klasse, Befehl, Länge, Daten. Null, wenn die Verbindung endet.
        static byte[] Lesen(NetworkStream s)
        {
            // The third byte is taken as the whole data length. ZVT's extended form, where FF is
            // followed by two length bytes, is not handled in this stub, so only data up to 254
            // bytes is read as one message.
            byte[] kopf = LesenGenau(s, 3);
            byte[] daten = kopf == null ? null : LesenGenau(s, kopf[2]);
            return daten == null ? null : kopf.Concat(daten).ToArray();
        }

        static byte[] LesenGenau(NetworkStream s, int anzahl)
        {
            byte[] puffer = new byte[anzahl];
            for (int gelesen = 0, n; gelesen < anzahl; gelesen += n)
            {
                if ((n = s.Read(puffer, gelesen, anzahl - gelesen)) == 0)
                {
                    return null;
                }
            }
            return puffer;
        }
    }
}
