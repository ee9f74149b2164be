/*
 * Response formats a request can accept; each is a distinct bit, so values combine.
 */
using System;

namespace Six.Renlefen.Client
{
	[FlagsAttribute]
	public enum AcceptFormat
	{
		Table = 1,
		Text = 2,
		Xml = 4,
		Json = 8
	}
}
