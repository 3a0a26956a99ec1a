// Stand-in for the vendor's membership, sign-in, billing and ad-report server under
// http://www.imageking.example/newproject/, which can't be had. It is not that server: it keeps
// its users in memory, listens on 127.0.0.1 only, and answers unpaid for everyone. No request can
// buy or set a membership; only GrantMembership, called by a test, gives one.
// The program reaches it as its default proxy (see README.md): `mono MembershipServer.exe 8080`.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MembershipServer
{
    /// <summary>
    /// Answers login.ashx, users.ashx, expire.ashx and ocpc.ashx, sent to it as a proxy (absolute
    /// address in the request line) or directly.
    /// </summary>
    public class Server
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly TcpListener listener;
        private readonly object lockObject = new object();
        private readonly Dictionary<string, string> openIds = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> memberships = new Dictionary<string, DateTime>();

        public Server(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port it listens on; port 0 takes a free one.
        /// </summary>
        public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

        /// <summary>
        /// The OC value of the last ad conversion report.
        /// </summary>
        public string LastOcpc { get; private set; }

        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]));
            server.Start();
            Console.WriteLine($"Membership stand-in on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        /// <summary>
        /// For a test's own call only: gives openid a membership that ends at end.
        /// </summary>
        public void GrantMembership(string openid, DateTime end)
        {
            lock (this.lockObject)
            {
                this.memberships[openid] = end;
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => this.Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    string[] requestLine = ReadLine(stream).Split(' ');
                    int contentLength = 0;
                    for (string header = ReadLine(stream); header.Length > 0; header = ReadLine(stream))
                    {
                        int colon = header.IndexOf(':');
                        string name = colon > 0 ? header.Substring(0, colon).Trim() : header;
                        string value = colon > 0 ? header.Substring(colon + 1).Trim() : string.Empty;
                        if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            contentLength = int.Parse(value);
                        }
                        else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        {
                            Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                        }
                    }

                    var body = new byte[contentLength];
                    for (int read = 0; read < contentLength;)
                    {
                        int n = stream.Read(body, read, contentLength - read);
                        if (n == 0)
                        {
                            throw new EndOfStreamException();
                        }

                        read += n;
                    }

                    string target = requestLine[1];
                    string path = Uri.TryCreate(target, UriKind.Absolute, out Uri uri) ? uri.AbsolutePath : target.Split('?')[0];
                    string answer = this.Answer(path.Substring(path.LastIndexOf('/') + 1), ParseForm(Encoding.UTF8.GetString(body)));
                    string status = answer == null ? "404 Not Found" : "200 OK";
                    byte[] answerBytes = Encoding.UTF8.GetBytes(answer ?? "not found");
                    Write(stream, $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {answerBytes.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(answerBytes, 0, answerBytes.Length);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// The answer for the last part of the path, or null when the part is unknown.
        /// </summary>
        private string Answer(string page, Dictionary<string, string> form)
        {
            lock (this.lockObject)
            {
                string openid = Value(form, "openid");
                bool isMember = this.memberships.TryGetValue(openid, out DateTime end);
                switch (page.ToLowerInvariant())
                {
                    case "login.ashx":
                        string username = Value(form, "username");
                        if (!this.openIds.TryGetValue(username, out string userOpenId))
                        {
                            userOpenId = Guid.NewGuid().ToString("N");
                            this.openIds[username] = userOpenId;
                        }

                        return JsonConvert.SerializeObject(new { openid = userOpenId, username, logintype = "1" });
                    case "users.ashx":
                        return JsonConvert.SerializeObject(new
                        {
                            isreg = isMember && end > DateTime.Now ? 1 : 0,
                            expiretime = isMember ? end.ToString(DateFormat) : null,
                        });
                    case "expire.ashx":
                        return isMember && end <= DateTime.Now ? end.ToString(DateFormat) : "lanronor_null";
                    case "ocpc.ashx":
                        this.LastOcpc = Value(form, "oc");
                        return "ok";
                    default:
                        return null;
                }
            }
        }

        private static string Value(Dictionary<string, string> form, string key)
        {
            return form.TryGetValue(key, out string value) ? value : string.Empty;
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = equals < 0 ? pair : pair.Substring(0, equals);
                form[WebUtility.UrlDecode(key)] = equals < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
            }

            return form;
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }

                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }

            return line.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
