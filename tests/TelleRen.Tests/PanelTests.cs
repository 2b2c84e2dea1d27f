/*
 * Integration tests that start a local panel server on a free loopback port and point the app's
 * settings at it. They then check login, server selection, auth-file writing, geo lookup and ping
 * monitoring against the data that server returns. xUnit builds a new class instance for each
 * test, so each test gets its own server. Program.selectedServer and Settings.Default are static
 * and outlive each instance, so every test sets the values it relies on first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Panel;
using TelleRen.Properties;
using Xunit;

namespace TelleRen.Tests
{
    /// <summary>Runs the panel stand-in with its shipped data on a free loopback port.</summary>
    public class PanelTests : IDisposable
    {
        private readonly PanelServer panel;
        private readonly string baseUrl;

        public PanelTests()
        {
            int port = FreePort();
            baseUrl = "http://127.0.0.1:" + port;
            // The panel data file is read from the test output directory.
            panel = new PanelServer(port, Path.Combine(AppContext.BaseDirectory, "panel.json"));
            panel.Start();
            // Both URLs are redirected so the code under test calls the local server.
            Settings.Default.panel_url = baseUrl + "/api/AppController/login";
            Settings.Default.geo_url = baseUrl + "/api/geoip/index.php";
        }

        public void Dispose()
        {
            // The monitoring service is a singleton that outlives this instance, so it is stopped
            // before the server is disposed.
            ServerMonitoringService.Instance.Stop();
            panel.Dispose();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused port; it is read back and then
            // released for the server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void LoginKeepsTheSavedServerElseTheFirstAndWritesTheAuthFile()
        {
            // First pass: the saved selection "3" is kept and resolves to the server at 127.0.0.3.
            Program.selectedServer = null;
            Settings.Default.selectedserver = "3";
            Assert.Equal("success", OVPNConnection.ValidateLogin("demo@example.com", "demo-pass"));
            Assert.Equal("127.0.0.3", Program.selectedServer.IP);
            Assert.Equal(new[] { "demo@example.com", "demo-pass" }, File.ReadAllLines(Configs.authFile));
            // The password saved in settings must not be the plain text that was entered.
            Assert.NotEqual("demo-pass", Settings.Default.panel_pass);
            Assert.Equal("2027-12-31", Program.userinfo["expiry_date"]);
            Assert.Equal(3, OVPNConnection.GetServerList().Count);

            // Second pass: an empty saved selection falls back to server "1", which is then
            // written back to the setting.
            Program.selectedServer = null;
            Settings.Default.selectedserver = "";
            Assert.Equal("success", OVPNConnection.ValidateLogin("demo@example.com", "demo-pass"));
            Assert.Equal("1", Program.selectedServer.ID);
            Assert.Equal("1", Settings.Default.selectedserver);
        }

        [Fact]
        public void LoginWithAWrongPasswordReturnsThePanelsMessage()
        {
            Assert.Equal("Invalid email or password", OVPNConnection.ValidateLogin("demo@example.com", "wrong"));
        }

        [Fact]
        public void IpDetailsAreTheOwnOrTheSelectedServersAndNullWhenNothingAnswers()
        {
            Program.selectedServer = new Server { IP = "127.0.0.3" };
            Dictionary<string, string> own = OVPNConnection.GetIPDetails(false);
            Assert.Equal(("127.0.0.1", "Localland"), (own["ip"], own["country"]));
            Assert.Equal("Amsterdam", OVPNConnection.GetIPDetails(true)["city"]);

            // A fresh free port has nothing listening on it, so the geo request fails and null is
            // expected.
            Settings.Default.geo_url = "http://127.0.0.1:" + FreePort() + "/api/geoip/index.php";
            Assert.Null(OVPNConnection.GetIPDetails(false));
        }

        [Fact]
        public async Task PingMonitorPingsEveryServerAndRaisesItsEvent()
        {
            // Two loopback entries replace the server list so that each ping answers locally.
            OVPNConnection.DeserializeServers(@"[
                { ""ID"": ""1"", ""Country"": ""A"", ""City"": ""X"", ""IP"": ""127.0.0.5"" },
                { ""ID"": ""2"", ""Country"": ""B"", ""City"": ""Y"", ""IP"": ""127.0.0.6"" }]");
            List<Server> reported = null;
            Action<List<Server>> handler = servers => reported = servers;
            ServerMonitoringService.Instance.PingCompleted += handler;
            try
            {
                await ServerMonitoringService.Instance.RequestSimultaneousPing();
            }
            finally
            {
                // The handler is removed in finally so the singleton's event does not keep it
                // after this test.
                ServerMonitoringService.Instance.PingCompleted -= handler;
            }
            Assert.Equal(2, reported.Count);
            Assert.All(reported, s => Assert.NotEqual(0, s.Ping));
        }
    }
}
