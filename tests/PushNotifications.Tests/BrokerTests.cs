/*
 * Drives BrokerFactory.Create with in-memory settings and checks what reaches the PushServer on
 * 127.0.0.1. The callbacks append strings to _calls, so the assertions see which unregister,
 * update and exception reports came and in what order. The APNs test aims PushSharp at loopback
 * through APNS_HOST and fires the private feedback timer by reflection.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alrinor.Spider.BusinessCenter.PushNotifications.Impl;
using Alrinor.Spider.BusinessCenter.PushNotifications.Interface;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace PushNotifications.Tests
{
    public class BrokerTests
    {
        private static readonly string[] Tokens = { "aa01", "bb02" };
        private const string Gcm = "SBC:push.gcm.url=http://127.0.0.1:8090/";
        private readonly ConcurrentQueue<string> _calls = new();

        /// <summary>
        /// Each setting splits at its first '=', so a URL or an empty value stays intact, and a
        /// repeated key makes ToDictionary throw.
        /// </summary>
        private IPushNotificationBroker Create(params string[] settings) => BrokerFactory.Create(new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => s.Split('=', 2)).ToDictionary(p => p[0], p => p[1])).Build(),
            old => _calls.Enqueue("unregister " + old), (old, renamed) => _calls.Enqueue($"update {old} {renamed}"), ex => _calls.Enqueue("exception"));

        /// <summary>
        /// Sending and feedback finish on other threads, so this polls for up to ten seconds and
        /// fails the test if the condition never holds.
        /// </summary>
        private static void Wait(Func<bool> done) => Assert.True(SpinWait.SpinUntil(done, 10000));

        [Fact]
        public void CreateBuildsOnlyTheConfiguredServices()
        {
            Assert.Null(Create());
            IPushNotificationBroker broker = Create("SBC:push.apn.certificateFile=", Gcm);
            // An empty certificate path still gives a broker, but its APNs side reports false;
            // nothing listens for GCM in this test, so SendGCM's true does not mean delivery.
            Assert.False(broker.SendAPN(Tokens, "hi"));
            Assert.True(broker.SendGCM(Tokens, "hi"));
            ((IDisposable)broker).Dispose();
            IPushNotificationBroker empty = new EmptyPushNotificationsBroker();
            Assert.True(empty.SendAPN(Tokens, "hi") && empty.SendGCM(Tokens, "hi"));
        }

        [Fact]
        public void SendGCMPostsAllTokensAndHandsOnExpiredOnes()
        {
            using PushServer server = new("aa01", "bb02=cc03");
            // aa01 is listed as gone and bb02 as renamed to cc03, so the GCM reply carries
            // NotRegistered and then registration_id cc03.
            IPushNotificationBroker broker = Create(Gcm, "SBC:push.gcm.appId=key1");
            Assert.True(broker.SendGCM(Tokens, "hi"));
            ((IDisposable)broker).Dispose();
            Assert.Equal(("key=key1", "{\"registration_ids\":[\"aa01\",\"bb02\"],\"data\":{\"text\":\"hi\"}}"), Assert.Single(server.Gcm));
            Assert.Equal(new[] { "unregister aa01", "update bb02 cc03" }, _calls);
        }

        [Fact]
        public void SendAPNWritesEachTokenAndFeedbackUnregistersGoneOnes()
        {
            using PushServer server = new("aa01");
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new CertificateRequest("CN=Apple Development IOS Push Services", ECDsa.Create(), HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx, "secret"));
            Environment.SetEnvironmentVariable("APNS_HOST", "127.0.0.1");
            IPushNotificationBroker broker = Create("SBC:push.apn.certificateFile=" + file, "SBC:push.apn.certificatePass=secret", "SBC:push.apn.useProduction=false");
            Assert.True(broker.SendAPN(Tokens, "hi"));
            Wait(() => server.Apns.Count == 2);
            Assert.Equal(Tokens.Select(t => (t, "{\"aps\":{\"alert\":\"hi\",\"badge\":1,\"content-available\":1}}")), server.Apns);
            Timer timer = (Timer)broker.GetType().GetField("_apnFeedbackTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(broker);
            // A due time of 0 with an Infinite period runs the feedback check once, right away.
            timer.Change(0, Timeout.Infinite);
            Wait(() => _calls.Contains("unregister aa01"));
            server.Dispose();
            // With the server stopped, the feedback connection fails, and that failure must reach
            // the exception callback.
            timer.Change(0, Timeout.Infinite);
            Wait(() => _calls.Contains("exception"));
            ((IDisposable)broker).Dispose();
        }
    }
}
