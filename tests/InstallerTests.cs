using System.IO;
using System.Linq;
using Microsoft.Win32;
using NUnit.Framework;
using static GCUBridge.Tests.Tools;

namespace GCUBridge.Tests
{
    /// <summary>Install and uninstall through ProjectInstaller, run by the installutil stand-in in the service's folder.</summary>
    public class InstallerTests
    {
        private const string OldProduct = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B62409AB-421C-4004-BDFA-2CE25BDC9EFF}_is1";
        private const string Client = "GCU.UWPClient_0000000000000";
        // Mono's registry keeps key names in lower case; a folder in the original case lets GetSubKeyNames show the
        // name as Windows does.
        private const string OldProductFolder = "/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/{B62409AB-421C-4004-BDFA-2CE25BDC9EFF}_is1";
        private string LoopbackList => Path.Combine(Folder, "LoopbackExempt.txt");

        [TearDown]
        public void CleanUp()
        {
            Registry.LocalMachine.DeleteSubKeyTree(OldProduct, false);
            if (Directory.Exists(OldProductFolder)) Directory.Delete(OldProductFolder);
            File.Delete(LoopbackList);
        }

        [Test]
        public void InstallKillsTheAppsRunsTheOldUninstallerAndExemptsTheClient()
        {
            var apps = new[] { "GamingCenter", "ControlCenterTray" }.Select(app => Start(Path.Combine(Folder, app), "")).ToList();
            var uninstaller = Path.Combine(Path.GetTempPath(), "unins000");
            File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            Run("chmod", "+x " + uninstaller);
            using (var key = Registry.LocalMachine.CreateSubKey(OldProduct))
            {
                key.SetValue("UninstallString", uninstaller);
            }
            Directory.CreateDirectory(OldProductFolder);

            Assert.That(Run("mono", "installutil.exe GCUBridge.exe").Item1, Is.Zero);

            Assert.That(apps.All(app => app.WaitForExit(3000)), "the apps are killed");
            Assert.That(File.ReadAllText(uninstaller + ".args"), Is.EqualTo("/NORESTART /verysilent\n"));
            Assert.That(File.ReadAllLines(LoopbackList), Is.EqualTo(new[] { Client }));
        }

        [Test]
        public void UninstallRunsEachAppWithUAndRemovesTheExemption()
        {
            File.WriteAllLines(LoopbackList, new[] { "Other.App_1", Client });

            var (exitCode, output) = Run("mono", "installutil.exe /u GCUBridge.exe");

            Assert.That(exitCode, Is.Zero);
            foreach (var app in new[] { "MyControlCenter/GCUService", "GamingCenter", "ControlCenter", "GamingCenterTray", "ControlCenterTray" })
            {
                Assert.That(output, Does.Contain(Path.Combine(Folder, app) + " -u\n"));
            }
            Assert.That(File.ReadAllLines(LoopbackList), Is.EqualTo(new[] { "Other.App_1" }));
        }
    }
}
