namespace zalvavan.Compression
{
	//
	// Summary:
	//     Specifies the compression method used by entries in
	//     a zip archive.
	internal enum CompressionMethod
	{
		// Summary:
		//     Compression method 0: the entry is stored (no compression) in the Zip
		//     archive.
		Stored = 0,
		//
		// Summary:
		//     Compression method 8: the entry is deflated.
		Deflated = 8,
		//
		// Summary:
		//     Compression method 12: the entry is BZIP2 compressed.
		BZip2 = 12,
		//
		// Summary:
		//     Compression method 9: the entry is compressed with Deflate64.
		Deflated64 = 9,
		//
		// Summary:
		//     Compression method 18.
		BWT = 18,
		//
		// Summary:
		//     A PPMd-compressed entry.
		PPMd = 98,
	}
}
