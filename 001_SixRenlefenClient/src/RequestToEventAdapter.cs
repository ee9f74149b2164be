/*
 * Turns the IRequestEventListener callbacks into .NET events, so a caller can pass an adapter as a
 * request's listener and attach handlers only for the events it needs. There is one delegate type
 * per interface method. Each explicit interface method raises the matching event with its
 * arguments unchanged. It does nothing when no handler is attached.
 */
using System.Collections.Generic;

namespace Six.Renlefen.Client
{
	public delegate void RequestInitTableAction(IRequest request, int numRecords);
	public delegate void RequestFieldSetReceived(IRequest request, FieldInfoSet fieldSet);
	public delegate void RequestTableFilledAction(IRequest request);
	public delegate void RequestRecordUpdateAction(IRequest request, IEnumerable<Update> updates);
	public delegate void RequestClearTableAction(IRequest request);
	public delegate void RequestErrorAction(IRequest request, Error errorCode, string errorMessage);
	public delegate void RequestTextAction(IRequest request, string text);
	public delegate void RequestDestroyedAction(IRequest request);

	public class RequestToEventAdapter : IRequestEventListener
	{
		public event RequestInitTableAction TableInitialized;
		public event RequestFieldSetReceived FieldSetReceived;
		public event RequestTableFilledAction TableFilled;
		public event RequestRecordUpdateAction RecordUpdate;
		public event RequestClearTableAction TableCleared;
		/// <summary>
		/// The event shares its name with the Error enum used in parameter types; OnError writes
		/// this.Error to reach the event.
		/// </summary>
		public event RequestErrorAction Error;
		public event RequestTextAction Text;
		public event RequestDestroyedAction Destroyed;

		/// <summary>
		/// Explicit implementations keep the callbacks off the public surface; they are reachable
		/// only through an IRequestEventListener reference.
		/// </summary>
		void IRequestEventListener.OnInitTable(IRequest request, int numRecords)
		{
			if (TableInitialized != null)
				TableInitialized(request, numRecords);
		}

		void IRequestEventListener.OnTableFilled(IRequest request)
		{
			if (TableFilled != null)
				TableFilled(request);
		}

		void IRequestEventListener.OnRecordUpdate(IRequest request, IEnumerable<Update> updates)
		{
			if (RecordUpdate != null)
				RecordUpdate(request, updates);
		}

		void IRequestEventListener.OnClearTable(IRequest request)
		{
			if (TableCleared != null)
				TableCleared(request);
		}

		void IRequestEventListener.OnError(IRequest request, Error errorCode, string errorMessage)
		{
			if (this.Error != null)
				this.Error(request, errorCode, errorMessage);
		}

		void IRequestEventListener.OnFieldSetReceived(IRequest request, FieldInfoSet fieldSet)
		{
			if (FieldSetReceived != null)
				FieldSetReceived(request, fieldSet);
		}

		void IRequestEventListener.OnText(IRequest request, string text)
		{
			if (Text != null)
				Text(request, text);
		}

		void IRequestEventListener.OnDestroyed(IRequest request)
		{
			if (Destroyed != null)
				Destroyed(request);
		}
	}
}
