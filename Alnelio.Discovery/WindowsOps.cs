/*
 * Holds WMI namespace name strings and an enumeration of Windows domain roles, with no logic of
 * its own.
 */
using System;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Alnelio.Discovery
{
    public static class WmiNamespaces
    {
        public static String CIMv2 = "CIMv2";
        public static String StandardCimv2 = "StandardCimv2";
        public static String Default = "default";
        public static String Virtualization = "virtualization";
        /// <summary>
        /// The escaped backslash yields a single separator, so this names the v2 namespace nested
        /// under virtualization.
        /// </summary>
        public static String VirtualizationV2 = "virtualization\\v2";
        public static String MicrosoftIISv2 = "MicrosoftIISv2";
        public static String SqlServer = "Microsoft\\SqlServer";
        public static String SMS = "SMS";
    }
    /// <summary>
    /// Members take implicit values 0 through 5 in declared order, so reordering or inserting one
    /// changes every later number.
    /// </summary>
    enum WinDomainRoles
    {
        StandaloneWorkstation,
        MemberWorkstation,
        StandaloneServer,
        MemberServer,
        BackupDomainController,
        PrimaryDomainController
    }
}
