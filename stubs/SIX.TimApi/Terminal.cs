// STAND-IN für die SIX TIM API: kein Zahlungsterminal und keine Verbindung. Terminal spielt das
// Gerät selbst: Anmelden, Aktivieren, Verkäufe mit Belegen aus dem Betrag, Tagesabschluss mit Anzahl
// und Summe. Verbindungs- und Protokolleinstellungen werden übernommen und nicht verwendet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SIX.TimApi.Commands.Init;
using SIX.TimApi.Commands.Transaction;
using SIX.TimApi.Constants;

namespace SIX.TimApi
{
    public class TerminalSettings
    {
        public ConnectionMode ConnectionMode { get; set; }
        public string ConnectionIPString { get; set; }
        public int ConnectionIPPort { get; set; }
        public bool FetchBrands { get; set; }
        public bool AutoCommit { get; set; }
        public string LogDir { get; set; }
        public string LogTerminal { get; set; }
        public string LogStateMachine { get; set; }
        public string LogComm { get; set; }
        public string IntegratorId { get; set; }
    }

    public class Amount
    {
        public Amount(decimal value, string currency)
        {
            Value = value;
            Currency = currency;
        }

        public decimal Value { get; }
        public string Currency { get; }

        public override string ToString() => Currency + " " + Value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public class TimException : Exception
    {
        public TimException(string errorMessage) : base(errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }

    public class Terminal : IDisposable
    {
        // Über diesem Betrag verlangt das Stand-in-Terminal eine Unterschrift, sonst die PIN.
        const decimal UnterschriftAb = 50m;

        readonly List<Amount> verkaeufe = new List<Amount>();
        bool angemeldet;
        bool aktiviert;

        /// <summary>
        /// With the settings dropped, Login never fails here on a wrong address or port, whereas
        /// the TIM API Terminal connects to the device given in them.
        /// </summary>
        public Terminal(TerminalSettings settings)
        {
        }

        public void AddEcrData(EcrInfo ecrInfo)
        {
        }

        public void Login() => angemeldet = true;

        public void Activate()
        {
            Pruefen(angemeldet, "Terminal nicht angemeldet (Login fehlt)");
            aktiviert = true;
        }

        public void Deactivate() => aktiviert = false;

        public TransactionResponse Transaction(TransactionType type, Amount amount)
        {
            Pruefen(aktiviert, "Terminal nicht aktiviert");
            verkaeufe.Add(amount);
            Cvm cvm = amount.Value > UnterschriftAb ? Cvm.SIGNATURE : Cvm.PIN;
            string beleg = "KAUF\r\n" + amount + "\r\n" + (cvm == Cvm.SIGNATURE ? "Unterschrift: ______________" : "PIN bestaetigt");
            return new TransactionResponse
            {
                TransactionInformation = new TransactionInformation { Cvm = cvm },
                PrintData = new PrintData { MerchantReceipt = "HAENDLERBELEG\r\n" + beleg, CardholderReceipt = "KUNDENBELEG\r\n" + beleg }
            };
        }

        public BalanceResponse Balance()
        {
            Pruefen(angemeldet, "Terminal nicht angemeldet (Login fehlt)");
            Amount summe = new Amount(verkaeufe.Sum(v => v.Value), verkaeufe.Select(v => v.Currency).FirstOrDefault() ?? "EUR");
            string abschluss = "TAGESABSCHLUSS\r\nAnzahl " + verkaeufe.Count + "\r\nSumme " + summe;
            verkaeufe.Clear();
            return new BalanceResponse { PrintData = new PrintData { MerchantReceipt = abschluss } };
        }

        public void Logout()
        {
            angemeldet = false;
            aktiviert = false;
        }

        public void Dispose() => Logout();

        static void Pruefen(bool bedingung, string meldung)
        {
            if (!bedingung)
            {
                throw new TimException(meldung);
            }
        }
    }
}
