/*
 * One VPN server: TCP, UDP and File hold per-protocol configs, and Ping holds milliseconds or 6969
 * on failure.
 */
namespace TelleRen
{
    public class Server
    {
        public string ID { get; set; }
        public string Country { get; set; }
        public string Flag { get; set; }
        public string City { get; set; }
        public string IP { get; set; }
        public string File { get; set; }
        public string TCP { get; set; }
        public string UDP { get; set; }
        public int Ping { get; set; }
    }
}
