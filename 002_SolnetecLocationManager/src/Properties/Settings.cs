using System.Configuration;

namespace Solnetec.LocationManager.Properties
{
    /// <summary>
    /// Einstellungen aus App.config (Solnetec.LocationManager.exe.config neben dem Programm):
    /// der Bing Maps Schlüssel und der Heimpunkt, der als erster Wegpunkt jeder Route dient.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string CredentialsProvider => (string)this["CredentialsProvider"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string HeimContent => (string)this["HeimContent"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public double HeimLatitude => (double)this["HeimLatitude"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public double HeimLongitute => (double)this["HeimLongitute"];
    }
}
