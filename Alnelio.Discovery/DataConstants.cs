/*
 * Holds shared string names as public static fields that are neither const nor readonly, so they
 * can be reassigned at run time.
 */
namespace Alnelio.Discovery
{
    using System;

    internal static class DataConstants
    {
        public static string CFMXRoot = "CFMXRoot";
        public static string DataLocation = "DataLocation";
        public static string InternetExplorer = "Internet Explorer";
        public static string Location = "Location";
        public static string Version = "Version";
    }
}
