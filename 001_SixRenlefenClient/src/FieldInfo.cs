using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Six.Renlefen.Client
{
	#region FieldInfo

	/// <summary>
	/// Class containing information about a field in a FieldInfoSet.
	/// </summary>
	[Serializable]
	public class FieldInfo
	{
		/// <summary>
		/// The index of the field in the event update
		/// </summary>
		public int Index
		{
			get;
			internal set;
		}

		/// <summary>
		/// The name of the field as defined on the server
		/// </summary>
		public string Name
		{
			get;
			internal set;
		}

		/// <summary>
		/// The Field flags of the field. This field describe the type of field.
		/// Eg. if this field is a Static, Key, Chain, Delta etc field.
		/// Field flags are described in more detail in the Widening log
		/// specification. This enum can be used for bitwise operations on a flag.
		/// </summary> 
		public FieldFlags Flags
		{
			get;
			internal set;
		}

		public int KeyNum
		{
			get;
			internal set;
		}

		public int SortNum
		{
			get;
			internal set;
		}

		public enum InternalFieldType : int
		{
			Bool = 0,
			/*NA 1*/
			UInt16 = 2,
			UInt32 = 3,
			/*NA 4*/
			/*NA 5*/
			Double = 6,
			String = 7,
			Timestamp = 8,
			DictionaryStringList = 9,
			Link = 10,
			Time = 11,
			Date = 12,
			DictionaryString = 13,
			Blob = 14,
			LongIndicator = 15,
		}

		public InternalFieldType InternalType
		{
			get;
			set;
		}

		public FieldType Type
		{
			get;
			internal set;
		}

		/// <summary>
		/// The length of the field as defined on the server (column length in Widening)
		/// </summary>
		public int Length
		{
			get;
			internal set;
		}

		/// <summary>
		/// The cast throws for objects of another type, and Type is not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			FieldInfo b = (FieldInfo)obj;

			if (Index != b.Index) return false;
			if (Name != b.Name) return false;
			if (Flags != b.Flags) return false;
			if (KeyNum != b.KeyNum) return false;
			if (SortNum != b.SortNum) return false;
			if (InternalType != b.InternalType) return false;
			if (Length != b.Length) return false;

			return true;
		}

		public override int GetHashCode()
		{
			// A plain sum, so fields whose values swap between members hash alike; a null Name
			// throws.
			int hash = 0;
			hash += Index;
			foreach (byte c in Encoding.UTF8.GetBytes(Name))
				hash += c;
			hash += (int)Flags;
			hash += KeyNum;
			hash += SortNum;
			hash += (int)InternalType;
			hash += Length;
			return hash;
		}
	}

	#endregion

	#region FieldInfoSet
	/// <summary>
	/// A set of FieldInfo.
	/// </summary>
	public class FieldInfoSet : IEnumerable<FieldInfo>
	{
		private readonly List<FieldInfo> _fields;
		private Dictionary<string, FieldInfo> _nameLookup;

		private readonly List<FieldInfo> _keyFields = new List<FieldInfo>();

		public FieldInfoSet(List<FieldInfo> fields)
		{
			_fields = fields;

			// Key fields are collected once here, so later changes to the list are not reflected.
			foreach (FieldInfo fi in fields)
			{
				if ((fi.Flags & FieldFlags.Key) != 0)
				{
					_keyFields.Add(fi);
				}
			}
		}

		/// <summary>
		/// The number of fields is the set
		/// </summary>
		public int Count => _fields.Count;

		/// <summary>
		/// Fetch a FieldInfo based on the index.
		///
		/// Get the information about a field at the index. The index specified here should 
		/// match the index of the field in a Field object. 
		/// If the index is out of bounds, then this method throws an ArgumentOutOfRangeException. 
		/// </summary>
		/// <param name="index">The index to fetch.</param>
		/// <returns>The field info at the specified index.</returns>
		public FieldInfo this[int index] => _fields[index];

		/// <summary>
		/// Fetch a FieldInfo based on the name.
		///
		/// Get the information about a field by its name.
		/// If the field does not exists, null is returned.
		/// </summary>
		/// <param name="name">The name of the field.</param>
		/// <returns>The field info for the specified field.</returns>
		public FieldInfo this[string name]
		{
			get
			{
				// The name index is built on first use and not rebuilt; with duplicate names the
				// last one wins.
				if (_nameLookup == null)
				{
					_nameLookup = new Dictionary<string, FieldInfo>();
					foreach (FieldInfo fi in _fields)
					{
						_nameLookup[fi.Name] = fi;
					}
				}

				FieldInfo fieldInfo;
				_nameLookup.TryGetValue(name, out fieldInfo);

				return fieldInfo;
			}
		}

		/// <summary>
		/// All the info about key fields in FieldInfoSet.
		///
		/// The <see cref="FieldInfo"/> objects appear in the same order as in the set.
		/// </summary>
		public List<FieldInfo> KeyFields => _keyFields;

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<FieldInfo> GetEnumerator()
		{
			return _fields.GetEnumerator();
		}
	}
	#endregion
}
