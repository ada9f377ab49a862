// Stand-in for the Phoenix server, which can't be had here: not the real server. It checks the
// request's signature against the one account it was started with and echoes the request back:
// {"request": <the request>, "exitCode": 0, "response": <the request's prms>}.
// Start: dotnet run --project stubs/PhoenixServer -- <port> <userId> <apiKey>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace com.evroto.stubs
{
    public class PhoenixServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string userId;
        private readonly string apiKey;

        public PhoenixServer(int port, string userId, string apiKey)
        {
            this.userId = userId;
            this.apiKey = apiKey;
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
        }

        public void Run()
        {
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 400, "text/plain", ex.Message); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            // A request sent through a proxy names the whole URL; its path is what was signed.
            string text = (req.HttpMethod + " " + req.Headers["Timestamp"] + " " + req.Headers["Random"] + " " +
                           req.Url.AbsolutePath).Trim();
            string signature;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(apiKey.ToUpper())))
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));

            if (req.Headers["Authentication"] != userId + ":" + signature)
            {
                Reply(ctx, 401, "text/plain", "Unauthorized");
                return;
            }

            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            JObject request = JObject.Parse(body);
            var reply = new JObject { ["request"] = request, ["exitCode"] = 0, ["response"] = request["prms"] };
            Reply(ctx, 200, "application/json", reply.ToString());
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public static void Main(string[] args)
        {
            var server = new PhoenixServer(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Phoenix stand-in listening on http://127.0.0.1:" + args[0] + "/ for user " + args[1]);
            server.Run();
        }
    }
}
