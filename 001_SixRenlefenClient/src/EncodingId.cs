/*
 * Hands out the lowest free integer id and takes it back on release, tracking ids in a bool table
 * guarded by one lock. When every slot is taken, the table grows by 256 and GetId calls itself
 * again, which then finds the first new slot. Releasing an id that is not in use throws, Clear
 * frees all ids, and InUse counts the ones taken.
 */
using System;

namespace Six.Renlefen.Client
{
	internal class EncodingId
	{
		private readonly Client _client;
		private bool[] m_ids = new bool[256];
		// The table is replaced when it grows, so the lock is taken on this object instead.
		private readonly object m_lock = new object();

		public EncodingId(Client client)
		{
			_client = client;
		}

		public int GetId()
		{
			lock(m_lock)
			{
				for(int i = 0; i < m_ids.Length; i++)
				{
					if (m_ids[i] != true)
					{
						m_ids[i] = true;
						return i;
					}
				}

				// increase array size
				bool[] new_ids = new bool[m_ids.Length + 256];

				// copy old array
				for(int i = 0; i < m_ids.Length; i++)
				{
					new_ids[i] = m_ids[i];
				}

				m_ids = new_ids;
			}

			return GetId();
		}

		public void ReleaseId(int id)
		{
			lock(m_lock)
			{
				if (m_ids[id] == false)
				{
					throw new RenlefenExceptionInvalidParameter(String.Format("Id {0} already released!", id));
				}
				m_ids[id] = false;
			}
		}

		public void Clear()
		{
			lock(m_lock)
			{
				for(int i = 0; i < m_ids.Length; i++)
				{
					m_ids[i] = false;
				}
			}
		}

		public int InUse()
		{
			int count = 0;
			lock(m_lock)
				foreach(bool b in m_ids)
					if (b)
						count++;
			return count;
		}
	}
}
