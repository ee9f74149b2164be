/*
 * Declares TicketQueryCallback, a parameterless delegate that returns a string.
 */
namespace Six.Renlefen.Client
{
	using System.Net.Sockets;

	public delegate string TicketQueryCallback();
}
