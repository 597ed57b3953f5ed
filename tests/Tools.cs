using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;

namespace GCUBridge.Tests
{
    static class Tools
    {
        /// <summary>The service's folder, out/, where the tests are built too.</summary>
        public static string Folder => TestContext.CurrentContext.TestDirectory;

        public static Process Start(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Folder });
        }

        /// <summary>Runs a program to its end: its exit code and output.</summary>
        public static (int, string) Run(string file, string arguments)
        {
            using (var process = Start(file, arguments))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>mosquitto_sub for count messages at most seconds, printing "QoS payload" lines; give it time to subscribe.</summary>
        public static Process Subscribe(string filter, int qos, int count, int seconds = 6)
        {
            var subscriber = Start("mosquitto_sub", $"-h 127.0.0.1 -t \"{filter}\" -q {qos} -C {count} -W {seconds} -F \"%q %p\"");
            Thread.Sleep(700);
            return subscriber;
        }

        public static int Publish(string clientId, string topic, string message, int qos)
        {
            return Run("mosquitto_pub", $"-h 127.0.0.1 -i {clientId} -t {topic} -m \"{message}\" -q {qos}").Item1;
        }

        /// <summary>Ids of the live (not zombie) processes of that name.</summary>
        public static int[] Running(string name)
        {
            return Process.GetProcessesByName(name).Select(p => p.Id).Where(id =>
            {
                try { return File.ReadAllText($"/proc/{id}/stat").Split(')').Last().Trim()[0] != 'Z'; }
                catch (IOException) { return false; }
            }).ToArray();
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (condition()) return true;
            }
            return condition();
        }

        public static void KillAll(string name)
        {
            foreach (var id in Running(name))
            {
                try { Process.GetProcessById(id).Kill(); }
                catch (Exception) { } // already gone
            }
            WaitFor(() => Running(name).Length == 0, 5);
        }
    }
}
