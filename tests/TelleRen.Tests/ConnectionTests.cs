using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TelleRen.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelleRen.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The first two entries share one address and are to be folded into one server carrying
        /// both protocols.
        /// </summary>
        private const string ServersJson = @"[
            { ""ID"": ""1"", ""Country"": ""Germany"", ""Flag"": ""de"", ""City"": ""Berlin TCP"", ""IP"": ""127.0.0.2"", ""File"": ""tcp"" },
            { ""ID"": ""2"", ""Country"": ""Germany"", ""Flag"": ""de"", ""City"": ""Berlin UDP"", ""IP"": ""127.0.0.2"", ""File"": ""udp"" },
            { ""ID"": ""3"", ""Country"": ""Japan"", ""Flag"": ""jp"", ""City"": ""Tokyo"", ""IP"": ""127.0.0.3"", ""File"": ""plain"" },
            { ""ID"": ""4"", ""Country"": ""Germany"", ""Flag"": ""de"", ""City"": ""Munich UDP"", ""IP"": ""127.0.0.4"", ""File"": ""udp2"" }]";

        private static string[] BuildConfig()
        {
            Configs.setFile(OVPNConnection.GetServerConfig());
            // Lines are split on "\r\n", the line ending the config builder writes.
            return File.ReadAllText(Configs.tempPath).Split("\r\n");
        }

        [Fact]
        public void ConnectConfigIsBuiltFromTheChosenServerConfig()
        {
            Settings.Default.protomode = true;
            Settings.Default.blockAds = false;
            Settings.Default.dns1 = "1.1.1.1";
            Settings.Default.dns2 = "8.8.8.8";
            Configs.upFile = @"C:\Temp\up.bat";
            Program.selectedServer = new Server
            {
                TCP = "client\r\ndevtun\r\nproto tcp-client\r\nup evil.bat\r\n--plugin hook.dll\r\n  down  x.bat\r\n\"up\" \"evil.bat\"\r\nscript-security 2\r\nverb 3",
                UDP = "client\r\nproto udp"
            };

            string[] lines = BuildConfig();

            Assert.Equal(new[] { "management 127.0.0.1 8888", "windows-driver ovpn-dco", "client", "dev tun", "proto tcp-client" }, lines.Take(5));
            Assert.DoesNotContain(lines, l => l.Contains("evil") || l.Contains("plugin") || l.Contains("down"));
            // The server's own script-security line and the builder's own one must end up as a
            // single line.
            Assert.Single(lines, "script-security 2");
            Assert.Contains("verb 3", lines);
            // The last four lines are fixed: the DNS pair, route-delay, and up with its
            // backslashes doubled.
            Assert.Equal(new[] { "dhcp-option DNS 1.1.1.1", "dhcp-option DNS 8.8.8.8", "route-delay 5", "up \"C:\\\\Temp\\\\up.bat\"" }, lines.Skip(lines.Length - 4));
        }

        [Fact]
        public void ConnectConfigDnsFollowsTheSettings()
        {
            Settings.Default.protomode = false;
            Configs.upFile = @"C:\Temp\up.bat";
            Program.selectedServer = new Server { UDP = "client" };

            Settings.Default.blockAds = true;
            Settings.Default.dns1 = "1.1.1.1";
            Settings.Default.dns2 = "8.8.8.8";
            string[] lines = BuildConfig();
            // blockAds replaces the configured DNS pair with its own.
            Assert.Equal(new[] { "dhcp-option DNS 94.140.14.14", "dhcp-option DNS 94.140.15.15" }, lines.Where(l => l.StartsWith("dhcp-option")));
            Assert.Contains("script-security 2", lines);

            Settings.Default.blockAds = false;
            Settings.Default.dns2 = "";
            // With blockAds off, both DNS settings must be set; with dns2 empty, no dhcp-option
            // line is written at all.
            Assert.DoesNotContain(BuildConfig(), l => l.StartsWith("dhcp-option"));
        }

        [Fact]
        public void ServerConfigPrefersTheChosenProtocolThenFallsBack()
        {
            // protomode picks TCP (true) or UDP (false). A null or empty choice falls to the other
            // protocol, then to File.
            Program.selectedServer = new Server { TCP = "tcp", UDP = "udp", File = "file" };
            Settings.Default.protomode = true;
            Assert.Equal("tcp", OVPNConnection.GetServerConfig());
            Settings.Default.protomode = false;
            Assert.Equal("udp", OVPNConnection.GetServerConfig());
            Program.selectedServer.UDP = null;
            Assert.Equal("tcp", OVPNConnection.GetServerConfig());
            Program.selectedServer.TCP = "";
            Assert.Equal("file", OVPNConnection.GetServerConfig());
        }

        [Fact]
        public void ServerListFoldsProtocolsOfOneAddressAndSortsCountriesByBestPing()
        {
            List<Server> servers = OVPNConnection.DeserializeServers(ServersJson);

            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4" }, servers.Select(s => s.IP));
            Server berlin = servers[0];
            // The first entry's ID is kept, and the protocol suffix is cut from the city name.
            Assert.Equal(("1", "Berlin", "tcp", "udp", null), (berlin.ID, berlin.City, berlin.TCP, berlin.UDP, berlin.File));
            Assert.Equal(("plain", null, null), (servers[1].File, servers[1].TCP, servers[1].UDP));

            // Germany sorts first with its best ping of 50, even though Berlin has 300: each
            // country ranks by its fastest server.
            servers[0].Ping = 300;
            servers[1].Ping = 100;
            servers[2].Ping = 50;
            Assert.Equal(new[] { "Germany", "Japan" }, OVPNConnection.SortByPing().Select(c => c.Key));
        }

        [Fact]
        public void LogIsReadAndExitClearsAllButTheUpFile()
        {
            // GetUninitializedObject skips the constructor, which needs a Dashboard_Page.
            var conn = (OVPNConnection)RuntimeHelpers.GetUninitializedObject(typeof(OVPNConnection));
            Configs.tempPath = Path.GetTempFileName();
            Configs.authFile = Path.GetTempFileName();
            Configs.logFile = Path.GetTempFileName();
            Configs.upFile = Path.GetTempFileName();
            File.WriteAllText(Configs.logFile, "Initialization Sequence Completed\n");

            Assert.Equal("Initialization Sequence Completed\n", conn.ViewLog());
            Configs.ClearAll();
            // After ClearAll the log reads as empty, while the up file survives.
            Assert.Equal("", conn.ViewLog());
            Assert.False(File.Exists(Configs.tempPath) || File.Exists(Configs.authFile));
            Assert.True(File.Exists(Configs.upFile));
            File.Delete(Configs.upFile);
        }

        [Fact]
        public void StatusEndsQuietlyWhenADisconnectInterruptsItsWait()
        {
            var conn = (OVPNConnection)RuntimeHelpers.GetUninitializedObject(typeof(OVPNConnection));
            // The pending interrupt makes Status's first blocking wait throw
            // ThreadInterruptedException; the test passes only if Status swallows it.
            Thread.CurrentThread.Interrupt();
            conn.Status();
        }
    }
}
