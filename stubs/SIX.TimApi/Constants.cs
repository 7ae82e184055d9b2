// STAND-IN für die SIX TIM API: die Konstanten, die TIM.cs verwendet.
namespace SIX.TimApi.Constants
{
    public enum ConnectionMode { TCP }

    public enum EcrInfoType { POS }

    public enum TransactionType { SALE }

    public enum Cvm { PIN, SIGNATURE }
}
