using System.Linq;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Unknown means that no login has taken place yet.
	/// </summary>
	public enum LoginType
	{
		Unknown = 0,	// No connection has been made (this should not be possible in release)
		Password = 1,	// User logged in using Username and Password
		Ticket = 2,		// A ticket was received from header or has been recieved on a previous login
		Emergency = 3,	// The user logged in using an emergency/recovery password
		Standard = 4,	// Classic login with username and password, no workstation id
		StandardWithWorkstation = 5	// Classic login with username, password and workstation id
	}
}
