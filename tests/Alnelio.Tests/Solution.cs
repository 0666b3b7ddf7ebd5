using System;
using System.IO;

static class Solution
{
    /// <summary>The checkout's root: the first folder above the tests' build folder that holds Alnelio.slnx.</summary>
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    static string FindRoot(string folder)
    {
        return File.Exists(Path.Combine(folder, "Alnelio.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
}
