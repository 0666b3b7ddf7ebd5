/*
 * Drives the Discover entry point as a host would. A separate AppDomain loads it from the test's
 * build folder, and WMI_HOSTS points machine lookups at the host files under stubs/Wmi/hosts. Run
 * passes a job to Format, reads the JSON file whose path comes back, and deletes that file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class DiscoverTests
{
    static readonly ICustomFormatter _discover;

    static DiscoverTests()
    {
        Environment.SetEnvironmentVariable("WMI_HOSTS", Path.Combine(Solution.Root, "stubs", "Wmi", "hosts"));
        var domain = AppDomain.CreateDomain("Discovery", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        _discover = (ICustomFormatter)domain.CreateInstanceAndUnwrap("Alnelio.Discovery", "Alnelio.Discovery.Discover");
    }

    static Dictionary<string, object> Run(string job)
    {
        var file = _discover.Format(job, null, null);
        // JavaScriptSerializer yields Dictionary for objects, ArrayList for arrays and int for
        // small numbers, hence the casts and int comparisons below.
        var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        File.Delete(file);
        return result;
    }

    [Fact]
    public void QueryJobGivesOnlyTheAskedProperties()
    {
        // The empty entry between the commas is dropped, so the row has exactly two columns.
        var result = Run(@"{""ID"":12,""Address"":""srv01"",""UserName"":""CORP\\scan"",""Password"":""s3cret"",""Namespace"":""CIMv2"",""Class"":""Win32_OperatingSystem"",""Properties"":""Caption, , Version""}");
        Assert.Equal(12, result["ID"]);
        var row = (Dictionary<string, object>)Assert.Single((ArrayList)result["Result"]);
        Assert.Equal(new[] { "Caption", "Version" }, row.Keys);
        Assert.Equal("10.0.17763", row["Version"]);
    }

    [Fact]
    public void RegistryJobGivesTheKeyTree()
    {
        var tree = (Dictionary<string, object>)Run(@"{""ID"":13,""Address"":""srv01"",""UseLoginCredential"":true,""Registry"":""SOFTWARE\\Microsoft\\Internet Explorer""}")["Result"];
        Assert.Equal("Internet Explorer", tree["Name"]);
        var values = (Dictionary<string, object>)tree["Values"];
        Assert.Equal("9.11.17763.0", values["Version"]);
        Assert.Equal(1, values["IntegratedBrowser"]);
        Assert.Equal(new ArrayList { "ie", "mshtml" }, values["Components"]);
        var key = (Dictionary<string, object>)Assert.Single((ArrayList)tree["Keys"]);
        Assert.Equal("Main", key["Name"]);
        Assert.Equal("about:blank", ((Dictionary<string, object>)key["Values"])["Start Page"]);
    }

    [Fact]
    public void FailuresEndInAnErrorResult()
    {
        Assert.Equal("Access is denied.", Run(@"{""ID"":14,""Address"":""srv01"",""UserName"":""CORP\\scan"",""Password"":""wrong"",""Class"":""Win32_OperatingSystem""}")["Error"]);
        // A missing key makes StdRegProv return 2, and the resulting Win32Exception lands in
        // Error.
        Assert.True(Run(@"{""ID"":15,""Address"":""srv01"",""UseLoginCredential"":true,""Registry"":""SOFTWARE\\None""}").ContainsKey("Error"));
    }

    [Fact]
    public void AllNullArgumentsGiveEmpty()
    {
        // A null job gives an empty string, not a file path.
        Assert.Equal("", _discover.Format(null, null, null));
    }
}
