/*
 * Carries the proxy type, address, port, user name and password as settable properties.
 */
namespace Six.Renlefen.Client
{
	public class ProxySettings
	{
		public ProxyType Type { get; set; }
		public string Address { get; set; }
		public int Port { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}
}
