/*
 * Runs one JSON job against a remote machine over WMI. The job is deserialized, and its address
 * and login fill the shared credential and the connection options. A scope is then connected to
 * the target's namespace. From there, either a registry key is read through StdRegProv into a
 * RegistryTree, or a WQL SELECT is run and each returned object is copied into a name-to-value
 * row.
 */
namespace Alnelio.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;

    internal class DiscoveryRunner : AlnelioDisposable
    {
        private DiscoveryCredential _credential = new DiscoveryCredential();

        private class Job
        {
            public int ID { get; set; }
            public string Address { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public bool UseLoginCredential { get; set; }
            public string Namespace { get; set; }
            public string Class { get; set; }
            public object Properties { get; set; }
            public string Registry { get; set; }
        }

        /// <summary>
        /// Runs one query or registry job and returns the path of its result file. A failure ends
        /// in a result with "Error" and the exception's message, never in a throw.
        /// </summary>
        public string Execute(string json)
        {
            var result = new Dictionary<string, object>();
            try
            {
                var job = Utility.Deserialize<Job>(json);
                result.Add("ID", job.ID);

                // The one credential object is overwritten field by field on every call. With
                // UseLoginCredential, the user name and password left from an earlier job stay on
                // it, but they are not put on the options.
                _credential.Address = job.Address;
                _credential.UseLoginCredential = job.UseLoginCredential;
                var options = new ConnectionOptions { Timeout = TimeSpan.FromSeconds(_credential.WmiConnectionTimeout) };
                if (!_credential.UseLoginCredential)
                {
                    _credential.UserName = job.UserName;
                    _credential.Password = Utility.GetSecurePassword(job.Password);
                    options.Username = _credential.UserName;
                    options.Password = _credential.PasswordClear;
                }

                // A registry job always connects to the default namespace, whatever Namespace
                // says. A query job uses Namespace, or CIMv2 when it is absent.
                var wmiNamespace = job.Registry != null ? WmiNamespaces.Default : job.Namespace ?? WmiNamespaces.CIMv2;
                var scope = new ManagementScope($@"\\{_credential.Address}\root\{wmiNamespace}", options);
                scope.Connect();

                var timeout = TimeSpan.FromSeconds(_credential.WmiCommandTimeout);
                if (job.Registry != null)
                {
                    var registry = new ManagementClass(scope, new ManagementPath("StdRegProv"), null);
                    result.Add("Result", new RegistryTree(registry, new InvokeMethodOptions(null, timeout), job.Registry));
                }
                else
                {
                    // With no property list, the query is SELECT * and each row takes every
                    // property the object reports. With a list such as Caption and Version, the
                    // query is SELECT Caption,Version FROM the class, and each row holds just
                    // those names in that order.
                    var properties = Utility.SafeStringArray(job.Properties);
                    var query = new ObjectQuery($"SELECT {(properties == null ? "*" : string.Join(",", properties))} FROM {job.Class}");
                    var rows = new List<object>();
                    using (var searcher = new ManagementObjectSearcher(scope, query, new EnumerationOptions { Timeout = timeout }))
                    {
                        foreach (ManagementBaseObject item in searcher.Get())
                        {
                            var row = new Dictionary<string, object>();
                            foreach (var name in properties ?? item.Properties.Cast<PropertyData>().Select(property => property.Name))
                            {
                                // A name listed twice makes Add throw, which turns the whole job
                                // into an Error result.
                                row.Add(name, item[name]);
                            }
                            rows.Add(row);
                        }
                    }
                    result.Add("Result", rows);
                }
            }
            catch (Exception excp)
            {
                // When deserializing fails, the result has no ID, only Error.
                result.Add("Error", excp.Message);
            }
            return Utility.Serialize(result, true);
        }

        protected override void DisposeManaged()
        {
            Utility.SafeDispose(_credential);
        }
        protected override void DisposeUnManaged()
        {
        }
    }
}
