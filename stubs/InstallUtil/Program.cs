// Stand-in for the installer host (.NET's InstallUtil): Mono's installutil passes no parameters and runs
// the hooks in another order, and Mono's Installer.Install runs none. For each [RunInstaller(true)] type
// it fills Context.Parameters from /KEY=VALUE and assemblypath, then runs Install, OnBeforeInstall and
// OnAfterInstall; with /u OnBeforeUninstall, Uninstall and OnAfterUninstall. Service registration needs
// Windows' service control manager and is not done here.
// Usage: mono InstallUtil.exe [/u] /KEY=VALUE… ASSEMBLY
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

static class Program
{
    static int Main(string[] args)
    {
        var assemblyPath = Path.GetFullPath(args.Last());
        var uninstall = args.Contains("/u");
        try
        {
            foreach (var type in Assembly.LoadFrom(assemblyPath).GetTypes().Where(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true))
            {
                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                foreach (var pair in args.Where(a => a.StartsWith("/") && a.Contains("=")).Select(a => a.Substring(1).Split(new[] { '=' }, 2)))
                    installer.Context.Parameters[pair[0]] = pair[1];
                installer.Context.Parameters["assemblypath"] = assemblyPath;

                var state = new Hashtable();
                Action<string> hook = name => type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
                if (uninstall)
                {
                    hook("OnBeforeUninstall");
                    installer.Uninstall(state);
                    hook("OnAfterUninstall");
                }
                else
                {
                    installer.Install(state);
                    hook("OnBeforeInstall");
                    hook("OnAfterInstall");
                }
                Console.WriteLine("{0} {1}ed", type.FullName, uninstall ? "uninstall" : "install");
            }
            return 0;
        }
        catch (Exception excp)
        {
            Console.WriteLine((excp as TargetInvocationException)?.InnerException.Message ?? excp.Message);
            return 1;
        }
    }
}
