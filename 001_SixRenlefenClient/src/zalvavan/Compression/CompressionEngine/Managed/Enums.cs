/*
 * Internal enums for the managed compression engine: flush modes (numbered 0 to 4 in order),
 * levels, strategies and data types.
 */
namespace zalvavan.Compression
{
	namespace CompressionEngine.Managed
	{
		internal enum FlushValue
		{
			Z_NO_FLUSH,
			Z_PARTIAL_FLUSH,
			Z_SYNC_FLUSH,
			Z_FULL_FLUSH,
			Z_FINISH
		}

		internal enum CompressionLevel
		{
			Z_NO_COMPRESSION         = 0,
			Z_BEST_SPEED             = 1,
			Z_BEST_COMPRESSION       = 9,
			/// <summary>
			/// Minus one lies outside the 0 to 9 range of the other levels.
			/// </summary>
			Z_DEFAULT_COMPRESSION    = (-1),
		}


		internal enum CompressionStrategy
		{
			Z_FILTERED            = 1,
			Z_HUFFMAN_ONLY        = 2,
			Z_DEFAULT_STRATEGY    = 0,
		}

		internal enum DataTypeValue
		{
			Z_BINARY   = 0,
			Z_ASCII    = 1,
			Z_UNKNOWN  = 2
		}
	}
}
