// Stand-in for Apple's and Google's push services on 127.0.0.1: APNs gateway, APNs feedback and GCM.
// Its arguments: the tokens that are gone, and old=new for renamed ones. It prints what it receives.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public sealed class PushServer : IDisposable
{
    public readonly ConcurrentQueue<(string Token, string Payload)> Apns = new();
    public readonly ConcurrentQueue<(string Authorization, string Body)> Gcm = new();
    private readonly string[] _args;
    private readonly X509Certificate2 _certificate = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256)
        .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
    private readonly TcpListener _gateway = new(IPAddress.Loopback, 2195), _feedback = new(IPAddress.Loopback, 2196);
    private readonly HttpListener _gcm = new() { Prefixes = { "http://127.0.0.1:8090/" } };

    public static void Main(string[] args)
    {
        using PushServer server = new(args);
        Console.WriteLine("Listening on 127.0.0.1");
        Thread.Sleep(Timeout.Infinite);
    }

    public PushServer(params string[] args)
    {
        _args = args;
        _gateway.Start();
        _feedback.Start();
        _gcm.Start();
        _ = Serve(_gateway, Gateway);
        _ = Serve(_feedback, Feedback);
        _ = Google();
    }

    private async Task Serve(TcpListener listener, Action<SslStream> session)
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() =>
            {
                using SslStream stream = new(client.GetStream(), false, (_, certificate, _, _) => certificate != null);
                stream.AuthenticateAsServer(_certificate, true, false);
                session(stream);
            });
        }
    }

    private void Gateway(SslStream stream)
    {
        byte[] head = new byte[5];
        // No error response is ever written back, unlike the APNs gateway, which answers a bad
        // notification with an error packet and closes the connection.
        while (stream.ReadAtLeast(head, 5, false) == 5)
        {
            byte[] frame = new byte[BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(1))];
            stream.ReadExactly(frame);
            Dictionary<int, byte[]> items = new();
            for (int i = 0, length; i < frame.Length; i += 3 + length)
                items[frame[i]] = frame.AsSpan(i + 3, length = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(i + 1))).ToArray();
            (string, string) notification = (Convert.ToHexStringLower(items[1]), Encoding.UTF8.GetString(items[2]));
            Apns.Enqueue(notification);
            Console.WriteLine($"APNs {notification}");
        }
    }

    // A tuple of time, length and token for each gone token.
    private void Feedback(SslStream stream)
    {
        // Every feedback connection reports the same gone tokens again, whereas Apple's feedback
        // service clears its list once it has been read.
        foreach (string token in _args.Where(a => !a.Contains('=')))
        {
            byte[] tuple = [0, 0, 0, 0, 0, (byte)(token.Length / 2), .. Convert.FromHexString(token)];
            BinaryPrimitives.WriteInt32BigEndian(tuple, (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            stream.Write(tuple);
        }
    }

    private async Task Google()
    {
        while (true)
        {
            HttpListenerContext context = await _gcm.GetContextAsync();
            JsonNode body = JsonNode.Parse(context.Request.InputStream);
            (string, string) request = (context.Request.Headers["Authorization"], body.ToJsonString());
            // The Authorization header is recorded but never checked, unlike GCM, which answers an
            // unknown key with status 401.
            Gcm.Enqueue(request);
            Console.WriteLine($"GCM {request}");
            JsonArray results = new();
            foreach (string id in body["registration_ids"].AsArray().GetValues<string>())
                results.Add(_args.Contains(id) ? new JsonObject { ["error"] = "NotRegistered" }
                    : new JsonObject { ["message_id"] = "1", ["registration_id"] = _args.FirstOrDefault(a => a.StartsWith(id + "="))?[(id.Length + 1)..] });
            context.Response.Close(Encoding.UTF8.GetBytes(new JsonObject { ["results"] = results }.ToJsonString()), false);
        }
    }

    public void Dispose()
    {
        _gateway.Stop();
        _feedback.Stop();
        _gcm.Close();
    }
}
