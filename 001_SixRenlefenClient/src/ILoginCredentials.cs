/*
 * Internal read-write login values: type, user name, password, workstation id, ticket.
 */
using System;

namespace Six.Renlefen.Client
{
	internal interface ILoginCredentials
	{
		LoginType Type { get; set; }
		string UserName { get; set; }
		string Password { get; set; }
		string WorkstationId { get; set; }
		string Ticket { get; set; }
	}
}
