using System;

namespace Six.Renlefen.Client
{
	public class LoginCredentials : ILoginCredentials
	{
		public LoginType Type { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string WorkstationId { get; set; }
		public string Ticket { get; set; }
	}

	public abstract class LoginStrategyBase : ILoginStrategy
	{
		protected LoginStrategyBase()
		{
			BlockTimeout = TimeSpan.FromSeconds(10);
		}

		public TimeSpan BlockTimeout { get; set; }
		public abstract LoginCredentials Credentials { get; }
	}

	/// <summary>
	/// LoginStrategy is used when calling Login for local authentication
	/// It makes a ClassicLogin
	/// </summary>
	public class ClassicLogin : LoginStrategyBase
	{
		public ClassicLogin(string username, string password, string workstationId)
		{
			// A null workstation id selects plain Standard login; any other value, empty included,
			// selects StandardWithWorkstation.
			Credentials = new LoginCredentials
			{
				Type = (workstationId == null) ? LoginType.Standard : LoginType.StandardWithWorkstation,
				UserName = username,
				WorkstationId = workstationId,
				Password = password
			};
		}

		public ClassicLogin(string username, string password) : this(username, password, null)
		{
		}

		public override LoginCredentials Credentials
		{
			get;
		}
	}

	/// <summary>
	/// LoginStrategy is used when calling Login for local authentication
	/// Ticket authentication is used, meaning the actual password is not stored inside the gateway.
	/// </summary>
	public class TicketQueryLogin : LoginStrategyBase
	{
		private readonly string m_workStationId;
		private readonly TicketQueryCallback m_queryCallback;

		public TicketQueryLogin(TicketQueryCallback queryCallback, string workStationId)
		{
			m_workStationId = workStationId;
			m_queryCallback = queryCallback;
		}

		/// <summary>
		/// Each read calls the callback anew, so every login gets a fresh ticket.
		/// </summary>
		public override LoginCredentials Credentials
		{
			get
			{
				return new LoginCredentials
				{
					Type = LoginType.Ticket,
					WorkstationId = m_workStationId,
					Ticket = GetTicket()
				};
			}
		}

		private string GetTicket()
		{
			string ticket;

			try
			{
				ticket = m_queryCallback();

				// An empty ticket is sent as "na" and a throwing callback as "error", so login is
				// still tried and the server rejects it.
				if (string.IsNullOrEmpty(ticket))
				{
					ticket = "na";
				}
			}
			catch (Exception)
			{
				ticket = "error";
			}

			return ticket;
		}
	}
}
