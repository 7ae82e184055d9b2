/*
 * Wraps a TCP-connected payment terminal from the SIX TIM API for COM callers, keeping one
 * settings object and one terminal in fields shared by every method. Aktivieren must run first: it
 * fills the settings, builds the terminal, registers cash-register data, logs in and activates.
 * Bezahlen then runs EUR sales, Tagesabschluss deactivates and requests the balance, and Beenden
 * logs out and disposes. Results come back as strings starting with "PTWOK" or "FEHLER";
 * Deaktivieren and Beenden catch nothing, so their errors reach the caller as exceptions.
 */
using System;
using SIX.TimApi;
using System.Runtime.InteropServices;
using SIX.TimApi.Commands.Init;
using SIX.TimApi.Constants;
using SIX.TimApi.Commands.Transaction;

namespace TIM_Bankomat_DLL
{
    /// <summary>
    /// AutoDual with this ProgId lets COM clients create the class by name and call its public
    /// methods directly.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("TIM")]
    [ComVisible(true)]
    public class TIM
    {
        /// <summary>
        /// Reused across calls, so each Aktivieren overwrites the previous values.
        /// </summary>
        TerminalSettings settings = new TerminalSettings();
        /// <summary>
        /// Stays null until Aktivieren reaches its constructor call.
        /// </summary>
        Terminal terminal;

        public String Aktivieren(String myIpAdresse, int myPort)
        {
            try
            {
                settings.ConnectionMode = SIX.TimApi.Constants.ConnectionMode.TCP;
                settings.ConnectionIPString = myIpAdresse;
                settings.ConnectionIPPort = myPort;
                settings.FetchBrands = false;
                settings.AutoCommit = true;
                settings.LogDir = @"c:\temp";
                settings.LogTerminal = "FINEST";
                settings.LogStateMachine = "FINEST";
                settings.LogComm = "FINEST";
                settings.IntegratorId = "YOUR-INTEGRATOR-ID";
                // The terminal is built from the settings as they stand now, so every setting must
                // be assigned before this line. A terminal from an earlier call is released first.
                terminal?.Dispose();
                terminal = new Terminal(settings);
                EcrInfo ecrInfo = new EcrInfo();
                ecrInfo.EcrInfoArchitecture = "PC";
                ecrInfo.EcrInfoType = EcrInfoType.POS;
                ecrInfo.EcrInfoName = "proTEMPw";
                ecrInfo.EcrInfoManufacturerName = "SOLNETEC";
                ecrInfo.EcrInfoSerialNumber = "20180401";
                ecrInfo.EcrInfoVers = "20.2";
                // The register data is attached before Login and Activate run.
                terminal.AddEcrData(ecrInfo);


                terminal.Login();
                terminal.Activate();
                return ("PTWOK");
            }
            catch (Exception ex)
            {
                // Failures are returned as text rather than thrown, so the caller must check the
                // prefix.
                return ("FEHLER " + ex.ToString());
            }
        }

        public void Deaktivieren()
        {

            terminal.Deactivate();
        }
        public String Bezahlen(decimal zahlbetrag)
        {
            try
            {
                TransactionResponse response = terminal.Transaction(TransactionType.SALE, new Amount(zahlbetrag, "EUR"));
                // A signature-verified sale returns the merchant receipt, any other verification
                // method returns the cardholder receipt.
                if (response.TransactionInformation.Cvm == Cvm.SIGNATURE)
                {
                    return ("PTWOK " + response.PrintData.MerchantReceipt.ToString());
                }
                else
                {
                    return ("PTWOK " + response.PrintData.CardholderReceipt.ToString());
                }


            }
            catch (TimException e)
            {
                

                // An empty terminal message falls back to the exception's full text.
                if (string.IsNullOrEmpty(e.ErrorMessage))
                {
                    return ("FEHLER " + e.ToString());
                }
                else
                {
                    return ("FEHLER " + e.ErrorMessage);
                }


            }
            catch (Exception ex)
            {
                return ("FEHLER " + ex.ToString());
            }


        }
        public String Tagesabschluss() {

            try
            {
                // Deactivation comes before the balance request; an exception from either step
                // yields the "FEHLER" text.
                terminal.Deactivate();
                BalanceResponse response = terminal.Balance();
                return ("PTWOK " + response.PrintData.ToString());
            }
            catch (Exception ex)
            {
                return ("FEHLER " + ex.ToString());

            }


        }
        public void Beenden() {
            terminal.Logout();
            terminal.Dispose();
        }

    }
}
