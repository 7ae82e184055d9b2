// STAND-IN für die SIX TIM API: die Antworten auf Verkauf und Tagesabschluss.
using SIX.TimApi.Constants;

namespace SIX.TimApi.Commands.Transaction
{
    public class TransactionResponse
    {
        public TransactionInformation TransactionInformation { get; set; }
        public PrintData PrintData { get; set; }
    }

    public class TransactionInformation
    {
        public Cvm Cvm { get; set; }
    }

    public class BalanceResponse
    {
        public PrintData PrintData { get; set; }
    }

    public class PrintData
    {
        public string MerchantReceipt { get; set; }
        public string CardholderReceipt { get; set; }

        public override string ToString() => MerchantReceipt;
    }
}
