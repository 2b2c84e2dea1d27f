using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelleRen.Properties;

namespace TelleRen
{
    public partial class Dashboard_Page : Page
    {
        /// <summary>
        /// The one page the tray menu and the login page reach; GetInstance(true) replaces it after
        /// each login.
        /// </summary>
        private static Dashboard_Page instance;
        private readonly OVPNConnection conn;
        private readonly List<CountryItem_UserControl> countryItems = new List<CountryItem_UserControl>();
        // True from Connect until stopConnect, whatever state OpenVPN reports meanwhile.
        private bool active;
        /// <summary>
        /// Set only after the firewall rules are added, so stopConnect removes the kill switch only
        /// if it was started, even if the setting changed meanwhile.
        /// </summary>
        private bool killSwitchEngaged;

        public static Dashboard_Page GetInstance(bool renew)
        {
            if (renew || instance == null)
            {
                if (instance != null)
                {
                    // The service is a singleton, so the old page's handler must be removed, or
                    // that page stays alive and keeps taking ping rounds.
                    ServerMonitoringService.Instance.PingCompleted -= instance.OnPingCompleted;
                }
                instance = new Dashboard_Page();
            }
            return instance;
        }

        public Dashboard_Page()
        {
            InitializeComponent();
            conn = new OVPNConnection(this);
            // Items keep the order SortByPing gives here; later ping rounds update the shown ping
            // but never reorder.
            foreach (var country in OVPNConnection.SortByPing())
            {
                var item = new CountryItem_UserControl(country.Key, country.Value, OnServerSelected, OnServerFavorited);
                countryItems.Add(item);
                countryList.Children.Add(item);
            }
            ShowSelected();
            ServerMonitoringService.Instance.PingCompleted += OnPingCompleted;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshIp();
        }

        private void ShowSelected()
        {
            if (Program.selectedServer != null)
            {
                selectedTxt.Text = Program.selectedServer.Country + ", " + Program.selectedServer.City;
            }
        }

        private void OnServerSelected(Server server)
        {
            // Every country's items are cleared so that only one server looks selected across the
            // whole list.
            foreach (var item in countryItems)
            {
                item.DeselectAllServers();
            }
            Program.selectedServer = server;
            Settings.Default.selectedserver = server.ID;
            Settings.Default.Save();
            ShowSelected();
        }

        private void OnServerFavorited(Server server)
        {
            // RemoveEmptyEntries keeps an empty setting from yielding one blank entry. For example
            // "1,3" plus server 4 gives "1,3,4". Favorites are only ever added here.
            var favorites = Settings.Default.favorites.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!favorites.Contains(server.ID))
            {
                favorites.Add(server.ID);
                Settings.Default.favorites = string.Join(",", favorites);
                Settings.Default.Save();
            }
        }

