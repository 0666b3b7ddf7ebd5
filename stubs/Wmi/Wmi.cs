// Stand-in for WMI (System.Management) and the Windows machines it reaches, for builds off Windows,
// where Mono's System.Management only throws NotImplementedException. A target Address is the file
// $WMI_HOSTS/<Address>.json: {"UserName","Password","Namespaces":{ns:{class:[instance…]}},"Registry":{…}};
// in Registry an object is a subkey, a string a REG_SZ, a number a REG_DWORD, an array a REG_MULTI_SZ.
// Only the members that DiscoveryRunner and RegistryTree call are here.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Web.Script.Serialization;

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementScope
    {
        private readonly string _path;
        private readonly ConnectionOptions _options;

        public ManagementScope(string path, ConnectionOptions options)
        {
            _path = path;
            _options = options;
        }

        internal Dictionary<string, object> Host { get; private set; }
        internal string Namespace { get; private set; }

        public void Connect()
        {
            // \\Address\root\Namespace
            var parts = _path.TrimStart('\\').Split(new[] { '\\' }, 3);
            var file = Path.Combine(Environment.GetEnvironmentVariable("WMI_HOSTS") ?? "", parts[0] + ".json");
            if (!File.Exists(file))
                throw new COMException("The RPC server is unavailable.");
            var host = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            if (_options.Username != null && (!string.Equals(_options.Username, host["UserName"] as string, StringComparison.OrdinalIgnoreCase) || _options.Password != host["Password"] as string))
                throw new UnauthorizedAccessException("Access is denied.");
            if (parts.Length < 3 || !parts[1].Equals("root", StringComparison.OrdinalIgnoreCase)
                || !parts[2].Equals("default", StringComparison.OrdinalIgnoreCase) && Find(host["Namespaces"], parts[2]) == null)
                throw new Exception("Invalid namespace");
            Host = host;
            Namespace = parts[2];
        }

        internal static object Find(object map, string name)
        {
            var dictionary = map as Dictionary<string, object>;
            var key = dictionary?.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
            return key == null ? null : dictionary[key];
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryText)
        {
            QueryString = queryText;
        }

        public string QueryString { get; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
        /// <summary>
        /// The timeout is dropped here, unlike System.Management, where it bounds each method call.
        /// </summary>
        public InvokeMethodOptions(object context, TimeSpan timeout)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
        }
    }

    public class PropertyData
    {
        public string Name { get; internal set; }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            foreach (var property in properties)
                _properties[property.Key] = property.Value;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value))
                    throw new Exception("Not found");
                return value;
            }
            set { _properties[propertyName] = value; }
        }

        public ICollection Properties
        {
            get { return _properties.Keys.Select(name => new PropertyData { Name = name }).ToList(); }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            _scope = scope;
            _query = query;
        }

        public IEnumerable Get()
        {
            // Only the class name after FROM is read. The select list and any WHERE clause are
            // ignored, so every property of every instance comes back, unlike WMI, which returns
            // just the selected properties of matching instances.
            var words = _query.QueryString.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var className = words.SkipWhile(w => !w.Equals("FROM", StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(1);
            var instances = ManagementScope.Find(ManagementScope.Find(_scope.Host["Namespaces"], _scope.Namespace), className) as ArrayList;
            if (instances == null)
                throw new Exception("Invalid class");
            return instances.Cast<Dictionary<string, object>>().Select(i => new ManagementBaseObject(i)).ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass
    {
        private readonly ManagementScope _scope;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            _scope = scope;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Gives an empty object for any method name, unlike System.Management, which returns
            // the method's declared in-parameters.
            return new ManagementBaseObject(new Dictionary<string, object>());
        }

        /// <summary>StdRegProv's methods on HKEY_LOCAL_MACHINE, answered from the host's Registry tree.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // hDefKey is never read, so every hive answers from the same Registry tree, unlike
            // StdRegProv. The class path is ignored as well, so any class answers as StdRegProv.
            object node = _scope.Host.ContainsKey("Registry") ? _scope.Host["Registry"] : null;
            foreach (var name in ((string)inParameters["sSubKeyName"]).Split('\\'))
                node = ManagementScope.Find(node, name);
            var key = node as Dictionary<string, object>;
            var result = new Dictionary<string, object> { { "ReturnValue", (uint)(key == null ? 2 : 0) } };
            if (key == null)
                return new ManagementBaseObject(result);

            var values = key.Where(entry => !(entry.Value is Dictionary<string, object>)).ToList();
            switch (methodName)
            {
                case "EnumKey":
                    result["sNames"] = key.Where(entry => entry.Value is Dictionary<string, object>).Select(entry => entry.Key).ToArray();
                    break;
                case "EnumValues":
                    result["sNames"] = values.Select(entry => entry.Key).ToArray();
                    result["Types"] = values.Select(entry => entry.Value is string ? 1 : entry.Value is ArrayList ? 7 : 4).ToArray();
                    break;
                default:
                    var value = ManagementScope.Find(key, (string)inParameters["sValueName"]);
                    if (value == null)
                        result["ReturnValue"] = 2u;
                    else if (methodName == "GetDWORDValue")
                        result["uValue"] = Convert.ToUInt32(value);
                    else if (methodName == "GetMultiStringValue")
                        result["sValue"] = ((ArrayList)value).Cast<string>().ToArray();
                    else
                        result["sValue"] = value;
                    break;
            }
            return new ManagementBaseObject(result);
        }
    }
}
