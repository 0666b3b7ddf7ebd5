/*
 * Builds a tree of one registry key under HKEY_LOCAL_MACHINE by calling StdRegProv through WMI.
 * The constructor lists the key's values and reads the string, DWORD and multi-string ones. It
 * then builds one child tree per subkey by recursing on the joined path. Every call goes through
 * Invoke, which throws on a nonzero return code, so one failing key anywhere below aborts the
 * whole tree.
 */
namespace Alnelio.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Management;
    using System.Web.Script.Serialization;

    /// <summary>
    /// A HKEY_LOCAL_MACHINE key read through WMI's StdRegProv with its values and all keys below it.
    /// </summary>
    internal class RegistryTree
    {
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;
        private const int REG_SZ = 1;
        private const int REG_DWORD = 4;
        private const int REG_MULTI_SZ = 7;

        public RegistryTree(ManagementClass registry, InvokeMethodOptions options, string key)
        {
            // Keeps the last path segment: "SOFTWARE\Vendor\App" gives "App". A key with no
            // backslash is kept whole, since -1 + 1 is 0.
            Name = key.Substring(key.LastIndexOf('\\') + 1);

            var values = Invoke(registry, options, "EnumValues", key, null);
            var names = values["sNames"] as string[] ?? new string[0];
            var types = values["Types"] as int[];
            for (int i = 0; i < names.Length; i++)
            {
                // Types and names are parallel arrays. Values of any other type, such as binary or
                // expandable strings, are skipped.
                switch (types[i])
                {
                    case REG_SZ:
                        Values.Add(names[i], Invoke(registry, options, "GetStringValue", key, names[i])["sValue"]);
                        break;
                    case REG_DWORD:
                        Values.Add(names[i], Invoke(registry, options, "GetDWORDValue", key, names[i])["uValue"]);
                        break;
                    case REG_MULTI_SZ:
                        Values.Add(names[i], Invoke(registry, options, "GetMultiStringValue", key, names[i])["sValue"]);
                        break;
                }
            }

            foreach (var subKey in Invoke(registry, options, "EnumKey", key, null)["sNames"] as string[] ?? new string[0])
            {
                Keys.Add(new RegistryTree(registry, options, $"{key}\\{subKey}"));
            }
        }

        public string Name { get; }
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        public List<RegistryTree> Keys { get; } = new List<RegistryTree>();

        private static ManagementBaseObject Invoke(ManagementClass registry, InvokeMethodOptions options, string method, string key, string value)
        {
            var inParams = registry.GetMethodParameters(method);
            inParams["hDefKey"] = HKEY_LOCAL_MACHINE;
            inParams["sSubKeyName"] = key;
            if (value != null)
            {
                inParams["sValueName"] = value;
            }
            var outParams = registry.InvokeMethod(method, inParams, options);
            var returnValue = Convert.ToInt32(outParams["ReturnValue"]);
            // StdRegProv reports failure in ReturnValue rather than by throwing. Win32Exception
            // maps the code to the system message, e.g. 2 for a key that does not exist.
            if (returnValue != 0)
            {
                throw new Win32Exception(returnValue);
            }
            return outParams;
        }

        public void Serialize(JavaScriptSerializer ser, StreamWriter output)
        {
            // The doubled braces are escapes in the format string, so the output starts with a
            // single brace; the closing brace is written after Keys.
            output.Write("{{\"Name\":{0},\"Values\":{1},\"Keys\":", ser.Serialize(Name), ser.Serialize(Values));
            Utility.SerializeObject(ser, output, Keys);
            output.Write("}");
        }
    }
}
