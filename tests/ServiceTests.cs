using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using MQTTService;
using NUnit.Framework;
using static GCUBridge.Tests.Tools;

namespace GCUBridge.Tests
{
    /// <summary>TimerService driven as the service manager drives it; it keeps MyControlCenter\GCUService running.</summary>
    public class ServiceTests
    {
        private class Service : TimerService
        {
            public Service() : base(1000 * 60) { }
            public void CallOnStart(int interval) => OnStart(new[] { interval.ToString() });
            public void CallOnStop() => OnStop();

            public void CallOnSessionChange(SessionChangeReason reason) => OnSessionChange((SessionChangeDescription)Activator.CreateInstance(
                typeof(SessionChangeDescription), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reason, 1 }, null));
        }

        private Service service;

        [SetUp]
        public void KillGCUService() => KillAll("GCUService");

        [TearDown]
        public void StopService()
        {
            service?.CallOnStop();
            service = null;
            KillAll("GCUService");
        }

        private int StartService(int interval)
        {
            service = new Service();
            service.CallOnStart(interval);
            Assert.That(WaitFor(() => Running("GCUService").Length == 1, 5), "GCUService is open");
            return Running("GCUService")[0];
        }

        [Test]
        public void StartOpensGCUServiceFromItsFolderAndTheWatcherReopensIt()
        {
            var id = StartService(1000 * 60);
            Assert.That(File.ReadAllText($"/proc/{id}/cmdline").Split('\0')[0], Is.EqualTo(Path.Combine(Folder, "MyControlCenter/GCUService")));
            KillAll("GCUService");
            Assert.That(WaitFor(() => Running("GCUService").Length == 1, 6), "the watcher reopens GCUService");
        }

        [Test]
        public void TimerRestartsTheBrokerWhenTwoGCUServicesRun()
        {
            StartService(1000);
            var log = Path.Combine(Folder, "GCUBridge.log");
            var logged = new FileInfo(log).Length;
            using (var second = Process.Start(Path.Combine(Folder, "MyControlCenter/GCUService")))
            {
                Assert.That(WaitFor(() => ReadFrom(log, logged).Contains("[MQtt Restart]"), 8));
            }
            Assert.That(Publish("GamingCenter", "Apps/State", "on", 0), Is.Zero, "the broker runs again");
        }

        private static string ReadFrom(string path, long offset)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Test]
        public void SetExitCommandFromUWPClientStopsReopening()
        {
            StartService(2000);
            Assert.That(Publish("GamingCenter", "Service/SetExitCommand", "exit", 1), Is.Zero);
            KillAll("GCUService");
            Assert.That(WaitFor(() => Running("GCUService").Length == 1, 6), "another client's command is not obeyed");

            Assert.That(Publish("UWPClient1", "Service/SetExitCommand", "exit", 1), Is.Zero);
            Thread.Sleep(3000); // a check already under way may still open it
            KillAll("GCUService");
            Assert.That(WaitFor(() => Running("GCUService").Length > 0, 5), Is.False, "GCUService stays closed");
        }

        [Test]
        public void LogonReopensGCUServiceAndEnablesTrayLogoffKillsIt()
        {
            var before = StartService(1000 * 60);
            var subscriber = Subscribe("Languages/Control", 2, 1, 10);
            service.CallOnSessionChange(SessionChangeReason.SessionLogon);
            Assert.That(subscriber.StandardOutput.ReadToEnd(), Is.EqualTo("2 {\"Data\":\"EnableTray\"}\n"));
            var after = Running("GCUService");
            Assert.That(after, Has.Length.EqualTo(1).And.No.Contains(before));

            service.CallOnSessionChange(SessionChangeReason.SessionLogoff);
            Assert.That(WaitFor(() => !Running("GCUService").Contains(after[0]), 3), "logoff kills GCUService");
        }

        [Test]
        public void StopClosesTheBrokerAndTheWatchdog()
        {
            StartService(2000);
            service.CallOnStop();
            service = null;
            Thread.Sleep(3000); // a check already under way may still open it
            Assert.That(Publish("GamingCenter", "Apps/State", "on", 0), Is.Not.Zero, "the broker is closed");
            KillAll("GCUService");
            Assert.That(WaitFor(() => Running("GCUService").Length > 0, 5), Is.False, "GCUService is not reopened");
        }
    }
}
