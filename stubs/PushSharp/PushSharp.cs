// Replacement for PushSharp 4 (NuGet does not serve it here): only the members the library calls. APNS_HOST,
// when set, replaces the APNs host; the server certificate is not checked (the stand-in's is self-signed).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PushSharp.Core;

namespace PushSharp.Core
{
    public class DeviceSubscriptionExpiredException(string oldId, string newId) : Exception("Expired: " + oldId)
    {
        public string OldSubscriptionId => oldId;
        public string NewSubscriptionId => newId;
    }

    public abstract class ServiceBroker<TNotification>
    {
        private readonly BlockingCollection<TNotification> _queue = new();
        private Task _worker;
        public event Action<TNotification, AggregateException> OnNotificationFailed;

        public void Start() => _worker = Task.Run(() =>
        {
            foreach (TNotification notification in _queue.GetConsumingEnumerable())
            {
                try { Send(notification); }
                catch (Exception ex) { OnNotificationFailed?.Invoke(notification, ex as AggregateException ?? new AggregateException(ex)); }
            }
        });

        public void QueueNotification(TNotification notification) => _queue.Add(notification);

        public void Stop(bool immediately)
        {
            _queue.CompleteAdding();
            if (!immediately) _worker.Wait();
        }

        protected abstract void Send(TNotification notification);
    }
}

namespace PushSharp.Apple
{
    public class ApnsConfiguration
    {
        public enum ApnsServerEnvironment { Sandbox, Production }
        private readonly X509Certificate2 _certificate;
        private readonly string _domain;

        public ApnsConfiguration(ApnsServerEnvironment environment, byte[] certificate, string password, bool validate)
        {
            _certificate = X509CertificateLoader.LoadPkcs12(certificate, password);
            if (validate && (!_certificate.HasPrivateKey || !_certificate.Subject.Contains("Push Services")))
                throw new ArgumentException("Not an APNs certificate: " + _certificate.Subject);
            _domain = environment == ApnsServerEnvironment.Production ? ".push.apple.com" : ".sandbox.push.apple.com";
        }

        internal SslStream Connect(string service, int port)
        {
            string host = Environment.GetEnvironmentVariable("APNS_HOST") ?? service + _domain;
            SslStream stream = new(new TcpClient(host, port).GetStream(), false, (_, _, _, _) => true);
            stream.AuthenticateAsClient(host, new X509CertificateCollection { _certificate }, false);
            return stream;
        }
    }

    public record ApnsNotification(string DeviceToken, JObject Payload);

    public class ApnsServiceBroker(ApnsConfiguration configuration) : ServiceBroker<ApnsNotification>, IDisposable
    {
        private SslStream _stream;
        private int _identifier;

        // A binary-interface frame: command 2, its length, items 1 device token, 2 payload, 3 identifier.
        protected override void Send(ApnsNotification notification)
        {
            MemoryStream frame = new();
            frame.Write([2, 0, 0, 0, 0]);
            void Item(byte id, byte[] data) => frame.Write([id, (byte)(data.Length >> 8), (byte)data.Length, .. data]);
            Item(1, Convert.FromHexString(notification.DeviceToken));
            Item(2, Encoding.UTF8.GetBytes(notification.Payload.ToString(Formatting.None)));
            Item(3, BitConverter.GetBytes(++_identifier));
            byte[] bytes = frame.ToArray();
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1), bytes.Length - 5);
            _stream ??= configuration.Connect("gateway", 2195);
            // Nothing is read back after writing, so gateway error responses never reach
            // OnNotificationFailed, unlike PushSharp's APNs broker, which reads them and fails the
            // notification.
            _stream.Write(bytes);
        }

        public void Dispose() => _stream?.Dispose();
    }

    public class FeedbackService(ApnsConfiguration configuration)
    {
        public event Action<string, DateTime> FeedbackReceived;

        public void Check()
        {
            using SslStream stream = configuration.Connect("feedback", 2196);
            byte[] head = new byte[6];
            while (stream.ReadAtLeast(head, 6, false) == 6)
            {
                byte[] token = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4))];
                stream.ReadExactly(token);
                FeedbackReceived?.Invoke(Convert.ToHexStringLower(token), DateTime.UnixEpoch.AddSeconds(BinaryPrimitives.ReadUInt32BigEndian(head)));
            }
        }
    }
}

namespace PushSharp.Google
{
    public class GcmConfiguration
    {
        // The sender id and package name are not needed by GCM's HTTP interface.
        public GcmConfiguration(string senderId, string senderAuthToken, string packageName) => SenderAuthToken = senderAuthToken;
        internal string SenderAuthToken { get; }
        /// <summary>
        /// GcmUrl stays null here until it is set, whereas PushSharp's GcmConfiguration starts it
        /// at Google's GCM send address.
        /// </summary>
        public string GcmUrl { get; set; }
    }

    public class GcmNotification
    {
        public List<string> RegistrationIds { get; set; }
        public JObject Data { get; set; }
    }

    public class GcmServiceBroker(GcmConfiguration configuration) : ServiceBroker<GcmNotification>
    {
        private readonly HttpClient _client = new();

        // The reply's results stand in the order of the registration ids.
        protected override void Send(GcmNotification notification)
        {
            JObject body = new() { ["registration_ids"] = new JArray(notification.RegistrationIds), ["data"] = notification.Data };
            HttpRequestMessage request = new(HttpMethod.Post, configuration.GcmUrl) { Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("Authorization", "key=" + configuration.SenderAuthToken);
            JToken results = JObject.Parse(_client.Send(request).EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)["results"];
            List<Exception> failures = new();
            for (int i = 0; i < notification.RegistrationIds.Count; i++)
            {
                string id = notification.RegistrationIds[i], error = (string)results[i]["error"], newId = (string)results[i]["registration_id"];
                if (error == "NotRegistered" || newId != null) failures.Add(new DeviceSubscriptionExpiredException(id, newId));
                else if (error != null) failures.Add(new Exception(error + ": " + id));
            }
            if (failures.Count > 0) throw new AggregateException(failures);
        }
    }
}
