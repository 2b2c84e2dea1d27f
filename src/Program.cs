/*
 * Entry point with two modes. Normally it relaunches itself elevated when needed, enforces a
 * single instance with a named mutex, repairs a corrupt user config, starts a background driver
 * search and runs the WPF app. After the app returns, it stops the kill switch, threads, openvpn
 * and ping monitoring and clears configs. Started as "/service <name> <pid>", it instead runs the
 * tunnel service under that name, while a watcher thread removes the service once that parent
 * process exits, provided the parent is this same executable. Missing assemblies are loaded from
 * embedded manifest resources.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Configuration;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using TelleRen.Properties;
using TelleRen.TunnelDll;
using System;
using System.Collections.Generic;

namespace TelleRen
{
    internal class Program
    {
        /// <summary>
        /// Held for the whole GUI run; a second GUI instance fails the zero-wait check below and
        /// only shows an error.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "b73f6cddf7f0b3ffabbbf3e234774e2");
        public static string APP_NAME = Assembly.GetExecutingAssembly().GetName().Name;
        public static string LOGIN_PG = APP_NAME + " Login";
        // ReSharper disable once InconsistentNaming
        public static string EVENT_NM = APP_NAME + "Event";

        /// <summary>
        /// Filled by ValidateLogin from the users_expiry_date object.
        /// </summary>
        public static Dictionary<String, String> userinfo;
        public static String CurLoc = "";

        public static String CurIp = "";
        /// <summary>
        /// Set by ValidateLogin and read by OVPNConnection.GetServerConfig.
        /// </summary>
        public static Server selectedServer;

        [STAThread]
        public static void Main(string[] args)
        {
            // Every mode, the service mode included, needs administrator rights. Otherwise an
            // elevated copy is started with the runas verb and this one exits; declining the
            // prompt makes Process.Start throw, which is shown.
            if (!IsRunAsAdministrator())
            {
                ProcessStartInfo proc = new ProcessStartInfo(Process.GetCurrentProcess().MainModule?.FileName)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                try
                {
                    Process.Start(proc);
                }
                catch (Exception ex)
                {
                    new MsgBox("Error!", ex.Message + ex.StackTrace)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    }.ShowDialog();
                }
                Application.Current?.Shutdown();
                return;
            }

            // Service mode
            if (args.Length == 3 && args[0] == "/service")
            {
                var monitorThread = new Thread(() =>
                {
                    try
                    {
                        var currentProcess = Process.GetCurrentProcess();
                        // A non-numeric or unknown process ID ends in the general catch and shows
                        // a message box.
                        var parentProcess = Process.GetProcessById(int.Parse(args[2]));
                        // A parent running another executable ends the watcher, so this thread
                        // does not remove the service.
                        if (parentProcess.MainModule.FileName != currentProcess.MainModule.FileName)
                        {
                            return;
                        }

                        // The service is removed only after the parent has exited.
                        parentProcess.WaitForExit();
                        Tunnel.Service.Remove(args[1], false);
                    }
                    catch (ThreadInterruptedException)
                    {
                        // The tunnel service has returned and ended the wait: nothing is wrong.
                    }
                    catch (Exception ex)
                    {
                        new MsgBox("Error!", ex.Message + " \n" + ex.StackTrace)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        }.ShowDialog();
                    }
                });
                monitorThread.Start();

                // Blocks until the tunnel service ends; the interrupt then frees the watcher from
                // its wait.
                Tunnel.Service.Run(args[1]);
                monitorThread.Interrupt();
            }
            else
            {
                // A zero timeout means no waiting: false means another process holds the mutex.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    CheckSettings();
                    Console.WriteLine("First run " + Settings.Default.firstrun);
                    // Not awaited, so the UI starts while the driver search runs.
                    Task.Run(() => DriverCheck.search());
                    // Saved as false before the UI opens, so the value printed above is the only
                    // trace of a first run.
                    Settings.Default.firstrun = false;
                    Settings.Default.Save();

                    // Registered before App.Main so WPF can load embedded dependencies when it
                    // first needs them.
                    AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
                    try
                    {
                        App.Main();
                    }
                    catch (Exception e)
                    {
                        // After a crash, openvpn is killed and configs cleared; execution then
                        // goes on to the normal shutdown steps below.
                        OVPNConnection.KillBeforeStarting();
                        new MsgBox("Error!", e.Message)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        }.ShowDialog();
                        OVPNConnection.KillBeforeStarting();
                        Configs.ClearAll();
                        mutex.ReleaseMutex();
                    }

                    if (Settings.Default.killswitchActive)
                    {
                        Dashboard_Page.GetInstance(false).stopKillSwitch();
                    }

                    Utils.GetInstance().CloseThreads();

                    OVPNConnection.KillBeforeStarting();
                    Configs.ClearAll();

                    // Stop ping monitoring service
                    ServerMonitoringService.Instance.Stop();

                    mutex.ReleaseMutex();
                }
                else
                {
                    new MsgBox("Error!", "Only one instance of the app can be running at a given time!")
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    }.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Looks for a resource named "&lt;Name&gt;.dll", or "&lt;culture&gt;\&lt;Name&gt;.dll" for
        /// culture-specific assemblies; returns null when absent so normal loading failure follows.
        /// Example: "Newtonsoft.Json, Culture=neutral" maps to "Newtonsoft.Json.dll".
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";
            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture)) path = string.Format(@"{0}\{1}", assemblyName.CultureInfo, path);

            using (Stream stream = thisAssembly.GetManifestResourceStream(path))
            {
                if (stream == null) return null;

                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }

        private static bool IsRunAsAdministrator()
        {
            var wi = WindowsIdentity.GetCurrent();
            var wp = new WindowsPrincipal(wi);
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Opening the per-user config forces it to be parsed. If it is corrupt, the file named by
        /// the exception (or by its inner exception) is deleted so settings fall back to defaults;
        /// returns true only when a file was deleted.
        /// </summary>
        public static bool CheckSettings() // return true if we had to replace a bad config file
        {
            var haschanged = false;
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException ex)
            {
                string filename = string.Empty;

                if (!string.IsNullOrEmpty(ex.Filename))
                    filename = ex.Filename;
                else
                {
                    // fall back to the filename of the inner exception
                    if (ex.InnerException is ConfigurationErrorsException cee && !string.IsNullOrEmpty(cee.Filename))
                        filename = cee.Filename;
                }

                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    var fi = new FileInfo(filename);
                    using FileSystemWatcher fsw = new FileSystemWatcher(fi.Directory.FullName, fi.Name);
                    File.Delete(filename); // Settings will now auto fix themselves
                    haschanged = true;
                    if (File.Exists(filename))
                        fsw.WaitForChanged(WatcherChangeTypes.Deleted);
                }
            }
            return haschanged;
        }
    }
}
