using System;
using System.IO;

namespace TelleRen
{
    /// <summary>
    /// Makes sure that the ovpn-dco driver, which the OpenVPN config asks for, is installed.
    /// </summary>
    public static class DriverCheck
    {
        public static void search()
        {
            try
            {
                // sc answers 1060 for a service that does not exist.
                if (Utils.Run("sc", "query ovpn-dco") != 1060)
                {
                    return;
                }
                string inf = Path.Combine(Directory.GetCurrentDirectory(), "Resources", "ovpn-dco.inf");
                if (Utils.Run("pnputil", "/add-driver \"" + inf + "\" /install") != 0)
                {
                    Console.WriteLine("Could not install the ovpn-dco driver from " + inf);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Driver check error: " + e.Message);
            }
        }
    }
}
