using System.Collections.Concurrent;
using System.Threading;

namespace Six.Renlefen.Client
{
    /// <summary>
    /// Pooled byte buffer. BufferPool.Get resets Pos, but Data contents and Command carry over from
    /// the previous user.
    /// </summary>
    internal class Buffer
    {
        public byte[] Data;
        public int Pos;
        public int Size;
        public int Command;

        public Buffer(int size)
        {
            // Capacity is never below 1048576 bytes, so a request for 100 bytes still allocates
            // 1048576.
            Size = size < 1048576 ? 1048576 : size;
            Data = new byte[Size];
        }

        /// <summary>
        /// Grows by one 1048576-byte step per call and keeps the existing bytes, so a 1048576-byte
        /// buffer becomes 2097152. A size within the current length leaves the buffer unchanged.
        /// </summary>
        public void Resize(int size)
        {
            if (size > Data.Length)
            {
                Size = Data.Length + 1048576;
                System.Array.Resize(ref Data, Size);
            }
        }
    }

    internal class BufferPool
    {
        /// <summary>
        /// Queues of idle buffers, keyed by their Size.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentQueue<Buffer>> m_pool = new ConcurrentDictionary<int, ConcurrentQueue<Buffer>>();

        private void Service(object p)
        {
            Clear();
        }

        /// <summary>
        /// Tries the queue for the exact size first, then the smallest larger size that has idle
        /// buffers, and otherwise allocates.
        /// </summary>
        public Buffer Get(int size)
        {
            Buffer b;
            // An empty pool skips the lookups and allocates directly.
            if (m_pool.Count == 0)
            {
                b = new Buffer(size);
            }
            else
            {
                ConcurrentQueue<Buffer> q;
                if (!m_pool.TryGetValue(size, out q) ||
                    !q.TryDequeue(out b))
                {
                    var key = int.MaxValue;
                    q = null;
                    foreach (var kv in m_pool)
                    {
                        // Keeps the smallest key not below size whose queue is non-empty.
                        // int.MaxValue is the starting value when nothing has been found yet.
                        if (kv.Key >= size && kv.Value.Count > 0 && kv.Key < key)
                        {
                            key = kv.Key;
                            q = kv.Value;
                        }
                    }

                    if (q == null)
                    {
                        b = new Buffer(size);
                    }
                    else if (!q.TryDequeue(out b))
                    {
                        // Another thread took the idle buffer first.
                        b = new Buffer(size);
                    }
                }
            }
            b.Pos = 0;
            return b;
        }

        /// <summary>
        /// Files the buffer under its current Size, so a buffer grown by Resize goes into the
        /// larger size's queue.
        /// </summary>
        public void Release(Buffer buffer)
        {
            ConcurrentQueue<Buffer> p;
            if (!m_pool.TryGetValue(buffer.Size, out p))
            {
                p = new ConcurrentQueue<Buffer>();
                m_pool[buffer.Size] = p;
            }
            m_pool[buffer.Size].Enqueue(buffer);
        }

        /// <summary>
        /// Drops all idle buffers. Buffers still in use start new queues when they are released.
        /// </summary>
        public void Clear()
        {
            m_pool.Clear();
        }
    }

    /// <summary>
    /// The general exception type for RENLEFEN errors during normal operation.
    /// </summary>
    public class RenlefenException : System.Exception
    {
        private readonly string m_message;

        internal RenlefenException(Error error, string message)
        {
            Error = error;
            m_message = message;
        }

        /// <summary>
        /// Gets the error kind
        /// </summary>
        public Error Error { get; private set; }

        /// <summary>
        /// Gets the exception message
        /// </summary>
        public override string Message { get { return m_message; } }
    }

    /// <summary>
	/// Exception thrown when a RENLEFEN API function returned general error.
	/// </summary>
    public class RenlefenExceptionGeneral : RenlefenException
    {
        /// <summary>
        /// Create a new instance of the exception
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionGeneral(string message)
            : base(Error.General, message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a RENLEFEN API function returned connect error.
    /// </summary>
    public class RenlefenExceptionConnect : RenlefenException
    {
        /// <summary>
        /// Creates a new instance of the exception class
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionConnect(string message)
            : base(Error.Connect, message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a RENLEFEN API function returned the, not logged in, error.
    /// </summary>
    public class RenlefenExceptionNotLoggedIn : RenlefenException
    {
        /// <summary>
        /// Creates a new instance of the exception
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionNotLoggedIn(string message)
            : base(Error.NotLoggedIn, message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a RENLEFEN API, the client are diconnected.
    /// </summary>
    public class RenlefenExceptionDisconnected : RenlefenException
    {
        /// <summary>
        /// Creates a new instance of the exception
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionDisconnected(string message)
            : base(Error.Disconnected, message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a RENLEFEN API function returned the timeout error.
    /// </summary>
    public class RenlefenExceptionTimeout : RenlefenException
    {
        /// <summary>
        /// Create a new instance of the exception
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionTimeout(string message)
            : base(Error.Timeout, message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when the connected server version are older than required
    /// </summary>
    public class RenlefenExceptionServerVersionNotSupported : RenlefenException
    {
        /// <summary>
        /// Create a new instance of the exception
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionServerVersionNotSupported(string message)
            : base(Error.ServerVersionNotSupported, message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a RENLEFEN API function received an invalid parameter.
    /// </summary>
    public class RenlefenExceptionInvalidParameter : RenlefenException
    {
        /// <summary>
        /// Create a new instance of the exception
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionInvalidParameter(string message)
            : base(Error.InvalidParameter, message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a RENLEFEN API function failed to communicate with a proxy.
    /// </summary>
    public class RenlefenExceptionProxy : RenlefenException
    {
        /// <summary>
        /// Create a new instance of the exception
        /// </summary>
        /// <param name="message">The original exception message</param>
        public RenlefenExceptionProxy(string message)
            : base(Error.Proxy, message)
        {
        }
    }
}
