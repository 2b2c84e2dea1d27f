using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelleRen
{
    /// <summary>
    /// Re-pings every server of the list periodically and tells each finished round.
    /// </summary>
    public class ServerMonitoringService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
        private Timer timer;

        public static ServerMonitoringService Instance { get; } = new ServerMonitoringService();

        /// <summary>Raised after each round with the servers and their new pings.</summary>
        public event Action<List<Server>> PingCompleted;

        public void Start()
        {
            // The lock ensures that concurrent Start calls create one timer, and that Stop cannot
            // interleave with Start.
            lock (this)
            {
                if (timer == null)
                {
                    // The first round comes one Interval after Start, not at once. Rounds can
                    // overlap if one takes longer than 60 seconds.
                    timer = new Timer(_ => _ = RequestSimultaneousPing(), null, Interval, Interval);
                }
            }
        }

        public async Task RequestSimultaneousPing()
        {
            try
            {
                var servers = await OVPNConnection.SortByPingAsync();
                // Raised on a thread-pool thread, so handlers must marshal any UI work themselves.
                PingCompleted?.Invoke(servers);
            }
            catch (Exception e)
            {
                Console.WriteLine("Ping monitoring error: " + e.Message);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
