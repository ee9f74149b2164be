/*
 * Writes the client library's log messages to the console with their level, and to demo.log in the
 * given work directory. The file is overwritten when the logger is created. Each message is
 * written and flushed inside a lock on the writer, so messages from concurrent callers don't
 * interleave. Dispose or the finalizer closes the file at most once.
 */
using System;
using System.IO;

namespace Six.Renlefen.Client.Demo
{
    class MyLogger : IClientLogging, IDisposable
    {
        private StreamWriter sw;
        private bool m_isOpen;

        public MyLogger(string workDir)
        {
            string logFile = Path.Combine(workDir, "demo.log");
            // The append flag is false, so any existing demo.log is truncated.
            sw = new StreamWriter(logFile, false);
            m_isOpen = true;
        }

        #region IClientLogging Members

        public void OnLogMessage(LogLevel level, string text)
        {
            lock (sw)
            {
                Console.WriteLine("L " + level.ToString() + ": " + text);
                // The file line leaves out the level that the console line shows.
                sw.WriteLine(text);
                sw.Flush();
            }
        }

        public void OnLogMessage(LogLevel level, string text, Exception ex)
        {
            lock (sw)
            {
                Console.WriteLine("L " + level.ToString() + ": " + text + " Ex:" + ex.Message);
                sw.WriteLine(text + " Ex:" + ex.Message);
                sw.Flush();
            }
        }

        public bool IsDebugLoggingEnabled
        {
            get { return true; }
        }

        #endregion

        private void Deinit()
        {
            // m_isOpen makes closing happen only once, even if Deinit is reached again.
            if (!m_isOpen)
                return;

            m_isOpen = false;

            // Any exception from Close is swallowed, so disposing doesn't throw from here.
            try
            {
                sw.Close();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Deinit();
        }

        ~MyLogger()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
    }
}
