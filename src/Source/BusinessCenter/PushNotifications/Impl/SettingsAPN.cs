// ReSharper disable IdentifierTypo

namespace Alrinor.Spider.BusinessCenter.PushNotifications.Impl
{
    /// <summary>
    /// Immutable Apple settings filled by the factory from configuration; the broker passes the
    /// certificate file's raw bytes and its password to each PushSharp configuration.
    /// </summary>
    internal sealed class SettingsAPN
    {
        public SettingsAPN(bool useProduction,
            byte[] certificateBytes,
            string certificatePassword)
        {
            this.UseProduction = useProduction;
            this.CertificateBytes = certificateBytes;
            this.CertificatePassword = certificatePassword;
        }
        public bool UseProduction { get; }
        public byte[] CertificateBytes { get; }
        public string CertificatePassword { get; }
    }
}
