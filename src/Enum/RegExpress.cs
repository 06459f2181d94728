using System.Text.RegularExpressions;

namespace eStation.Common.Enum
{
    public static class RegExpress
    {
        /// <summary>
        /// A dotted IPv4 address
        /// </summary>
        public static readonly Regex RegexIP = new Regex(@"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$");
    }
}
