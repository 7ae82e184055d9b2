// STAND-IN für die SIX TIM API: die Kassendaten, die TIM.cs beim Aktivieren übergibt.
using SIX.TimApi.Constants;

namespace SIX.TimApi.Commands.Init
{
    public class EcrInfo
    {
        public string EcrInfoArchitecture { get; set; }
        public EcrInfoType EcrInfoType { get; set; }
        public string EcrInfoName { get; set; }
        public string EcrInfoManufacturerName { get; set; }
        public string EcrInfoSerialNumber { get; set; }
        public string EcrInfoVers { get; set; }
    }
}
