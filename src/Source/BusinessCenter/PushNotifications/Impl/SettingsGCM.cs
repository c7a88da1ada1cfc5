// ReSharper disable IdentifierTypo

namespace Alrinor.Spider.BusinessCenter.PushNotifications.Impl
{
    /// <summary>
    /// Immutable Google settings filled by the factory; the broker passes SenderId and AppId to
    /// PushSharp and uses EndpointUrl as the GCM URL.
    /// </summary>
    internal sealed class SettingsGCM
    {
        public SettingsGCM(string endpointUrl,
            string appId,
            string senderId)
        {
            this.EndpointUrl = endpointUrl;
            this.AppId = appId;
            this.SenderId = senderId;
        }
        public string EndpointUrl { get; }
        public string AppId { get; }
        public string SenderId { get; }
    }
}
