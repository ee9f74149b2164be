/*
 * Wraps one call sent through a Session: a login when the prl is null, a one-time get, or a table
 * subscription. The constructor normalizes the prl and derives FSPrl, the key of the session's
 * field set cache. For table format, Execute looks up that key. On a miss it sends a get for FSPrl
 * + "#fs" and stops, and OnFieldsetReceived later stores the set and calls ExecutePart2 to send
 * the real command. The session's replies arrive through the On... methods, which forward to the
 * listener. Deinit tears down once, either from a user Dispose or from DisposeFromSession.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Handle a RENLEFEN request.
	/// </summary>
	/// <remarks>
	/// This class is valid until its Dispose function is called by the caller.
	/// </remarks>
	internal class Request : IRequest, IDisposable
	{
		/// <summary>
		/// Login is chosen when the prl is null, otherwise Subscribe or Get; ExecutePart2 sets Get
		/// again for non-subscriptions.
		/// </summary>
		internal enum CmdType
		{
			None = 0,
			Login = 1,
			Get = 2,
			Subscribe = 3,
		};

		/***********************************/

        internal ulong LastRecordId;
		internal readonly EncodingDictionary Dictionary = new EncodingDictionary();

		/***********************************/

		private Session m_sess = null;
		private IRequestEventListener m_eventHandler;
		private bool m_isUnSubScribing = false;
        /// <summary>
        /// Signalled by OnDestroyed on the user-dispose path, while Deinit waits on it after
        /// sending an unsubscribe; replaced by null under m_destroyedLock once disposed.
        /// </summary>
        private ManualResetEvent m_destroyedEvent = null;
		private readonly object m_destroyedLock = new object();
		/// <summary>
		/// Set only by DisposeFromSession; it decides whether OnDestroyed signals m_destroyedEvent
		/// or runs Deinit itself.
		/// </summary>
		private bool m_fromSession;
		private bool m_error = false;
		internal bool IsDeleted;
        internal DateTime DeletedTime;
		private FieldInfoSet m_fieldSet = null;

		public bool IsError { get { return m_error; } set { m_error = value; } }
		public bool IsDisposed { get; private set; }
		public int Id { get; private set; }
		public FieldInfoSet FieldSet { get { return m_fieldSet; } }
		public string Prl { get; private set; }
		public AcceptFormat Format { get; private set; }
		public int MinTimeBetweenUpdates { get; private set; }
		internal Dictionary<ulong, string> Keys { get; set; }
		internal string FSPrl { get; private set; }
		internal CmdType Cmd { get; private set; }
		internal bool IsFieldSetGet { get; set; }
		internal bool IsSubscription { get; private set; }
		internal bool IsSubScribed { get; set; }

        /// <summary>
        /// Afterwards Execute throws "No session available", Unsubscribe does nothing, and listener
        /// exceptions in the On... handlers are no longer logged.
        /// </summary>
        internal void DisconnectFromSession()
        {
            m_sess = null;
        }

		internal Request(Session sess, string prl, AcceptFormat format, bool subscribe, int aggregateTime, IRequestEventListener eventHandler)
		{
			m_error = false;
			m_destroyedEvent = new ManualResetEvent(false);
			// Set before the argument checks, so the finalizer of a refused request can run Deinit.
			Keys = new Dictionary<ulong, string>();
			IsDisposed = false;
			if (subscribe && format != AcceptFormat.Table)
			{
				throw new RenlefenExceptionInvalidParameter("Only table format is valid on a subscription request");
			}
			IsSubscription = subscribe;
			IsFieldSetGet = false;
			// Zero means no aggregation; any other value must be at least 200, so 150 throws and
			// 200 is accepted.
			if (aggregateTime != 0 && aggregateTime < 200)
			{
				throw new RenlefenExceptionInvalidParameter("minTimeBetweenUpdates to low");
			}
			m_sess = sess;
			Format = format;
			// The id comes from the session's pool; Deinit logs how many ids are still in use.
			Id = m_sess.MessagesIds.GetId();
			if (prl == null)
			{
				Cmd = CmdType.Login;
			}
			else
			{
                Cmd = IsSubscription ? CmdType.Subscribe : CmdType.Get;
				if (prl.StartsWith("renlefen:"))
				{
					// Drops the 9-character "renlefen:" prefix.
					prl = prl.Substring(9);
				}
				// Trunc the ending
				if (prl.EndsWith(";text"))
				{
					// ";text" is checked before ";xml", so "x;xml;text" becomes "x;xml" and then
					// "x".
					prl = prl.Substring(0, prl.Length - 5);
				}
				if (prl.EndsWith(";xml"))
				{
					prl = prl.Substring(0, prl.Length - 4);
				}

				Prl = prl;
				Int32 qpos = prl.IndexOf('?');

				// Get the fieldset part of the request
				if (qpos == -1)
				{
					FSPrl = Prl;
				}
				else
				{
					FSPrl = Prl.Substring(0, qpos);
					// The query keeps its leading '?'.
					string query = prl.Substring(qpos).Trim();
					if (query.StartsWith("?~sample=\""))
					{
						// The prefix "?~sample=\"" is 10 characters long, so the search starts one
						// character past the opening quote. For ?~sample="ab" it finds the quote
						// at 1 in b", and 11+1+1 = 13 keeps the whole ?~sample="ab".
						Int32 npos = query.Substring(11).IndexOf("\"");
						if (npos != -1)
						{
							FSPrl += query.Substring(0, 11 + npos + 1);
						}
					}
					// Only the sample and close-period parts of the query go into FSPrl, so
					// requests that differ in other query parts share one cached field set.
					if (query.IndexOf("~period=\"close\"")!=-1)
					{
						FSPrl += "?~period=\"close\"";
					}
				}
			}
			m_fieldSet = null;

			MinTimeBetweenUpdates = aggregateTime;

			LastRecordId = 0;

			m_eventHandler = eventHandler;

			IsSubScribed = false;
			m_isUnSubScribing = false;
		}

		/// <summary>
		/// Execute the request. The response will be received on the requests event handler.
		/// </summary>
		/// <remarks> This function is blocking until the request has been sent. The caller needs to be prepared to handle all
		/// message from a request right after this function has been called. </remarks>
		public void Execute()
		{
			if (m_sess == null)
			{
				throw new RenlefenExceptionGeneral("No session available");
			}
			// A request whose OnError has run returns without sending anything.
			if (m_error == true)
			{
				return; // This is propably a reconnect, callback will be done from session activate thread
			}
			if (IsSubScribed)
			{
				throw new RenlefenExceptionGeneral("Already subscribed");
			}

			// The session's aggregation thread is started only for subscriptions with a nonzero
			// MinTimeBetweenUpdates.
			if (IsSubscription && MinTimeBetweenUpdates != 0)
			{
				m_sess.StartAggThread();
			}

			if (Format == AcceptFormat.Table)
			{
				// The cache is keyed by FSPrl, so a hit skips the extra field set round trip.
				if (!m_sess.fieldSets.TryGetValue(FSPrl, out m_fieldSet))
				{
					// Get FS from the server.
					IsFieldSetGet = true;
					if (m_sess.Client.IsDebugLoggingEnabled)
					{
						m_sess.Client.Log(LogLevel.Debug, "Command - Req: ID:{0} execute FS:{1} SUB:{2} {3}", Id, IsFieldSetGet, IsSubscription, (FSPrl + "#fs"));
					}
					// The pooled buffer is released once ExecuteCommand returns.
					Buffer buf = m_sess.BufferPool.Get(66000);
					EncodingBuffer b = new EncodingBuffer(buf.Data);
					b.AddInt(Id);
					b.AddString(FSPrl + "#fs");
					// Same layout as the plain get in ExecutePart2, with Table in the format slot and
					// "#fs" appended to the key.
					b.AddUInt64((UInt64)AcceptFormat.Table);
					b.CreateHeader((int)ProtocolFlag.SINGLE, (int)ClientCommand.Get, -1);
					m_sess.ExecuteCommand(this, b);
					m_sess.BufferPool.Release(buf);
					return;
				}
				// On a cache hit the listener gets the field set synchronously, before the data
				// command is sent.
				if (m_eventHandler != null)
				{
					m_eventHandler.OnFieldSetReceived(this, m_fieldSet);
				}
			}
			this.ExecutePart2();
		}

		private void ExecutePart2()
		{
			if (m_sess.Client.IsDebugLoggingEnabled)
			{
				m_sess.Client.Log(LogLevel.Debug, "Command - Req: ID:{0} execute FS:{1} SUB:{2} {3}", Id, IsFieldSetGet, IsSubscription, Prl);
			}
			Buffer buf = m_sess.BufferPool.Get(66000);
			EncodingBuffer b = new EncodingBuffer(buf.Data);

			if (IsSubscription)
			{
				// The subscribe payload is Id, Prl, Id again and the value 1.
				b.AddInt(Id);
				b.AddString(Prl);
				b.AddInt(Id);
				b.AddUInt64(1);
				b.CreateHeader((int)ProtocolFlag.SINGLE, (int)ClientCommand.Subscribe, -1);
			}
			else
			{
				Cmd = CmdType.Get;
				b.AddInt(Id);
				b.AddString(Prl);
				b.AddUInt64((UInt64)Format);
				b.CreateHeader((int)ProtocolFlag.SINGLE, (int)ClientCommand.Get, -1);
			}
			m_sess.ExecuteCommand(this, b);
			m_sess.BufferPool.Release(buf);
		}

		private void Unsubscribe()
		{
			// The flag checks send at most one unsubscribe message per subscription, until Reset
			// clears them.
			if (m_sess == null || IsSubscription == false || m_isUnSubScribing == true || IsSubScribed == false)
			{
				return;
			}
			m_isUnSubScribing = true;
			if (m_sess.Client.IsDebugLoggingEnabled)
			{
				m_sess.Client.Log(LogLevel.Debug, "Command - Req: ID:{0} execute unsubscribe {1}", Id, Prl);
			}

			// A fresh, unpooled buffer, so nothing goes back to the BufferPool.
			EncodingBuffer buf = new EncodingBuffer(10000);
			buf.AddInt(Id);
			buf.AddInt(Id);
			buf.CreateHeader((int)ProtocolFlag.SINGLE, (int)ClientCommand.Unsubscribe, -1);
			m_sess.ExecuteCommand(this, buf);
		}

		internal void Reset()
		{
			// Clears the subscribe flags so Execute, which throws when IsSubScribed is set, can
			// subscribe again.
			IsSubScribed = false;
			m_isUnSubScribing = false;
		}

		internal void OnError(Error errorCode, string errorMessage)
		{
			try
			{
				// Set before the listener runs, so a later Execute returns without sending.
				m_error = true;
				if (m_eventHandler != null)
				{
					m_eventHandler.OnError(this, errorCode, errorMessage);
				}
			}
			catch (Exception x)
			{
				if (m_sess != null)
				{
					m_sess.Client.Log(LogLevel.Error, x, "Session: Escaped exception handled");
				}
			}
		}

		internal void OnFieldsetReceived(FieldInfoSet fieldSet)
		{
			try
			{
                // Stores the set for ExecutePart2 and the listener, then sends the data command
                // that Execute deferred.
                this.IsFieldSetGet = false;
				this.m_fieldSet = fieldSet;
				if (this.m_eventHandler != null)
				{
					this.m_eventHandler.OnFieldSetReceived(this, this.m_fieldSet);
				}
				this.ExecutePart2();
			}
			catch (Exception x)
			{
				if (m_sess != null)
				{
					m_sess.Client.Log(LogLevel.Error, x, "Session: Escaped exception handled");
				}
			}
		}
		
		internal void OnRecordUpdate(IEnumerable<Update> updates)
		{
			try
			{
				// As in every On... handler, a listener exception is logged and not rethrown, and
				// it is dropped when the session is gone.
				if (m_eventHandler != null)
				{
					m_eventHandler.OnRecordUpdate(this, updates);
				}
			}
			catch (Exception x)
			{
				if (m_sess != null)
				{
					m_sess.Client.Log(LogLevel.Error, x, "Session: Escaped exception handled");
				}
			}
		}

		internal void OnInitTable(Int32 numRecords)
		{
			try
			{
				if (m_eventHandler != null)
				{
					m_eventHandler.OnInitTable(this, numRecords);
				}
			}
			catch (Exception x)
			{
				if (m_sess != null)
				{
					m_sess.Client.Log(LogLevel.Error, x, "Session: Escaped exception handled");
				}
			}
		}

		internal void OnTableFilled()
		{
			try
			{
				if (m_eventHandler != null)
				{
					m_eventHandler.OnTableFilled(this);
				}
			}
			catch (Exception x)
			{
				if (m_sess != null)
				{
					m_sess.Client.Log(LogLevel.Error, x, "Session: Escaped exception handled");
				}
			}
		}

		internal void OnClearTable()
		{
			try
			{
				if (m_eventHandler != null)
				{
					m_eventHandler.OnClearTable(this);
				}
			}
			catch (Exception x)
			{
				if (m_sess != null)
				{
					m_sess.Client.Log(LogLevel.Error, x, "Session: Escaped exception handled");
				}
			}
		}

		internal void OnText(string text)
		{
			try
			{
				if (m_eventHandler != null)
				{
					m_eventHandler.OnText(this, text);
				}
			}
			catch (Exception x)
			{
				if (m_sess != null)
				{
					m_sess.Client.Log(LogLevel.Error, x, "Session: Escaped exception handled");
				}
			}
		}

		/// <summary>
		/// Not guarded by try. A listener exception propagates to the caller. On a user Dispose it
		/// notifies the listener and wakes the Deinit waiting for the unsubscribe reply; on session
		/// disposal it runs Deinit here, which notifies the listener.
		/// </summary>
		internal void OnDestroyed()
		{
			if (!m_fromSession)
			{
				IRequestEventListener eventHandler = m_eventHandler;
				if (eventHandler != null)
				{
					eventHandler.OnDestroyed(this);
				}
				// Deinit may be disposing the event after its wait ran out.
				lock (m_destroyedLock)
				{
					if (m_destroyedEvent != null)
					{
						m_destroyedEvent.Set();
					}
				}
			}
			else
			{
				this.Deinit();
			}
		}

		private void Deinit()
		{
			// Runs once. Later calls, such as from the finalizer, do nothing.
			if (IsDisposed == false) // Might first be called by Session.Dispose and then by the actual finalizer
			{
				IsDisposed = true;
				if (!m_fromSession)
				{
					// On the user path a subscription is unsubscribed and Deinit waits up to 3000
					// ms for OnDestroyed, which notifies the listener. On timeout it only writes a
					// debug log, and the listener is not notified here.
					if (IsSubScribed)
					{
						m_destroyedEvent.Reset();
						this.Unsubscribe();
						if (m_sess != null && m_sess.Client.IsDebugLoggingEnabled)
						{
							m_sess.Client.Log(LogLevel.Debug, "Request.Deinit: Waiting for unsubscribe ok req {0}.", Id);
						}

						if (!m_destroyedEvent.WaitOne(3000))
						{
							if (m_sess != null && m_sess.Client.IsDebugLoggingEnabled)
							{
								m_sess.Client.Log(LogLevel.Debug, "Request.Deinit: Timeout on unsubscribe req {0}.", Id);
							}
						}
					}
					else
					{
                        // Not subscribed, so no unsubscribe reply will come, and the listener is
                        // told directly.
                        if (m_eventHandler != null)
                        {
                            m_eventHandler.OnDestroyed(this);
                        }
					}
				}
				else
				{
                    if (m_eventHandler != null)
                    {
                        m_eventHandler.OnDestroyed(this);
                    }
				}
				IsDeleted = true;
				DeletedTime = DateTime.Now;
				Keys.Clear();
				LastRecordId = 0;
				// Cleared so the listener gets no callback after teardown.
				m_eventHandler = null;
				if (m_sess != null)
				{
					if (m_sess.Client.IsDebugLoggingEnabled)
					{
						m_sess.Client.Log(LogLevel.Debug, "Request.Deinit: Dispose req {0}. Num Id in use {1}", Id, m_sess.MessagesIds.InUse());
					}
				}
				m_sess = null;
				// The same lock as OnDestroyed, so Set is never called on a disposed event.
				lock (m_destroyedLock)
				{
					m_destroyedEvent.Dispose();
					m_destroyedEvent = null; // Finalize/Dispose order is undefined. m_destroyedEvent may have been a managed resource already finalized!
				}
			}
		}

		internal void DisposeFromSession(bool doUnSubscribe)
		{
			// Set first, so a later OnDestroyed runs Deinit instead of signalling the event.
			m_fromSession = true;
			if (doUnSubscribe)
			{
				if (IsSubScribed)
				{
					// Deinit is deferred here; OnDestroyed runs it when called.
					Unsubscribe();
				}
				else
				{
					Deinit();
				}
			}
			else
			{
				Deinit();
			}
		}

		public void Dispose()
		{
            // Only the first Dispose runs Deinit and suppresses the finalizer.
            if (IsDisposed == false)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
		}

		private void Dispose(Boolean disposing)
		{
			this.Deinit();
		}

		~Request()
		{
			this.Dispose(false);
		}
	}
}
