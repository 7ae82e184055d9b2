using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TalleRelBeispiel
{
    /// <summary>
    /// Der Teil der Kassa: Verbinden, ein Befehl, Trennen.
    /// Aufruf: TalleRelBeispiel host port passwort zahlung 12.34 | storno 0001 | tagesabschluss | belegwiederholung
    /// </summary>
    static class Programm
    {
        static void Main(string[] args)
        {
            var terminal = new TalleRel.TALLEREL();
            Ausgeben(terminal.Verbinden(args[0], int.Parse(args[1]), true, args[2]));
            switch (args[3].ToLowerInvariant())
            {
                case "zahlung": Ausgeben(terminal.Zahlung(decimal.Parse(args[4], CultureInfo.InvariantCulture))); break;
                case "storno": Ausgeben(terminal.Storno(args[4])); break;
                case "tagesabschluss": Ausgeben(terminal.Tagesabschluss()); break;
                case "belegwiederholung": Ausgeben(terminal.Belegwiederholung()); break;
            }
            Ausgeben(terminal.Trennen());
        }

        // Ein Beleg kommt als Hex-Text der Nachricht 06-D3; ab dem vierten Byte steht der Belegtext.
        static void Ausgeben(string antwort)
        {
            Console.WriteLine(antwort);
            if (antwort.StartsWith("06-D3"))
            {
                byte[] bytes = antwort.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();
                Console.WriteLine(Encoding.ASCII.GetString(bytes, 3, bytes.Length - 3));
            }
        }
    }
}
