using System;
using System.Text.RegularExpressions;

namespace Six.Renlefen.Client
{
    /// <summary>
    /// Settings to define a connections server endpoint
    /// </summary>
    public class RenlefenServerSettings
    {
        internal static string[] splitIpAndPort(string address)
        {
            // Group 1 is a bracketed host or a run without brackets or colons, and group 2 is the
            // trailing digits. "[::1]:5000" yields "[::1]" and "5000".
            var regex = new Regex(@"([\[].*[\]]|[^\[\]:]*):?([0-9]*)");

            var result = regex.Match(address);
            if (!result.Success)
                throw new Exception("Invalid address");

            // A missing host or port yields a one-element array, which ParseAddress rejects
            // through its length check.
            if (string.IsNullOrEmpty(result.Groups[1].Value) || string.IsNullOrEmpty(result.Groups[2].Value))
                return new string[] { "Fel" };
            return new string[] { result.Groups[1].Value, result.Groups[2].Value };
        }

        internal static RenlefenServerSettings ParseAddress(string address)
        {
            // Splits "service@host:port". More than one '@' is rejected.
            var ss = address.Split(@"@".ToCharArray());
            if (ss.Length > 2)
                throw new RenlefenExceptionInvalidParameter("Invalid address");
            string service;
            if (ss.Length == 2)
            {
                service = ss[0].Trim();
                // Checked after trimming, so up to 30 characters are accepted.
                if (service.Length > 30)
                    throw new RenlefenExceptionInvalidParameter("Service name too long");
                ss = splitIpAndPort(ss[1]);
            }
            else
            {
                ss = splitIpAndPort(address);
                service = "";
            }
            if (ss.Length != 2)
                throw new RenlefenExceptionInvalidParameter("Invalid address");
            // The port is digits only, but int.Parse still throws on values above int.MaxValue.
            return new RenlefenServerSettings() { Address = ss[0].Trim(), Port = int.Parse(ss[1].Trim()), Service = service };
        }

        /// <summary>
        /// Create a new instance
        /// </summary>
        public RenlefenServerSettings()
        {
        }

        /// <summary>
        /// Create a new instance and sets the Address and Port values by parsing a connection string.
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        public RenlefenServerSettings(string connectionString)
        {
            var ss = ParseAddress(connectionString);
            Service = ss.Service;
            Address = ss.Address;
            Port = ss.Port;
        }

        string _address;

        /// <summary>
        /// The db server address. [ip],[domain name] or localhost are valid.
        /// </summary>
        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                // Brackets are stripped only when both are present, so "[::1]" is stored as "::1".
                // A null value throws here.
                if (_address.StartsWith("[") && _address.EndsWith("]"))
                {
                    _address = _address.Substring(1, _address.Length - 2);
                }
            }
        }

        /// <summary>
        /// The db server port.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Name of the database service on the server to connect to
        /// </summary>
        public string Service { get; set; }
    }
}
