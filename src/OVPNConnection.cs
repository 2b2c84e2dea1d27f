/*
 * Drives an OpenVPN tunnel for the dashboard page. It picks a config for the selected server,
 * starts openvpn as a system process through PsExec and collects its console output. After a short
 * delay it asks a management client once for state and byte counts, and posts the results to the
 * page on the UI dispatcher. Static helpers log in against the panel URL, merge the returned
 * servers into one shared static list, and ping and sort them. Connect reads
 * Program.selectedServer, which ValidateLogin sets, so a successful login must come first; Close
 * tears down the process and the status thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelleRen.Properties;
using TelleRen.TunnelDll;

namespace TelleRen
{
    /// <summary>
    /// Each instance keeps its own session state (process, status thread, manager), while the
    /// server list is static and shared by every instance and static helper.
    /// </summary>
    public class OVPNConnection
    {
        /// <summary>
        /// Started once by each Connect and interrupted by Close; it runs Status a single time
        /// rather than polling.
        /// </summary>
        private Thread statThread;
        /// <summary>
        /// Reused by later Status runs while not disposed; both Status (on error) and Close dispose
        /// it.
        /// </summary>
        private Manager mng;
        /// <summary>
        /// Last state passed to setstate, set at once on the calling thread, so it can be ahead of
        /// what the page shows.
        /// </summary>
        public string lstat;
        /// <summary>
        /// Collects openvpn output lines from the output event; nothing in this class clears it, so
        /// it grows across sessions.
        /// </summary>
        public StringBuilder cmdOutput = new StringBuilder();
        /// <summary>
        /// Gateway and subnet base that IsNetworkAvailable uses to recognise an active tunnel
        /// adapter.
        /// </summary>
        private readonly IPAddress _gatewayIpAddress;
        private readonly IPAddress _unicastIpAddress;
        /// <summary>
        /// PsExec process started by Connect; it is null before the first Connect and after a Close
        /// that completes every step.
        /// </summary>
        private Process op;
        private Dashboard_Page caller;
        /// <summary>
        /// Replaced as a whole by DeserializeServers and SortByPingAsync rather than changed in
        /// place.
        /// </summary>
        private static List<Server> serversList = new List<Server>();

        public OVPNConnection(Dashboard_Page t)
        {
            caller = t;
            _gatewayIpAddress = IPAddress.Parse("10.8.0.1");
            _unicastIpAddress = IPAddress.Parse("10.8.0.0");
        }

        public static void SetFile(string config)
        {
            Configs.setFile(config);
        }

        public bool IsNetworkAvailable()
        {
            // With no network at all, returns false before enumerating adapters.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                if (GetIpFromGatewayAddresses(nic).Contains(_gatewayIpAddress))
                {
                    return true;
                }

                // The tunnel's own address lies in 10.8.0.0/24; the network address is never a host's.
                if (GetIpFromUnicastAddresses(nic).Any(ip => ip.GetAddressBytes().Take(3).SequenceEqual(_unicastIpAddress.GetAddressBytes().Take(3))))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only IPv4 gateways are kept, so the comparison with the IPv4 constant never sees IPv6
        /// entries.
        /// </summary>
        private static IEnumerable<IPAddress> GetIpFromGatewayAddresses(NetworkInterface nic)
        {
            return from ip in nic.GetIPProperties().GatewayAddresses
                where ip.Address.AddressFamily == AddressFamily.InterNetwork
                select ip.Address;
        }

        /// <summary>
        /// Only IPv4 unicast addresses are kept, matching the three-byte prefix test in
        /// IsNetworkAvailable.
        /// </summary>
        private static IEnumerable<IPAddress> GetIpFromUnicastAddresses(NetworkInterface nic)
        {
            return from ip in nic.GetIPProperties().UnicastAddresses
                where ip.Address.AddressFamily == AddressFamily.InterNetwork
                select ip.Address;
        }

        /// <summary>
        /// BeginInvoke queues the update without blocking, so status and manager threads never wait
        /// on the UI thread.
        /// </summary>
        public void setBytes(string s)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() => { caller.updatebc(s); }));
        }

        public void setstate(string s)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() => { caller.updateStatus(s); }));
            lstat = s;
        }

        /// <summary>
        /// async void, so callers cannot await it or catch its errors. The order is: stop any old
        /// session, set the config, kill stray openvpn processes off the UI thread, then start
        /// PsExec and the status thread.
        /// </summary>
        public async void Connect()
        {
            // A leftover process means a session may still be live; closing it first keeps two
            // tunnels from running at once.
            if (op != null)
            {
                Close();
            }

            // Runs before the argument string is built, which reads Configs.tempPath.
            Configs.setFile(GetServerConfig());

            // Enumerating and killing processes on a pool thread keeps the UI responsive.
            await Task.Run(() =>
           {
               KillBeforeStarting();

           });

            // Process setup
            op = new Process();
            op.StartInfo.CreateNoWindow = true;
            op.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            op.EnableRaisingEvents = true;
            // PsExec's -s runs openvpn under the system account and -d returns without waiting for
            // it; --log writes the file that ViewLog reads, and --service makes openvpn watch the
            // named event Program.EVENT_NM.
            op.StartInfo.Arguments = "/accepteula -d -s \"" + Directory.GetCurrentDirectory() +
                                     "\\Resources\\openvpn.exe\" --config \"" + Configs.tempPath +
                                     "\" --auth-user-pass \"" + Configs.authFile + "\"  --log \"" + Configs.logFile +
                                     "\" --service " + Program.EVENT_NM + " 0 ";
            Console.WriteLine("Arg: " + op.StartInfo.Arguments);
            op.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\Resources\\PsExec.exe";
            op.StartInfo.Verb = "runas";
            op.StartInfo.UseShellExecute = false;
            // Redirection is required for OutputDataReceived, and BeginOutputReadLine only works
            // after Start.
            op.StartInfo.RedirectStandardOutput = true;
            op.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory() + "\\Resources\\";
            op.OutputDataReceived += Op_OutputDataReceived;
            op.Start();
            op.BeginOutputReadLine();

            // Thread setup
            statThread = new Thread(Status);
            statThread.Start();
        }

        /// <summary>
        /// Called on a pool thread once per output line.
        /// </summary>
        private void Op_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("Data" + e.Data);

            // Append output text if not null and not containing word "management"
            if (e.Data != null && !e.Data.ToLower().Contains("management"))
            {
                // A null Data marks the end of the stream and is skipped; because the test
                // lowercases first, lines that mention management are dropped whatever their case.
                cmdOutput.Append(e.Data + "\n");
            }
        }

        public void Status()
        {
            try
            {
                // Close interrupts this wait when the user disconnects within it.
                Thread.Sleep(2000);
                if (Process.GetProcessesByName("openvpn").Length == 0)
                {
                    return;
                }

                if (mng == null || mng.IsDisposed())
                {
                    // A fresh manager is made after any dispose, so a failed run does not block
                    // later ones.
                    mng = new Manager("127.0.0.1", 8888, null, null, null,
                        @"C:\Program Files\OpenVPN\bin\openvpn.exe", this);
                }

                mng.GetState();
                mng.ByteCount();

            }
            catch (Exception e)
            {
                if (mng != null && !mng.IsDisposed())
                {
                    mng.Dispose();
                }

                Console.WriteLine("Mng error" + e.Message+" \n "+e.StackTrace );
            }
        }

        /// <summary>
        /// Interrupts the status thread, disposes the manager, waits 500 ms, kills every openvpn
        /// process, then kills the PsExec process and clears op. An exception at any step, such as
        /// a null statThread before the first Connect, skips the remaining steps, including
        /// clearing op.
        /// </summary>
        public void Close()
        {
            try
            {
                statThread.Interrupt();
                if (mng != null)
                {
                    mng.Dispose();
                }

                Thread.Sleep(500);
                KillBeforeStarting();
                op.Kill();
                op = null;


            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message+"  - "+ e.StackTrace);
            }
        }
        /// <summary>
        /// Blocks the caller for up to 10 seconds. With on true, the selected server's IP is sent
        /// as an ip query parameter, and a null selectedServer then ends in the catch. Returns null
        /// on any failure, including a reply that is not a flat JSON object.
        /// </summary>
        public static Dictionary<string, string> GetIPDetails(bool on = false)
        {
            try
            {
                var url = Settings.Default.geo_url + (on ? "?ip=" + Program.selectedServer.IP : "");
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(10); // Set timeout to 10 seconds

                    // no-cache and no-store ask that every lookup get a fresh answer rather than a
                    // cached one.
                    httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                    {
                        NoCache = true,
                        NoStore = true
                    };

                    var resp = httpClient.GetStringAsync(url).GetAwaiter().GetResult();
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(resp);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception could not get IP: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                return null;
            }
        }

        // View OpenVPN log
        public string ViewLog()
        {
            if (File.Exists(Configs.logFile))
            {
                // FileShare.ReadWrite lets the log be read while openvpn still holds it open for
                // writing; a missing log gives an empty string.
                using (var fs = new FileStream(Configs.logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var sr = new StreamReader(fs, Encoding.Default))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            return "";
        }

        // Validates user login
        public static string ValidateLogin(string u, string p)
        {
            // Posts the form-encoded email and password. On success it stores credentials and
            // WireGuard config, loads and stores the server list, starts ping monitoring, chooses
            // the selected server and writes the auth file, then returns "success"; otherwise it
            // returns the server's message. Network errors and missing fields are not caught and
            // reach the caller.
            using (var webClient = new WebClient())
            {
                var url = Settings.Default.panel_url;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var param = "email=" + WebUtility.UrlEncode(u) + "&user_pass=" + WebUtility.UrlEncode(p);

                var cont = webClient.UploadString(url, "POST", param);

                var respModel = JObject.Parse(cont);

                // Casting a JSON true gives "True", so lowercasing accepts both a boolean and the
                // string "true".
                if (((string)respModel["success"]).ToLower() == "true")
                {
                    Settings.Default.panel_user = u;
                    // The value from Configs.Protect is saved rather than the plain password, and
                    // the server password reuses it.
                    Settings.Default.panel_pass = Configs.Protect(p);
                    Settings.Default.serv_user = u;
                    Settings.Default.serv_pass = Settings.Default.panel_pass;
                    Settings.Default.wgconf = (string)respModel["wireguard"];
                    Program.userinfo = respModel["users_expiry_date"].ToObject<Dictionary<string, string>>();

                    serversList = DeserializeServers(respModel["server"].ToString());
                    // Start ping monitoring service
                    ServerMonitoringService.Instance.Start();
                    ServerMonitoringService.Instance.RequestSimultaneousPing();
                    // With an empty saved ID, a server chosen earlier in this process is kept; a
                    // saved ID that is no longer listed yields null and falls through.
                    if (Settings.Default.selectedserver != "")
                    {
                        Program.selectedServer = serversList.FirstOrDefault(x => x.ID == Settings.Default.selectedserver);
                    }

                    if (Program.selectedServer == null)
                    {
                        // First throws InvalidOperationException when the panel returns no
                        // servers.
                        Program.selectedServer = serversList.First();
                        Settings.Default.selectedserver = Program.selectedServer.ID;
                        Settings.Default.Save();
                    }

                    Configs.setAuth(u, p);
                    return "success";
                }
                else
                {
                    return (string)respModel["message"];
                }
            }
        }

        // Kills all OpenVPN instances
        public static void KillBeforeStarting()
        {
            // Kills every process named openvpn, not just ones this app started; an exception from
            // any Kill ends the loop and reaches the caller.
            foreach (var proc in Process.GetProcessesByName("openvpn"))
            {
                proc.Kill();
            }
        }

        // Checks for internet connection
        public static bool InternetCheck()
        {
            // One ping with the default timeout; any exception, such as a failed name lookup,
            // yields false.
            try
            {
                using (var myPing = new Ping())
                {
                    var pingReply = myPing.Send("www.google.com");
                    if (pingReply != null && pingReply.Status != IPStatus.Success)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Gets the current server list
        public static List<Server> GetServerList()
        {
            // Returns the current list object; replacements made later by DeserializeServers or
            // SortByPingAsync are seen only by calling again.
            return serversList;
        }

        // Converts the incoming server list into a usable list
        public static List<Server> DeserializeServers(string jsonResponse)
        {
            // Merges entries that share an IP. A " TCP" or " UDP" city suffix picks which slot
            // gets the entry's File, and an entry with neither fills File. The first entry per IP
            // supplies ID, country, flag, city and ping. Example: "Paris TCP" with file a and
            // "Paris UDP" with file b at one IP become one server, City "Paris", TCP a, UDP b.
            List<Server> tempList = JsonConvert.DeserializeObject<List<Server>>(jsonResponse);
            List<Server> fList = new List<Server>();

            foreach (var server in tempList)
            {
                string city = server.City;
                bool isTCP = city.Contains(" TCP");
                bool isUDP = city.Contains(" UDP");
                city = city.Replace(" TCP", "").Replace(" UDP", "").Trim();

                var existingServer = fList.FirstOrDefault(s => s.IP == server.IP);
                if (existingServer == null)
                {
                    Server s = new Server
                    {
                        ID = server.ID,
                        IP = server.IP,
                        Country = server.Country,
                        Flag = server.Flag,
                        City = city,
                        File = null,
                        TCP = isTCP ? server.File : null,
                        UDP = isUDP ? server.File : null,
                        Ping = server.Ping
                    };
                    if (!isTCP && !isUDP)
                    {
                        s.File = server.File;
                    }
                    fList.Add(s);
                }
                else
                {
                    if (isTCP)
                    {
                        existingServer.TCP = server.File;
                    }
                    else if (isUDP)
                    {
                        existingServer.UDP = server.File;
                    }
                    else
                    {
                        existingServer.File = server.File;
                    }
                }
            }

            // Also replaces the shared list, so the return value and GetServerList agree.
            serversList = fList;
            return serversList;
        }

        // Gets a list grouped by country
        public static Dictionary<string, List<Server>> GetCountryList(List<Server> servers)
        {
            // Countries keep the order in which they first appear; a null Country makes
            // ToDictionary throw.
            return servers
                .GroupBy(server => server.Country)
                .ToDictionary(group => group.Key, group => group.ToList());
        }

        // Gets OpenVPN configuration for server
        public static string GetServerConfig()
        {
            // protomode true prefers TCP then UDP, false prefers UDP then TCP, and File is the
            // last resort, so the result can still be null or empty. A null selectedServer throws
            // here.
            bool isTCPEnabled = Settings.Default.protomode;
            // Prefer TCP config if enabled
            string config = null;
            if (isTCPEnabled)
            {
                config = !string.IsNullOrEmpty(Program.selectedServer.TCP) ? Program.selectedServer.TCP : Program.selectedServer.UDP;
            }
            else
            {
                // Prefer UDP config for non-TCP selection
                config = !string.IsNullOrEmpty(Program.selectedServer.UDP) ? Program.selectedServer.UDP : Program.selectedServer.TCP;
            }

            // Fallback if neither TCP nor UDP is available
            if (string.IsNullOrEmpty(config))
            {
                config = Program.selectedServer.File;
            }

            return config;
        }

        // Gets a list sorted by fastest ping
        public static List<KeyValuePair<string, List<Server>>> SortByPing()
        {
            // Each country is ranked by its fastest server; groups are never empty, so Min always
            // has a value.
            return GetCountryList(serversList).OrderBy(country => country.Value.Min(server => server.Ping)).ToList();
        }

        /// <summary>
        /// Pings every server at once on pool threads, waits for all, then sorts the shared list by
        /// ascending Ping. The try only covers starting tasks; DoPing catches its own ping errors.
        /// </summary>
        public static async Task<List<Server>> SortByPingAsync()
        {
            var tasks = new List<Task>();

            foreach (var server in serversList)
            {
                try
                {
                    var task = Task.Run(() => DoPing(server, server.IP));
                    tasks.Add(task);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error pinging IP: " + server.IP + " - " + ex.Message);
                }
            }

            await Task.WhenAll(tasks);
            serversList = serversList.OrderBy(s => s.Ping).ToList();
            return serversList;
        }

        /// <summary>
        /// A failed reply, an exception, or a 0 ms round trip all store 6969. Example: a successful
        /// 0 ms reply becomes 6969, which sorts after any server whose round trip is below it.
        /// </summary>
        public static async Task DoPing(Server server, string ip)
        {
            try
            {
                using Ping ping = new Ping();
                var reply = await ping.SendPingAsync(ip);
                Console.WriteLine(ping);
                server.Ping = reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : 6969;
                server.Ping = server.Ping == 0 ? 6969 : server.Ping;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ping failed for " + ip + ": " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                server.Ping = 6969;
            }
        }
    }
}
