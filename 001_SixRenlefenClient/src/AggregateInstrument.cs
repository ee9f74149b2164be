/*
 * Holds fields keyed by integer, plus an update time and a string key.
 */
using System;
using System.Collections.Generic;

namespace Six.Renlefen.Client
{
	internal class AggregateInstrument
	{
		public DateTime UpdateTime;
		public Dictionary<int, Field> Fields;
		public string Key = null;
	}
}
