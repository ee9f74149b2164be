/*
 * Proxy kinds SOCKS4, SOCKS4A, SOCKS5 and HTTP, numbered 0 to 3.
 */
namespace Six.Renlefen.Client
{
	public enum ProxyType
	{
		SOCKS4 = 0,
		SOCKS4A = 1,
		SOCKS5 = 2,
		HTTP = 3
	}
}
