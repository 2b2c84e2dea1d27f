using System.IO;
using System.Runtime.InteropServices;

namespace TelleRen.TunnelDll
{
    public class Tunnel
    {
        /// <summary>
        /// The WireGuard tunnel service of WireGuard's embeddable tunnel.dll, which lies in
        /// Resources\ beside the program (see README.md).
        /// </summary>
        public static class Service
        {
            [DllImport("Resources\\tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
            private static extern bool WireGuardTunnelService([MarshalAs(UnmanagedType.LPWStr)] string configFile);

            public static bool Run(string configFile)
            {
                return WireGuardTunnelService(configFile);
            }

            public static void Remove(string configFile, bool ephemeral)
            {
                // The service is named after the config file without its extension: ...\wg0.conf
                // gives WireGuardTunnel$wg0.
                string serviceName = "WireGuardTunnel$" + Path.GetFileNameWithoutExtension(configFile);
                // The service is stopped first, because Windows only marks a running service for
                // deletion.
                Utils.Run("sc", "stop \"" + serviceName + "\"");
                Utils.Run("sc", "delete \"" + serviceName + "\"");
                if (ephemeral)
                {
                    // The config file is deleted only when ephemeral, and only after its service
                    // is gone.
                    File.Delete(configFile);
                }
            }
        }
    }
}
