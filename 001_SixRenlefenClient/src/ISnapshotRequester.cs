using System;
using System.Data;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Each query blocks the calling thread until the result arrives, an error occurs or the
	/// timeout runs out.
	/// </summary>
	public interface ISnapshotRequester : IDisposable
	{
		#region Methods

		// Makes a snapshot of the data and return the snapshot as a DataSet
		DataSet Query(string prl, TimeSpan timeout);

		// Makes a snapshot of the data and return the snapshot in text format.
		string QueryText(string prl, TimeSpan timeout, AcceptFormat format);

		#endregion
	}
}
