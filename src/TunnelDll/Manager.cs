using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace TelleRen.TunnelDll
{
    /// <summary>
    /// A client of OpenVPN's management interface: hands each state and byte count that OpenVPN
    /// reports on to the connection.
    /// </summary>
    public class Manager : IDisposable
    {
        private readonly TcpClient client;
        private readonly StreamWriter writer;
        private readonly OVPNConnection ovpn;
        private bool disposed;

        public Manager(string host, int port, string password, string configFile, string logFile, string openvpnPath, OVPNConnection ovpn)
        {
            this.ovpn = ovpn;
            client = new TcpClient(host, port);
            var stream = client.GetStream();
            // With AutoFlush each command reaches OpenVPN at once, and lines end in "\n" alone.
            writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            var lines = new StreamReader(stream);
            // A background thread, so it does not keep the process alive; it reads until OpenVPN
            // closes the socket.
            new Thread(() => Read(lines)) { IsBackground = true }.Start();
        }

        public void GetState()
        {
            // "state on" turns on notifications, and "state" then asks for the current state, so a
            // state reached before this call is still reported.
            writer.WriteLine("state on");
            writer.WriteLine("state");
        }

        public void ByteCount()
        {
            // Asks OpenVPN to report byte counts every second.
            writer.WriteLine("bytecount 1");
        }

        public bool IsDisposed()
        {
            return disposed;
        }

        public void Dispose()
        {
            disposed = true;
            client.Close();
        }

        private void Read(StreamReader lines)
        {
            try
            {
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    Handle(line);
                }
            }
            catch (Exception e)
            {
                // Dispose closes the socket, which makes ReadLine throw; that expected error is
                // not logged.
                if (!disposed)
                {
                    Console.WriteLine("Management read error: " + e.Message);
                }
            }
        }

        private void Handle(string line)
        {
            // A notified state is ">STATE:time,NAME,...", the answer to "state" is "time,NAME,...".
            if (line.StartsWith(">BYTECOUNT:"))
            {
                ovpn.setBytes(line.Substring(">BYTECOUNT:".Length));
                return;
            }
            if (line.StartsWith(">STATE:"))
            {
                line = line.Substring(">STATE:".Length);
            }
            string[] fields = line.Split(',');
            // Only lines whose first field is a number are states, so "123,CONNECTED,SUCCESS"
            // gives CONNECTED; "END" and other replies are ignored.
            if (fields.Length > 1 && long.TryParse(fields[0], out _))
            {
                ovpn.setstate(fields[1]);
            }
        }
    }
}
