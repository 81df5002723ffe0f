// Stand-in for the vendor's licence service, for this machine's runs and tests: it refuses every request.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obsaria.Stubs.LicenceServer
{
    /// <summary>
    /// How the stand-in refuses. Every answer refuses: none says a key is valid.
    /// </summary>
    public enum Refusal
    {
        /// <summary>The key is unknown (the default).</summary>
        NotFound,

        /// <summary>The licence is known but suspended.</summary>
        Suspended,

        /// <summary>The licence is known but has expired.</summary>
        Expired,

        /// <summary>The licence is known but banned.</summary>
        Banned,

        /// <summary>The licence has more computers registered (4) than seats (3).</summary>
        TooManyMachines,

        /// <summary>The licence is active but has no computer registered, so activation goes on to claim a seat.</summary>
        NoMachines,

        /// <summary>Every request is answered 503, as by a busy service.</summary>
        Busy,

        /// <summary>Every request is answered by a 200 HTML page, as by a captive portal.</summary>
        Html
    }

    /// <summary>
    /// A licence service on 127.0.0.1 that speaks the vendor's JSON:API and refuses every request.
    /// It holds no key and never answers <c>valid:true</c>; any account segment and key are taken.
    /// Started by the console program or in-process by a test, which picks the refusal through
    /// <see cref="Answer"/>.
    /// </summary>
    public sealed class RefusingLicenceServer : IDisposable
    {
        private const string NotFoundBody =
            "{\"errors\":[{\"title\":\"Not found\",\"detail\":\"The requested resource was not found\",\"code\":\"NOT_FOUND\"}]}";

        private static readonly Regex AccountPath = new Regex("^/v1/accounts/[^/?]+(/[^?]*)", RegexOptions.CultureInvariant);

        private readonly TcpListener _listener;
        private readonly string _licenseId = Guid.NewGuid().ToString();
        private volatile Refusal _answer = Refusal.NotFound;

        /// <summary>Starts listening on 127.0.0.1 at <paramref name="port"/>; 0 picks a free port.</summary>
        public RefusingLicenceServer(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            BaseAddress = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "Refusing licence server" }.Start();
        }

        /// <summary>The address to put in OBSARIA_LICENSE_SERVER, e.g. <c>http://127.0.0.1:5080</c>.</summary>
        public string BaseAddress { get; }

        /// <summary>The refusal given from now on; <see cref="Refusal.NotFound"/> at start.</summary>
        public Refusal Answer
        {
            get { return _answer; }
            set { _answer = value; }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    string head = ReadHead(stream);
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    int length = 0;
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int colon = lines[i].IndexOf(':');
                        if (colon <= 0) continue;
                        string name = lines[i].Substring(0, colon).Trim();
                        string value = lines[i].Substring(colon + 1).Trim();
                        if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(value);
                        else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase)
                                 && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                            Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    }

                    // The body is read and dropped: no answer depends on it, but leaving it unread
                    // could reset the connection before the client reads the answer.
                    var buffer = new byte[4096];
                    while (length > 0)
                    {
                        int read = stream.Read(buffer, 0, Math.Min(buffer.Length, length));
                        if (read <= 0) break;
                        length -= read;
                    }

                    Respond(stream, requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/");
                }
                catch (Exception)
                {
                    // A broken or stalled request is dropped with its connection.
                }
            }
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (head.Length < 65536)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("the request ended before its headers did");
                head.Append((char)b);
                if (head.Length >= 4 && head[head.Length - 1] == '\n' && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                    return head.ToString(0, head.Length - 4);
            }

            throw new IOException("the request headers are too long");
        }

        private void Respond(Stream stream, string method, string target)
        {
            Refusal answer = _answer;
            if (answer == Refusal.Busy)
            {
                Send(stream, 503, "application/vnd.api+json",
                    "{\"errors\":[{\"title\":\"Service unavailable\",\"detail\":\"The licence service is busy\",\"code\":\"SERVICE_UNAVAILABLE\"}]}");
                return;
            }

            if (answer == Refusal.Html)
            {
                Send(stream, 200, "text/html; charset=utf-8",
                    "<!DOCTYPE html><html><body><h1>Sign in to this network</h1></body></html>");
                return;
            }

            Match match = AccountPath.Match(target);
            string path = match.Success ? match.Groups[1].Value.TrimEnd('/') : string.Empty;

            if (method == "POST" && path == "/licenses/actions/validate-key")
                Send(stream, 200, "application/vnd.api+json", Validation(answer));
            else if (method == "POST" && path == "/machines")
                Send(stream, 422, "application/vnd.api+json",
                    "{\"errors\":[{\"title\":\"Unprocessable resource\",\"detail\":\"machine count has exceeded maximum allowed\",\"code\":\"MACHINE_LIMIT_EXCEEDED\"}]}");
            else if (method == "GET" && path == "/machines")
                Send(stream, 200, "application/vnd.api+json", "{\"data\":[]}");
            else
                Send(stream, 404, "application/vnd.api+json", NotFoundBody);
        }

        /// <summary>The validate-key answer for <paramref name="answer"/>; always <c>valid:false</c>.</summary>
        private string Validation(Refusal answer)
        {
            string code;
            string detail;
            string status = "ACTIVE";
            int count = 1;
            switch (answer)
            {
                case Refusal.Suspended:
                    code = "SUSPENDED";
                    detail = "is suspended";
                    status = "SUSPENDED";
                    break;
                case Refusal.Expired:
                    code = "EXPIRED";
                    detail = "is expired";
                    status = "EXPIRED";
                    break;
                case Refusal.Banned:
                    code = "BANNED";
                    detail = "is banned";
                    status = "BANNED";
                    break;
                case Refusal.TooManyMachines:
                    code = "TOO_MANY_MACHINES";
                    detail = "has too many associated machines";
                    count = 4;
                    break;
                case Refusal.NoMachines:
                    code = "NO_MACHINES";
                    detail = "must have at least 1 associated machine";
                    count = 0;
                    break;
                default:
                    return "{\"meta\":{\"valid\":false,\"code\":\"NOT_FOUND\",\"detail\":\"License not found\"},\"data\":null}";
            }

            return "{\"meta\":{\"valid\":false,\"code\":\"" + code + "\",\"detail\":\"" + detail + "\"},"
                + "\"data\":{\"id\":\"" + _licenseId + "\",\"type\":\"licenses\","
                + "\"attributes\":{\"status\":\"" + status + "\",\"maxMachines\":3},"
                + "\"relationships\":{\"machines\":{\"meta\":{\"count\":" + count + "}}}}}";
        }

        private static void Send(Stream stream, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : status == 422 ? "Unprocessable Entity"
                : "Service Unavailable";
            Write(stream, "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: "
                + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
