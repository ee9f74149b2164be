using System.Collections.Generic;

namespace Six.Renlefen.Client
{
	// A container of FSP/RL (field sets) to ease lookups.
	internal class FieldSets
	{
		private readonly Dictionary<string, FieldInfoSet> m_fieldSets;

		public FieldSets()
		{
			m_fieldSets = new Dictionary<string, FieldInfoSet>();
		}

		// Lookup the field set based on FSP/RL layout.
		public bool TryGetValue(string fsprl, out FieldInfoSet fieldSet)
		{
			// Every access locks, since field sets may be added from one thread while another
			// looks them up.
			lock (m_fieldSets)
			{
				return m_fieldSets.TryGetValue(fsprl, out fieldSet);
			}
		}

		// Add new field set
		public void Add(string fsprl, FieldInfoSet fieldSet)
		{
			lock (m_fieldSets)
			{
				m_fieldSets[fsprl] = fieldSet;
			}
		}

		// Clear all values
		public void Clear()
		{
			lock (m_fieldSets)
			{
				m_fieldSets.Clear();
			}
		}
	}
}
