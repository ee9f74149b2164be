using System;

namespace Six.Renlefen.Client
{
	// Interface for classes defining sets of login parameters. If login requiews, different set of strategies.
	// will be tried until a login has succeeded.
	public interface ILoginStrategy
	{
		// Login credentias
		LoginCredentials Credentials { get; }

		// Max time to block when login/connect
		TimeSpan BlockTimeout { get; set; }
	}
}
