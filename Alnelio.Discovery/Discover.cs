/*
 * Exposes discovery through ICustomFormatter. Format hands the format string to a new
 * DiscoveryRunner and returns its result, or returns an empty string when all three arguments are
 * null.
 */
namespace Alnelio.Discovery
{
    using System;

    public class Discover : CrossAppDomainObject, ICustomFormatter
    {
        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (format == null && arg == null && formatProvider == null)
                return string.Empty;
            
            DiscoveryRunner runner = new DiscoveryRunner();
            return runner.Execute(format);
        }
    }
}
