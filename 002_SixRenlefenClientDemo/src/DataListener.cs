/*
 * Receives the session's events for a data request and prints them to the console. Record updates
 * are printed only after OnTableFilled and while LoggaData is true; Reset stops the printing again
 * until the next fill. A field named "Text" is not printed inline. Its value becomes the path of a
 * new XML request on the same session, with this listener as its handler, and the pending line
 * waits in m_news_link under that request's Id until OnText adds the text, prints it and disposes
 * the request. Disposing releases only the request held in Request.
 */
using System;
using System.Collections.Generic;

namespace Six.Renlefen.Client.Demo
{
    class DataListener : IDisposable, IRequestEventListener
    {
        /// <summary>
        /// Set by OnTableFilled and cleared by Reset; until it is true, OnRecordUpdate drops every
        /// update.
        /// </summary>
        private bool m_initDataDone;
        private IRequest m_request;
        private bool m_loggaData;
        private ISession m_session;
        /// <summary>
        /// Maps each pending news request's Id to the field text that will be printed with its news
        /// text.
        /// </summary>
        private Dictionary<int, string> m_news_link;

        public DataListener(ISession session)
        {
            m_initDataDone = false;
            m_request = null;
            m_session = session;
            m_loggaData = true;
            m_news_link = new Dictionary<int, string>();
        }

        public IRequest Request
        {
            get { return m_request; }
            set { m_request = value; }
        }

        public void Reset()
        {
            m_initDataDone = false;
        }

        public bool LoggaData
        {
            get { return m_loggaData; }
            set { m_loggaData = value; }
        }

        #region IRequestEventListener Members

        public void OnInitTable(IRequest request, int numRecords)
        {
            Console.WriteLine("OnInitTable: Num records " + numRecords);
        }

        public void OnTableFilled(IRequest request)
        {
            m_initDataDone = true;
        }

        public void OnRecordUpdate(IRequest request, IEnumerable<Update> updates)
        {
            // Updates that arrive before the table is filled, or while LoggaData is false, are
            // discarded, not queued.
            if (m_initDataDone && LoggaData)
            {
                foreach (Update update in updates)
                {
                    Console.Write("Type=" + update.UpdateType);
                    Console.Write(" RecId=" + update.RecordId);
                    Console.Write(" Key=" + update.Key);

                    foreach (Field field in update.Fields)
                    {
                        if (field.FieldInfo.Name != "Text")
                        {
                            Console.Write(" (" + field.FieldInfo.Type + ") " + field.FieldInfo.Name + "=" + field.Value);
                        }
                        else
                        {
                            // Each "Text" field gets a news request of its own, so Request keeps
                            // the subscription; OnText disposes the news request.
                            IRequest newsRequest = m_session.CreateRequest(field.Value.ToString(), AcceptFormat.Xml, false, this);
                            // Dictionary.Add throws if this Id is already pending, so each news
                            // request must have its own Id.
                            m_news_link.Add(newsRequest.Id, " (" + field.FieldInfo.Type + ") " + field.FieldInfo.Name + "=" + field.Value);
                            newsRequest.Execute();
                        }

                    }
                    // Ends this update's line; the news for its Text fields prints later on lines
                    // of their own from OnText.
                    Console.WriteLine();
                }
            }
        }

        public void OnClearTable(IRequest request)
        {
            Console.WriteLine("OnClearTable ReqId:" + request.Id);
        }

        public void OnError(IRequest request, Error errorCode, string errorMessage)
        {
            Console.WriteLine("OnError ReqId:" + request.Id + " (" + errorCode + ") " + errorMessage);
        }

        public void OnFieldSetReceived(IRequest request, FieldInfoSet fieldSet)
        {
            Console.WriteLine("OnFieldsetReceived");
        }

        public void OnText(IRequest request, String text)
        {

            // Only requests created for Text fields are in the map, so text arriving for any other
            // request is ignored.
            if (m_news_link.ContainsKey(request.Id))
            {

                m_news_link[request.Id] += "News text " + text;
                Console.WriteLine(m_news_link[request.Id]);
                // The entry is removed and the request disposed, so each news request prints once
                // and leaves nothing behind.
                m_news_link.Remove(request.Id);
                request.Dispose();
            }

        }

        public void OnDestroyed(IRequest request)
        {
            Console.WriteLine("OnDestroyed ReqId:" + request.Id);
        }
        #endregion

        /// <summary>
        /// Only the request in Request is disposed here; news requests still waiting for OnText are
        /// not.
        /// </summary>
        private void Deinit()
        {
            if (m_request != null)
                m_request.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose() and the finalizer both end here; the disposing flag is not used.
        /// </summary>
        private void Dispose(bool disposing)
        {
            Deinit();
        }

        ~DataListener()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
    }
}
