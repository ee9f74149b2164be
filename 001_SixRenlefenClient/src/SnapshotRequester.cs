/*
 * Runs blocking, one-shot snapshot queries by acting as the listener of a non-subscribing request.
 * Query and QueryText hold a lock, so one query runs at a time. Each resets the shared event and
 * result fields, executes the request and waits on the event up to the timeout. OnFieldSetReceived
 * builds a table whose columns follow the field set, and OnRecordUpdate loads or deletes rows.
 * OnTableFilled, OnText, OnError or OnDestroyed then signal the waiting call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Xml;

namespace Six.Renlefen.Client
{
	internal class SnapshotRequester : IRequestEventListener, ISnapshotRequester
	{
		public DataSet Query(string prl, TimeSpan timeout)
		{
			if (timeout.TotalMilliseconds <= 0)
				throw new RenlefenExceptionInvalidParameter("Invalid timeout");
			if (String.IsNullOrEmpty(prl))
				throw new RenlefenExceptionInvalidParameter("Invalid prl");

			lock (m_lock)
			{
				// Clears a signal left by an earlier query, so the wait ends only on this
				// request's callbacks.
				m_stop.Reset();
				m_ds = new DataSet();
				// A null message means success; OnError and OnDestroyed set it to non-null.
				m_errorMessage = null;
				using (IRequest request = m_session.CreateRequest(prl, AcceptFormat.Table, false, this))
				{
					request.Execute();
					if (m_stop.WaitOne(timeout, false))
					{
						if (m_errorMessage == null)
							return m_ds;
						else
							throw new RenlefenException(m_errorCode, m_errorMessage);
					}
					else
						throw new RenlefenException(Error.Timeout, "Timeout");
				}
			}
		}

		public string QueryText(string prl, TimeSpan timeout, AcceptFormat format)
		{
			if (timeout.TotalMilliseconds <= 0)
				throw new RenlefenExceptionInvalidParameter("Invalid timeout");
			if (String.IsNullOrEmpty(prl))
				throw new RenlefenExceptionInvalidParameter("Invalid prl");
			// Only one single text format is accepted; Table or a combination such as Json | Xml
			// is rejected.
			if (format != AcceptFormat.Json && format != AcceptFormat.Text && format != AcceptFormat.Xml)
				throw new RenlefenExceptionInvalidParameter("Invalid format");

			lock (m_lock)
			{
				m_stop.Reset();
				m_ds = new DataSet();
				m_errorMessage = null;
				using (IRequest request = m_session.CreateRequest(prl, format, false, this))
				{
					request.Execute();
					if (m_stop.WaitOne(timeout, false))
					{
						if (m_errorMessage == null)
							return m_text;
						else
							throw new RenlefenException(m_errorCode, m_errorMessage);
					}
					else
						throw new RenlefenException(Error.Timeout, "Timeout");
				}
			}
		}

		#region IRequestEventListener Members

		public void OnInitTable(IRequest request, int numRecords)
		{
			// Not used
		}

		public void OnTableFilled(IRequest request)
		{
			// Ends the bulk load begun in OnFieldSetReceived, then releases the waiting Query.
			m_ds.Tables[0].EndLoadData();
			m_stop.Set();
		}

		public void OnRecordUpdate(IRequest request, IEnumerable<Update> updates)
		{
			foreach (Update update in updates)
			{
				switch (update.UpdateType)
				{
					case UpdateType.Delete:
						{
							// Rows.Find looks the record up by the _RecordId primary key. Records
							// that cannot be found are ignored.
							DataRow row = m_table.Rows.Find(update.RecordId);
							if (row != null)
								row.Delete();
							break;
						}
					case UpdateType.Initial:
						{
							// Columns 0 and 1 hold record id and key, and each field goes to the
							// column ordinal in m_fieldNumbers. With three fields, indexes 0 and 2
							// land in columns 2 and 4, and columns with no value get DBNull.
							object[] rowValues = new object[m_table.Columns.Count];
							rowValues[0] = update.RecordId;
							rowValues[1] = update.Key;
							foreach (Field field in update.Fields)
								rowValues[m_fieldNumbers[field.FieldInfo.Index]] = field.Value == null ? DBNull.Value : field.Value;
							for (int i = 0; i < rowValues.Length; ++i)
								if (rowValues[i] == null)
									rowValues[i] = DBNull.Value;
							// With the _RecordId primary key, LoadDataRow updates a matching row
							// or adds a new one, and true accepts the changes.
							m_table.LoadDataRow(rowValues, true);
							break;
						}
				}
			}
		}

		public void OnClearTable(IRequest request)
		{
			// Not used
		}

		public void OnError(IRequest request, Error errorCode, string errorMessage)
		{
			// A null message is replaced, so the waiting query still sees a failure.
			m_errorMessage = errorMessage == null ? "??" : errorMessage;
			m_errorCode = errorCode;
			m_stop.Set();
		}

		public void OnFieldSetReceived(IRequest request, FieldInfoSet fieldSet)
		{
			if (fieldSet == null)
				return;

			m_fieldSet = fieldSet;
			m_ds = new DataSet();
			m_table = new DataTable("renlefen");
			m_ds.Tables.Add(m_table);
			m_table.Columns.Add("_RecordId", typeof(UInt64));
			m_table.PrimaryKey = new DataColumn[] { m_table.Columns["_RecordId"] };
			m_table.Columns.Add("_Key", typeof(string));
			// Filled in enumeration order; OnRecordUpdate reads it by FieldInfo.Index.
			m_fieldNumbers = new int[fieldSet.Count];
			int i = 0;
			foreach (FieldInfo info in fieldSet)
			{
				Type type;
				switch (info.Type)
				{
					case FieldType.Bool:
						type = typeof(bool); break;
					case FieldType.Int32:
						type = typeof(Int32); break;
					case FieldType.Int64:
						type = typeof(Int64); break;
					case FieldType.Double:
						type = m_session.NumberFormat; break;
					case FieldType.String:
						type = typeof(string); break;
					case FieldType.Timestamp:
						type = typeof(DateTime); break;
					case FieldType.Time:
						type = typeof(DateTime); break;
					case FieldType.Date:
						type = typeof(DateTime); break;
					case FieldType.Link:
						type = typeof(string); break;
					default:
						type = typeof(object); break;
				}
				DataColumn column = m_table.Columns.Add(info.Name, type);
				m_fieldNumbers[i++] = column.Ordinal;
			}
			// Bulk loading stays on until OnTableFilled calls EndLoadData.
			m_table.BeginLoadData();
		}

		public void OnText(IRequest request, string text)
		{
			m_text = text;
			m_stop.Set();
		}

		public void OnDestroyed(IRequest request)
		{
			// Destruction counts as a Disconnected failure, so a waiting query throws instead of
			// returning a partial result.
			m_errorCode = Error.Disconnected;
			m_errorMessage = "Destroyed";
			m_stop.Set();
		}
		#endregion

		#region Internals
		private readonly ISession m_session;
		private readonly object m_lock = new object();
		private DataSet m_ds;
		private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
		private Error m_errorCode;
		private string m_errorMessage;
		private string m_text;
		private DataTable m_table;
		private int[] m_fieldNumbers;
		private FieldInfoSet m_fieldSet;


		internal SnapshotRequester(ISession session)
		{
			m_session = session;
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// Signalling first releases any query still blocked on the event.
			m_stop.Set();
			m_stop.Dispose();
		}

		#endregion

	}
}
