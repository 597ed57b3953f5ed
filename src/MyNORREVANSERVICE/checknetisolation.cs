using System;
using System.Configuration;
using System.Diagnostics;

namespace MyNORREVANSERVICE
{
    /// <summary>
    /// Exempts the UWP client from the loopback isolation, so that it reaches the service's MQTT broker.
    /// </summary>
    public static class checknetisolation
    {
        // Read from GCUBridge.exe.config, also when installutil loads the service.
        private static string PackageFamilyName => ConfigurationManager.OpenExeConfiguration(typeof(checknetisolation).Assembly.Location)
            .AppSettings.Settings["UWPClientPackageFamilyName"].Value;

        public static void Check()
        {
            try
            {
                var packageFamilyName = PackageFamilyName;
                if (!LoopbackExempt("-s").Contains(packageFamilyName))
                {
                    LoopbackExempt("-a -n=" + packageFamilyName);
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Service1Installer checknetisolation", ex.ToString());
            }
        }

        public static void Remove()
        {
            LoopbackExempt("-d -n=" + PackageFamilyName);
        }

        private static string LoopbackExempt(string arguments)
        {
            var startInfo = new ProcessStartInfo("CheckNetIsolation.exe", "LoopbackExempt " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
