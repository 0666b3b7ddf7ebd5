/*
 * Tests that Utility's helpers give exact expected output: its serialization to a file matches
 * JavaScriptSerializer, SecureJson hides the password and trims long text, and SafeFormat falls
 * back on a bad format.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Alnelio.Discovery;
using Xunit;

public class UtilityTests
{
    [Fact]
    public void SerializeToFileWritesWhatTheSerializerWrites()
    {
        // Quotes, backslashes, nesting, an array and a null test that the file content matches the
        // serializer's own output.
        var obj = new Dictionary<string, object>
        {
            { "ID", 7 },
            { @"SOFTWARE\Microsoft\""IE""", 1 },
            { "Result", new List<object> { new Dictionary<string, object> { { "Name", "a\"b" }, { "Size", 1.5 }, { "Tags", new[] { "x", "y" } }, { "None", null } } } },
        };
        var file = Utility.Serialize(obj, true);
        Assert.Equal(new JavaScriptSerializer().Serialize(obj), File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public void SecureJsonMasksThePasswordAndCutsAt100UnlessFull()
    {
        // The 150-character note pushes the JSON past 100 characters, so the non-full form must be
        // cut.
        var job = "{\"ID\":3,\"Password\": \"s3cret\",\"Note\":\"" + new string('x', 150) + "\"}";
        var cut = Utility.SecureJson(job, false);
        Assert.Equal(100, cut.Length);
        // Both the password key and its value, with the space after the colon, become one marker.
        Assert.StartsWith("{\"ID\":3,\"<secret>\",", cut);
        Assert.DoesNotContain("s3cret", Utility.SecureJson(job, true));
        Assert.EndsWith("xx\"}", Utility.SecureJson(job, true));
    }

    [Fact]
    public void SafeFormatFallsBackOnABadFormat()
    {
        Assert.Equal("a-1", Utility.SafeFormat("a-{0}", 1));
        // The format refers to {1} but gets one argument, so it fails and the fallback shows the
        // format, " - ", then the argument and a space.
        Assert.Equal("{1} - a ", Utility.SafeFormat("{1}", "a"));
        Assert.Equal("{1} - No arguments", Utility.SafeFormat("{1}", null));
    }
}
