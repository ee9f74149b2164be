/*
 * Maps strings to small integer keys and back, so a repeated string can be sent as a key after its
 * first appearance. GetKey serves the sending side, returning Existing with the stored key or
 * Modified with a newly assigned one. SetValue and GetValue serve the receiving side and touch
 * only the key-to-string map.
 */
using System.Collections.Generic;

namespace Six.Renlefen.Client
{
	internal class EncodingDictionary
	{
		private const int MAX_ENCODING_DICTIONARY_SIZE = 16384;

		public EncodingDictionary()
		{
			m_key = 0;
		}

		public enum ValueUpdateType : int
		{
			Existing = 0,
			Modified = 1,
		}

		public ValueUpdateType GetKey(string value, out ulong key)
		{
			if (m_by_value.TryGetValue(value, out key))
				return ValueUpdateType.Existing;

			// Keys run from 1 to 16383 and then wrap to 1, so key 0 is never handed out.
			m_key++;

			// Wrapping reuses keys, so the string that held the key before loses its entry.
			if (m_key >= MAX_ENCODING_DICTIONARY_SIZE)
				m_key = 1;

			string old;
			if (m_by_key.TryGetValue(m_key, out old))
				m_by_value.Remove(old);
			m_by_key[m_key] = value;
			m_by_value[value] = m_key;
			key = m_key;
			return ValueUpdateType.Modified;
		}

		public void SetValue(ulong key, string value)
		{
			m_by_key[key] = value;
		}

		public void GetValue(ulong key, out string value)
		{
			value = m_by_key[key];
		}

		private ulong m_key;
		private readonly Dictionary<ulong, string> m_by_key = new Dictionary<ulong, string>();
		private readonly Dictionary<string, ulong> m_by_value = new Dictionary<string, ulong>();
	}
}
