/*
 * Internal bit flags; SINGLE is 192, SOM and EOM together (128 + 64).
 */
using System;

namespace Six.Renlefen.Client
{
	[FlagsAttribute]
	internal enum ProtocolFlag
	{
		SOM = 128,
		EOM = 64,
		SINGLE = 192
	}
}
