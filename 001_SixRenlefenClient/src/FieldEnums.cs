/*
 * FieldFlags holds combinable power-of-two field attributes; FieldType codes, with gaps, pick
 * column types in SnapshotRequester's table.
 */
using System;

namespace Six.Renlefen.Client
{
	[FlagsAttribute]
	public enum FieldFlags : int
	{
		Hidden = 1,
		Key = 2,
		Sort = 4,
		SortRev = 8,
		Updateable = 16,
		NoNull = 32,
		NoBland = 64,
		UpdateOnly = 128
	}

	public enum FieldType
	{
		Bool = 0,
		Int32 = 4,
		Int64 = 5,
		Double = 6,
		String = 7,
		Timestamp = 8,
		Link = 10,
		Time = 11,
		Date = 12
	}
}
