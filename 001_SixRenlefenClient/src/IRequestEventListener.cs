using System.Collections.Generic;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Callbacks for a single request. SnapshotRequester depends on OnTableFilled, OnText, OnError
	/// or OnDestroyed to end its wait.
	/// </summary>
	public interface IRequestEventListener
	{
		// Table is initialized, it has numRecords.
		void OnInitTable(IRequest request, int numRecords);

		// Table is filled, all records in the PRL has arrived.
		void OnTableFilled(IRequest request);

		// Records has been updated.
		void OnRecordUpdate(IRequest request, IEnumerable<Update> updates);

		// Table is cleared, for example due Remove request to viewer.
		void OnClearTable(IRequest request);

		// An error has occurred.
		void OnError(IRequest request, Error errorCode, string errorMessage);

		// A new set of fields is received.
		void OnFieldSetReceived(IRequest request, FieldInfoSet fieldSet);

		// Called when text-only-requests is sent.
		void OnText(IRequest request, string text);

		// Called when the request is destroyed.
		void OnDestroyed(IRequest request);
	}
}