        private void OnPingCompleted(List<Server> servers)
        {
            // This runs on the thread that raised the event. Only the UI work goes through the
            // Dispatcher. A country missing from the round keeps its old ping.
            var countries = OVPNConnection.GetCountryList(servers);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var item in countryItems)
                {
                    if (countries.TryGetValue(item.CountryName, out var list))
                    {
                        item.SetPing(list.Min(s => s.Ping));
                    }
                }
            }));
        }

        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            ToggleConnection();
        }

        /// <summary>Connects when idle, else disconnects; the tray menu's Connect item calls it too.</summary>
        public async void ToggleConnection()
        {
            // active is already true while still connecting, so a second click cancels the
            // attempt.
            if (active)
            {
                stopConnect();
                return;
            }
            // The check runs on a pool thread so the window stays responsive; the await resumes on
            // the UI thread.
            if (!await Task.Run(() => OVPNConnection.InternetCheck()))
            {
                MainWindow.GetInstance().showmsg("Error!", "No internet connection.");
                return;
            }
            active = true;
            conn.Connect();
            // Started after Connect; its rules allow the selected server's address.
            if (Settings.Default.killswitchActive)
            {
                startKillSwitch();
            }
            updateStatus("Connecting");
        }

        public void stopConnect()
        {
            // The tunnel is closed before the kill switch is lifted. RefreshIp comes last so the
            // lookup is not blocked and shows the own location again.
            conn.Close();
            active = false;
            updateStatus("Disconnected");
            bytesTxt.Text = "";
            if (killSwitchEngaged)
            {
                stopKillSwitch();
            }
            RefreshIp();
        }

        public void updateStatus(string s)
        {
            statusTxt.Text = s;
            // The button labels follow active, not s, so "Connecting" already offers to
            // disconnect.
            connectBtn.Content = active ? "DISCONNECT" : "CONNECT";
            var main = MainWindow.GetInstance();
            main.statLbl.Header = s;
            main.conmenu.Header = active ? "Disconnect" : "Connect";
            // Only OpenVPN's upper-case state name matches; the page's own "Connecting" and
            // "Disconnected" never do.
            if (s == "CONNECTED")
            {
                main.ShowAlert("Connected to " + Program.selectedServer.City);
                RefreshIp();
            }
        }

        public void updatebc(string s)
        {
            // s is "received,sent" in bytes; "2048,1048576" shows "Received 2.00 KB   Sent 1.00
            // MB".
            string[] bytes = s.Split(',');
            bytesTxt.Text = "Received " + FormatBytes(long.Parse(bytes[0])) + "   Sent " + FormatBytes(long.Parse(bytes[1]));
        }

        private static string FormatBytes(long bytes)
        {
            // 1048575 bytes gives "1024.00 KB" and 1048576 gives "1.00 MB". The decimal separator
            // follows the current culture.
            return bytes >= 1024 * 1024 ? (bytes / (1024.0 * 1024)).ToString("0.00") + " MB" : (bytes / 1024.0).ToString("0.00") + " KB";
        }

        private void RefreshIp()
        {
            Utils.GetInstance().StartThread(() =>
            {
                // Through the tunnel the server's location is asked for, before it the own one.
                var details = OVPNConnection.GetIPDetails(conn.IsNetworkAvailable());
                // When the lookup fails, the IP and location shown stay as they were.
                if (details == null)
                {
                    return;
                }
                Program.CurIp = details.GetValueOrDefault("ip");
                Program.CurLoc = details.GetValueOrDefault("city") + ", " + details.GetValueOrDefault("country");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ipTxt.Text = Program.CurIp;
                    locTxt.Text = Program.CurLoc;
                }));
            });
        }

        private void LogBtn_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.GetInstance().showmsg("Log", conn.ViewLog());
        }

        private void startKillSwitch()
        {
            Utils.Run("netsh", "advfirewall firewall add rule name=\"" + FirewallRule("Server") + "\" dir=out action=allow remoteip=" + Program.selectedServer.IP);
            Utils.Run("netsh", "advfirewall firewall add rule name=\"" + FirewallRule("Tunnel") + "\" dir=out action=allow localip=10.8.0.0/24");
            Utils.Run("netsh", "advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
            killSwitchEngaged = true;
        }

        public void stopKillSwitch()
        {
            // Outbound traffic is allowed again before the exceptions go, so traffic is never left
            // blocked. This sets this fixed policy, not whatever was in force before.
            Utils.Run("netsh", "advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
            Utils.Run("netsh", "advfirewall firewall delete rule name=\"" + FirewallRule("Server") + "\"");
            Utils.Run("netsh", "advfirewall firewall delete rule name=\"" + FirewallRule("Tunnel") + "\"");
            killSwitchEngaged = false;
        }

        /// <summary>The kill switch's rules are named once, so that the ones added are the ones deleted.</summary>
        private static string FirewallRule(string part)
        {
            return Program.APP_NAME + " " + part;
        }
    }
}
