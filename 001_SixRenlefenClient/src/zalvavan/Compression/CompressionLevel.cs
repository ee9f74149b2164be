namespace zalvavan.Compression
{
	//
	// Summary:
	//     An enum to specify the level of compression to use when creating zip files.
	internal enum CompressionLevel
	{
		//
		// Summary:
		//     Data is stored, with no compression.
		None = 0,
		//
		// Summary:
		//     The fastest compression.
		Lowest = 1,
		//
		// Summary:
		//     A moderate tradeoff between level of compression and speed.
		Normal = 6,
		//
		// Summary:
		//     The highest level of compression ratio.
		Highest = 9,
	}
}
