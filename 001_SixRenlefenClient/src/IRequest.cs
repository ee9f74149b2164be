using System;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Disposing a request releases it, and the snapshot queries always dispose theirs.
	/// </summary>
	public interface IRequest : IDisposable		
	{
		int Id { get; }
		
		// Fieldset 
		FieldInfoSet FieldSet { get; }
		
		// Prl
		string Prl { get; }
		
		// Format
		AcceptFormat Format { get; }
		
		// Min time between updates
		int MinTimeBetweenUpdates { get; }
		
		// Execute the request
		void Execute();
	}
}
