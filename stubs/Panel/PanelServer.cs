// Stand-in for the provider's panel and geo-IP servers, which can't be had here: answers TelleRen's
// login and IP look-up from the accounts, servers and address table of a JSON data file, on
// 127.0.0.1 only. Start: dotnet run --project stubs/Panel [port] [data file]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Panel
{
    public class PanelServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;

        public PanelServer(int port, string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "panel.json");
            using (var server = new PanelServer(port, dataFile))
            {
                server.Start();
                Console.WriteLine("Panel stand-in on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            JObject answer;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/AppController/login")
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                answer = Login(body);
            }
            else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/api/geoip/index.php")
            {
                answer = Locate(request.QueryString["ip"] ?? request.RemoteEndPoint.Address.ToString());
            }
            else
            {
                context.Response.StatusCode = 404;
                answer = new JObject { ["success"] = "false", ["message"] = "Not found" };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject Login(string form)
        {
            var fields = form.Split('&').Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "");
            fields.TryGetValue("email", out string email);
            fields.TryGetValue("user_pass", out string password);
            var account = data["accounts"].FirstOrDefault(a => (string)a["email"] == email && (string)a["password"] == password);
            if (account == null)
            {
                return new JObject { ["success"] = "false", ["message"] = "Invalid email or password" };
            }
            return new JObject
            {
                ["success"] = "true",
                ["wireguard"] = account["wireguard"],
                ["users_expiry_date"] = account["users_expiry_date"],
                ["server"] = data["servers"]
            };
        }

        private JObject Locate(string ip)
        {
            var place = data["geo"][ip];
            return new JObject
            {
                ["ip"] = ip,
                ["country"] = (string)place?["country"] ?? "",
                ["city"] = (string)place?["city"] ?? ""
            };
        }
    }
}
