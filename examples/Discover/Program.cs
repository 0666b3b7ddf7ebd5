// Runs one job file through Alnelio.Discovery.Discover in an AppDomain of its own and prints the result.
// Usage: mono Discover.exe <discovery module's build folder> <job file>
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        var domain = AppDomain.CreateDomain("Discovery", null, new AppDomainSetup { ApplicationBase = Path.GetFullPath(args[0]) });
        var discover = (ICustomFormatter)domain.CreateInstanceAndUnwrap("Alnelio.Discovery", "Alnelio.Discovery.Discover");
        var resultFile = discover.Format(File.ReadAllText(args[1]), null, null);
        Console.WriteLine(File.ReadAllText(resultFile));
        File.Delete(resultFile);
    }
}
