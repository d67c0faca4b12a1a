// Replaces, for ObsaVan, the calendar's notification function (a cloud function that cannot be had
// here). `NotifyApi.exe PORT PASSWORD` listens on http://127.0.0.1:PORT/; each line typed on its
// standard input, "title|body", is a new booking notification, numbered 1, 2, 3, ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NotifyApi
{
    public class NotifyServer
    {
        readonly HttpListener listener = new();
        readonly List<(string Title, string Body)> items = new();
        readonly string password;
        static readonly (int, string) BadRequest = (400, "{\"error\":\"bad request\"}");

        public NotifyServer(int port, string password)
        {
            this.password = password;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Serve();
        }

        public void Add(string title, string body)
        {
            lock (items) items.Add((title, body));
        }

        async Task Serve()
        {
            while (true)
            {
                var c = await listener.GetContextAsync();
                var (status, json) = Reply(new StreamReader(c.Request.InputStream).ReadToEnd());
                var bytes = Encoding.UTF8.GetBytes(json);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        }

        // A wrong pw is refused with 403, a request that is not for the admin's notifications with 400.
        // Otherwise the reply has the newest number and the notifications numbered above "since";
        // without "since" (a new login) it starts from now.
        protected virtual (int Status, string Json) Reply(string request)
        {
            try
            {
                using var doc = JsonDocument.Parse(request);
                var r = doc.RootElement;
                if (!r.TryGetProperty("pw", out var pw) || pw.GetString() != password) return (403, "{\"error\":\"forbidden\"}");
                if (r.GetProperty("action").GetString() != "admin" || r.GetProperty("scope").GetString() != "notif")
                    return BadRequest;
                lock (items)
                {
                    var since = r.TryGetProperty("since", out var s) ? s.GetInt64() : items.Count;
                    var news = items.Skip((int)Math.Min(since, items.Count)).Select(i => new { title = i.Title, body = i.Body });
                    return (200, JsonSerializer.Serialize(new { n = items.Count, items = news }));
                }
            }
            catch (Exception) { return BadRequest; }
        }

        static void Main(string[] args)
        {
            var server = new NotifyServer(int.Parse(args[0]), args[1]);
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/; type title|body for a notification.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(new[] { '|' }, 2);
                server.Add(parts[0], parts.Length > 1 ? parts[1] : "");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
