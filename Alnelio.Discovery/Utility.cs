/*
 * Collects static helpers for the discovery code: disposing and formatting without throwing,
 * building multi-level exception text, JSON handling through JavaScriptSerializer, turning values
 * into string arrays or SecureStrings, and preparing message text for UDP debug logging. Serialize
 * either returns a JSON string or, when toFile is set, streams nested dictionaries and lists
 * through the recursive SerializeObject into a temp file and returns that file's path. MessageID,
 * SecureJson and SecureJsonFile do nothing unless ConfigurationFactory settings enable them, and
 * they swallow any exception, returning an empty string or null. The only shared state is the
 * truncation length, the ID regex and the type-name table, and none of them is changed after
 * initialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
namespace Alnelio.Discovery
{
    internal static class Utility
    {
        /// <summary>
        /// Maximum number of characters SecureJson keeps when asked for the short form.
        /// </summary>
        static int _jsonLogLen = 100;
        /// <summary>
        /// Matches "ID": followed by digits and a comma, with group 1 holding the digits that
        /// MessageID reads; for {"ID":42,"Name":"x"} the result is "42".
        /// </summary>
        static Regex _idregx = new Regex("\"ID\":(\\d+)+\\,.*");

        /// <summary>
        /// Disposes only non-null objects, and any exception from Dispose is swallowed so cleanup
        /// paths never throw.
        /// </summary>
        public static void SafeDispose(IDisposable dispose)
        {
            try
            {
                if (dispose != null)
                {
                    dispose.Dispose();
                }
            }
            catch
            {
                // Don't care...
            }
        }

        /// <summary>
        /// The first line is the outermost exception message in brackets, left as is when it
        /// already starts with '[', followed by the formatted message. After it comes one
        /// Exception/Stack Trace pair for each level of the InnerException chain, starting at two
        /// tabs and indented one more tab per level.
        /// </summary>
        public static string ExceptionMessage(Exception excp, string message, params object[] args)
        {
            StringBuilder builder = new StringBuilder();
            if (excp != null && !String.IsNullOrWhiteSpace(excp.Message))
            {
                // Indexing at 0 is safe because empty and whitespace-only messages were excluded
                // just above.
                if (excp.Message[0] == '[')
                {
                    builder.Append(excp.Message.Trim());
                }
                else
                {
                    builder.AppendFormat("[{0}]", excp.Message.Trim());
                }
            }
            builder.Append(SafeFormat(message, args));
            builder.AppendLine();

            int level = 2;
            while (excp != null)
            {
                string tabs = String.Empty.PadLeft(level, '\t');
                builder.AppendFormat("{0}Exception: {1}\r\n", tabs, excp.Message);
                // Replacing each line break with a break plus the tabs keeps every stack frame
                // aligned under its exception, and a null StackTrace, as on an exception that was
                // never thrown, becomes empty.
                builder.AppendFormat("{0}Stack Trace: {1}\r\n", tabs, (excp.StackTrace ?? String.Empty).Replace("\r\n", SafeFormat("\r\n{0}", tabs)));
                excp = excp.InnerException;
                level += 1;
            }
            builder.AppendLine();

            return builder.ToString();
        }

        /// <summary>
        /// If String.Format throws, for example on "{1}" with one argument or on a null message,
        /// the fallback returns the raw message, " - ", and then each argument followed by a space,
        /// or "No arguments" when args is null.
        /// </summary>
        public static string SafeFormat(string message, params object[] args)
        {
            try
            {
                return String.Format(message, args);
            }
            catch
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("{0} - ", message);
                if (args == null)
                {
                    builder.Append("No arguments");
                }
                else
                {
                    foreach (var arg in args)
                    {
                        builder.AppendFormat("{0} ", arg);
                    }
                }

                return builder.ToString();
            }
        }

        public static object DeserializeObject(string input)
        {
            return GetDefaultSerializer().DeserializeObject(input);
        }

        public static T Deserialize<T>(string input)
        {
            return GetDefaultSerializer().Deserialize<T>(input);
        }

        /// <summary>
        /// Creates a new serializer on every call, with MaxJsonLength raised to Int32.MaxValue so
        /// that large payloads are not rejected by the default limit.
        /// </summary>
        static JavaScriptSerializer GetDefaultSerializer()
        {
            return new JavaScriptSerializer()
            {
                MaxJsonLength = Int32.MaxValue
            };
        }

        /// <summary>
        /// Yields the elements of list-like objects for SerializeObject, checking from the most
        /// specific type down to IList; any other object yields nothing.
        /// </summary>
        static IEnumerable<object> ObjectIterator(object obj)
        {
            if (obj is List<object>)
            {
                foreach (var element in obj as List<object>)
                {
                    yield return element;
                }
            }
            else if (obj is ArrayList)
            {
                foreach (var element in obj as ArrayList)
                {
                    yield return element;
                }
            }
            else if (obj is String[])
            {
                foreach (var element in obj as String[])
                {
                    yield return element;
                }
            }
            else if (obj is IList)
            {
                foreach (var element in obj as IList)
                {
                    yield return element;
                }
            }
        }

        /// <summary>
        /// Writes obj as JSON directly to the stream, recursing into nested values so the whole
        /// result is never held in memory as one string. Dictionary&lt;string, object&gt; becomes
        /// an object with serialized keys, list-like values become arrays, RegistryTree writes
        /// itself, and everything else, null included, goes through ser.Serialize.
        /// </summary>
        internal static void SerializeObject(JavaScriptSerializer ser, System.IO.StreamWriter output, object obj)
        {
            if (obj is Dictionary<string, object>)
            {
                var dictionary = obj as Dictionary<string, object>;
                output.Write("{");
                // Despite its name, this flag becomes true after the first entry, and from then on
                // a comma is written before each key.
                var first = false;
                foreach (var key in dictionary.Keys)
                {
                    if (first)
                    {
                        output.Write(",");
                    }
                    else
                    {
                        first = true;
                    }

                    output.Write("{0}:", ser.Serialize(key));
                    SerializeObject(ser, output, dictionary[key]);
                }
                output.Write("}");
            }
            else if (obj is List<object>
                || obj is ArrayList
                || obj is String[]
                || obj is IList)
            {
                output.Write("[");
                var first = false;
                foreach (var element in ObjectIterator(obj))
                {
                    if (first)
                    {
                        output.Write(",");
                    }
                    else
                    {
                        first = true;
                    }
                    SerializeObject(ser, output, element);
                }
                output.Write("]");
            }
            else if (obj is RegistryTree)
            {
                (obj as RegistryTree).Serialize(ser, output);
            }
            else if (obj != null)
            {
                string objectType = obj.GetType().Name.ToLower();
                if (_knownTypes.Contains(objectType))
                {
                    output.Write(ser.Serialize(obj));
                }
                else
                {
                    output.Write(ser.Serialize(obj));
                }
            }
            else
            {
                output.Write(ser.Serialize(obj));
            }
        }

        public static string Serialize(object obj, bool toFile)
        {
            var ser = GetDefaultSerializer();
            if (toFile)
            {
                // The path is the temp folder, a new GUID and a .d42 extension. Because
                // GetTempPath ends with a separator, plain concatenation forms the path, and the
                // file is left in place for the caller to read.
                var outputLoc = String.Format("{0}{1}.d42", System.IO.Path.GetTempPath(), Guid.NewGuid());
                using (var stream = new System.IO.StreamWriter(outputLoc))
                {
                    Utility.SerializeObject(ser, stream, obj);
                }
                return outputLoc;
            }
            else
            {
                return ser.Serialize(obj);
            }
        }

        /// <summary>
        /// An ArrayList is converted to strings element by element. A non-string element or a null
        /// obj throws, which is caught and returns null. Any other object is converted with
        /// ToString, split on commas, stripped of blank entries and trimmed, so "a, b,, ,c" gives
        /// ["a","b","c"].
        /// </summary>
        public static string[] SafeStringArray(object obj)
        {
            try
            {
                if (obj is ArrayList)
                {
                    return (obj as ArrayList).ToArray(typeof(String)) as String[];
                }
                else
                {
                    String[] arr = obj.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    return arr.Where(prop => !String.IsNullOrWhiteSpace(prop)).Select(prop => prop.Trim()).ToArray();
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Copies each character into a new SecureString, and password must not be null. The
        /// returned instance is not made read-only.
        /// </summary>
        public static SecureString GetSecurePassword(string password)
        {
            SecureString sec = new SecureString();
            foreach (var c in password)
            {
                sec.AppendChar(c);
            }
            return sec;
        }

        /// <summary>
        /// Returns the message ID digits only when a debug UDP port is configured, and an empty
        /// string otherwise. A text with no matching ID gives a warning string instead, while a
        /// null text throws inside the try and also yields an empty string.
        /// </summary>
        public static string MessageID(this string text)
        {
            string idstr = "";
            try
            {
                if (ConfigurationFactory.DebugUdpPort > 0)
                {
                    // Extract message ID
                    Match mtch = _idregx.Match(text);
                    // This pattern has one capture group, so a successful match always has two
                    // groups.
                    if (mtch.Success && mtch.Groups.Count == 2)
                    {
                        idstr = mtch.Groups[1].Value;
                    }
                    else
                    {
                        idstr = "[WARNING] no message id";
                    }
                }
            }
            catch { }
            return idstr;
        }

        /// <summary>
        /// Only when UdpLogResults is set, reads the whole file and passes it through SecureJson
        /// with full length. A missing or unreadable file, or the setting being off, returns null,
        /// and SecureJson itself also needs a debug UDP port.
        /// </summary>
        public static string SecureJsonFile(this string fileName)
        {
            try
            {
                if (ConfigurationFactory.UdpLogResults)
                {
                    using (var inStream = new System.IO.StreamReader(fileName))
                    {
                        return SecureJson(inStream.ReadToEnd(), true);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Masks every "Password" key/value pair, case-insensitively and allowing one space around
        /// the colon. It then returns the text whole if it fits in _jsonLogLen or full is true, and
        /// otherwise its first _jsonLogLen characters. When debug UDP is off, or text is null and
        /// the regex throws, it returns null.
        /// </summary>
        public static string SecureJson(this string text, bool full)
        {
            try
            {
                if (ConfigurationFactory.DebugUdpPort > 0)
                {
                    // Secure password
                    Regex regx = new Regex("\"Password\"\\s?:\\s?\"[^\"]*\"", RegexOptions.IgnoreCase);
                    if (regx.IsMatch(text))
                    {
                        // The whole pair is replaced, so {"User":"a","Password":"x"} becomes
                        // {"User":"a","<secret>"} and the key name disappears too.
                        text = regx.Replace(text, "\"<secret>\"");
                    }

                    if (String.IsNullOrWhiteSpace(text))
                    {
                        return "Empty/null";
                    }
                    else if (text.Length <= _jsonLogLen)
                    {
                        return text;
                    }
                    else if (!full)
                    {
                        return text.Substring(0, _jsonLogLen);
                    }
                    else
                    {
                        return text;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Lower-case type names, compared against obj.GetType().Name in SerializeObject.
        /// </summary>
        static string[] _knownTypes = new string[] {
            "string",
            "int",
            "uint",
            "bool",
            "int32",
            "boolean",
            "uint16",
            "uint32",
            "uint64"
        };
    }
}
