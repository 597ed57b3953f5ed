// Stand-in for installutil's part: Mono's installutil raises only the top-level installer's events, never those of
// the installers it holds, and its ServiceInstaller.Install throws NotImplementedException.
// "installutil.exe [/u] ASSEMBLY" creates each [RunInstaller(true)] installer of the assembly and, for each installer
// it holds, raises BeforeInstall then AfterInstall (with /u BeforeUninstall then AfterUninstall).
// It registers nothing with a service manager: there is none.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class Program
{
    static void Main(string[] args)
    {
        var steps = args.Contains("/u") ? new[] { "OnBeforeUninstall", "OnAfterUninstall" } : new[] { "OnBeforeInstall", "OnAfterInstall" };
        foreach (var type in Assembly.LoadFrom(args.Last()).GetTypes())
        {
            if (type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller != true)
            {
                continue;
            }
            var installer = (Installer)Activator.CreateInstance(type);
            foreach (Installer nested in installer.Installers)
            {
                var savedState = new Hashtable();
                foreach (var step in steps)
                {
                    typeof(Installer).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(nested, new object[] { savedState });
                }
            }
        }
    }
}
