/*
 * Drives TIM against the SIX TIM API stub and checks the texts it returns, which begin with
 * "PTWOK" on success and "FEHLER" on error. xUnit creates a new class instance per test, so each
 * test starts with a new TIM. The host and port are not used by the stub.
 */
using TIM_Bankomat_DLL;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TIM mit dem Stand-in der SIX TIM API.
    /// </summary>
    public class TIMTests
    {
        readonly TIM tim = new TIM();

        [Fact]
        public void Aktivieren_meldet_PTWOK()
        {
            Assert.Equal("PTWOK", tim.Aktivieren("127.0.0.1", 40007));
        }

        [Fact]
        public void Bezahlen_liefert_Kundenbeleg_und_mit_Unterschrift_den_Haendlerbeleg()
        {
            tim.Aktivieren("127.0.0.1", 40007);
            string kunde = tim.Bezahlen(12.34m);
            Assert.StartsWith("PTWOK KUNDENBELEG", kunde);
            Assert.Contains("EUR 12.34", kunde);
            // 80 is above the stub's 50 limit, so the sale needs a signature and the merchant
            // receipt comes back instead of the customer's.
            string haendler = tim.Bezahlen(80m);
            Assert.StartsWith("PTWOK HAENDLERBELEG", haendler);
            Assert.Contains("EUR 80.00", haendler);
        }

        [Fact]
        public void Tagesabschluss_zaehlt_den_Tag_und_deaktiviert()
        {
            tim.Aktivieren("127.0.0.1", 40007);
            tim.Bezahlen(12.34m);
            tim.Bezahlen(80m);
            // Count 2, sum 12.34 + 80 = 92.34, written by Amount with a point and two decimals.
            Assert.Equal("PTWOK TAGESABSCHLUSS\r\nAnzahl 2\r\nSumme EUR 92.34", tim.Tagesabschluss());
            Assert.Equal("FEHLER Terminal nicht aktiviert", tim.Bezahlen(1m));
        }

        [Fact]
        public void Deaktivieren_sperrt_Bezahlen_und_Beenden_den_Tagesabschluss()
        {
            tim.Aktivieren("127.0.0.1", 40007);
            tim.Deaktivieren();
            Assert.StartsWith("FEHLER ", tim.Bezahlen(1m));
            // The day closing still works after Deaktivieren, because the stub's Balance checks
            // only the login. Beenden logs out, after which it fails.
            Assert.StartsWith("PTWOK ", tim.Tagesabschluss());
            tim.Beenden();
            Assert.StartsWith("FEHLER ", tim.Tagesabschluss());
        }
    }
}
