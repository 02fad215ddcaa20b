using System;
using System.Collections;
using System.Configuration.Install;

/// <summary>
/// Does the Windows installer's part for the custom actions: creates CustomActions, gives it the
/// installer parameters and calls the entry points of one job. Mono's installutil cannot do this:
/// it never sets Context and takes no parameters.
/// Usage: mono InstallerHost.exe install|rollback|uninstall [key=value ...]
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        string job = args.Length > 0 ? args[0] : "";
        if (job != "install" && job != "rollback" && job != "uninstall")
        {
            Console.Error.WriteLine("usage: InstallerHost.exe install|rollback|uninstall [key=value ...]");
            return 1;
        }

        var actions = new CustomActions();
        // Parameters are set directly: InstallContext's own parser lower-cases the values.
        actions.Context = new InstallContext(null, new string[0]);
        for (int i = 1; i < args.Length; i++)
        {
            int eq = args[i].IndexOf('=');
            if (eq <= 0)
            {
                Console.Error.WriteLine("not key=value: " + args[i]);
                return 1;
            }
            actions.Context.Parameters[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
        }

        try
        {
            var state = new Hashtable();
            if (job == "install") { actions.Install(state); actions.Commit(state); }
            else if (job == "rollback") { actions.Install(state); actions.Rollback(state); }
            else actions.Uninstall(null);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
        return 0;
    }
}
