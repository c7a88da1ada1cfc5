using System.Collections.Concurrent;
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

        private IPushNotificationBroker Create(params string[] settings) => BrokerFactory.Create(new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => s.Split('=', 2)).ToDictionary(p => p[0], p => p[1])).Build(),
            old => _calls.Enqueue("unregister " + old), (old, renamed) => _calls.Enqueue($"update {old} {renamed}"), ex => _calls.Enqueue("exception"));

        [Fact]
        public void CreateBuildsOnlyTheConfiguredServices()
        {
            Assert.Null(Create());
            IPushNotificationBroker broker = Create("SBC:push.apn.certificateFile=", Gcm);
            Assert.False(broker.SendAPN(Tokens, "hi"));
            Assert.True(broker.SendGCM(Tokens, "hi"));
            ((IDisposable)broker).Dispose();
            IPushNotificationBroker empty = new EmptyPushNotificationsBroker();
            Assert.True(empty.SendAPN(Tokens, "hi") && empty.SendGCM(Tokens, "hi"));
        }
    }
}
