// Sends a message through APNs and GCM; its command line: the SBC:push.* settings, tokens=a,b and message=text.
using Alrinor.Spider.BusinessCenter.PushNotifications.Impl;
using Alrinor.Spider.BusinessCenter.PushNotifications.Interface;
using Microsoft.Extensions.Configuration;

// Arguments are read as key=value pairs, so SBC:push.* settings, tokens=aa01,bb02 and message=text
// all become configuration keys.
IConfiguration config = new ConfigurationBuilder().AddCommandLine(args).Build();
IPushNotificationBroker broker = BrokerFactory.Create(config, token => Console.WriteLine("unregister " + token),
    (old, renamed) => Console.WriteLine($"register update {old} {renamed}"), ex => Console.WriteLine("exception " + ex.Message));
if (broker == null)
{
    Console.WriteLine("Nothing is configured.");
    return;
}
// A tokens argument is required: without one the indexer gives null and Split throws, and a value
// with no comma gives a one-element array.
string[] tokens = config["tokens"].Split(',');
Console.WriteLine("SendAPN " + broker.SendAPN(tokens, config["message"]));
Console.WriteLine("SendGCM " + broker.SendGCM(tokens, config["message"]));
((IDisposable)broker).Dispose();
