using System;
using System.Globalization;

namespace TIMBeispiel
{
    /// <summary>
    /// Der Teil der Kassa: Aktivieren, Bezahlen je Betrag, Tagesabschluss, Beenden.
    /// Aufruf: TIMBeispiel host port betrag [betrag ...]
    /// </summary>
    static class Programm
    {
        static void Main(string[] args)
        {
            var tim = new TIM_Bankomat_DLL.TIM();
            Console.WriteLine(tim.Aktivieren(args[0], int.Parse(args[1])));
            for (int i = 2; i < args.Length; i++)
            {
                Console.WriteLine(tim.Bezahlen(decimal.Parse(args[i], CultureInfo.InvariantCulture)));
            }
            Console.WriteLine(tim.Tagesabschluss());
            tim.Beenden();
        }
    }
}
