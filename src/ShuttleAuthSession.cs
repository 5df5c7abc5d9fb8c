/*
 * Opens a loopback TCP listener on a port the OS picks, builds a login URL carrying that port and
 * a random nonce, and waits for a page on the dashboard origin to POST credentials back. Start
 * must run before LoginUrl is read, because Port stays zero until then. RunAsync accepts
 * connections one at a time, parses each with ReadRequestAsync and answers through ReplyAsync. The
 * first valid payload raises Completed, cancels the session and stops the listener. Otherwise the
 * session ends after five minutes or on Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelraRix;

/// One-shot local browser handoff. The localhost listener receives credentials once and closes.
internal sealed class ShuttleAuthSession : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource cancellation = new(TimeSpan.FromMinutes(5));
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, which the posted nonce must match
    /// exactly.
    /// </summary>
    private readonly string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private Task? server;
    internal event Action<ShuttleCredentials>? Completed;

    internal int Port { get; private set; }
    internal string LoginUrl => DashboardApp.Origin + "/login?next=%2Fsetup&sfshuttle_port=" + Port + "&sfshuttle_nonce=" + nonce;

    internal void Start()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The task is kept but not awaited here, so any failure inside it surfaces only through
        // the catch blocks in RunAsync.
        server = RunAsync(cancellation.Token);
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                using var client = await listener.AcceptTcpClientAsync(token);
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Reading a request gets ten seconds, but replies use the outer token and so are
                // bounded only by the five-minute session.
                requestTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    // Non-loopback peers get no reply, and continue still disposes the client
                    // through its using.
                    if (!IPAddress.IsLoopback((client.Client.RemoteEndPoint as IPEndPoint)!.Address)) continue;
                    using var stream = client.GetStream();
                    var (method, path, origin, body) = await ReadRequestAsync(stream, requestTimeout.Token);
                    // CORS preflight gets a 204 with the allow headers and no other checks, so the
                    // browser can then send the real POST.
                    if (method == "OPTIONS") { await ReplyAsync(stream, 204, "", token); continue; }
                    // The Origin comparison is exact, so even a trailing slash is rejected.
                    if (method != "POST" || path != "/dormedor-auth" || origin != DashboardApp.Origin || body.Length > 2048)
                    { await ReplyAsync(stream, 403, "rejected", token); continue; }
                    using var json = JsonDocument.Parse(body);
                    var root = json.RootElement;
                    // A missing property throws KeyNotFoundException and a non-string value throws
                    // InvalidOperationException; both drop this connection without a reply and
                    // keep listening.
                    var receivedNonce = root.GetProperty("nonce").GetString() ?? "";
                    var tokenValue = root.GetProperty("token").GetString() ?? "";
                    var email = root.GetProperty("email").GetString() ?? "";
                    var plan = root.GetProperty("plan").GetString() ?? "";
                    // FixedTimeEquals returns false for inputs of different lengths, so a short
                    // nonce fails here as well.
                    if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(receivedNonce), Encoding.ASCII.GetBytes(nonce))
                        || !Regex.IsMatch(tokenValue, "^[A-Za-z0-9_-]{16,256}$")
                        || email.Length > 254 || !email.Contains('@') || plan.Length > 32)
                    { await ReplyAsync(stream, 403, "rejected", token); continue; }
                    await ReplyAsync(stream, 200, "connected", token);
                    // Handlers run on the listener task before the session is cancelled.
                    Completed?.Invoke(new ShuttleCredentials(tokenValue, email, plan));
                    cancellation.Cancel();
                    return;
                }
                catch (Exception e) when (e is OperationCanceledException or IOException or SocketException or JsonException or KeyNotFoundException or InvalidOperationException) { continue; }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or IOException or SocketException or JsonException or KeyNotFoundException or InvalidOperationException) { }
        finally
        {
            listener.Stop();
        }
    }

    private static async Task<(string Method, string Path, string Origin, string Body)> ReadRequestAsync(NetworkStream stream, CancellationToken token)
    {
        var bytes = new List<byte>(4096);
        var one = new byte[1];
        // Headers are capped at 16,384 bytes; if no blank line arrives by then, parsing continues
        // with what was read.
        while (bytes.Count < 16_384)
        {
            // Reading one byte at a time stops exactly at the blank line, so no body bytes are
            // consumed with the headers.
            if (await stream.ReadAsync(one, token) != 1) throw new IOException("Incomplete request.");
            bytes.Add(one[0]);
            var count = bytes.Count;
            if (count >= 4 && bytes[count - 4] == 13 && bytes[count - 3] == 10 && bytes[count - 2] == 13 && bytes[count - 1] == 10) break;
        }
        var lines = Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 2) throw new IOException("Invalid request.");
        var origin = lines.FirstOrDefault(x => x.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))?.Split(':', 2)[1].Trim() ?? "";
        // A missing Content-Length counts as 0, while "Content-Length: 3000" or a non-number
        // throws.
        if (!int.TryParse(lines.FirstOrDefault(x => x.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))?.Split(':', 2)[1].Trim() ?? "0", out var length) || length < 0 || length > 2048)
            throw new IOException("Invalid content length.");
        var bodyBytes = new byte[length];
        await stream.ReadExactlyAsync(bodyBytes, token);
        return (first[0], first[1], origin, Encoding.UTF8.GetString(bodyBytes));
    }

    private static async Task ReplyAsync(NetworkStream stream, int status, string body, CancellationToken token)
    {
        var payload = Encoding.UTF8.GetBytes(body);
        // Any status other than 200 or 204 gets the reason phrase Forbidden.
        var header = "HTTP/1.1 " + status + (status == 200 ? " OK" : status == 204 ? " No Content" : " Forbidden") + "\r\n"
            + "Access-Control-Allow-Origin: " + DashboardApp.Origin + "\r\n"
            + "Access-Control-Allow-Private-Network: true\r\n"
            + "Access-Control-Allow-Headers: Content-Type\r\n"
            + "Access-Control-Allow-Methods: POST, OPTIONS\r\n"
            + "Connection: close\r\nContent-Length: " + payload.Length + "\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), token);
        if (payload.Length > 0) await stream.WriteAsync(payload, token);
    }

    /// <summary>
    /// Stopping the listener here also ends a pending accept, and RunAsync's finally block may stop
    /// it a second time.
    /// </summary>
    public void Dispose()
    {
        cancellation.Cancel();
        listener.Stop();
        cancellation.Dispose();
        GC.SuppressFinalize(this);
    }
}
